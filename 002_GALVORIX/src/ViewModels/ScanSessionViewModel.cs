/*
 * Drives a phone-scan session for a window. StartAsync creates the session through the client,
 * shows its link and QR image, opens a socket whose events are posted to the UI dispatcher, and
 * starts a thread-pool poll loop as a fallback. Both paths end in HandleUploadedAsync, which the
 * _uploadHandled flag lets download only once, or in HandleEnded. Cancelling, failing and
 * receiving set a terminal Phase, and the window reacts to CloseRequested and DocumentReady.
 * DisposeAsync cancels the shared token source that the network calls and the poll delay observe,
 * then tears down the socket and waits for the poll loop.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using GALVORIX.Services;
using GALVORIX.Services.Pdf;
using BravelyAccountGtk;

namespace GALVORIX.ViewModels;

/// <summary>
/// UI state for the phone-scan lifecycle. The window
/// observes these properties and Commands; the ViewModel owns the channel client
/// and the poll fallback, and surfaces a downloaded PDF through
/// <see cref="DocumentReady"/> for the window to open.
/// </summary>
public sealed class ScanSessionViewModel : ViewModelBase, IAsyncDisposable
{
    private readonly ScanSessionClient _client;
    private readonly AnalyticsService? _analytics;
    /// <summary>
    /// Shared by creation, polling and download, and cancelled only in DisposeAsync, which is why
    /// those paths treat OperationCanceledException as the window closing.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    private ScanSessionSocket? _socket;
    private Task? _pollLoop;
    private string? _sessionId;
    private string? _scanUrl;
    private bool _disposed;
    /// <summary>
    /// Set before the download awaits, so whichever of the socket and poll notifications comes
    /// second is ignored; cleared again if the download throws.
    /// </summary>
    private bool _uploadHandled;
    /// <summary>
    /// Initialised here without the setter, because the setter calls CancelSessionCommand, which is
    /// null until the constructor assigns it.
    /// </summary>
    private ScanPhase _phase = ScanPhase.Preparing;
    private string _statusText = "Preparing your scan link…";
    private string? _errorText;
    private byte[]? _qrPng;
    private bool _busy;

    public ScanSessionViewModel(
        ScanSessionClient client,
        AnalyticsService? analytics,
        string? targetLine = null)
    {
        _client = client ?? throw new ArgumentNullException(nameof(client));
        _analytics = analytics;
        TargetLine = targetLine;
        // Enabled only once a scan URL exists; the ScanUrl setter raises CanExecuteChanged, so the
        // button updates when StartAsync assigns the URL.
        CopyLinkCommand = new RelayCommand(
            CopyLink,
            () => !string.IsNullOrEmpty(_scanUrl));
        CancelSessionCommand = new RelayCommand(
            CancelAsync,
            () => CanCancel);
        CloseCommand = new RelayCommand(() => CloseRequested?.Invoke());
    }

    public event Action? CloseRequested;
    /// <summary>The uploaded document, ready to open in a new window.</summary>
    public event Action<byte[], string>? DocumentReady;

    /// <summary>Window supplies a clipboard setter (the window owns the GDK surface).</summary>
    public Func<string, Task<bool>>? ClipboardProvider { get; set; }

    public ScanPhase Phase
    {
        get => _phase;
        private set
        {
            // The derived flags and the cancel command depend on the phase, so bound views are
            // told to re-read them whenever it actually changes.
            if (SetField(ref _phase, value))
            {
                OnPropertyChanged(nameof(IsWaiting));
                OnPropertyChanged(nameof(IsTerminal));
                OnPropertyChanged(nameof(CanCancel));
                CancelSessionCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public string StatusText
    {
        get => _statusText;
        private set => SetField(ref _statusText, value);
    }

    public string? ErrorText
    {
        get => _errorText;
        private set
        {
            if (SetField(ref _errorText, value))
            {
                OnPropertyChanged(nameof(HasError));
            }
        }
    }

    public bool HasError => !string.IsNullOrEmpty(_errorText);

    public byte[]? QrPng
    {
        get => _qrPng;
        private set
        {
            if (SetField(ref _qrPng, value))
            {
                OnPropertyChanged(nameof(HasQr));
            }
        }
    }

    public bool HasQr => _qrPng is not null;

    public string? TargetLine { get; }

    public bool IsClosed => _disposed;

    public string? ScanUrl
    {
        get => _scanUrl;
        private set
        {
            if (SetField(ref _scanUrl, value))
            {
                CopyLinkCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public bool IsWaiting => Phase is ScanPhase.Waiting or ScanPhase.Opened;

    public bool IsTerminal => Phase is ScanPhase.Received or ScanPhase.Cancelled
        or ScanPhase.Expired or ScanPhase.Error;

    /// <summary>The user may cancel while the session is live (Waiting/Opened).</summary>
    public bool CanCancel => Phase is ScanPhase.Waiting or ScanPhase.Opened && !_busy;

    public RelayCommand CopyLinkCommand { get; }
    public RelayCommand CancelSessionCommand { get; }
    public RelayCommand CloseCommand { get; }

    public async Task StartAsync()
    {
        if (_disposed)
        {
            return;
        }

        Phase = ScanPhase.Preparing;
        StatusText = "Preparing your scan link…";
        _analytics?.Track("scan_session_started");

        try
        {
            var created = await _client.CreateSessionAsync(_cts.Token).ConfigureAwait(true);
            _sessionId = created.SessionId;
            ScanUrl = created.ScanUrl;
            QrPng = QrSvgRasterizer.Render(created.QrSvg, 256);
            Phase = ScanPhase.Waiting;
            StatusText = "Scan the code with your phone, then take photos of your document.";

            _socket = new ScanSessionSocket(created.WsUrl, created.ChannelKey);
            // Socket events may arrive on another thread, so each handler posts its work to the UI
            // dispatcher before touching bound state.
            _socket.Opened += () => UiDispatcher.Post(() =>
            {
                // Only a Waiting session moves to Opened, so a late connect event cannot override
                // a terminal or error phase.
                if (_phase == ScanPhase.Waiting)
                {
                    Phase = ScanPhase.Opened;
                    StatusText = "Your phone is connected. Take photos, then tap Done on your phone.";
                }
            });
            _socket.Uploaded += (docId, sha) =>
                UiDispatcher.Post(() => _ = HandleUploadedAsync(docId, sha));
            _socket.Ended += reason => UiDispatcher.Post(() => HandleEnded(reason));
            _socket.Closed += _ => { /* socket is transient; poll continues */ };

            await _socket.ConnectAsync().ConfigureAwait(true);
            // Started only after the socket connects; if session creation or ConnectAsync throws,
            // no poll loop runs.
            _pollLoop = Task.Run(PollLoopAsync);
        }
        catch (OperationCanceledException)
        {
            // user closed the window
        }
        catch (SignApiException ex)
        {
            Fail(ex.Message);
        }
        catch (Exception ex)
        {
            DiagnosticLogBuffer.Shared.Warn("scan", $"scan session start failed: {ex.Message}", ex);
            Fail("Couldn't start the scan. Please try again.");
        }
    }

    /// <summary>
    /// Poll fallback: survives dropped WebSockets — every 5 s,
    /// read the session until it completes or the user closes.
    /// </summary>
    private async Task PollLoopAsync()
    {
        // Copied to a local so the loop keeps polling the session it started with.
        var sessionId = _sessionId;
        if (string.IsNullOrEmpty(sessionId))
        {
            return;
        }

        while (!_cts.IsCancellationRequested && !_uploadHandled)
        {
            try
            {
                // Runs off the UI thread; the delay throws OperationCanceledException once _cts is
                // cancelled, which ends the loop.
                await Task.Delay(TimeSpan.FromSeconds(5), _cts.Token).ConfigureAwait(false);
                // Re-checked after the wait because the socket path may have handled the upload,
                // or the window may have closed, in the meantime.
                if (_cts.IsCancellationRequested || _uploadHandled)
                {
                    return;
                }

                var status = await _client.GetStatusAsync(sessionId, _cts.Token)
                    .ConfigureAwait(false);
                // Any other status, or an "uploaded" status without a document id, falls through,
                // and the loop polls again after another 5 s.
                switch (status.Status)
                {
                    case "uploaded" when !string.IsNullOrEmpty(status.DocumentId):
                        // State changes are marshalled back to the UI thread, and the loop returns
                        // after the handler whatever its outcome.
                        await UiDispatcher.InvokeAsync(() =>
                            HandleUploadedAsync(status.DocumentId, status.Sha256));
                        return;
                    case "expired":
                    case "cancelled":
                        await UiDispatcher.InvokeAsync(() => HandleEnded(status.Status));
                        return;
                }
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (Exception ex)
            {
                // Transient poll failure — keep the fallback loop alive.
                DiagnosticLogBuffer.Shared.Warn("scan", $"status poll transient error: {ex.Message}", ex);
            }
        }
    }

    /// <summary>
    /// Download the uploaded PDF once (race between channel and poll is guarded
    /// by <see cref="_uploadHandled"/>), then raise <see cref="DocumentReady"/>.
    /// </summary>
    private async Task HandleUploadedAsync(string documentId, string? expectedSha256 = null)
    {
        // Both callers reach this method through UiDispatcher, and the flag is set before the
        // first await, so a second notification arriving during the download returns here instead
        // of starting another one.
        if (_uploadHandled || _disposed || string.IsNullOrEmpty(documentId))
        {
            return;
        }

        _uploadHandled = true;
        _busy = true;
        // CanCancel depends on _busy as well as Phase, so it must be re-announced by hand while
        // the download runs.
        OnPropertyChanged(nameof(CanCancel));
        CancelSessionCommand.RaiseCanExecuteChanged();
        StatusText = "Bringing your scan over…";
        try
        {
            var downloadClock = System.Diagnostics.Stopwatch.StartNew();
            var bytes = await _client.DownloadDocumentAsync(documentId, expectedSha256, _cts.Token)
                .ConfigureAwait(true);
            DiagnosticLogBuffer.Shared.Info(
                "scan",
                $"scan_downloaded bytes={(bytes?.Length ?? 0)} ms={downloadClock.ElapsedMilliseconds}");
            // Null or zero-length content counts as a failed scan and leads to the error phase
            // instead of DocumentReady.
            if (bytes is { Length: > 0 })
            {
                Phase = ScanPhase.Received;
                StatusText = "Scan received.";
                _analytics?.Track("scan_session_completed");
                // The document is handed over before CloseRequested, so the window can open it
                // before this one closes.
                DocumentReady?.Invoke(bytes, "Scan.pdf");
                CloseRequested?.Invoke();
            }
            else
            {
                Fail("Your scan didn't come through. Please try again.");
            }
        }
        catch (OperationCanceledException)
        {
            // window closed mid-download
        }
        catch (Exception ex)
        {
            DiagnosticLogBuffer.Shared.Warn("scan", $"HandleUploadedAsync download failed: {ex.Message}", ex);
            // Clearing the flag lets a later socket Uploaded event start the download again; the
            // error phase is shown meanwhile.
            _uploadHandled = false;
            Fail("Couldn't bring your scan over. Please try again.");
        }
        finally
        {
            _busy = false;
            OnPropertyChanged(nameof(CanCancel));
            CancelSessionCommand.RaiseCanExecuteChanged();
        }
    }

    private void HandleEnded(string? reason)
    {
        // Ignored once an upload is in progress or done, or once the phase is terminal, so an end
        // notice cannot replace Received, Cancelled or Error.
        if (_uploadHandled || IsTerminal)
        {
            return;
        }

        // Every reason, including "cancelled" from the poll loop, shows the expired state.
        Phase = ScanPhase.Expired;
        StatusText = "This scan link expired. Start a new scan when you're ready.";
        _analytics?.Track("scan_session_expired");
    }

    private async Task CancelAsync()
    {
        // Without a session id nothing exists on the server to cancel, so the window just closes.
        if (string.IsNullOrEmpty(_sessionId))
        {
            Phase = ScanPhase.Cancelled;
            CloseRequested?.Invoke();
            return;
        }

        Phase = ScanPhase.Cancelled;
        StatusText = "Scan cancelled.";
        try
        {
            if (_socket is not null)
            {
                await _socket.SendCancelAsync().ConfigureAwait(true);
            }
            // Uses CancellationToken.None so the server cancel is still sent even after
            // DisposeAsync has cancelled _cts.
            await _client.CancelAsync(_sessionId!, CancellationToken.None).ConfigureAwait(true);
        }
        catch
        {
            // best effort — the session times out server-side anyway
        }
        _analytics?.Track("scan_session_cancelled");
        CloseRequested?.Invoke();
    }

    private async Task CopyLink()
    {
        if (string.IsNullOrEmpty(_scanUrl) || ClipboardProvider is null)
        {
            return;
        }

        var ok = await ClipboardProvider(_scanUrl).ConfigureAwait(true);
        // The provider's result decides the status line, and resuming on the captured context
        // keeps this update on the caller's thread.
        StatusText = ok ? "Link copied. Open it on your phone." : "Couldn't copy the link.";
    }

    private void Fail(string message)
    {
        // Error is a terminal phase, so later end notices are ignored and CanCancel turns false.
        Phase = ScanPhase.Error;
        ErrorText = message;
        StatusText = message;
    }

    public async ValueTask DisposeAsync()
    {
        if (_disposed)
        {
            return;
        }

        // Set first so a second DisposeAsync returns immediately and StartAsync and
        // HandleUploadedAsync stop at their guards.
        _disposed = true;
        try
        {
            // Cancelling first ends the poll delay and any in-flight request before the socket and
            // the loop are awaited.
            _cts.Cancel();
        }
        catch
        {
            // already cancelled
        }

        if (_socket is not null)
        {
            await _socket.DisposeAsync().ConfigureAwait(false);
        }

        try
        {
            if (_pollLoop is not null)
            {
                await _pollLoop.ConfigureAwait(false);
            }
        }
        catch
        {
            // poll loop cooperatively cancelled via _cts
        }

        // Disposed last, after the poll loop has finished, since the loop reads the token until it
        // exits.
        _cts.Dispose();
    }
}
