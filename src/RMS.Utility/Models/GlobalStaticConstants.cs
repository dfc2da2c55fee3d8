namespace RMS.Utility.Models;

public static class GlobalStaticConstants {
    public const string RESIDENCE_NOT_FOUND = "Residence not found";
    public const string RESIDENCE_IS_FOUND = "A residence with this name exists";
    public const string RESIDENCE_MAX_COUNT = "The plan's number of residences is reached";
    public const string ADMIN_INSUFFICENT_DATA = "The plan has no buildings or units";
    public const string RESIDENCE_INSERT_SUCCESS = "Residence added successfully";
    public const string RESIDENCE_UPDATE_SUCCESS = "Residence updated successfully";
    public const string RESIDENCE_DELETE_SUCCESS = "Residence deleted successfully";
    public const string MANAGEMENT_IS_NOT_FOUND = "Management not found";
    public const string PANIC_INSERT_SUCCESS = "Panic added successfully";
    public const string PANIC_NOT_FOUND = "Panic not found";
    public const string PANIC_DELETE_SUCCESS = "Panic deleted successfully";
    public const string ADMIN_OUT_OF_MONEY = "The operator's plan is not paid";
    public const string PROVIDER_IS_FOUND = "A service provider with this name exists";
    public const string SER_PROVIDER_INSERT_SUCCESS = "Service provider added successfully";
    public const string SER_PROVIDER_UPDATE_SUCCESS = "Service provider updated successfully";
    public const string SER_PROVIDER_NOT_FOUND = "Service provider not found";
    public const string SER_PROVIDER_DELETE_SUCCESS = "Service provider deleted successfully";
}
