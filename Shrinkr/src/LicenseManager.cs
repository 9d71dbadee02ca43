using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using Shrinkr.Licensing;

namespace Shrinkr;

/// <summary>
/// Keeps the app's copy of the licence. The key is stored next to the user's
/// other settings; the public key that checks it is written in the app.
/// </summary>
public sealed class LicenseManager
{
    private const string PublicKey =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEHRcxi11yzXNIgK1IEwRa1MjxX0eddF+VdEnUz6ujDxH4+IpC4HpVlmhsywT5YpMji4FJ+kjUrgUiDDiAeuFAfw==";

    private static readonly string FilePath =
        Path.Combine(AppData.Folder, "license.json");

    private readonly ECDsa _verifier = CreateVerifier();

    /// <summary>The address the current licence was issued to, for the window to prefill.</summary>
    public string? Email { get; private set; }

    /// <summary>The last check made, or null when nothing has been entered.</summary>
    public LicenseCheck? Current { get; private set; }

    /// <summary>True while the stored licence verifies for today.</summary>
    public bool IsLicensed => Current?.IsValid ?? false;

    /// <summary>Days until the licence expires, inclusive of today; null without a valid licence.</summary>
    public int? DaysLeft => IsLicensed
        ? Current!.Expires!.Value.DayNumber - Today.DayNumber + 1
        : null;

    private static DateOnly Today => DateOnly.FromDateTime(DateTime.Now);

    /// <summary>
    /// Reads the stored licence, if there is one. A damaged file isn't an
    /// error worth showing on start-up; the quiet answer is to behave as if
    /// nothing was there.
    /// </summary>
    public void Load()
    {
        try
        {
            if (!File.Exists(FilePath))
            {
                return;
            }
            var stored = JsonSerializer.Deserialize<StoredLicense>(File.ReadAllText(FilePath));
            if (stored is null)
            {
                return;
            }
            Email = stored.Email;
            Current = LicenseKey.Verify(stored.Email, stored.Key, _verifier, Today);
        }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException)
        {
            Current = null;
        }
    }

    /// <summary>
    /// Checks the details and, when they're good, stores them for next time.
    /// A refused key isn't applied, so a typo can't knock out a working licence.
    /// </summary>
    public LicenseCheck Activate(string email, string key)
    {
        var check = LicenseKey.Verify(email, key, _verifier, Today);
        if (!check.IsValid)
        {
            return check;
        }

        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(
            new StoredLicense(LicenseKey.NormalizeEmail(email), key.Trim())));

        Email = LicenseKey.NormalizeEmail(email);
        Current = check;
        return check;
    }

    private static ECDsa CreateVerifier()
    {
        var ecdsa = ECDsa.Create();
        var bytes = Convert.FromBase64String(PublicKey);
        ecdsa.ImportSubjectPublicKeyInfo(bytes, out _);
        return ecdsa;
    }

    private sealed record StoredLicense(string Email, string Key);
}
