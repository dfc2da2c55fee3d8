/*
 * A log row of an action by an administrator: the admin's id, name, email and role, and the time,
 * stored as UTC.
 */
namespace RMS.Utility.Models.Entities;

public class Datarepository {
    public int Id { get; set; }
    public int AdminId { get; set; }
    public string AdminName { get; set; } = string.Empty;
    public string AdminEmail { get; set; } = string.Empty;
    public string AdminRole { get; set; } = string.Empty;
    public string Action { get; set; } = string.Empty;
    public DateTime DateTime { get; set; }
}
