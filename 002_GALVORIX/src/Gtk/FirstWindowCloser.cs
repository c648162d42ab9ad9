using GALVORIX.Services;
using GALVORIX.Tabs;

namespace GALVORIX.Gtk;

using Gtk = global::Gtk;

/// <summary>
/// Answers the primary window's close. While another document window is shown, closing the
/// primary window closes its documents and then steps it aside; otherwise unsaved work is
/// asked about before the application quits.
/// </summary>
internal sealed class FirstWindowCloser
{
    private readonly Gtk.Window _window;
    private readonly Func<AppDocuments?> _documents;
    private readonly Func<DocumentWindowsPresenter?> _presenter;
    private readonly Func<bool> _showsProductSurface;
    /// <summary>Everything that must happen once the close is answered, while the window is still open.</summary>
    private readonly Action _closing;
    private bool _questionUp;
    private bool _answered;

    public FirstWindowCloser(
        Gtk.Window window,
        Func<AppDocuments?> documents,
        Func<DocumentWindowsPresenter?> presenter,
        Func<bool> showsProductSurface,
        Action closing)
    {
        _window = window;
        _documents = documents;
        _presenter = presenter;
        _showsProductSurface = showsProductSurface;
        _closing = closing;
    }

    /// <summary>True on the way to quitting the application, so the primary window's close quits instead of stepping aside.</summary>
    public bool QuittingApp { get; set; }

    /// <returns>True to hold the close while the question is asked; false once answered.</returns>
    public bool CloseRequested()
    {
        // Once answered, or before the documents exist, the close goes straight through.
        if (!_answered && _documents() is { } documents)
        {
            // Stepping aside applies only when not quitting, the product surface is shown and some
            // other document window is visible.
            var closesThisWindowOnly = !QuittingApp
                && _showsProductSurface()
                && _presenter() is { } presenter
                && presenter.AnyVisible;
            if (closesThisWindowOnly || documents.HasUnsavedOrLiveEdits)
            {
                if (_questionUp)
                    return true;
                // Set before posting, so a repeated close while the question is up is held without
                // a second question.
                _questionUp = true;
                BravelyAccountGtk.UiDispatcher.Post(async () =>
                {
                    if (closesThisWindowOnly)
                    {
                        bool atLastTab;
                        try
                        {
                            atLastTab = await documents.Windows.Primary.CloseEveryDocumentAsync().ConfigureAwait(true);
                        }
                        catch (Exception ex) when (ex is not OutOfMemoryException)
                        {
                            DiagnosticLogBuffer.Shared.Warn("document", $"close_window_failed exception={ex.GetType().FullName}", ex);
                            atLastTab = false;
                        }
                        finally
                        {
                            _questionUp = false;
                        }
                        // Steps aside only when every document actually left the primary
                        // workspace; a cancel keeps the window as it is.
                        if (atLastTab)
                            StepAside(documents);
                        return;
                    }
                    bool quit;
                    try
                    {
                        quit = await documents.ConfirmQuitAsync().ConfigureAwait(true);
                    }
                    catch (Exception ex) when (ex is not OutOfMemoryException)
                    {
                        // A quit question that fails still ends the app, after flushing each draft still open.
                        DiagnosticLogBuffer.Shared.Warn("document", $"quit_question_failed exception={ex.GetType().FullName}", ex);
                        try
                        {
                            await documents.FlushEveryDraftAsync().ConfigureAwait(true);
                        }
                        catch
                        {
                        }
                        quit = true;
                    }
                    finally
                    {
                        _questionUp = false;
                    }
                    // Cancel, or the user backed out some other way: the first window stays open with everything still unsaved.
                    if (!quit)
                    {
                        // Backing out of the quit also drops the quitting state, so a later close
                        // may step aside again.
                        QuittingApp = false;
                        return;
                    }
                    CloseWithoutAsking();
                });
                return true;
            }
        }
        // Runs only on a close that goes through: unanswered with nothing unsaved, or already
        // answered.
        _closing();
        _documents()?.EndEveryDocumentHistoryForQuit();
        _presenter()?.CloseAll();
        return false;
    }

    /// <summary>Closes the first window for certain, used once the close is answered; lets a deferred close through the close-request machinery.</summary>
    public void CloseWithoutAsking()
    {
        // Lets the next CloseRequested skip straight to the closing steps.
        _answered = true;
        try { _window.Close(); } catch { }
    }

    private void StepAside(AppDocuments documents)
    {
        var presenter = _presenter();
        // With no other window shown, the primary window has nothing to step aside for: it closes.
        if (presenter is null || !presenter.AnyVisible)
        {
            CloseWithoutAsking();
            return;
        }
        // The model is told the primary workspace is hidden before the native window hides.
        documents.Windows.WindowHidden(documents.Windows.Primary);
        _window.SetVisible(false);
    }

    /// <summary>Catches the situation where the primary window stood aside and the last other window then closed.</summary>
    public void OtherWindowClosed()
    {
        // Only a hidden, not yet answered primary window needs to follow the last other window
        // out.
        if (_window.Visible || _answered)
            return;
        var presenter = _presenter();
        if (presenter is null || presenter.Windows.Count > 0)
            return;
        // Marked answered first, so the deferred close passes straight through CloseRequested.
        _answered = true;
        GLib.Functions.IdleAdd(200, () =>
        {
            try { _window.Close(); } catch { }
            return false;
        });
    }
}
