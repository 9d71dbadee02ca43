using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;

namespace Shrinkr;

/// <summary>
/// The licence agreement. It appears before the first use and when the
/// agreement changes, and afterwards can be read again from the settings.
/// Acceptance is tied to the version, not to the date installed: an update
/// that changes the agreement asks again, while one that doesn't stays silent.
/// </summary>
public partial class LicenceAgreementWindow : Window
{
    public const string Version = "2026-10-27";

    private LicenceAgreementWindow(bool asking)
    {
        InitializeComponent();

        using var stream = Assembly.GetExecutingAssembly()
            .GetManifestResourceStream("LicenceAgreement.txt");
        AgreementBox.Text = stream is null
            ? "The licence agreement couldn't be loaded. Read it on the website."
            : new StreamReader(stream).ReadToEnd();

        if (asking)
        {
            Intro.Text = "Please read the licence agreement for Shrinkr. "
                       + "To use Shrinkr, click I agree.";
        }
        else
        {
            Intro.Text = "The licence agreement for Shrinkr. The current version "
                       + "is also on the website.";
            AgreeButton.Visibility = Visibility.Collapsed;
            ExitButton.Content = "Close";
            ExitButton.IsDefault = true;
            ExitButton.ToolTip = null;
        }
    }

    /// <summary>
    /// Ensures the current agreement has been accepted before anything else
    /// runs. Returns false when the person won't, so the caller can exit.
    /// </summary>
    public static bool EnsureAccepted(AppSettings settings)
    {
        if (settings.AcceptedAgreement == Version)
        {
            return true;
        }
        if (!new LicenceAgreementWindow(asking: true).ShowDialog().GetValueOrDefault())
        {
            return false;
        }
        settings.AcceptedAgreement = Version;
        settings.Save();
        return true;
    }

    /// <summary>Shows the agreement read-only, from the settings.</summary>
    public static void ShowToRead(Window owner) => new LicenceAgreementWindow(asking: false)
    {
        Owner = owner,
        WindowStartupLocation = WindowStartupLocation.CenterOwner,
        ShowInTaskbar = false,
    }.ShowDialog();

    private void Agree_Click(object sender, RoutedEventArgs e) => DialogResult = true;

    private void Link_RequestNavigate(object sender, RequestNavigateEventArgs e)
    {
        Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
        e.Handled = true;
    }
}
