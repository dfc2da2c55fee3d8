using System.ComponentModel.DataAnnotations;

namespace RMS.Utility.Models;

public class ManagementDoc {
    [Key]
    public Guid ManageDocId { get; set; }
    public string ManageDocName { get; set; } = string.Empty;
    public string ManageDocType { get; set; } = string.Empty;
    public string? ManageDocContent { get; set; }
    public Guid ManagementId { get; set; }
}
