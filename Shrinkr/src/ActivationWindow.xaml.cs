/*
 * Gets an email address and licence key into the window by typing, by dropping a file on the
 * window, or through a file dialog, then hands them to the licence manager's Activate. The two
 * file routes share LoadKeyFile, which reads a small file and fills the boxes through
 * LicenseKey.TryExtract; Activate_Click runs the same extraction on the key box first, so pasted
 * file contents also work. Outcomes appear in an inline panel coloured from theme brushes, and a
 * successful activation sets DialogResult to true.
 */
using System.IO;
using System.Windows;
using Shrinkr.Licensing;
using Microsoft.Win32;

namespace Shrinkr;

public partial class ActivationWindow : Window
{
    private readonly LicenseManager _license;

    public ActivationWindow(LicenseManager license)
    {
        InitializeComponent();
        _license = license;

        EmailBox.Text = license.Email ?? "";
        // Three cases: no licence state yet, a valid state (lifetime or dated), or an invalid
        // state whose Message explains why.
        CurrentStatus.Text = license.Current is { } state
            ? state.IsValid
                ? state.IsLifetime
                    ? $"This PC has a lifetime license for {license.Email}."
                    : $"This PC is licensed to {license.Email} until {state.Expires:d MMM yyyy}. Enter a new key to renew."
                : $"{state.Message}. Enter a current key to keep shrinking images."
            : "Enter the email address and license key you were sent to start shrinking images.";

        // Focus waits for Loaded; an empty email box gets it first, otherwise the key box does.
        Loaded += (_, _) => (EmailBox.Text.Length == 0 ? (UIElement)EmailBox : KeyBox).Focus();
    }

    /// <summary>
    /// Lets the user pick the key file they were sent, starting in Downloads when that folder exists.
    /// </summary>
    private void OpenKeyFile_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "Open your Shrinkr key file",
            Filter = "Key files (*.txt)|*.txt|All files|*.*",
            InitialDirectory = KeyFileDirectory(),
        };
        if (dialog.ShowDialog(this) == true) LoadKeyFile(dialog.FileName);
    }

    private static string KeyFileDirectory()
    {
        var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var downloads = Path.Combine(profile, "Downloads");
        // Falls back to the profile folder itself when there is no Downloads folder.
        return Directory.Exists(downloads) ? downloads : profile;
    }

    private void Window_DragOver(object sender, DragEventArgs e)
    {
        // Only file drops show the copy cursor; marking the event handled keeps default handling
        // from changing the effect.
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private void Window_Drop(object sender, DragEventArgs e)
    {
        // When several files are dropped, only the first is read.
        if (e.Data.GetData(DataFormats.FileDrop) is string[] files && files.Length > 0)
            LoadKeyFile(files[0]);
    }

    private void LoadKeyFile(string path)
    {
        string contents;
        try
        {
            // A licence file is a few lines; this is just a guard against handing this a huge file.
            if (new FileInfo(path).Length > 64 * 1024) throw new InvalidDataException();
            contents = File.ReadAllText(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            ShowResult("That file couldn't be read. Open the key file you were sent (a small .txt file).", ok: false);
            return;
        }
        if (!LicenseKey.TryExtract(contents, out var email, out var key))
        {
            ShowResult("No Shrinkr key was found in that file.", ok: false);
            return;
        }

        // A file without an email leaves whatever is already in the email box.
        if (email != null) EmailBox.Text = email;
        KeyBox.Text = key;
        // Hides any earlier error, since the boxes now hold fresh values.
        ResultPanel.Visibility = Visibility.Collapsed;
        ActivateButton.Focus();
    }

    private void Activate_Click(object sender, RoutedEventArgs e)
    {
        // Accept the whole contents of a key file in the key box as well.
        if (LicenseKey.TryExtract(KeyBox.Text, out var email, out var key))
        {
            // Replaces the pasted text with just the extracted key.
            KeyBox.Text = key;
            // Never overwrite an address the user has typed.
            if (string.IsNullOrWhiteSpace(EmailBox.Text) && email != null) EmailBox.Text = email;
        }

        if (string.IsNullOrWhiteSpace(EmailBox.Text) || string.IsNullOrWhiteSpace(KeyBox.Text))
        {
            ShowResult("Enter both the email address and the license key.", ok: false);
            return;
        }

        var result = _license.Activate(EmailBox.Text, KeyBox.Text);
        if (!result.IsValid)
        {
            ShowResult($"{result.Message}.", ok: false);
            return;
        }

        ShowResult($"Activated. {result.Message}.", ok: true);
        // Stops a second activation with the same key.
        ActivateButton.IsEnabled = false;
        DialogResult = true;
    }

    private void ShowResult(string text, bool ok)
    {
        ResultText.Text = text;
        ResultPanel.Background = (System.Windows.Media.Brush)FindResource(
            ok ? "SystemFillColorSuccessBackgroundBrush" : "SystemFillColorCriticalBackgroundBrush");
        ResultText.Foreground = (System.Windows.Media.Brush)FindResource(
            ok ? "SystemFillColorSuccessBrush" : "SystemFillColorCriticalBrush");
        ResultPanel.Visibility = Visibility.Visible;
    }
}
