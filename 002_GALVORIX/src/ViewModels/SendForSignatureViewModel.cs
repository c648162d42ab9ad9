using System.Text.RegularExpressions;
using GALVORIX.Services;
using GALVORIX.Services.Pdf;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace GALVORIX.ViewModels;

/// <summary>
/// Sends a prepared PDF out for signature and tracks it to completion.
/// The creator hands a PDF + the placed fields to galvoRix's server; the recipient
/// signs in a browser; we watch the session, reveal when it's signed, and bring the
/// finished PDF back. The server does the cryptography, so this client only assembles,
/// uploads, tracks, and pulls back. It never holds or derives a signing key.
///
/// Phases: Preparing (uploading + creating the session) -> Waiting / Opened / Signing
/// (watching) -> Signed (download the finished PDF) or Expired / Cancelled / Error.
/// </summary>
public sealed class SendForSignatureViewModel : ViewModelBase, IAsyncDisposable
{
    private readonly SignSessionClient _client;
    private readonly AnalyticsService? _analytics;
    private readonly BravelyAccount.Onboarding.OnboardingSignals? _signals;
    private readonly byte[] _pdfBytes;
    private readonly string _filename;
    private readonly int _pageCount;
    private readonly IReadOnlyList<SignField> _fields;
    private readonly string? _existingDocumentId;
    private readonly CancellationTokenSource _cts = new();

    private SignSessionSocket? _socket;
    private Task? _pollLoop;

    private string? _sessionId;
    private string _statusText = "Preparing your signing link…";
    private string? _errorText;
    private string? _signUrl;
    private string _recipientEmail = "";
    private string _sendMethod = "qr";
    private byte[]? _qrPng;
    private byte[]? _signedPdf;
    private bool _emailSent;
    private string? _emailNote;
    private bool _busy;
    private bool _disposed;
    private bool _signedHandled;
    private string? _uploadedDocumentId; // reused for an email re-issue, no re-upload

    // The final PDF's SHA-256 (lowercased hex) from the session-status result,
    // passed as the otherwise-optional ?sha256= on the signed download. Null
    // until learned, which fails the download closed.
    private string? _finalSha256;
    // The verified signer's name, normalized; surfaced as a trust cue only.
    private string? _signerName;

    // True once a post-signed download attempt has failed. The signature
    // itself succeeded and is durable; only the fetch of the finished copy failed.
    // Surfaced as SignedDownloadFailed so the UI can show an amber banner alongside
    // the green "Signed" state without revoking it.
    private bool _signedDownloadFailed;
    private int _signedDownloadFailures;
    private bool _autoReportedSignFailure;
    private const int SignFailureExhaustionThreshold = 3;

    // Non-PII diagnostics reasons for a send-for-signature failure.
    public const string SignSessionFailedReason = "sign_session_failed";
    public const string SignSessionCreateFailedReason = "sign_session_create_failed";

    // Live signing mirror: the recipient's stroke, redrawn for the creator.
    private IReadOnlyList<StrokePoint> _liveStroke = Array.Empty<StrokePoint>();

    /// <summary>Optional save-file sink (opens a save dialog at dest); null means none.</summary>
    public Func<string, Task<string?>>? SaveFileProvider { get; set; }

    /// <summary>Optional clipboard writer. Returns true on success; null means none.</summary>
    public Func<string, Task<bool>>? ClipboardProvider { get; set; }

    /// <summary>Raised when the flow should close (Done).</summary>
    public event Action? CloseRequested;

    public event Action<string?>? DiagnosticPhaseChanged;

    private string? DiagnosticPhase()
    {
        // A null phase clears the diagnostics phase. Preparing reports "creating" until a session
        // id exists. Signed reports "downloading" only while a fetch is running and no PDF is in
        // hand yet.
        return Phase switch
        {
            SendPhase.Preparing => _sessionId == null ? "creating" : "waiting",
            SendPhase.Waiting => "waiting",
            SendPhase.Opened => "opened",
            SendPhase.Signing => "signing",
            SendPhase.Signed => (_signedPdf == null && _busy) ? "downloading" : "signed",
            SendPhase.Expired => "expired",
            SendPhase.Cancelled => "cancelled",
            SendPhase.Error => "failed",
            _ => null,
        };
    }

    private void RaiseDiagnosticPhase() => DiagnosticPhaseChanged?.Invoke(DiagnosticPhase());

    /// <summary>
    /// Mirrors the recipient's signing stroke.
    /// </summary>
    public event Action<IReadOnlyList<StrokePoint>>? StrokeMirror;

    public SendForSignatureViewModel(
        SignSessionClient client,
        byte[] pdfBytes,
        string filename,
        int pageCount,
        IReadOnlyList<SignField> fields,
        AnalyticsService? analytics,
        BravelyAccount.Onboarding.OnboardingSignals? signals = null,
        string? existingDocumentId = null)
    {
        _client = client;
        _pdfBytes = pdfBytes;
        _filename = filename;
        _pageCount = pageCount;
        _fields = fields;
        _analytics = analytics;
        _signals = signals;
        _existingDocumentId = existingDocumentId;

        CopyLinkCommand = new RelayCommand(CopyLink, () => !string.IsNullOrEmpty(_signUrl));
        SendEmailCommand = new RelayCommand(SendEmailAsync, () => CanSendEmail);
        CancelSessionCommand = new RelayCommand(CancelAsync, () => CanCancel);
        // Saving is allowed only with a non-empty signed PDF in hand. Retry is allowed only while
        // Signed, with no PDF and no fetch running.
        SaveSignedCommand = new RelayCommand(SaveSignedAsync, () => Phase == SendPhase.Signed && _signedPdf is { Length: > 0 });
        RetryDownloadCommand = new RelayCommand(RetryDownloadAsync, () => Phase == SendPhase.Signed && _signedPdf == null && !_busy);
        CloseCommand = new RelayCommand(() => CloseRequested?.Invoke(), null);
    }

    public RelayCommand CopyLinkCommand { get; }
    public RelayCommand SendEmailCommand { get; }
    public RelayCommand CancelSessionCommand { get; }
    public RelayCommand SaveSignedCommand { get; }
    public RelayCommand RetryDownloadCommand { get; }
    public RelayCommand CloseCommand { get; }

    // ---------------------------------------------------------------- state

    public SendPhase Phase
    {
        get => _phase;
        private set
        {
            if (this.SetField(ref _phase, value, nameof(Phase)))
            {
                OnPropertyChanged(nameof(IsPreparing));
                OnPropertyChanged(nameof(IsLive));
                OnPropertyChanged(nameof(IsSigned));
                OnPropertyChanged(nameof(IsTerminalProblem));
                OnPropertyChanged(nameof(ShowShareSurface));
                OnPropertyChanged(nameof(CanSendEmail));
                OnPropertyChanged(nameof(CanCancel));
                OnPropertyChanged(nameof(ShowRetryDownload));
                OnPropertyChanged(nameof(ShowStrokeMirror));
                OnPropertyChanged(nameof(SignedByLine));
                OnPropertyChanged(nameof(IsVerified));
                RaiseCommandStates();
                RaiseDiagnosticPhase();
            }
        }
    }
    private SendPhase _phase = SendPhase.Preparing;

    public string SendMethod
    {
        get => _sendMethod;
        private set { if (this.SetField(ref _sendMethod, value, nameof(SendMethod))) { OnPropertyChanged(nameof(IsEmailMode)); } }
    }

    public bool IsEmailMode => _sendMethod == "email";

    public IReadOnlyList<StrokePoint> LiveStroke
    {
        get => _liveStroke;
        // A null stroke is stored as an empty list, so ShowStrokeMirror can always read Count.
        private set { _liveStroke = value ?? Array.Empty<StrokePoint>(); OnPropertyChanged(nameof(LiveStroke)); OnPropertyChanged(nameof(ShowStrokeMirror)); }
    }

    /// <summary>
    /// Outside Signing, the mirror shows only once a stroke has at least two points.
    /// </summary>
    public bool ShowStrokeMirror => IsLive && (Phase == SendPhase.Signing || _liveStroke.Count > 1);

    /// <summary>"Signed by &lt;name&gt;" on the Signed trust cue; null hides it.</summary>
    public string? SignedByLine => IsSigned && _signerName is { Length: > 0 } ? $"Signed by {_signerName}" : null;

    /// <summary>True only once the finished (verified) PDF is in hand.</summary>
    public bool IsVerified => IsSigned && _signedPdf is { Length: > 0 };

    /// <summary>Client-side email check; keeps Send gated and the path unchanged.</summary>
    public static bool IsValidEmail(string? value) => LooksLikeEmail(value);

    public bool IsPreparing => Phase == SendPhase.Preparing;
    public bool IsLive => Phase is SendPhase.Waiting or SendPhase.Opened or SendPhase.Signing;
    public bool IsSigned => Phase == SendPhase.Signed;
    public bool IsTerminalProblem => Phase is SendPhase.Expired or SendPhase.Cancelled or SendPhase.Error;
    public bool ShowRetryDownload => Phase == SendPhase.Signed && _signedPdf == null;

    /// <summary>
    /// True once the signature itself is durable but fetching the verified
    /// copy failed. UI shows an amber "retry download" banner
    /// alongside the green "Signed" state — distinguishing this from terminal
    /// errors. Cleared after a successful retry.
    /// </summary>
    public bool SignedDownloadFailed
    {
        get => _signedDownloadFailed;
        private set => this.SetField(ref _signedDownloadFailed, value, nameof(SignedDownloadFailed));
    }

    /// <summary>True while the session is live — the hosting view shows the share surface.</summary>
    public bool ShowShareSurface => Phase is SendPhase.Waiting or SendPhase.Opened or SendPhase.Signing;

    public string StatusText
    {
        get => _statusText;
        private set => this.SetField(ref _statusText, value, nameof(StatusText));
    }

    public string? ErrorText
    {
        get => _errorText;
        private set => this.SetField(ref _errorText, value, nameof(ErrorText));
    }

    /// <summary>The rasterized QR for the signing URL (PNG), or null until the session is created.</summary>
    public byte[]? QrPng
    {
        get => _qrPng;
        private set { if (this.SetField(ref _qrPng, value, nameof(QrPng))) { OnPropertyChanged(nameof(HasQr)); } }
    }

    public bool HasQr => _qrPng != null;

    /// <summary>The signing URL, for copying to the clipboard.</summary>
    public string? SignUrl
    {
        get => _signUrl;
        private set { if (this.SetField(ref _signUrl, value, nameof(SignUrl))) { OnPropertyChanged(nameof(HasSignUrl)); CopyLinkCommand.RaiseCanExecuteChanged(); } }
    }

    public bool HasSignUrl => !string.IsNullOrEmpty(_signUrl);

    /// <summary>The recipient's email, when sending via email.</summary>
    public string RecipientEmail
    {
        get => _recipientEmail;
        set { if (this.SetField(ref _recipientEmail, value, nameof(RecipientEmail))) { OnPropertyChanged(nameof(CanSendEmail)); SendEmailCommand.RaiseCanExecuteChanged(); } }
    }

    /// <summary>True once the invite email was delivered (email send method).</summary>
    public bool EmailSent
    {
        get => _emailSent;
        private set => this.SetField(ref _emailSent, value, nameof(EmailSent));
    }

    /// <summary>Plain-language note about the emailed invite (sent / couldn't send).</summary>
    public string? EmailNote
    {
        get => _emailNote;
        private set => this.SetField(ref _emailNote, value, nameof(EmailNote));
    }

    public bool CanSendEmail => ShowShareSurface && !_busy && LooksLikeEmail(_recipientEmail);
    public bool CanCancel => IsLive && !_busy;

    // -------------------------------------------------------------- start

    /// <summary>Upload, create the session, and start watching it (defaults to the QR + link path).</summary>
    public Task StartAsync() => StartAsync("qr", null);

    /// <summary>Upload, create the session, and start watching it via the chosen method.</summary>
    public async Task StartAsync(string method, string? recipientEmail)
    {
        // A valid email switches to the email path; anything else keeps QR + link.
        var email = method == "email" && LooksLikeEmail(recipientEmail) ? recipientEmail!.Trim() : null;
        SendMethod = email == null ? "qr" : "email";
        if (email != null) RecipientEmail = email;

        _analytics?.Track("send_for_signature_initiated", new Dictionary<string, object?>
        {
            ["field_count"] = _fields.Count, ["send_method"] = SendMethod,
        });

        // The stage is updated before each network call, so the failure log names the step that
        // threw.
        var stage = "upload_document"; // last known stage for the diagnostics classification
        try
        {
            var documentId = await EnsureUploadedAsync().ConfigureAwait(true);
            stage = "create_session";
            var session = await _client.CreateSessionAsync(documentId, _fields, SendMethod, email, null, _cts.Token).ConfigureAwait(true);

            _sessionId = session.SessionId;
            SignUrl = session.SignUrl;
            // The QR is rasterized at 256 before Phase goes to Waiting, so the share surface shows
            // with its code already present.
            QrPng = QrSvgRasterizer.Render(session.QrSvg, 256);

            Phase = SendPhase.Waiting;
            if (email != null)
            {
                var sent = session.Email?.Sent ?? false;
                EmailSent = sent;
                EmailNote = sent ? $"Link sent to {email}" : "We couldn't email the link right now. Share the link instead.";
                StatusText = "Waiting for them to sign…";
            }
            else
            {
                StatusText = "Scan the code or share the link. Waiting for them to sign…";
            }
            _signals?.Fire("first_send_for_signature");

            // Polling starts before the socket connects, so status is tracked even if the realtime
            // connection fails or is skipped.
            StartPolling();
            await StartRealtimeAsync(session.WsUrl, session.ChannelKey).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            // VM disposed; the UI is gone.
        }
        catch (SignApiException ex)
        {
            DiagnosticLogBuffer.Shared.Warn("sign-session", $"send_for_signature {stage} failed status={ex.StatusCode} server_error={LogRedaction.Redact(ex.ServerError)} cf_ray={ex.RequestId}", ex);
            AutoReportCreateFailure();
            FailWith(ex.Message);
        }
        catch (Exception ex)
        {
            DiagnosticLogBuffer.Shared.Warn("sign-session", $"send_for_signature {stage} failed_unexpected type={ex.GetType().FullName} message={LogRedaction.Redact(ex.Message)}", ex);
            AutoReportCreateFailure();
            FailWith("Couldn't create the signing request. Please try again.");
        }
    }

    /// <summary>
    /// Auto-report a pre-session create failure. Silent and best-effort
    /// (off the send path; never touches the user's flow), classified so they land
    /// under this reason with no user gesture.
    /// </summary>
    private static void AutoReportCreateFailure()
    {
        var diagnostics = DiagnosticsService.Shared;
        // With no diagnostics service, no report is sent. The upload runs off the UI path and its
        // errors are swallowed.
        if (diagnostics == null)
        {
            return;
        }

        _ = Task.Run(async () =>
        {
            try
            {
                await diagnostics.UploadAutoAsync(SignSessionCreateFailedReason).ConfigureAwait(false);
            }
            catch
            {
                // The diagnostics upload never surfaces to the user.
            }
        });
    }

    // ---------------------------------------------------------- realtime

    private async Task StartRealtimeAsync(string? wsUrl, string? channelKey)
    {
        if (string.IsNullOrWhiteSpace(wsUrl) || string.IsNullOrWhiteSpace(channelKey)) return;

        var socket = new SignSessionSocket(
            wsUrl!,
            channelKey!,
            ct => _sessionId is { } id ? _client.MintWsTicketAsync(id, ct) : Task.FromResult<WsTicket?>(null));

        socket.Opened += () => OnUi(() =>
        {
            if (Phase == SendPhase.Waiting)
            {
                Phase = SendPhase.Opened;
                StatusText = "They opened the document. Waiting for the signature…";
            }
        });
        socket.StrokePreview += pts => OnUi(() =>
        {
            if (Phase is SendPhase.Waiting or SendPhase.Opened)
            {
                Phase = SendPhase.Signing;
                StatusText = "They're signing…";
            }

            // Drive both the in-dialog panel and the hosting window's overlay.
            LiveStroke = pts;
            StrokeMirror?.Invoke(pts);
        });
        socket.SignerJoined += () => OnUi(() =>
        {
            if (Phase == SendPhase.Waiting)
            {
                StatusText = "They're connected. Waiting for them to open the document…";
            }
        });
        socket.SignerLeft += () => OnUi(() =>
        {
            // The signer left the channel WITHOUT signing. Do NOT flip to a terminal
            // Expired/Cancelled phase: that would stop polling and suppress the signed
            // auto-download. The server still owns the session; the status poll
            // resolves the real outcome. Treat a departure as a transient connection drop.
            if (Phase is SendPhase.Waiting or SendPhase.Opened or SendPhase.Signing)
            {
                StatusText = "Waiting for them to come back…";
            }
        });
        // Socket events can arrive on a background thread, so every handler is routed through OnUi
        // before it touches bound state.
        socket.Signed += () => OnUi(() => _ = OnSignedAsync());
        socket.Ended += reason => OnUi(() => OnChannelEnded(reason));
        // Protocol errors and closes are left alone on purpose; the 4s status poll stays the
        // authority on the outcome.
        socket.ProtocolError += _ => { };
        socket.Closed += _ => { };

        _socket = socket;
        await socket.ConnectAsync().ConfigureAwait(true);
    }

    // ------------------------------------------------------------ polling

    private void StartPolling()
    {
        _pollLoop = Task.Run(async () =>
        {
            while (!_cts.IsCancellationRequested)
            {
                // The id is read again on every pass, so after a session swap the loop polls the
                // new session without restarting.
                var id = _sessionId;
                if (id is null) break;

                // Poll every 4s; the same loop learns the terminal outcome.
                try { await Task.Delay(TimeSpan.FromSeconds(4), _cts.Token).ConfigureAwait(false); }
                catch (OperationCanceledException) { break; }

                // A 404 means the session is gone and ends the loop. Any other failure is logged
                // and retried on the next tick, so a flaky network never ends the session by
                // itself.
                SessionStatus status;
                try { status = await _client.GetStatusAsync(id, _cts.Token).ConfigureAwait(false); }
                catch (OperationCanceledException) { break; }
                catch (SignApiException ex) when (ex.StatusCode == 404)
                {
                    // The session is gone; let the product copy describe it, not HTTP.
                    OnUi(() => OnChannelEnded(null));
                    break;
                }
                catch (Exception ex)
                {
                    // Transient network errors don't end the session; try again next tick.
                    DiagnosticLogBuffer.Shared.Warn("sign-session", "status poll transient error: " + ex.Message, ex);
                    continue;
                }
                // A status fetched for a session that a re-issue has since swapped out belongs to
                // the old session and is dropped.
                if (id != _sessionId) continue;

                // The UI is updated before the break, so the terminal status still gets applied
                // even though the loop stops here.
                OnUi(() => ApplyPolledStatus(status));

                // The loop stops on the first terminal status. After that, only the download path
                // and the socket can move the dialog on.
                if (status.Status is "signed" or "cancelled" or "expired") break;
            }
        });
    }

    private void ApplyPolledStatus(SessionStatus status)
    {
        // Capture the final-PDF hash as soon as it appears, even before "signed".
        if (PdfHash.TryNormalizeSha256Hex(status.FinalSha256, out var sha))
        {
            _finalSha256 = sha;
        }
        // A blank or null name in a later status never wipes out a name already learned.
        _signerName = NormalizeSignerName(status.SignerName) ?? _signerName;
        OnPropertyChanged(nameof(SignedByLine));

        if (status.Status is "signed" or "cancelled" or "expired")
        {
            // The socket is told the session ended from the poll, so a later channel close isn't
            // handled as a fresh event.
            _socket?.MarkTerminalFromPoll();
        }

        switch (status.Status)
        {
            // The guards only let Phase move forward (Waiting -> Opened -> Signing). A late
            // "opened" poll never pulls Signing back to Opened.
            case "opened" when Phase == SendPhase.Waiting:
                Phase = SendPhase.Opened;
                StatusText = "They opened the document. Waiting for the signature…";
                break;
            case "signing" when Phase is SendPhase.Waiting or SendPhase.Opened:
                Phase = SendPhase.Signing;
                StatusText = "They're signing…";
                break;
            // _signedHandled makes "signed" run only once, whether it comes from the poll, the
            // socket, a channel end or a cancel race. The task is not awaited here.
            case "signed" when !_signedHandled:
                OnSignedAsync();
                break;
            // Cancelled and expired never override a signature already handled or an existing
            // terminal state.
            case "cancelled" when !_signedHandled && !IsTerminalProblem:
                Phase = SendPhase.Cancelled;
                StatusText = "This signing request was cancelled.";
                break;
            case "expired" when !_signedHandled && !IsTerminalProblem:
                Phase = SendPhase.Expired;
                StatusText = "This signing link expired before it was signed. Send a new one to try again.";
                break;
        }
    }

    private void OnChannelEnded(string? reason)
    {
        // After a channel end the socket is treated as terminal whatever the reason, so a later
        // close doesn't trigger the ended handling again.
        _socket?.MarkTerminalFromPoll();

        // "completed" is treated as signed; otherwise don't degrade an already-won
        // signed result or an existing terminal state into a miss.
        if (string.Equals(reason, "completed", StringComparison.OrdinalIgnoreCase))
        {
            OnSignedAsync();
            return;
        }
        if (Phase == SendPhase.Signed || _signedHandled || IsTerminalProblem)
        {
            return;
        }
        if (string.Equals(reason, "cancelled", StringComparison.OrdinalIgnoreCase))
        {
            Phase = SendPhase.Cancelled;
            StatusText = "This signing request was cancelled.";
            return;
        }
        // "expired", null, or anything that ended the channel without completing.
        Phase = SendPhase.Expired;
        StatusText = "This signing link expired before it was signed. Send a new one to try again.";
    }

    private async Task OnSignedAsync()
    {
        // Setting the flag before the first await stops a socket Signed and a polled "signed" from
        // both starting a download.
        if (_signedHandled || _sessionId == null) return;
        _signedHandled = true;

        // Phase goes to Signed before the download begins and never returns to Error, so a failed
        // fetch keeps the green Signed state.
        Phase = SendPhase.Signed;
        await DownloadSignedInternalAsync(true).ConfigureAwait(true);
    }

    /// <summary>
    /// Fetch the server-signed PDF after the signature has landed. The
    /// signature is already persisted server-side, so a download failure is recoverable
    /// — we keep the session Phase as Signed and set <see cref="SignedDownloadFailed"/>
    /// rather than flipping to a terminal Error that would hide the "Signed" UI. The
    /// user can retry via the Retry button calling this again.
    ///
    /// When <paramref name="autoRetryToExhaustion"/> is true (the post-sign auto path),
    /// a failed fetch is retried a few times with backoff before settling into the
    /// amber retry banner rather than stopping after one attempt.
    /// </summary>
    private async Task DownloadSignedInternalAsync(bool autoRetryToExhaustion = false)
    {
        if (_sessionId is null) return;

        StatusText = "Signed. Downloading the completed document…";
        SignedDownloadFailed = false;
        Busy = true;
        RaiseDiagnosticPhase();

        // The auto path after signing makes 3 attempts with a 2s wait before each retry (about 4s
        // of waiting in all). A manual Retry makes 1 attempt.
        var attempts = autoRetryToExhaustion ? 3 : 1;
        try
        {
            for (var attempt = 1; attempt <= attempts; attempt++)
            {
                if (attempt > 1)
                {
                    try { await Task.Delay(TimeSpan.FromSeconds(2), _cts.Token).ConfigureAwait(true); }
                    catch (OperationCanceledException) { return; }
                }

                try
                {
                    // The hash is cleared first so each attempt needs a fresh hash from this
                    // status call. A stale value is never sent as ?sha256=.
                    _finalSha256 = null;
                    var status = await _client.GetStatusAsync(_sessionId, _cts.Token).ConfigureAwait(true);
                    _signerName = NormalizeSignerName(status.SignerName) ?? _signerName;
                    if (PdfHash.TryNormalizeSha256Hex(status.FinalSha256, out var sha))
                    {
                        _finalSha256 = sha;
                    }

                    // With no hash, the attempt is failed before any download request. A status
                    // code of 0 marks this as a local failure, not a server reply.
                    if (string.IsNullOrWhiteSpace(_finalSha256))
                    {
                        throw new SignApiException(
                            "Waiting for the document's verification hash.",
                            0,
                            null,
                            null);
                    }

                    var pdf = await _client.DownloadSignedAsync(_sessionId, _finalSha256, _cts.Token).ConfigureAwait(true);
                    _signedPdf = pdf;

                    OnPropertyChanged(nameof(IsVerified));
                    OnPropertyChanged(nameof(SignedByLine));
                    SignedDownloadFailed = false;
                    _signedDownloadFailures = 0;
                    StatusText = SignedStatusText();
                    _analytics?.Track("document_signed_remotely", new Dictionary<string, object?> { ["field_count"] = _fields.Count });
                    return;
                }
                catch (OperationCanceledException)
                {
                    return;
                }
                catch
                {
                    SignedDownloadFailed = true;
                    // The counter only resets after a successful download, so failures add up
                    // across auto and manual attempts. Example: 3 auto failures reach the
                    // threshold of 3 at once, while a manual-only path reaches it on its third
                    // failed Retry.
                    _signedDownloadFailures++;
                    StatusText = "Signed — we're having trouble fetching the verified copy. Your signed document is safe.";
                }
            }

            // This is reached only when every attempt failed. The success and cancel paths return
            // before it.
            MaybeAutoReportSignFailure();
        }
        finally
        {
            // Busy is cleared in finally so Retry becomes available again, since Retry's gate
            // needs !_busy, even after a cancel or an early return.
            Busy = false;
            OnPropertyChanged(nameof(ShowRetryDownload));
            SaveSignedCommand.RaiseCanExecuteChanged();
            RetryDownloadCommand.RaiseCanExecuteChanged();
            RaiseDiagnosticPhase();
        }
    }

    private void MaybeAutoReportSignFailure()
    {
        // At most one sign-failure report is sent per dialog. The flag is set only when a
        // diagnostics service exists, so with none, a later failure can still report once one
        // appears.
        if (_autoReportedSignFailure)
        {
            return;
        }
        if (_signedDownloadFailures < SignFailureExhaustionThreshold)
        {
            return;
        }

        var diagnostics = DiagnosticsService.Shared;
        if (diagnostics == null)
        {
            return;
        }

        _autoReportedSignFailure = true;
        _ = Task.Run(async () =>
        {
            try
            {
                await diagnostics.UploadAutoAsync(SignSessionFailedReason).ConfigureAwait(false);
            }
            catch
            {
                // The diagnostics upload never surfaces to the user.
            }
        });
    }

    private Task RetryDownloadAsync()
    {
        // This repeats the command's gate, because RetryDownloadCommand can run from a stale
        // CanExecute state.
        if (Phase != SendPhase.Signed || _signedPdf is { Length: > 0 })
        {
            return Task.CompletedTask;
        }
        return DownloadSignedInternalAsync();
    }

    // ------------------------------------------------------------ actions

    private async Task CopyLink()
    {
        if (string.IsNullOrEmpty(_signUrl) || ClipboardProvider == null) return;
        var ok = await ClipboardProvider(_signUrl).ConfigureAwait(true);
        // On a clipboard failure the current status is left as it was.
        StatusText = ok ? "Link copied. Share it however you like." : StatusText;
    }

    /// <summary>Re-issue the link to the entered recipient and email it.</summary>
    private async Task SendEmailAsync()
    {
        var id = _sessionId;
        if (id is null || !LooksLikeEmail(_recipientEmail)) return;
        Busy = true; EmailNote = null;
        try
        {
            // The server emails a fresh signing link in a new session; swap to it,
            // cancelling the prior live session so it isn't orphaned.
            var session = await _client.CreateSessionAsync(await EnsureUploadedAsync().ConfigureAwait(true), _fields, "email", _recipientEmail.Trim(), null, _cts.Token).ConfigureAwait(true);
            // If the swap fails, it has already set EmailNote and revoked the new session, so
            // EmailSent and the analytics are skipped.
            if (!await SwapSessionAsync(session).ConfigureAwait(true)) return;
            var sent = session.Email?.Sent ?? false;
            EmailSent = sent;
            EmailNote = sent ? $"Invite sent to {_recipientEmail.Trim()}." : "We couldn't email the invite right now. Share the link or QR instead.";
            StatusText = "Waiting for them to sign…";
            _analytics?.Track("send_for_signature_initiated", new Dictionary<string, object?> { ["send_method"] = "email", ["email_sent"] = sent });
            _signals?.Fire("first_send_for_signature");
        }
        catch (OperationCanceledException) { }
        catch (SignApiException ex) { EmailNote = ex.Message; }
        catch (Exception) { EmailNote = "We couldn't email the invite right now. Share the link or QR instead."; }
        finally { Busy = false; }
    }

    /// <summary>
    /// Ensure the source PDF lives on the server as a document, uploading it once and reusing
    /// the result (a re-issue doesn't re-upload). The "reuse the document" path.
    /// </summary>
    private async Task<string> EnsureUploadedAsync()
    {
        // Once an id is cached, later calls make no network request.
        if (!string.IsNullOrEmpty(_uploadedDocumentId))
        {
            return _uploadedDocumentId!;
        }
        if (!string.IsNullOrEmpty(_existingDocumentId))
        {
            // For an existing document the bytes are updated in place and the same id is kept, not
            // a new upload.
            await _client.UpdateDocumentAsync(_existingDocumentId!, _pdfBytes, _filename, _pageCount, _cts.Token).ConfigureAwait(true);
            _uploadedDocumentId = _existingDocumentId;
            return _uploadedDocumentId!;
        }

        _uploadedDocumentId = await _client.UploadDocumentAsync(_pdfBytes, _filename, _pageCount, _cts.Token).ConfigureAwait(true);
        return _uploadedDocumentId!;
    }

    /// <summary>
    /// Adopts a replacement session after cancelling its predecessor, so
    /// the prior session doesn't linger as a second in-progress one. Returns false and
    /// revokes the new session if the prior was already signed or couldn't be cancelled,
    /// so the caller surfaces a message instead of orphaning the new session.
    /// </summary>
    private async Task<bool> SwapSessionAsync(CreateSessionResult session)
    {
        var priorSessionId = _sessionId;
        // Cancelling only happens when a different prior session exists. If the server hands back
        // the same id, no cancel is sent.
        if (!string.IsNullOrEmpty(priorSessionId) && priorSessionId != session.SessionId)
        {
            var prior = await _client.CancelWithOutcomeAsync(priorSessionId!, _cts.Token).ConfigureAwait(true);
            // If the prior session was already signed, it is kept and its signed result is shown.
            // The new session is revoked so it doesn't stay open.
            if (prior == CancelOutcome.AlreadySigned)
            {
                // The prior link was already signed: keep the prior session, surface
                // the signed outcome, and revoke the new session server-side so it
                // can't orphan.
                _sessionId = priorSessionId;
                EmailNote = "That document was already signed.";
                _ = OnSignedAsync();
                RevokeOrphanedSession(session.SessionId, priorSessionId);
                return false;
            }
            // If the cancel failed, the prior session is still live, so the new one is revoked and
            // the old link stays in use. Any other outcome goes on to adopt the new session.
            if (prior == CancelOutcome.TransportError)
            {
                RevokeOrphanedSession(session.SessionId, priorSessionId);
                EmailNote = "We couldn't switch the signing link just now. The existing link is still active. Try again.";
                return false;
            }
        }

        // Tear down the prior socket before adopting the new session so its channel
        // ended/disconnect events can't drive UI transitions through the new state.
        if (_socket is not null)
        {
            // The old socket is disposed before _sessionId changes, so its late events and ticket
            // requests can't act on the new session.
            await _socket.DisposeAsync().ConfigureAwait(true);
        }
        _socket = null;

        _sessionId = session.SessionId;
        SignUrl = session.SignUrl;
        QrPng = QrSvgRasterizer.Render(session.QrSvg, 256);
        // The new link hasn't been opened yet, so a live phase goes back to Waiting, as does the
        // Cancelled or Expired that the prior session's own cancel brought while it was awaited
        // (re-issue runs only from a live phase). Signed is left unchanged, and polling that a
        // terminal status of the prior session stopped starts again.
        if (Phase is SendPhase.Opened or SendPhase.Signing or SendPhase.Cancelled or SendPhase.Expired)
        {
            Phase = SendPhase.Waiting;
        }
        if (_pollLoop is { IsCompleted: true }) StartPolling();
        await StartRealtimeAsync(session.WsUrl, session.ChannelKey).ConfigureAwait(true);
        return true;
    }

    private void RevokeOrphanedSession(string orphanId, string keepId)
    {
        // An empty orphan id is skipped, as is the session being kept, so the surviving session is
        // never cancelled.
        if (string.IsNullOrEmpty(orphanId) || orphanId == keepId)
        {
            return;
        }

        try
        {
            // The cancel is not awaited. The catch only covers a synchronous throw, so a later
            // failure of the task is never seen here.
            _ = _client.CancelWithOutcomeAsync(orphanId, _cts.Token);
        }
        catch
        {
            // Best-effort fire-and-forget cancel.
        }
    }

    private async Task CancelAsync()
    {
        var id = _sessionId;
        // With no session there is nothing to cancel server-side, so Cancel just closes the
        // dialog.
        if (id is null) { CloseRequested?.Invoke(); return; }

        Busy = true;
        try
        {
            // Release the recipient already signing so their view reflects the cancel;
            // the server cancel below is the authoritative effect.
            if (_socket != null)
            {
                await _socket.SendCancelAsync().ConfigureAwait(true);
            }

            await _client.CancelAsync(id, _cts.Token).ConfigureAwait(true);
            Phase = SendPhase.Cancelled;
            StatusText = "Signing request cancelled.";
        }
        catch (OperationCanceledException) { }
        catch (SignApiException ex) when (ex.StatusCode == 409)
        {
            // Lost the race: the recipient signed before the cancel landed. Honor it
            // because the signature is what counts.
            _ = OnSignedAsync();
        }
        catch (Exception)
        {
            // Phase stays live so Cancel can be tried again.
            StatusText = "We couldn't cancel the request just now. It's still active. Try Cancel request again.";
        }
        finally { Busy = false; }
    }

    private async Task SaveSignedAsync()
    {
        if (_signedPdf is not { Length: > 0 } || SaveFileProvider == null) return;

        // Example: "contract.pdf" gives a suggested name of "contract-signed.pdf".
        var suggested = (Path.GetFileNameWithoutExtension(_filename) ?? "document") + "-signed.pdf";
        var dest = await SaveFileProvider(suggested).ConfigureAwait(true);
        if (string.IsNullOrEmpty(dest)) return;
        try
        {
            await PdfSigningService.WriteAtomicAsync(dest, _signedPdf, _cts.Token).ConfigureAwait(true);
            StatusText = $"Saved to {Path.GetFileName(dest)}.";
        }
        catch (Exception)
        {
            StatusText = "Couldn't save the file. Try a different location.";
        }
    }

    /// <summary>Trims a signer name for display; treats a blank or textual "null" as absent.</summary>
    public static string? NormalizeSignerName(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        var trimmed = raw!.Trim();
        // A literal "null" in any letter case counts as no name, so the "Signed by" line is
        // hidden.
        return trimmed.Equals("null", StringComparison.OrdinalIgnoreCase) ? null : trimmed;
    }

    private string SignedStatusText()
    {
        var signedSentence = _signerName is { Length: > 0 } ? $"{_signerName} signed your document." : "Your document was signed.";
        return $"{signedSentence} The completed document includes a Certificate of Completion.";
    }

    /// <summary>
    /// Raised when the "view its history" affordance is activated.
    /// The hosting view closes this dialog and opens History
    /// filtered to this document.
    /// </summary>
    public event Action? ViewHistoryRequested;

    public void RequestViewHistory()
    {
        ViewHistoryRequested?.Invoke();
    }

    private bool Busy
    {
        get => _busy;
        set
        {
            if (this.SetField(ref _busy, value, nameof(Busy)))
            {
                OnPropertyChanged(nameof(CanSendEmail));
                OnPropertyChanged(nameof(CanCancel));
                RaiseCommandStates();
            }
        }
    }

    private void FailWith(string message)
    {
        Phase = SendPhase.Error;
        ErrorText = message;
        StatusText = message;
    }

    private void RaiseCommandStates()
    {
        CopyLinkCommand.RaiseCanExecuteChanged();
        SendEmailCommand.RaiseCanExecuteChanged();
        CancelSessionCommand.RaiseCanExecuteChanged();
        SaveSignedCommand.RaiseCanExecuteChanged();
        RetryDownloadCommand.RaiseCanExecuteChanged();
    }

    private static void OnUi(Action action)
    {
        // Handlers run inline when already on the UI thread and are posted otherwise, so order is
        // kept for events raised on the UI thread.
        if (BravelyAccountGtk.UiDispatcher.IsOnUiThread) action();
        else BravelyAccountGtk.UiDispatcher.Post(action);
    }

    private static bool LooksLikeEmail(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return false;
        s = s.Trim();
        var at = s.IndexOf('@');
        return at > 0 && at < s.Length - 1 && s.IndexOf('.', at) > at;
    }

    // ------------------------------------------------------------ teardown

    public async ValueTask DisposeAsync()
    {
        if (_disposed) return;
        _disposed = true;
        // The phase listener gets null on teardown, so the host can clear any phase it showed for
        // this flow.
        DiagnosticPhaseChanged?.Invoke(null);
        // Cancelling first stops the poll delay and any in-flight requests, so the awaits below
        // finish quickly.
        try { _cts.Cancel(); } catch { }
        if (_socket is not null) await _socket.DisposeAsync().ConfigureAwait(false);
        // The poll loop is awaited before the token source is disposed, because the loop still
        // reads _cts.
        try { if (_pollLoop is not null) await _pollLoop.ConfigureAwait(false); } catch { }
        _cts.Dispose();
    }
}
