namespace RMS.Utility.Models;

// The user who installed the system in a residence.
public class Install {
    public int Id { get; set; }
    public int ResId { get; set; }
    public int UserId { get; set; }
}
