using Microsoft.EntityFrameworkCore;
using RMS.GrpcService.Context;

namespace RMS.Utility.Models;

public class User {
    public int Id { get; set; }
    public string Email { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
    public string UserName { get; set; } = string.Empty;
    public string ContactNo { get; set; } = string.Empty;
    public int RoleId { get; set; }
    public int AvatarId { get; set; }
    public bool ActiveStatus { get; set; } = true;
    public bool IsUpdate { get; set; }
    public string DeviceToken { get; set; } = string.Empty;
    public string? RefreshToken { get; set; }
    // The domain and app address of the user's residence.
    public string? ResidentDomain => Residence?.ResDomain;
    public int? ResidenceId { get; set; }
    public string? AppUrl => Residence?.AppUrl;
    public string? CompanyName { get; set; }
    public string UnitCode { get; set; } = string.Empty;
    // The user name of the residence account (Residence.UserName) that the user belongs to.
    public string AccountUserName { get; set; } = string.Empty;
    public int BuildingId { get; set; }
    public int Type { get; set; }
    public string FirstName { get; set; } = string.Empty;
    public string MiddleName { get; set; } = string.Empty;
    public string LastName { get; set; } = string.Empty;
    public DateTime CreatedDate { get; set; } = DateTime.UtcNow;
    // The user's public code, and the residence that ResidenceId names.
    public string UserId { get; set; } = string.Empty;
    public bool LockOutEnabled { get; set; }
    public string Organization { get; set; } = string.Empty;
    public Residence? Residence { get; set; }

    // The alarm and the other services name the device token DeviceId and the contact number Mobile.
    public string DeviceId => DeviceToken;
    public string Mobile => ContactNo;
    public string Name => $"{FirstName} {LastName}".Trim();
    // The role type of the user's seeded role (e.g. "Management" for a ManagementAdmin).
    public string Role => Entities.Role.Seeded.FirstOrDefault(x => x.RoleId == RoleId)?.RoleType ?? string.Empty;

    public static Task<User?> GetById(int id, AppDbContext db) => db.Users.FirstOrDefaultAsync(x => x.Id == id);
}
