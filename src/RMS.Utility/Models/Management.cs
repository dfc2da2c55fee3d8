using System.ComponentModel.DataAnnotations;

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
}
