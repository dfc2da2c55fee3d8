/*
 * Random codes and password hashing built on the system's cryptographic random generator.
 */
using System.Security.Cryptography;
using System.Text;
using Konscious.Security.Cryptography;

namespace RMS.Utility.Helpers;

public static class HelperMethods {

    /// <summary>
    /// Any value from 0 to 999999, zero-padded to six digits: 42 gives "000042".
    /// </summary>
    public static string GenerateOtpCode() => RandomNumberGenerator.GetInt32(1_000_000).ToString("D6");

    /// <summary>
    /// 32 random bytes as 64 upper-case hex characters.
    /// </summary>
    public static string GenerateSecurityToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(32));

    // "salt:hash", both base64, with a random 16-byte salt.
    public static string HashPasswordWithArgon2id(string password) {
        var salt = RandomNumberGenerator.GetBytes(16);
        // MemorySize is in KiB, so each hash uses about 19 MiB. The 32-byte result follows the
        // salt in the output.
        using var argon2 = new Argon2id(Encoding.UTF8.GetBytes(password)) { Salt = salt, DegreeOfParallelism = 2, Iterations = 3, MemorySize = 19456 };
        return $"{Convert.ToBase64String(salt)}:{Convert.ToBase64String(argon2.GetBytes(32))}";
    }
}
