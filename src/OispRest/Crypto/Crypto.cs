/*
 * Provides random values, password hashing and API-key helpers built on
 * System.Security.Cryptography, plus OTP key creation through OtpNet. Salts and password hashes
 * travel as Base64 strings: GenerateSalt produces the input that HashPassword expects, and
 * FixedTimeEquals compares two such hashes in constant time. API keys are URL-safe Base64 and are
 * kept as HMAC-SHA256 digests under a secret, which VerifyApiKey recomputes and compares.
 */
using System.Security.Cryptography;
using OtpNet;

namespace OispRest.Crypto;

public static class Crypto
{
    private const int SaltSize = 16;
    private const int HashSize = 32;
    /// <summary>
    /// This PBKDF2 round count goes into every hash, so changing it stops stored hashes from
    /// matching.
    /// </summary>
    private const int Iterations = 100000;

    public static string GenerateSalt()
    {
        var salt = new byte[SaltSize];
        using (var rng = RandomNumberGenerator.Create())
        {
            rng.GetBytes(salt);
        }
        return Convert.ToBase64String(salt);
    }

    public static string GenerateRandomPassword(int length = 16)
    {
        var bytes = new byte[length];
        RandomNumberGenerator.Fill(bytes);
        // Each random byte picks a character by b % 62. For example, byte 200 gives index 14,
        // which is 'O'.
        return new string(bytes.Select(b =>
            "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789"[b % 62]
        ).ToArray());
    }

    public static string HashPassword(string password, string base64Salt)
    {
        var salt = Convert.FromBase64String(base64Salt);

        using var pbkdf2 = new Rfc2898DeriveBytes(
            password,
            salt,
            Iterations,
            HashAlgorithmName.SHA256
        );
        var hash = pbkdf2.GetBytes(HashSize);

        return Convert.ToBase64String(hash);
    }

    public static string GenerateOtpKey()
    {
        var key = KeyGeneration.GenerateRandomKey(20);
        return Base32Encoding.ToString(key);
    }

    public static bool FixedTimeEquals(string providedHash, string expectedHash)
    {
        // This throws FormatException if either argument is not valid Base64, and hashes of
        // different lengths compare as not equal.
        var hash1 = Convert.FromBase64String(providedHash);
        var hash2 = Convert.FromBase64String(expectedHash);
        return CryptographicOperations.FixedTimeEquals(hash1, hash2);
    }

    // Generate API key
    public static string GenerateApiKey(int byteCount = 32)
    {
        // byteCount>=32 will definitly guarantee 256 bits of randomness
        var keyBytes = RandomNumberGenerator.GetBytes(byteCount);

        // Replaces '+' and '/' with '-' and '_' and drops the '=' padding so the key is URL-safe,
        // which turns 32 bytes into 43 characters.
        return Convert.ToBase64String(keyBytes)
            .Replace('+', '-')
            .Replace('/', '_')
            .TrimEnd('=');
    }

    // Hash the API key with HMAC-SHA256 using the secret 
    public static string HashApiKey(string apiKey, string secret)
    {
        using var hmac = new HMACSHA256(System.Text.Encoding.UTF8.GetBytes(secret));
        var computedHash = hmac.ComputeHash(System.Text.Encoding.UTF8.GetBytes(apiKey));
        return Convert.ToBase64String(computedHash);
    }

    public static bool VerifyApiKey(string apiKey, string secret, string storedHash)
    {
        var computedHash = HashApiKey(apiKey, secret);
        return CryptographicOperations.FixedTimeEquals(
            Convert.FromBase64String(computedHash),
            Convert.FromBase64String(storedHash)
        );
    }
}
