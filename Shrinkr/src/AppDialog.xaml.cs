/*
 * A themed modal dialog built only through Confirm and Show. The constructor fills the text, picks
 * an icon glyph and brush by DialogKind, and sets up one or two buttons. Primary_Click sets
 * DialogResult to true; Confirm compares ShowDialog's result with true, so any other way of
 * closing counts as false.
 */
using System.Windows;
using System.Windows.Controls;

namespace Shrinkr;

/// <summary>
/// Shrinkr's in-window replacement for MessageBox, for the warning and confirmation dialogs, in the
/// app's own theme.
/// </summary>
public partial class AppDialog : Window
{
    private AppDialog(Window? owner, string title, DialogKind kind,
                      string heading, string body, string primary, string? secondary)
    {
        InitializeComponent();
        Owner = owner;
        Title = title;

        // Takes the owner's icon when there is one.
        if (owner?.Icon is { } icon) Icon = icon;

        Heading.Text = heading;
        Body.Text = body;
        // An empty body is collapsed so it leaves no blank gap under the heading.
        Body.Visibility = string.IsNullOrEmpty(body) ? Visibility.Collapsed : Visibility.Visible;

        // Segoe Fluent Icons / Segoe MDL2 Assets code points.
        (IconGlyph.Text, var brush) = kind switch
        {
            DialogKind.Question => ("\uE9CE", "AccentTextFillColorPrimaryBrush"),
            DialogKind.Warning => ("\uE7BA", "SystemFillColorCautionBrush"),
            DialogKind.Error => ("\uEA39", "SystemFillColorCriticalBrush"),
            DialogKind.Remove => ("\uE74D", "SystemFillColorCriticalBrush"),
            _ => ("\uE946", "AccentTextFillColorPrimaryBrush"),
        };
        // A resource reference, unlike a direct brush, keeps following the theme if the brush
        // resource changes.
        IconGlyph.SetResourceReference(TextBlock.ForegroundProperty, brush);

        PrimaryButton.Content = primary;
        if (secondary is null)
        {
            SecondaryButton.Visibility = Visibility.Collapsed;
            // With only OK shown, both Esc and Enter close the dialog through the same button.
            PrimaryButton.IsCancel = true; // Esc
            PrimaryButton.IsDefault = true;
        }
        else
        {
            SecondaryButton.Content = secondary;
            SecondaryButton.IsDefault = true; // Enter = the harmless choice
        }

        // Initial focus goes to whichever button is the default.
        Loaded += (_, _) => (secondary is null ? (UIElement)PrimaryButton : SecondaryButton).Focus();
    }

    private void Primary_Click(object sender, RoutedEventArgs e) => DialogResult = true;

    /// <summary>True only when the user chose the primary action.</summary>
    public static bool Confirm(Window? owner, string title, string heading, string body,
                               string confirm, string cancel = "Cancel",
                               DialogKind kind = DialogKind.Question) =>
        new AppDialog(owner, title, kind, heading, body, confirm, cancel).ShowDialog() == true;

    /// <summary>A single-button notice.</summary>
    public static void Show(Window? owner, string title, string heading, string body,
                            DialogKind kind = DialogKind.Info) =>
        new AppDialog(owner, title, kind, heading, body, "OK", null).ShowDialog();
}
