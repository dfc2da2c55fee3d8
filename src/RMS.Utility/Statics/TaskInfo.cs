namespace RMS.Utility.Statics;

// The states of a technician's request, in title case.
public static class TaskInfo {
    public const string Pending = "Pending";
    public const string Approved = "Approved";
    public const string Cancelled = "Cancelled";
    public const string Complete = "Complete";
}
