using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Grpc.Core;
using Microsoft.EntityFrameworkCore;
using RMS.GrpcService.Context;

namespace RMS.Utility.Models;

public class Residence {
    [Key]
    public Guid ResidenceId { get; set; }
    [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
    public int Id { get; set; }
    // Announcements and units name the residence's number ResId.
    [NotMapped]
    public int ResId => Id;
    public string Name { get; set; } = string.Empty;
    public string ResDomain { get; set; } = string.Empty;
    public string AppUrl { get; set; } = string.Empty;
    public bool ActiveStatus { get; set; } = true;
    public string UnitNumber { get; set; } = string.Empty;
    public string DBIdentifier { get; set; } = string.Empty;
    // The residence's account, under which its users and complaints are filed.
    public string UserName { get; set; } = string.Empty;
    public DateTime CreatedDate { get; set; } = DateTime.UtcNow;
    public string Country { get; set; } = string.Empty;
    public string City { get; set; } = string.Empty;
    public string Street { get; set; } = string.Empty;
    public string State { get; set; } = string.Empty;
    public string Zipcode { get; set; } = string.Empty;
    public string CustomId { get; set; } = string.Empty;
    public string ContactNumber { get; set; } = string.Empty;
    public string ContactNumber2 { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public bool AdmDeliveryPermission { get; set; }
    public int? ManagementId { get; set; }
    public Management? Management { get; set; }
    public List<ResidenceBuilding> Buildings { get; set; } = [];
    public List<ResidenceDoc> Documents { get; set; } = [];
    public List<ResidenceFacilityLink> Facilities { get; set; } = [];

    public static Task<Residence?> GetById(int id, AppDbContext db) =>
        db.Residences.Include(x => x.Buildings).Include(x => x.Documents).Include(x => x.Facilities).FirstOrDefaultAsync(x => x.Id == id);

    public static Task<Residence?> GetByName(string name, AppDbContext db) => db.Residences.FirstOrDefaultAsync(x => x.Name == name);

    public static Task<List<Residence>> GetAll(AppDbContext db) => db.Residences.ToListAsync();

    public static async Task<Residence> Insert(Residence residence, AppDbContext db) {
        db.Residences.Add(residence);
        await db.SaveChangesAsync();
        return await Update(residence, db);
    }

    // The facility links carry the residence's number too, known once the residence is saved.
    public static async Task<Residence> Update(Residence residence, AppDbContext db) {
        residence.Facilities.ForEach(x => x.ResId = residence.Id);
        await db.SaveChangesAsync();
        return residence;
    }

    public static async Task<int> DeleteById(int id, AppDbContext db) =>
        await db.Residences.Where(x => x.Id == id).ExecuteDeleteAsync();

    // Refuses the write while the operator has not paid (billing stand-in: stubs/ADSetting.cs).
    public static void ThrowIfOutOfMoney(string message) {
        if (ADSetting.ROStatus)
            throw new RpcException(new Status(StatusCode.PermissionDenied, message));
    }
}

public static class ResidenceExtensions {
    public static void ThrowIfOutOfMoney(this Residence residence, string message) => Residence.ThrowIfOutOfMoney(message);
}

// A building of a residence.
public class ResidenceBuilding {
    public int Id { get; set; }
    public int ResId { get; set; }
    public int BuildingId { get; set; }
    public Building? Building { get; set; }
}

public class ResidenceDoc {
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string FileId { get; set; } = string.Empty;
    public int ResId { get; set; }

    public static Task<ResidenceDoc?> GetById(int id, AppDbContext db) => db.ResidenceDocs.FirstOrDefaultAsync(x => x.Id == id);
}
