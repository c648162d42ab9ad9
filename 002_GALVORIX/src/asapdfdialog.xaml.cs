using System;
using System.Linq;
using System.Windows;
using GALVORIX.Services;

namespace GALVORIX;

/// <summary>
/// In-app branded dialog for GALVORIX — a frameless replacement for the native
/// <see cref="MessageBox"/> so every modal the app raises matches the rest of
/// the UI. It can show up to three responses (affirm, alternate and cancel).
/// <see cref="Choice"/> and <see cref="Confirmed"/> both read correctly for
/// two- and three-button dialogs.
///
/// Prefer the static <see cref="Alert"/> / <see cref="Confirm"/> /
/// <see cref="ConfirmThreeWay"/> helpers over constructing this directly.
/// </summary>
public sealed partial class GalvorixDialog : Window
{
    /// <summary>The user's final response.</summary>
    public GalvorixDialogChoice Choice { get; private set; }

    /// <summary>
    /// True when the user confirmed with the affirm response (the primary
    /// button). Kept for the common two-button confirm/cancel call sites;
    /// equivalent to <c>Choice == GalvorixDialogChoice.Affirm</c>.
    /// </summary>
    public bool Confirmed => Choice == GalvorixDialogChoice.Affirm;

    /// <summary>Title given to the window (also used for the dialog title bar).</summary>
    public string TitleText { get; private set; } = string.Empty;

    /// <summary>
    /// This is private, so instances come from Build, which fills in the labels and the owner.
    /// </summary>
    private GalvorixDialog()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Branded single-button "alert" — use instead of the native
    /// <see cref="MessageBox.Show(string)"/> for non-destructive status and
    /// error reporting. Marshals to the UI thread if needed (so it is safe to
    /// call from background tasks). <paramref name="owner"/> is best-effort —
    /// even if it's null or not visible, the dialog still shows as a blocking
    /// modal over the app rather than slipping behind it.
    /// <paramref name="detail"/> renders as a secondary label below the
    /// message (used for verbatim error text that shouldn't compete visually
    /// with the friendly headline). If the dialog cannot be built, falls back
    /// to a plain <see cref="MessageBox"/> rather than swallowing the message
    /// entirely.
    /// </summary>
    public static void Alert(Window? owner, string title, string message,
        string? detail = null, string buttonText = "OK")
    {
        var app = Application.Current;
        // Dispatcher.Invoke is synchronous: a background caller blocks until the user dismisses
        // the dialog, then the recursive call runs on the UI thread. With no Application it runs
        // on the calling thread.
        if (app is not null && !app.Dispatcher.CheckAccess())
        {
            app.Dispatcher.Invoke(() => Alert(owner, title, message, detail, buttonText));
            return;
        }

        try
        {
            var dialog = Build(owner, title, message, detail);
            dialog.AlternateButton.Visibility = Visibility.Collapsed;
            dialog.CancelButton.Visibility = Visibility.Collapsed;
            dialog.AffirmButton.Content = buttonText;
            // FindResource throws if the style key cannot be found, which sends Alert to the
            // MessageBox fallback below.
            dialog.AffirmButton.Style = (Style)dialog.FindResource("GalvorixPrimaryButton");
            dialog.AffirmButton.IsDefault = true;
            // The single button is both the Enter default and the Escape cancel, so every keyboard
            // dismissal records Affirm, the same as a click.
            dialog.AffirmButton.IsCancel = true;
            dialog.ShowDialog();
        }
        catch (Exception ex)
        {
            // Last-resort only — don't lose the message entirely if even this
            // fails, but make the failure visible instead of swallowing it.
            DiagnosticLogBuffer.Shared.Warn("asapdfdialog", "Branded Alert failed to show; falling back to MessageBox", ex);
            try
            {
                // Detail is appended after a blank line because the native box has no separate
                // detail area.
                MessageBox.Show(string.IsNullOrWhiteSpace(detail) ? message : $"{message}\n\n{detail}", title,
                    MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception fallbackEx)
            {
                DiagnosticLogBuffer.Shared.Warn("asapdfdialog", "MessageBox fallback for Alert also failed", fallbackEx);
            }
        }
    }

    /// <summary>
    /// Branded two-button confirm — use instead of the native
    /// <see cref="MessageBox.Show(string, string, MessageBoxButton, MessageBoxImage)"/>
    /// with <see cref="MessageBoxButton.OKCancel"/>. Returns true only if the
    /// user chose the confirm action. <paramref name="owner"/> is best-effort
    /// — see <see cref="Alert"/>. <paramref name="destructive"/> styles the
    /// confirm button as dangerous; both it and <paramref name="defaultCancel"/>
    /// make cancel, not confirm, the default button. On any failure to show
    /// the dialog, falls back to a native <see cref="MessageBox"/> preserving
    /// the requested destructive/default-cancel intent rather than silently
    /// confirming.
    /// </summary>
    public static bool Confirm(Window? owner, string title, string message,
        string confirmText = "OK", string cancelText = "Cancel",
        bool destructive = false, string? detail = null, bool defaultCancel = false)
    {
        var app = Application.Current;
        if (app is not null && !app.Dispatcher.CheckAccess())
            return app.Dispatcher.Invoke(() =>
                Confirm(owner, title, message, confirmText, cancelText, destructive, detail, defaultCancel));

        try
        {
            var dialog = Build(owner, title, message, detail);
            dialog.AlternateButton.Visibility = Visibility.Collapsed;
            dialog.CancelButton.Visibility = Visibility.Visible;
            dialog.CancelButton.Content = cancelText;
            dialog.CancelButton.IsCancel = true;
            dialog.AffirmButton.Content = confirmText;
            dialog.AffirmButton.Style = destructive
                ? (Style)dialog.FindResource("GalvorixDangerButton")
                : (Style)dialog.FindResource("GalvorixPrimaryButton");

            // Exactly one default per surface — never both buttons at once.
            // Destructive confirmations, and explicit defaultCancel calls (e.g.
            // an invitation accept/decline), default to Cancel instead of
            // Confirm so an accidental Enter/close doesn't take the risky or
            // wrong action; every other confirmation defaults to Confirm.
            if (destructive || defaultCancel)
            {
                dialog.CancelButton.IsDefault = true;
                dialog.AffirmButton.IsDefault = false;
                dialog.CancelButton.Focus();
            }
            else
            {
                dialog.AffirmButton.IsDefault = true;
                dialog.AffirmButton.Focus();
            }

            dialog.ShowDialog();
            // This is read after ShowDialog returns. A close without a button click leaves Choice
            // at its initial value.
            return dialog.Confirmed;
        }
        catch (Exception ex)
        {
            DiagnosticLogBuffer.Shared.Warn("asapdfdialog", "Branded Confirm failed to show; falling back to MessageBox", ex);
            try
            {
                var result = MessageBox.Show(string.IsNullOrWhiteSpace(detail) ? message : $"{message}\n\n{detail}",
                    title,
                    MessageBoxButton.OKCancel,
                    destructive ? MessageBoxImage.Warning : MessageBoxImage.Question,
                    (destructive || defaultCancel) ? MessageBoxResult.Cancel : MessageBoxResult.OK);
                // Closing the native box reports Cancel, so anything but OK counts as not
                // confirmed.
                return result == MessageBoxResult.OK;
            }
            catch (Exception fallbackEx)
            {
                DiagnosticLogBuffer.Shared.Warn("asapdfdialog", "MessageBox fallback for Confirm also failed", fallbackEx);
                // When nothing could be shown, the result is "not confirmed", never a silent yes.
                return false;
            }
        }
    }

    /// <summary>
    /// Branded three-button confirm — use when a dialog has more than two
    /// natural responses (for example a primary safe action, a variant of it,
    /// and Cancel). Returns the <see cref="GalvorixDialogChoice"/> the user
    /// picked. <paramref name="owner"/> is best-effort — see
    /// <see cref="Alert"/>; on any failure to show the dialog, falls back to
    /// a native <see cref="MessageBoxButton.YesNoCancel"/> prompt
    /// (Yes → <see cref="GalvorixDialogChoice.Affirm"/>,
    /// No → <see cref="GalvorixDialogChoice.Alternate"/>,
    /// Cancel → <see cref="GalvorixDialogChoice.Cancel"/>).
    /// </summary>
    public static GalvorixDialogChoice ConfirmThreeWay(Window? owner, string title, string message,
        string affirmText, string alternateText, string cancelText = "Cancel",
        bool destructive = false, string? detail = null)
    {
        var app = Application.Current;
        if (app is not null && !app.Dispatcher.CheckAccess())
            return app.Dispatcher.Invoke(() =>
                ConfirmThreeWay(owner, title, message, affirmText, alternateText, cancelText, destructive, detail));

        try
        {
            var dialog = Build(owner, title, message, detail);
            dialog.AlternateButton.Visibility = Visibility.Visible;
            dialog.AlternateButton.Content = alternateText;
            dialog.CancelButton.Visibility = Visibility.Visible;
            dialog.CancelButton.Content = cancelText;
            dialog.CancelButton.IsCancel = true;
            dialog.AffirmButton.Content = affirmText;
            dialog.AffirmButton.Style = destructive
                ? (Style)dialog.FindResource("GalvorixDangerButton")
                : (Style)dialog.FindResource("GalvorixPrimaryButton");

            // Single primary per surface — the affirm action is always the
            // Enter default; cancel is reachable by Escape/close instead.
            dialog.AffirmButton.IsDefault = true;
            dialog.AffirmButton.Focus();

            dialog.ShowDialog();
            return dialog.Choice;
        }
        catch (Exception ex)
        {
            DiagnosticLogBuffer.Shared.Warn("asapdfdialog", "Branded ConfirmThreeWay failed to show; falling back to MessageBox", ex);
            try
            {
                // Unlike Confirm's fallback, this always uses the Warning icon and defaults to
                // Yes, whatever the value of destructive.
                var native = MessageBox.Show(string.IsNullOrWhiteSpace(detail) ? message : $"{message}\n\n{detail}",
                    title,
                    MessageBoxButton.YesNoCancel,
                    MessageBoxImage.Warning,
                    MessageBoxResult.Yes);
                // Only Yes and No map to real choices; Cancel, closing the box and any other
                // result become Cancel.
                return native switch
                {
                    MessageBoxResult.Yes => GalvorixDialogChoice.Affirm,
                    MessageBoxResult.No => GalvorixDialogChoice.Alternate,
                    _ => GalvorixDialogChoice.Cancel,
                };
            }
            catch (Exception fallbackEx)
            {
                DiagnosticLogBuffer.Shared.Warn("asapdfdialog", "MessageBox fallback for ConfirmThreeWay also failed", fallbackEx);
                // As in Confirm, an unshowable prompt resolves to the non-committal choice.
                return GalvorixDialogChoice.Cancel;
            }
        }
    }

    internal static GalvorixDialog Build(Window? owner, string title, string message, string? detail)
    {
        // Any exception thrown while building, including from assigning Owner, reaches the
        // caller's catch and its MessageBox fallback.
        var dialog = new GalvorixDialog
        {
            TitleText = title,
            Title = title,
            Owner = ResolveOwner(owner),
        };
        // No resolvable owner: center on the screen so the position is at
        // least deterministic.
        if (dialog.Owner is null)
            dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;

        // The title shows twice: in the window Title and as the in-content headline, because the
        // frameless window draws no title bar.
        dialog.HeadlineLabel.Text = title;
        // A blank title or message collapses its label so it leaves no empty gap with a margin.
        dialog.HeadlineLabel.Visibility = string.IsNullOrWhiteSpace(title)
            ? Visibility.Collapsed
            : Visibility.Visible;
        dialog.MessageLabel.Text = message;
        dialog.MessageLabel.Visibility = string.IsNullOrWhiteSpace(message)
            ? Visibility.Collapsed
            : Visibility.Visible;

        // For a null or blank detail the panel keeps its collapsed state from the XAML.
        if (!string.IsNullOrWhiteSpace(detail))
        {
            dialog.DetailLabel.Text = detail;
            dialog.DetailPanel.Visibility = Visibility.Visible;
        }

        return dialog;
    }

    /// <summary>
    /// Makes sure the dialog ends up above the app window instead of behind
    /// it — resolves an actual owner even when the caller passed null or a
    /// window that isn't visible (minimized/hidden/being torn down), e.g. when
    /// raised during navigation or from a background task's completion
    /// callback rather than a button click handler.
    /// </summary>
    private static Window? ResolveOwner(Window? owner)
    {
        if (owner is { IsVisible: true })
            return owner;

        var app = Application.Current;
        // Without an Application there are no other windows to search.
        if (app is null)
            return owner;

        // The passed owner is skipped because it is already known not to be visible; the active
        // window is preferred so the dialog lands over what the user is looking at.
        var candidate = app.Windows.OfType<Window>()
            .FirstOrDefault(w => !ReferenceEquals(w, owner) && w.IsActive && w.IsVisible);
        if (candidate is not null)
            return candidate;

        // If nothing better is found, the original owner is returned unchanged, which may be null
        // or a hidden window.
        return (app.MainWindow?.IsVisible == true && !ReferenceEquals(app.MainWindow, owner))
            ? app.MainWindow
            : owner;
    }

    private void AffirmButton_Click(object sender, RoutedEventArgs e)
    {
        Choice = GalvorixDialogChoice.Affirm;
        // Choice is set before Close so it is already final when ShowDialog returns to the helper.
        Close();
    }

    private void AlternateButton_Click(object sender, RoutedEventArgs e)
    {
        Choice = GalvorixDialogChoice.Alternate;
        Close();
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        Choice = GalvorixDialogChoice.Cancel;
        Close();
    }
}
