/*
 * Hashes and verifies passwords with PBKDF2-SHA512, storing each one as key~salt~iterations in
 * Base64, with a random 16-byte salt and a 32-byte key. Check derives the key again from the
 * stored salt and iteration count.
 */
using System.Security.Cryptography;
using Microsoft.Extensions.Options;

namespace Landeza.Server.Common.Services;

/// <summary>
/// A pbkdf2 implementation of IPasswordHasher from
/// http://crackstation.net/hashing-security.htm
/// </summary>
public sealed class PasswordHasher : IPasswordHasher
{
    private const int SaltSize = 16;
    private const int KeySize = 32;

    public PasswordHasher(IOptionsMonitor<HashingOptions> options)
    {
        // Options are read once here, so a later change to Iterations is not seen by this
        // instance.
        Options = options.CurrentValue;
    }

    private HashingOptions Options { get; }

    public (bool IsValid, bool NeedsUpgrade) Check(string hash, string password)
    {
        // The limit of 3 leaves any extra tilde in the iterations part, where Convert.ToInt32
        // throws a FormatException.
        var parts = hash.Split('~', 3);

        if (parts.Length != 3)
        {
            throw new FormatException("Unexpected hash format.");
        }

        var iterations = Convert.ToInt32(parts[2]);
        var salt = Convert.FromBase64String(parts[1]);
        var bytes = Convert.FromBase64String(parts[0]);
        // For example, a hash stored at 9789 iterations checked against a configured 20000 returns
        // NeedsUpgrade true, even when the password matches.
        var needsUpgrade = iterations != Options.Iterations;

        using (var rfc2898DeriveBytes = new Rfc2898DeriveBytes(password, salt, iterations, HashAlgorithmName.SHA512))
        {
            return (rfc2898DeriveBytes.GetBytes(KeySize).SequenceEqual(bytes), needsUpgrade);
        }
    }

    public string Hash(string password)
    {
        using (var rfc2898DeriveBytes = new Rfc2898DeriveBytes(password, SaltSize, Options.Iterations, HashAlgorithmName.SHA512))
        {
            var key = Convert.ToBase64String(rfc2898DeriveBytes.GetBytes(KeySize));
            var salt = Convert.ToBase64String(rfc2898DeriveBytes.Salt);

            return $"{key}~{salt}~{Options.Iterations}";
        }
    }
}

public sealed class HashingOptions
{
    public int Iterations { get; set; } = 9789;
}
