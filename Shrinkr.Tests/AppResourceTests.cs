/*
 * Checks that the app's assembly carries each document and the icon its windows load, so a build
 * that drops one fails here rather than at run time.
 */
using System.Resources;
using Xunit;

namespace Shrinkr.Tests;

public class AppResourceTests
{
    [Fact]
    public void The_app_carries_the_texts_and_icon_that_its_windows_load()
    {
        var app = typeof(AppSettings).Assembly;
        foreach (var name in new[] { "LicenceAgreement.txt", "ThirdPartyNotices.txt" })
        {
            using var stream = app.GetManifestResourceStream(name);
            Assert.NotNull(stream);
            Assert.True(stream.Length > 1000, name);
        }

        // WPF packs a project's compiled resources into a single "<assembly>.g.resources" stream,
        // so the icon is looked up as a key inside that stream rather than as its own manifest
        // resource.
        using var wpf = new ResourceReader(app.GetManifestResourceStream("Shrinkr.g.resources")!);
        Assert.Contains("src/assets/app.png", wpf.Cast<System.Collections.DictionaryEntry>().Select(e => (string)e.Key));
    }
}
