namespace RMS.Utility.Utility;

public enum ExecutionType {
    Insert,
    Update,
}
