using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace RMS.Utility.Models;

// Lower-case names, as the facility service's SQL names the table and columns unquoted.
[Table("facility")]
public class Facility {
    [Key, Column("facilityid")]
    public Guid FacilityId { get; set; }
    [Column("facilityname")]
    public string FacilityName { get; set; } = string.Empty;
    [Column("facilitydescription")]
    public string FacilityDescription { get; set; } = string.Empty;
    [Column("datecreated")]
    public DateTime DateCreated { get; set; }
    [Column("createdby")]
    public Guid CreatedBy { get; set; }
    // The residence service's names for the key, in text, and the name.
    [NotMapped]
    public string Id { get => FacilityId.ToString(); set => FacilityId = Guid.Parse(value); }
    [NotMapped]
    public string Name { get => FacilityName; set => FacilityName = value; }
}
