using System.Security.Cryptography;
using RMS.Utility.Forms;

namespace RMS.Utility.Models;

// The caller's identity, read from the claims of the request's token, and the organization's settings.
public class AuthConfig {
    public int UserId { get; set; }
    public string UserName { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public string UserRole { get; set; } = string.Empty;
    public OrganizationOptions OrganizationOptions { get; set; } = new();

    // A random string of letters and digits.
    public string GeneratedStringWithFixedLength(int length) =>
        RandomNumberGenerator.GetString("ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789", length);
}
