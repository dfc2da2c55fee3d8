/*
 * An announcement or request of a residence, keyed by AnnouncementId by convention. The
 * UpdateAnnouncementDetails procedure changes ActiveStatus and UpdatedBy by that key. A new
 * announcement starts active and unapproved.
 */
namespace RMS.Utility.Models.Entities;

public class Announcement {
    public int AnnouncementId { get; set; }
    public int ResId { get; set; }
    public string Email { get; set; } = string.Empty;
    public string? AnnouncementTitle { get; set; }
    public string? AnnouncementDescription { get; set; }
    public string AnnouncementType { get; set; } = string.Empty;
    public string? AdminMessage { get; set; }
    public string? FeedbackMessage { get; set; }
    public bool Readstatus { get; set; }
    public bool MarkReadByAdmin { get; set; }
    public DateTime AdminReadTime { get; set; }
    /// <summary>
    /// The event day and times are kept as DateOnly and TimeOnly, while AdminReadTime goes through
    /// the UTC conversion.
    /// </summary>
    public DateOnly EventDate { get; set; }
    public TimeOnly StartTime { get; set; }
    public TimeOnly EndTime { get; set; }
    public string RequestCategory { get; set; } = string.Empty;
    public bool ApproveStatus { get; set; }
    public bool ActiveStatus { get; set; } = true;
    public string? UpdatedBy { get; set; }
}
