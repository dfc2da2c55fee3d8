using System.ComponentModel.DataAnnotations;

namespace RMS.Utility.Models.Entities;

public class Role {
    [Key]
    public int RoleId { get; set; }
    public string RoleName { get; set; } = string.Empty;
    public string RoleType { get; set; } = string.Empty;
}
