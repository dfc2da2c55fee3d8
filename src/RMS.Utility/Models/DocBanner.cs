/*
 * A residence's document banner and its files. A banner starts inactive and each file starts
 * active, and their DateTime values go through the context's UTC conversion.
 */
namespace RMS.Utility.Models;

public class DocBanner {
    public int ID { get; set; }
    public string Title { get; set; } = string.Empty;
    public int ResidenceId { get; set; }
    public DateTime DateCreated { get; set; }
    public DateTime? DateTimeModified { get; set; }
    public bool IsActive { get; set; }
}

public class DocBannerDocs {
    public int ID { get; set; }
    public int DocBannerID { get; set; }
    public string Path { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Type { get; set; } = string.Empty;
    public DateTime? DateTimeModified { get; set; }
    public bool IsActive { get; set; } = true;
}
