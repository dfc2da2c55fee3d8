namespace RMS.Utility.Models;

// The caller's identity, read from the claims of the request's token.
public class AuthConfig {
    public int UserId { get; set; }
    public string UserName { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public string UserRole { get; set; } = string.Empty;
}
