/*
 * Asks for a PDF password in a modal sheet, using a masked box and a plain text box that are kept
 * in sync and swapped by ShowToggle. Submitting passes the text of the visible box to the supplied
 * tryUnlock callback. Success completes the host with true. A false result or an exception clears
 * both boxes and shows an error. _suppressSync stops the two change handlers from feeding each
 * other.
 */
using System.Windows;
using System.Windows.Controls;

namespace GALVORIX.Views;

public partial class PasswordView : UserControl, ISheetContent
{
    private readonly Func<string, bool> _tryUnlock;
    /// <summary>
    /// True while a box is written from code, so its change handler does not copy the text back
    /// into the other box.
    /// </summary>
    private bool _suppressSync;
    public ModalOverlayHost? Host { get; set; }
    public PasswordView(Func<string, bool> tryUnlock)
    {
        InitializeComponent();
        _tryUnlock = tryUnlock ?? throw new ArgumentNullException(nameof(tryUnlock));
        MaskedBox.PasswordChanged += (_, _) =>
        {
            // Every edit is mirrored into the other box, re-evaluates the Open button and hides
            // any earlier error.
            if (!_suppressSync) { _suppressSync = true; VisibleBox.Text = MaskedBox.Password; _suppressSync = false; }
            UpdateOpenEnabled(); ClearError();
        };
        VisibleBox.TextChanged += (_, _) =>
        {
            if (!_suppressSync) { _suppressSync = true; MaskedBox.Password = VisibleBox.Text; _suppressSync = false; }
            UpdateOpenEnabled(); ClearError();
        };
        Loaded += (_, _) => MaskedBox.Focus();
    }
    public Control? InitialFocus => MaskedBox;
    public bool OnDefaultAction()
    {
        // For empty input this returns false, leaving the default action unhandled.
        if (string.IsNullOrEmpty(CurrentPassword)) return false;
        Attempt();
        return true;
    }
    public bool OnCancelRequested() => true;
    /// <summary>
    /// Reads whichever box the toggle currently shows.
    /// </summary>
    private string CurrentPassword => ShowToggle.IsChecked == true ? VisibleBox.Text : MaskedBox.Password;
    private void UpdateOpenEnabled() => OpenButton.IsEnabled = !string.IsNullOrEmpty(CurrentPassword);
    private void Open_Click(object sender, RoutedEventArgs e) => Attempt();
    private void Attempt()
    {
        string password = CurrentPassword;
        if (string.IsNullOrEmpty(password)) return;
        bool ok;
        // An exception from the callback is treated as a wrong password.
        try { ok = _tryUnlock(password); }
        catch { ok = false; }
        if (ok)
        {
            Host?.Complete(true);
            return;
        }
        // Clearing still fires both change handlers, which call ClearError. The error is therefore
        // shown after the clearing, or it would be hidden at once.
        _suppressSync = true;
        MaskedBox.Clear();
        VisibleBox.Clear();
        _suppressSync = false;
        UpdateOpenEnabled();
        ShowError("That password didn't open this PDF. Try again.");
        (ShowToggle.IsChecked == true ? (UIElement)VisibleBox : MaskedBox).Focus();
    }
    private void Cancel_Click(object sender, RoutedEventArgs e) => Host?.Complete(false);
    private void ShowToggle_Checked(object sender, RoutedEventArgs e)
    {
        // The text is copied before the box is shown, and the caret is put at its end.
        _suppressSync = true; VisibleBox.Text = MaskedBox.Password; _suppressSync = false;
        ShowToggle.Content = "Hide";
        MaskedBox.Visibility = Visibility.Collapsed;
        VisibleBox.Visibility = Visibility.Visible;
        VisibleBox.Focus();
        VisibleBox.CaretIndex = VisibleBox.Text.Length;
    }
    private void ShowToggle_Unchecked(object sender, RoutedEventArgs e)
    {
        _suppressSync = true; MaskedBox.Password = VisibleBox.Text; _suppressSync = false;
        ShowToggle.Content = "Show";
        VisibleBox.Visibility = Visibility.Collapsed;
        MaskedBox.Visibility = Visibility.Visible;
        MaskedBox.Focus();
    }
    private void ShowError(string message)
    {
        ErrorText.Text = message;
        ErrorText.Visibility = Visibility.Visible;
    }
    private void ClearError()
    {
        // Does nothing unless an error is currently shown.
        if (ErrorText.Visibility != Visibility.Visible) return;
        ErrorText.Visibility = Visibility.Collapsed;
        ErrorText.Text = string.Empty;
    }
}
