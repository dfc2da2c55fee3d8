using System.Text;
using Microsoft.IdentityModel.Tokens;

namespace RMS.GrpcService.Services.AuthUtility;

public class JwtOptions {
    public string Key { get; set; } = string.Empty;
    public string Issuer { get; set; } = string.Empty;
    public string Audience { get; set; } = string.Empty;
    public int AppLifetimeMinutes { get; set; }
    public int WebLifetimeMinutes { get; set; }

    // The key that signs the tokens and checks them.
    public SymmetricSecurityKey SigningKey => new(Encoding.UTF8.GetBytes(Key));
}
