using System.Security.Claims;
using RMS.Utility.Forms;
using RMS.Utility.Models;

namespace RMS.GrpcService.Services.AuthHelper;

public static class AuthConfigFactory {

    public static AuthConfig FromPrincipal(ClaimsPrincipal? principal, OrganizationOptions organizationOptions) {
        _ = int.TryParse(principal?.FindFirstValue(ClaimTypes.NameIdentifier), out var userId);

        return new AuthConfig {
            UserId = userId,
            UserName = principal?.FindFirstValue(ClaimTypes.Name) ?? string.Empty,
            Email = principal?.FindFirstValue(ClaimTypes.Email) ?? string.Empty,
            UserRole = principal?.FindFirstValue(ClaimTypes.Role) ?? string.Empty,
            OrganizationOptions = organizationOptions,
        };
    }
}
