namespace RMS.Utility.Models;

public static class GlobalStaticConstants {
    public const string RESIDENCE_NOT_FOUND = "Residence not found";
    public const string PANIC_INSERT_SUCCESS = "Panic added successfully";
    public const string PANIC_NOT_FOUND = "Panic not found";
    public const string PANIC_DELETE_SUCCESS = "Panic deleted successfully";
}
