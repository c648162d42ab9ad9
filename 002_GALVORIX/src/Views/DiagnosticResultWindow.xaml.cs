using System.Windows;
using System.Windows.Controls;

namespace GALVORIX.Views;

/// <summary>
/// A small native dialog that surfaces the outcome of the diagnostic
/// submission flow:
///   - Success + short code (shareable with support)
///   - Error (with a human message)
///
/// Two layouts live in the same window:
///   1. "code" mode  — best-effort upload succeeded and the server handed
///      back a 6-char short code. We show the code in monospace with a
///      Copy button and a Done button that just closes.
///   2. "error" mode — anything else. We show the human message and a
///      Try again button that lets the caller re-run the upload.
/// </summary>
public partial class DiagnosticResultWindow : Window
{
    public enum DialogOutcome
    {
        /// <summary>User dismissed by clicking Done or via title-bar close.</summary>
        Dismiss,
        /// <summary>User clicked the primary action (Copy code / Try again).</summary>
        Primary,
    }

    /// <summary>
    /// Dismiss is the default, so closing from the title bar reports Dismiss.
    /// </summary>
    public DialogOutcome Outcome { get; private set; } = DialogOutcome.Dismiss;

    private DiagnosticResultWindow() => InitializeComponent();

    public static DiagnosticResultWindow CreateSuccess(string shortCode)
    {
        // The nested initializers set text on controls that InitializeComponent has already
        // created, since the private constructor runs before them.
        var w = new DiagnosticResultWindow
        {
            Title = "Diagnostic report sent",
            TitleText = { Text = "Diagnostic report sent" },
            BodyText = { Text = "Share this code with support so we can find your report:" },
            CodeText = { Text = shortCode },
        };
        w.CodeContainer.Visibility = Visibility.Visible;
        // The click only records Primary. The caller acts on it.
        w.PrimaryButton.Content = "Copy code";
        return w;
    }

    public static DiagnosticResultWindow CreateError(string message)
    {
        // Null, empty or whitespace messages get a generic fallback.
        var safe = string.IsNullOrWhiteSpace(message)
            ? "Something went wrong. Please try again."
            : message;
        var w = new DiagnosticResultWindow
        {
            Title = "Couldn't send diagnostic report",
            TitleText = { Text = "Couldn't send diagnostic report" },
            BodyText = { Text = safe },
        };
        w.CodeContainer.Visibility = Visibility.Collapsed;
        w.PrimaryButton.Content = "Try again";
        return w;
    }

    private void PrimaryButton_Click(object sender, RoutedEventArgs e)
    {
        // Outcome is set first because assigning DialogResult on a window shown with ShowDialog
        // closes it at once. Assigning it on a window shown with Show throws.
        Outcome = DialogOutcome.Primary;
        DialogResult = true;
        Close();
    }

    private void DoneButton_Click(object sender, RoutedEventArgs e)
    {
        Outcome = DialogOutcome.Dismiss;
        DialogResult = false;
        Close();
    }
}
