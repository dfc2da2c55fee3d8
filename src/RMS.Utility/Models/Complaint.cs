/*
 * The complaint entity and its attached files. A Complaint loads its user, residence and files
 * with every query, and its residence and user become null when those rows are deleted.
 * ComplaintDocs reaches its complaint by lazy loading.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;

namespace RMS.Utility.Models;

public class Complaint {
    public int Id { get; set; }
    public string DBIdentifier { get; set; } = string.Empty;
    public DateTime SubmittedDate { get; set; }
    /// <summary>
    /// Set by ComplaintUpdateOperation from the days between SubmittedDate and ResolvedDate: 30
    /// days sets the first flag and 61 the second. An unresolved complaint or a date that does not
    /// parse clears both.
    /// </summary>
    public bool ResoveCountNotOver60 { get; set; }
    public bool ResoveCountOver60 { get; set; }
    public Residence? Residence { get; set; }
    public User? User { get; set; }
    public string UnitNumber { get; set; } = string.Empty;
    public string ResidenceName { get; set; } = string.Empty;
    public string Username { get; set; } = string.Empty;
    public string Ward { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;
    public string Type { get; set; } = string.Empty;
    public string Location { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    /// <summary>
    /// These dates are text; only SubmittedDate is a DateTime and goes through the UTC conversion.
    /// </summary>
    public string CreatedDate { get; set; } = string.Empty;
    public string ModifiedDate { get; set; } = string.Empty;
    public bool IsResolved { get; set; }
    public string ResolvedReason { get; set; } = string.Empty;
    public string ResolvedDate { get; set; } = string.Empty;
    public bool IsReOpen { get; set; }
    public string ReOpenedReason { get; set; } = string.Empty;
    public string ReOpenedDate { get; set; } = string.Empty;
    public List<ComplaintDocs> ComplaintDocs { get; set; } = [];
}

// A file of a complaint, stored as <cwd>/Images/<ModifiedFileName>.
public class ComplaintDocs {
    /// <summary>
    /// Set only through the private constructor, which EF Core calls to inject the loader.
    /// Instances made with the public constructor have none.
    /// </summary>
    private readonly ILazyLoader? _lazyLoader;
    private Complaint? _complaint;

    public ComplaintDocs() { }

    private ComplaintDocs(ILazyLoader lazyLoader) {
        _lazyLoader = lazyLoader;
    }

    public int Id { get; set; }
    public int ComplaintId { get; set; }
    public string OriginalFileName { get; set; } = string.Empty;
    public string ModifiedFileName { get; set; } = string.Empty;
    public string FileType { get; set; } = string.Empty;
    public string? UnitNumber { get; set; }

    // Loaded when read, as a document is looked up on its own.
    public Complaint Complaint {
        // Loads the complaint on the first read when a loader is present, then returns the stored
        // field.
        get => _lazyLoader.Load(this, ref _complaint)!;
        set => _complaint = value;
    }
}
