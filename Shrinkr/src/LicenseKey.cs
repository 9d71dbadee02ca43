/*
 * The licence key and its check.
 *
 * A key reads SHRINKR-<expiry>-<signature>:
 *   expiry     the last day the licence is good for, as yyyyMMdd, or LIFETIME for one that never expires;
 *   signature  base64url, without padding, of the 64-byte ECDSA P-256 / SHA-256 signature (r then s)
 *              that the maker's private key makes over the UTF-8 text "<normalised email>|<expiry>".
 * A key file holds the key and, usually, the email address it was issued to.
 */
using System.Buffers.Text;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Shrinkr.Licensing;

public enum LicenseStatus
{
    Valid,
    Expired,
    Invalid,
}

/// <summary>What a key came to for one email address on one day.</summary>
public sealed record LicenseCheck(LicenseStatus Status, string Message, DateOnly? Expires = null, bool IsLifetime = false)
{
    public bool IsValid => Status == LicenseStatus.Valid;
}

public static partial class LicenseKey
{
    private const string Prefix = "SHRINKR-";
    private const string Lifetime = "LIFETIME";
    private static readonly LicenseCheck Malformed = new(LicenseStatus.Invalid, "That isn't a Shrinkr license key");

    public static string NormalizeEmail(string email) => email.Trim().ToLowerInvariant();

    public static LicenseCheck Verify(string email, string key, ECDsa verifier, DateOnly today)
    {
        var parts = (key ?? "").Trim().Split('-', 3);
        if (parts.Length != 3 || parts[0] + "-" != Prefix || string.IsNullOrWhiteSpace(email))
            return Malformed;

        var lifetime = parts[1] == Lifetime;
        DateOnly expires;
        if (lifetime)
            expires = DateOnly.MaxValue;
        else if (!DateOnly.TryParseExact(parts[1], "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out expires))
            return Malformed;

        byte[] signature;
        try
        {
            signature = Base64Url.DecodeFromChars(parts[2]);
        }
        catch (FormatException)
        {
            return Malformed;
        }

        var normalized = NormalizeEmail(email);
        var signed = Encoding.UTF8.GetBytes($"{normalized}|{parts[1]}");
        if (!verifier.VerifyData(signed, signature, HashAlgorithmName.SHA256))
            return new(LicenseStatus.Invalid, "That license key isn't valid for this email address");

        if (!lifetime && expires < today)
            return new(LicenseStatus.Expired, $"This license expired on {expires:d MMM yyyy}", expires);

        return new(LicenseStatus.Valid,
            lifetime ? $"Lifetime license for {normalized}" : $"Licensed to {normalized} until {expires:d MMM yyyy}",
            expires, lifetime);
    }

    /// <summary>
    /// Finds a key in a key file's text or in what was typed into the key box, and the email address
    /// when the text names one.
    /// </summary>
    public static bool TryExtract(string text, out string? email, out string key)
    {
        var match = KeyPattern().Match(text ?? "");
        key = match.Success ? match.Value : "";
        var address = match.Success ? EmailPattern().Match(text!) : Match.Empty;
        email = address.Success ? address.Value : null;
        return match.Success;
    }

    [GeneratedRegex(@"SHRINKR-(?:\d{8}|LIFETIME)-[A-Za-z0-9_-]+")]
    private static partial Regex KeyPattern();

    [GeneratedRegex(@"[^\s@<>""'(),;:]+@[^\s@<>""'(),;:]+\.[^\s@<>""'(),;:.]+")]
    private static partial Regex EmailPattern();
}
