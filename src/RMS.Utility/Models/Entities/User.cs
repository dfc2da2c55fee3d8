namespace RMS.Utility.Models.Entities;

public class User {
    public int Id { get; set; }
    public string Email { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
    public string UserName { get; set; } = string.Empty;
    public string ContactNo { get; set; } = string.Empty;
    public int RoleId { get; set; }
    public int AvatarId { get; set; }
    public bool ActiveStatus { get; set; } = true;
    public bool IsUpdate { get; set; }
    public string DeviceToken { get; set; } = string.Empty;
    public string? RefreshToken { get; set; }
    public string? ResidentDomain { get; set; }
    public int? ResidenceId { get; set; }
    public string? AppUrl { get; set; }
    public string? CompanyName { get; set; }
}
