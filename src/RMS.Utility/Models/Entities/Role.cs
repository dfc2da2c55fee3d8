/*
 * The roles table and its fixed seed rows. RoleName is the text that the tokens, UserRolesEnum and
 * the AppConstant role lists use, and RoleType groups the roles.
 */
using System.ComponentModel.DataAnnotations;

namespace RMS.Utility.Models.Entities;

public class Role {
    [Key]
    public int RoleId { get; set; }
    public string RoleName { get; set; } = string.Empty;
    public string RoleType { get; set; } = string.Empty;

    // The roles that every database is seeded with.
    public static readonly Role[] Seeded = [
        new Role { RoleId = 1, RoleName = "SuperAdministrator", RoleType = "Admin" },
        new Role { RoleId = 2, RoleName = "Administrator", RoleType = "Admin" },
        new Role { RoleId = 3, RoleName = "ManagementAdmin", RoleType = "Management" },
        new Role { RoleId = 4, RoleName = "SecurityGuard", RoleType = "Guard" },
        new Role { RoleId = 5, RoleName = "User", RoleType = "Resident" },
        new Role { RoleId = 6, RoleName = "Technician", RoleType = "Technician" },
    ];
}
