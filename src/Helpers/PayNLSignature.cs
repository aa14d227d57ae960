/*
 * Computes the lowercase hex HMAC of a raw notification body, using the secret's UTF-8 bytes as
 * key, and compares it with a received signature.
 */
using System.Security.Cryptography;
using System.Text;

namespace MelveVo.Plugin.Payments.PayNLPayment.Helpers;

/// <summary>
/// PAY. status notifications are signed over the exact raw request body with HMAC-SHA256/512.
/// </summary>
public static class PayNLSignature
{
    /// <summary>Hash algorithms PAY. can sign with.</summary>
    public static bool IsSupportedAlgorithm(string algorithm)
        => algorithm != null
           && (algorithm.Trim().Equals(PayNLDefaults.SignatureAlgorithmSha256, StringComparison.OrdinalIgnoreCase)
               || algorithm.Trim().Equals(PayNLDefaults.SignatureAlgorithmSha512, StringComparison.OrdinalIgnoreCase));

    public static string Compute(byte[] rawBody, string secret, string algorithm)
    {
        var key = Encoding.UTF8.GetBytes(secret ?? "");
        var body = rawBody ?? Array.Empty<byte>();

        // Any name other than SHA512, including null or unknown ones, falls back to HMAC-SHA256;
        // IsSupportedAlgorithm is the separate check for unknown names.
        var hash = string.Equals((algorithm ?? "").Trim(), PayNLDefaults.SignatureAlgorithmSha512, StringComparison.OrdinalIgnoreCase)
            ? HMACSHA512.HashData(key, body)
            : HMACSHA256.HashData(key, body);

        // Gives 64 hex characters for SHA256 and 128 for SHA512.
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    public static bool Matches(string expected, string received)
    {
        if (string.IsNullOrWhiteSpace(expected) || string.IsNullOrWhiteSpace(received))
        {
            return false;
        }

        // Both sides are trimmed and lowercased, so hex case does not matter. FixedTimeEquals
        // returns false for differing lengths, and its time does not depend on where the bytes
        // differ.
        return CryptographicOperations.FixedTimeEquals(
            Encoding.ASCII.GetBytes(expected.Trim().ToLowerInvariant()),
            Encoding.ASCII.GetBytes(received.Trim().ToLowerInvariant()));
    }
}
