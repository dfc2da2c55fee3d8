using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;
using RMS.GrpcService.Context;

namespace RMS.Utility.Models;

public class Management {
    [Key]
    public Guid ManagementId { get; set; } = Guid.NewGuid();
    public string FirstName { get; set; } = string.Empty;
    public string LastName { get; set; } = string.Empty;
    public string EmailAddress { get; set; } = string.Empty;
    public string MobileNumber { get; set; } = string.Empty;
    public DateTime DateCreated { get; set; }
    public Guid CreatedBy { get; set; }
    // The management's user account (User.Id).
    public int AccountId { get; set; }
    // The residences' management: its number, company details and documents.
    [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string CustomId { get; set; } = string.Empty;
    public string Country { get; set; } = string.Empty;
    public string City { get; set; } = string.Empty;
    public string Street { get; set; } = string.Empty;
    public string State { get; set; } = string.Empty;
    public string Zipcode { get; set; } = string.Empty;
    public string ContactNumber { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public DateTime SystemStartDate { get; set; }
    public DateTime SystemEndDate { get; set; }
    public string TaxLevel { get; set; } = string.Empty;
    public string TaxNumber { get; set; } = string.Empty;
    public List<Document> Documents { get; set; } = [];

    public static Task<Management?> GetById(int id, AppDbContext db) => db.Managements.FirstOrDefaultAsync(x => x.Id == id);
}

// A document of a residence's management.
public class Document {
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string FileId { get; set; } = string.Empty;
    public int ManagementId { get; set; }
}
