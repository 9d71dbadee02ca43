using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Navigation;

namespace Shrinkr;

/// <summary>Version, licence and credits for the packages Shrinkr is built on.</summary>
public partial class AboutWindow : Window
{
    private static string NoticesPath => Path.Combine(AppContext.BaseDirectory, "ThirdPartyNotices.txt");

    public AboutWindow(LicenseManager license)
    {
        InitializeComponent();

        var assembly = Assembly.GetExecutingAssembly();
        VersionText.Text = $"Version {Version}";
        CopyrightText.Text = (assembly.GetCustomAttribute<AssemblyCopyrightAttribute>()?.Copyright ?? "")
            .Replace("(c)", "©");

        LicenseText.Text = !license.IsLicensed
            ? "Not activated"
            : license.Current.IsLifetime
                ? $"Lifetime license for {license.Email}"
                : $"Licensed to {license.Email} until {license.Current.Expires:d MMM yyyy}";

        // The notices are embedded in the program, so there's nothing to lose if the sibling file is missing.
        using var stream = assembly.GetManifestResourceStream("ThirdPartyNotices.txt");
        NoticesBox.Text = stream is null
            ? "The licence notices couldn't be loaded."
            : new StreamReader(stream).ReadToEnd();
    }

    /// <summary>The informational version stamped at build time.</summary>
    public static string Version =>
        Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
        ?? "";

    // Every link in this window leaves the app for the browser, so they all open there rather than
    // navigating this window away from under the reader.
    private void Link_RequestNavigate(object sender, RequestNavigateEventArgs e)
    {
        Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
        e.Handled = true;
    }

    private void Agreement_Click(object sender, RoutedEventArgs e) => LicenceAgreementWindow.ShowToRead(this);

    private async void CheckUpdates_Click(object sender, RoutedEventArgs e)
    {
        await Updater.CheckAndReportAsync(this);
    }

    private void OpenNotices_Click(object sender, RoutedEventArgs e)
    {
        if (File.Exists(NoticesPath))
        {
            Process.Start(new ProcessStartInfo(NoticesPath) { UseShellExecute = true });
            return;
        }
        AppDialog.Show(this, "About Shrinkr", "Notices file not found",
            "ThirdPartyNotices.txt should be next to Shrinkr.exe. The same text is shown in this window.",
            DialogKind.Warning);
    }
}
