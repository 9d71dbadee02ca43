/*
 * Tests licence keys against a P-256 key pair created per test class, with a fixed Today, so each
 * expiry case is decided exactly. LicenseKey.Verify and TryExtract are run directly.
 * LicenseManager and the view model are only checked for how they behave with no valid licence.
 */
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using Shrinkr.Licensing;
using Xunit;

namespace Shrinkr.Tests;

/// <summary>Keys are signed with a key pair made here: the maker's private key doesn't exist anywhere.</summary>
public class LicenseTests
{
    /// <summary>
    /// Fixed so that the "last day" and "day before" keys below fall exactly on either side of the
    /// expiry comparison.
    /// </summary>
    private static readonly DateOnly Today = new(2026, 12, 18);
    private readonly ECDsa _signer = ECDsa.Create(ECCurve.NamedCurves.nistP256);

    /// <summary>
    /// Builds a key the way the format expects: ECDSA signs the UTF-8 text "email|expiry", and the
    /// expiry is repeated in plain text inside the key.
    /// </summary>
    private string Key(string email, string expiry) =>
        $"SHRINKR-{expiry}-" + Base64Url.EncodeToString(
            _signer.SignData(Encoding.UTF8.GetBytes($"{email}|{expiry}"), HashAlgorithmName.SHA256));

    [Fact]
    public void Verify_accepts_a_signed_key_and_refuses_expired_tampered_and_foreign_ones()
    {
        // The email is typed with spaces and capitals, while the key was signed for the lower-case
        // form. It still verifies because Verify trims and lower-cases before rebuilding the
        // signed text.
        var good = LicenseKey.Verify(" Ann@Example.com ", Key("ann@example.com", "20270131"), _signer, Today);
        Assert.Equal((LicenseStatus.Valid, new DateOnly(2027, 1, 31), false), (good.Status, good.Expires, good.IsLifetime));

        var lifetime = LicenseKey.Verify("ann@example.com", Key("ann@example.com", "LIFETIME"), _signer, Today);
        // A LIFETIME key still reports an Expires value, since Verify sets DateOnly.MaxValue for
        // it rather than null.
        Assert.True(lifetime.IsValid && lifetime.IsLifetime && lifetime.Expires is not null);

        // The expiry equal to Today is valid, because Verify rejects only when expires < today.
        // One day earlier, below, is Expired.
        var lastDay = LicenseKey.Verify("ann@example.com", Key("ann@example.com", "20261218"), _signer, Today);
        Assert.True(lastDay.IsValid);

        var expired = LicenseKey.Verify("ann@example.com", Key("ann@example.com", "20261217"), _signer, Today);
        Assert.Equal(LicenseStatus.Expired, expired.Status);
        Assert.False(expired.IsValid);

        // Changing the date in the text leaves the signature over the old date, so verification
        // fails. A different email fails in the same way.
        var tampered = Key("ann@example.com", "20270131").Replace("20270131", "20990131");
        Assert.Equal(LicenseStatus.Invalid, LicenseKey.Verify("ann@example.com", tampered, _signer, Today).Status);
        Assert.Equal(LicenseStatus.Invalid, LicenseKey.Verify("bob@example.com", Key("ann@example.com", "20270131"), _signer, Today).Status);

        // Each string fails a different check: "" splits into one part, a 4-digit date fails
        // yyyyMMdd, "***" is not base64url, and "KEY-" is the wrong prefix. The shared Malformed
        // message has no full stop.
        foreach (var malformed in new[] { "", "SHRINKR-2027-abc", "SHRINKR-20270131-***", "KEY-20270131-abc" })
        {
            var check = LicenseKey.Verify("ann@example.com", malformed, _signer, Today);
            Assert.Equal(LicenseStatus.Invalid, check.Status);
            Assert.DoesNotContain(".", check.Message);
        }
    }

    [Fact]
    public void TryExtract_finds_the_key_and_email_in_a_key_file_or_a_bare_key()
    {
        var key = Key("ann@example.com", "LIFETIME");
        // The email in the text ends with a full stop, and the match must leave that full stop
        // out. The last part of the email pattern excludes '.', so the match stops before it.
        Assert.True(LicenseKey.TryExtract($"Shrinkr license\nEmail: ann@example.com.\nKey: {key}\n", out var email, out var found));
        Assert.Equal(("ann@example.com", key), (email, found));

        // With a bare key there is nothing for the email pattern to match, so email comes back
        // null while the key is still found, without its surrounding spaces.
        Assert.True(LicenseKey.TryExtract($"  {key} ", out email, out found));
        Assert.Equal((null, key), (email, found));

        Assert.False(LicenseKey.TryExtract("ann@example.com", out _, out _));
    }

    [Fact]
    public void Activate_refuses_a_key_the_maker_did_not_sign_and_stores_nothing()
    {
        // The key is signed with this test's own key pair, which LicenseManager does not accept.
        // So activation must fail, no licence file may be written, and DaysLeft stays null.
        var license = new LicenseManager();
        var check = license.Activate("ann@example.com", Key("ann@example.com", "LIFETIME"));

        Assert.False(check.IsValid);
        Assert.False(license.IsLicensed);
        Assert.Null(license.DaysLeft);
        Assert.False(File.Exists(Path.Combine(AppData.Folder, "license.json")));
    }

    [Fact]
    public void Without_a_licence_the_badge_asks_for_activation_and_shrinking_stays_off()
    {
        // Load runs with no stored licence. The view model has an image to shrink, so only the
        // licence can keep CanShrink false.
        var license = new LicenseManager();
        license.Load();
        var vm = new MainViewModel(new AppSettings());
        vm.AddPaths([TestFiles.Image(Path.Combine(TestFiles.NewFolder(), "a.jpg"))]);

        vm.RefreshLicense(license);

        Assert.Equal("Activate", vm.LicenseBadge);
        Assert.True(vm.LicenseNeedsAttention);
        Assert.False(vm.CanShrink);
        Assert.Equal("Activate Shrinkr (top right) to start shrinking", vm.ShrinkToolTip);
    }
}
