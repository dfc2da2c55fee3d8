namespace RMS.Utility.Helpers;

public static class ConvertHelpers {

    // "1" and "true" are true; anything else is false.
    public static bool ToBoolean(string? value) {
        return value?.Trim() == "1" || bool.TryParse(value, out var parsed) && parsed;
    }
}
