namespace RMS.Utility.Constants;

// The role names that the tokens carry, as constants for [Authorize].
public static class UserRolesEnum {
    public const string SuperAdministrator = "SuperAdministrator";
    public const string Administrator = "Administrator";
    public const string ManagementAdmin = "ManagementAdmin";
    public const string User = "User";
}
