namespace RMS.Utility.Models;

public class OtpTracker {
    public int Id { get; set; }
    public string Email { get; set; } = string.Empty;
    public bool ActiveStatus { get; set; } = true;
    public string UserId { get; set; } = string.Empty;
    public int OtpId { get; set; }
    public DateTime ExpiresAt { get; set; }
    public string OtpCode { get; set; } = string.Empty;
    public string SecurityToken { get; set; } = string.Empty;
}
