/*
 * A native secondary window that hosts one document workspace. It takes its size from a reference
 * window and stacks an optional top bar above a DocumentWorkspaceView. Focusing it makes its
 * workspace the front one, and key presses are caught first and passed to DocumentWindowKeys.
 * Closing happens in two passes: the first close request is held while every document in the
 * workspace closes asynchronously. If all of them leave, CloseSoon sets _closing and closes on
 * idle. That second request retires the view and the workspace and raises Closed.
 */
using GALVORIX.Services;
using GALVORIX.Tabs;

namespace GALVORIX.Gtk;

using Gtk = global::Gtk;

internal sealed class DocumentWindow : Gtk.ApplicationWindow
{
    private readonly AppDocuments _documents;
    private readonly DocumentWorkspace<DocumentSession> _workspace;
    private readonly DocumentWorkspaceView _view;
    private bool _closing;
    private bool _asking;

    public DocumentWindow(Gtk.Application app, AppDocuments documents, DocumentWorkspace<DocumentSession> workspace, Gtk.Window? like, Gtk.Widget? top,
        Action<DocumentSession, GalvorixPdfView>? viewBuilt)
        : base()
    {
        _documents = documents;
        _workspace = workspace;
        Application = app;
        Title = "GALVORIX";
        AddCssClass("galvorix-root");

        var width = 0;
        var height = 0;
        // Copies the reference window's size; an exception leaves 0, and 0 or less falls back
        // below, so no reference window gives 1180 by 800.
        try
        {
            if (like != null)
            {
                width = like.GetWidth();
                height = like.GetHeight();
            }
        }
        catch
        {
        }

        SetDefaultSize(width > 0 ? width : 1180, height > 0 ? height : 800);

        var frame = BravelyAccountGtk.GtkUi.Box(Gtk.Orientation.Vertical, 0);
        frame.Hexpand = true;
        frame.Vexpand = true;
        if (top != null)
            frame.Append(top);
        _view = new DocumentWorkspaceView(documents, workspace, () => this, viewBuilt);
        frame.Append(_view);
        SetChild(frame);

        var focus = Gtk.EventControllerFocus.New();
        focus.OnEnter += (_, _) => _documents.Windows.SetFront(_workspace);
        AddController(focus);

        var keys = Gtk.EventControllerKey.New();
        // The capture phase lets window shortcuts run before focused child widgets can consume the
        // key.
        keys.SetPropagationPhase(Gtk.PropagationPhase.Capture);
        keys.OnKeyPressed += (_, args) => DocumentWindowKeys.Handle(_view, args.Keyval, args.State);
        AddController(keys);

        OnCloseRequest += (_, _) => CloseRequested();
    }

    public DocumentWorkspace<DocumentSession> Workspace => _workspace;

    public DocumentWorkspaceView View => _view;

    public event Action<DocumentWindow>? Closed;

    private bool CloseRequested()
    {
        // Only the close issued by CloseSoon gets here; returning false lets GTK actually close
        // the window.
        if (_closing)
        {
            _view.Retire();
            _documents.Windows.Retire(_workspace);
            Closed?.Invoke(this);
            return false;
        }
        if (_asking)
            return true;
        _asking = true;
        BravelyAccountGtk.UiDispatcher.Post(async () =>
        {
            bool allLeft;
            try
            {
                allLeft = await _workspace.CloseEveryDocumentAsync().ConfigureAwait(true);
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                // The close machinery failed, not an answer; the window stays open.
                DiagnosticLogBuffer.Shared.Warn("tabs", "Closing a document window's documents failed; the window stays.", ex);
                allLeft = false;
            }
            finally
            {
                // Reset even when closing fails, so a later close request can try again.
                _asking = false;
            }
            if (allLeft)
                CloseSoon();
        });
        return true;
    }

    /// <summary>Closes this window once its documents have left it, deferred off the current iteration so the close-request machinery unwinds first.</summary>
    public void CloseSoon()
    {
        if (_closing)
            return;
        _closing = true;
        GLib.Functions.IdleAdd(200, () =>
        {
            try { Close(); } catch { }
            // Returning false runs this idle callback once.
            return false;
        });
    }
}
