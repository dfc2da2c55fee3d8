/*
 * A per-user record with a reason, two status flags and a creation time stored as UTC.
 */
namespace RMS.Utility.Models.Entities;

public class DataProtection {
    public int Id { get; set; }
    public int UserId { get; set; }
    public string Reason { get; set; } = string.Empty;
    public bool ActiveStatus { get; set; }
    public bool LocationAccessStatus { get; set; }
    public DateTime CreatedAt { get; set; }
}
