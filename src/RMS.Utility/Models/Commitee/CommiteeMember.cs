namespace RMS.Utility.Models.Commitee;

// A member of a residence's committee; code is the DBIdentifier of the member's residence.
public class CommiteeMember {
    public int Id { get; set; }
    public string ResidenceName { get; set; } = string.Empty;
    public string Unit { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public string Mobile { get; set; } = string.Empty;
    public string Position { get; set; } = string.Empty;
    public string ImageName { get; set; } = string.Empty;
    public string code { get; set; } = string.Empty;
}
