using System;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace AppGuard.Core.Config;

public sealed class AppGuardConfig
{
    private const int HashIterations = 10000;

    public static string DefaultConfigPath => @"C:\ProgramData\AppGuard\config.json";

    /// <summary>
    /// The parent password is kept only as a salted hash.
    /// </summary>
    public string PasswordSalt { get; set; } = string.Empty;

    public string PasswordHash { get; set; } = string.Empty;

    public MatchBy MatchBy { get; set; } = MatchBy.Name;

    /// <summary>
    /// Names, paths or hashes, compared as MatchBy says, that the service stops unless a parent
    /// approves them.
    /// </summary>
    public List<string> BlockedApps { get; set; } = new();

    public static AppGuardConfig CreateDefault(string password)
    {
        var salt = new byte[16];
        using (var random = RandomNumberGenerator.Create())
        {
            random.GetBytes(salt);
        }

        return new AppGuardConfig
        {
            PasswordSalt = Convert.ToBase64String(salt),
            PasswordHash = HashPassword(password, salt)
        };
    }

    public bool VerifyPassword(string password)
    {
        return HashPassword(password, Convert.FromBase64String(PasswordSalt)) == PasswordHash;
    }

    private static string HashPassword(string password, byte[] salt)
    {
        using var pbkdf2 = new Rfc2898DeriveBytes(password, salt, HashIterations);
        return Convert.ToBase64String(pbkdf2.GetBytes(32));
    }
}
