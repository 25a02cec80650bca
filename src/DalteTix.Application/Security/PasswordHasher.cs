/*
 * Hashes passwords with Argon2id under a fresh random salt and stores the salt and hash together
 * as two Base64 parts joined by a colon. Verify splits that string, recomputes the hash with the
 * stored salt and the same constants, and compares the two hashes in fixed time.
 */
using System.Security.Cryptography;
using System.Text;
using Konscious.Security.Cryptography;

namespace DalteTix.Application.Security;

/// <summary>
/// Argon2id password hashing — RNF-006.
/// </summary>
public static class PasswordHasher
{
    // Argon2id parameters
    private const int DegreeOfParallelism = 8;
    /// <summary>
    /// The Argon2 parameters are not written into the stored string, so changing any of these
    /// constants makes every existing hash fail Verify.
    /// </summary>
    private const int MemorySize          = 65536; // 64 MB
    private const int Iterations          = 4;
    private const int HashLength          = 32;    // 256 bits
    private const int SaltLength          = 16;    // 128 bits

    public static string Hash(string password)
    {
        byte[] salt  = GenerateSalt();
        byte[] hash  = HashPassword(password, salt);
        return Convert.ToBase64String(salt) + ":" + Convert.ToBase64String(hash);
    }

    public static bool Verify(string password, string storedHash)
    {
        try
        {
            var parts = storedHash.Split(':');
            // Base64 never contains a colon, so a well-formed value splits into exactly two parts.
            if (parts.Length != 2) return false;

            byte[] salt         = Convert.FromBase64String(parts[0]);
            byte[] expectedHash = Convert.FromBase64String(parts[1]);
            byte[] actualHash   = HashPassword(password, salt);

            // FixedTimeEquals takes time that does not depend on where the bytes differ, and it
            // returns false when the lengths differ.
            return CryptographicOperations.FixedTimeEquals(actualHash, expectedHash);
        }
        catch
        {
            // Malformed Base64 or a null stored value lands here and counts as a mismatch instead
            // of throwing.
            return false;
        }
    }

    private static byte[] GenerateSalt()
    {
        var salt = new byte[SaltLength];
        RandomNumberGenerator.Fill(salt);
        return salt;
    }

    private static byte[] HashPassword(string password, byte[] salt)
    {
        var argon2 = new Argon2id(Encoding.UTF8.GetBytes(password))
        {
            Salt               = salt,
            DegreeOfParallelism = DegreeOfParallelism,
            MemorySize         = MemorySize,
            Iterations         = Iterations,
        };
        return argon2.GetBytes(HashLength);
    }
}
