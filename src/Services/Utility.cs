using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Security.Cryptography;
using Grpc.Core;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.Tokens;
using RMS.GrpcService.Context;
using RMS.GrpcService.Services.AuthUtility;
using RMS.Utility.Models;
using RMS.Utility.Models.Entities;

namespace RMS.GrpcService.Services;

public static class Utility {

    // Returns the user's role name and a signed JWT whose role claim holds it; app tokens live longer than web ones.
    public static async Task<(string, string)> GenerateAccess(ServerCallContext context, User user, bool isApp, AppDbContext db) {
        var options = context.GetHttpContext().RequestServices.GetRequiredService<IOptions<JwtOptions>>().Value;
        var role = await db.Roles.FirstOrDefaultAsync(x => x.RoleId == user.RoleId);
        var roleName = role?.RoleName ?? string.Empty;

        Claim[] claims = [
            new(ClaimTypes.NameIdentifier, user.Id.ToString()),
            new(ClaimTypes.Name, user.UserName),
            new(ClaimTypes.Email, user.Email),
            new(ClaimTypes.Role, roleName),
        ];

        var token = new JwtSecurityToken(
            options.Issuer,
            options.Audience,
            claims,
            expires: DateTime.UtcNow.AddMinutes(isApp ? options.AppLifetimeMinutes : options.WebLifetimeMinutes),
            signingCredentials: new SigningCredentials(options.SigningKey, SecurityAlgorithms.HmacSha256));

        return (roleName, new JwtSecurityTokenHandler().WriteToken(token));
    }

    public static async Task<string> GenerateRefreshToken(AppDbContext db) {
        string token;

        do {
            token = Convert.ToBase64String(RandomNumberGenerator.GetBytes(64));
        } while (await db.Users.AnyAsync(x => x.RefreshToken == token));

        return token;
    }
}
