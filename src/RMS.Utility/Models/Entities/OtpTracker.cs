namespace RMS.Utility.Models.Entities;

public class OtpTracker {
    public int Id { get; set; }
    public string Email { get; set; } = string.Empty;
    public bool ActiveStatus { get; set; } = true;
}
