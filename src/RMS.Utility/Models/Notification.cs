using System.ComponentModel.DataAnnotations.Schema;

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
    // Complaints name the residence's number ResidenceId and write mail fields for the residence's management.
    [NotMapped]
    public int ResidenceId { get => ResidenceID; set => ResidenceID = value; }
    public string? EmailToId { get; set; }
    public string? EmailBody { get; set; }
    public string? EmailSubject { get; set; }
    public string? DBIdentifier { get; set; }
    public string? RoleToken { get; set; }
    public string? IfSeen { get; set; }
}
