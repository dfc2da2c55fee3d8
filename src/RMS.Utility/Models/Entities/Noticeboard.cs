/*
 * Links an announcement, a unit and a user with ThumbNo and ThumbUp values.
 */
namespace RMS.Utility.Models.Entities;

public class Noticeboard {
    public int Id { get; set; }
    public int AnnouncementId { get; set; }
    public int UnitId { get; set; }
    public int UserId { get; set; }
    public int ThumbNo { get; set; }
    public bool ThumbUp { get; set; }
}
