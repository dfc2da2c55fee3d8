/*
 * Holds two email values and an ActiveStatus that starts true.
 */
namespace RMS.Utility.Models.Entities;

public class Resident {
    public int Id { get; set; }
    public string Email { get; set; } = string.Empty;
    public string ResidentEmail { get; set; } = string.Empty;
    public bool ActiveStatus { get; set; } = true;
}
