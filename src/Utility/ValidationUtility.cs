/*
 * Returns true when the given value is not null.
 */
namespace RMS.GrpcService.Utility;

public static class ValidationUtility {
    public static bool IsObjectExists(object? value) => value != null;
}
