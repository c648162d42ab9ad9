/*
 * Asks the user what to do with unsaved edits found for a document and keeps the answer in Choice
 * for the caller to read after the dialog closes.
 */
using System.Windows;
using System.Windows.Controls;

namespace GALVORIX.Views;

/// <summary>
/// "Unsaved edits found" choice.
/// </summary>
public partial class RecoveryDialog : Window
{
    /// <summary>
    /// This default stays when the dialog is closed without pressing any button.
    /// </summary>
    public RecoveryChoice Choice { get; private set; } = RecoveryChoice.OpenOriginalOrLater;

    public RecoveryDialog(string documentName, bool hasOriginal)
    {
        InitializeComponent();

        // hasOriginal changes only wording here; the secondary button yields the same Choice
        // either way.
        BodyText.Text = hasOriginal
            ? $"GALVORIX found edits to {documentName} that weren't saved.\n\nRecover the unsaved edits, discard them, or open the original (your unsaved edits are kept for next time)."
            : $"GALVORIX found edits to {documentName} that weren't saved.\n\nRecover the unsaved edits, discard them, or decide later (your unsaved edits are kept).";

        SecondaryButton.Content = hasOriginal ? "Open Original" : "Decide Later";
        // Gives screen readers a fuller name than the short button label.
        SecondaryButton.SetValue(System.Windows.Automation.AutomationProperties.NameProperty,
            hasOriginal ? "Open the original document" : "Decide later");
    }

    /// <summary>
    /// Setting DialogResult closes a dialog opened with ShowDialog and returns true to the caller.
    /// </summary>
    private void Recover_Click(object sender, RoutedEventArgs e) { Choice = RecoveryChoice.Recover; DialogResult = true; }
    private void Discard_Click(object sender, RoutedEventArgs e) { Choice = RecoveryChoice.Discard; DialogResult = true; }
    private void Secondary_Click(object sender, RoutedEventArgs e) { Choice = RecoveryChoice.OpenOriginalOrLater; DialogResult = true; }
}
