using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace RMS.Utility.Models;

// A facility of a residence, read through the facility service's SQL (facility columns only); no table of its own.
[Keyless]
public class ResidenceFacility {
    [Column("facilityid")]
    public Guid FacilityId { get; set; }
    [Column("facilityname")]
    public string FacilityName { get; set; } = string.Empty;
    [Column("facilitydescription")]
    public string FacilityDescription { get; set; } = string.Empty;
}

// The link between a residence and a facility, joined by that SQL; the residence service names the facility's key in text.
[Table("residencefacility")]
[PrimaryKey(nameof(ResidenceId), nameof(FacilityId))]
public class ResidenceFacilityLink {
    [Column("residenceid")]
    public Guid ResidenceId { get; set; }
    [Column("facilityid")]
    public string FacilityId { get; set; } = string.Empty;
    [Column("resid")]
    public int ResId { get; set; }
}
