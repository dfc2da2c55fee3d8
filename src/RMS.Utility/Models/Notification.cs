namespace RMS.Utility.Models;

// A message to the users of a residence (ToUser null: all of them).
public class Notification {
    public int Id { get; set; }
    public string Title { get; set; } = string.Empty;
    public DateTime NotificationDateTime { get; set; }
    public string Content { get; set; } = string.Empty;
    public bool IsActive { get; set; }
    public int? ToUser { get; set; }
    public int ResidenceID { get; set; }
    public int RelatedTo { get; set; }
    public int UniqueId { get; set; }
}
