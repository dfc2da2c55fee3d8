/*
 * A file attached to an announcement. AnnouncementId matches the Announcement key, so convention
 * makes it the foreign key of the navigation.
 */
using System.ComponentModel.DataAnnotations;

namespace RMS.Utility.Models.Entities;

public class AnnouncementDocs {
    /// <summary>
    /// Needed because AttachmentId fits no key naming convention.
    /// </summary>
    [Key]
    public int AttachmentId { get; set; }
    public int AnnouncementId { get; set; }
    public string FileName { get; set; } = string.Empty;
    public DateTime UploadDate { get; set; }
    public bool? ActiveStatus { get; set; }
    public string FilePath { get; set; } = string.Empty;
    public Announcement? Announcement { get; set; }
}
