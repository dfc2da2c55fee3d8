namespace RMS.Utility.Models.Enums;

// The role names that the tokens carry (see the Roles seed data).
public enum RoleTypes {
    SuperAdministrator = 1,
    Administrator = 2,
    ManagementAdmin = 3,
    SecurityGuard = 4,
    User = 5,
    Technician = 6,
}
