namespace RMS.Utility.Models;

// A user who belongs to a residence.
public class ResidenceUser {
    public int Id { get; set; }
    public int ResId { get; set; }
    public int UserId { get; set; }
    public User? User { get; set; }
}
