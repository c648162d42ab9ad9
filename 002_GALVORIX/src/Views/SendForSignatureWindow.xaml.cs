using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using GALVORIX.Services;
using GALVORIX.Services.Pdf;
using GALVORIX.Services.Signing;

namespace GALVORIX.Views
{
    /// <summary>
    /// Realtime remote signing. Opens a sign-session socket as the editor; the signer's strokes are
    /// relayed via <c>stroke_preview</c> so this window can mirror them live, and the same socket
    /// carries the lifecycle (<c>opened</c>, <c>signer_joined</c>, <c>signed</c>, <c>expired</c>, …).
    /// A 4s <c>GetSignStatus</c> poll is the fallback for missed events. When the realtime socket is
    /// down the polling timer is the only update source.
    /// </summary>
    public partial class SendForSignatureWindow : Window
    {
        private readonly string _sourcePdfPath;
        private readonly int _pageCount;
        private readonly List<SignField> _fields;
        private readonly MagicSigningClient _client = new(null);
        private readonly CancellationTokenSource _lifetimeCts = new();
        private readonly DispatcherTimer _pollTimer;   // 4s GetSignStatus fallback
        private readonly DispatcherTimer _expiryTimer; // 1s local countdown (labels only)

        private SignSessionSocket? _socket;
        private string? _sessionId;
        private string? _channelKey;
        private string? _wsUrl;
        private string? _signUrl;
        private string _sendMethod = "qr";
        private DateTimeOffset? _expiresAt;
        private byte[]? _signedPdf;
        private string _suggestedSignedName = "document-signed.pdf";
        private SignSessionStatus? _certificateStatus;
        private bool _terminal;
        private bool _signing;

        /// <summary>Set when the user clicks "Retry" — the caller re-opens the Send window when this is set.</summary>
        public bool WantsRestart { get; private set; }

        /// <summary>Set when the user clicks "Cancel request". Read by the Closed handler to decide
        /// whether to fire a best-effort cancel so the session doesn't sit open until TTL.</summary>
        private bool _cancelRequested;

        /// <summary>True while "Send for email" is re-creating the session (cancel old QR, create new
        /// one addressed to the recipient). Suppresses the late-update paths that would otherwise
        /// mistake the local socket teardown for an expiry, so the re-created flow stays Waiting.</summary>
        private bool _recreating;

        /// <summary>Serializes the "Remind"/"Send for email" action so a double-click never re-fires.</summary>
        private bool _recreateInFlight;

        /// <summary>
        /// The single <see cref="Polyline"/> we draw mirror strokes into. Rebuilt on each
        /// <c>stroke_preview</c> with the last <see cref="MaxMirrorPoints"/> points. Re-using one
        /// polyline + setting <see cref="Polyline.Points"/> avoids allocating shapes per point.
        /// </summary>
        private Polyline? _mirrorPolyline;
        private const int MaxMirrorPoints = 4000;

        public SendForSignatureWindow(string sourcePdfPath, int pageCount, List<SignField> fields)
        {
            InitializeComponent();
            _sourcePdfPath = sourcePdfPath;
            _pageCount = pageCount;
            _fields = fields;
            // For example, "contract.pdf" gives "contract-signed.pdf". The same name is used for
            // Save and for the temp copy opened by Open.
            _suggestedSignedName = System.IO.Path.GetFileNameWithoutExtension(sourcePdfPath) + "-signed.pdf";

            // 4s polling fallback. Tick handles network errors gracefully and keeps polling —
            // timer doesn't stop on transient failures.
            _pollTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(4) };
            // An async lambda on Tick has no caller to observe failures. PollOnceAsync catches
            // every exception itself, so the timer keeps ticking.
            _pollTimer.Tick += async (_, _) => await PollOnceAsync();
            _expiryTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _expiryTimer.Tick += (_, _) => UpdateExpiryCountdown();
            Loaded += async (_, _) => await StartAsync();
            Closed += async (_, _) => await CleanupAsync();
        }

        // ---------- Startup ----------

        private async Task StartAsync()
        {
            SetStatus("Preparing your document…", StatusKind.Pending);
            // Cancel stays disabled until a session id exists, because there is nothing to cancel
            // before then.
            CancelButton.IsEnabled = false;

            // Sign-in is handled here, in this window.
            if (!ActivationService.Instance.HasValidSession)
            {
                SetStatus("Signing you in…", StatusKind.Pending);
                ActivationResult signInResult = await ActivationService.Instance
                    .EnsureSignedInAsync("send_for_signature").ConfigureAwait(true);
                if (!signInResult.IsSuccess)
                {
                    // This check relies on the enum order: every value from ServiceError through
                    // ServiceUnavailable counts as retryable, as does NetworkError.
                    bool retryable = signInResult.Type == ActivationResultType.NetworkError
                        || (signInResult.Type >= ActivationResultType.ServiceError
                            && signInResult.Type <= ActivationResultType.ServiceUnavailable);
                    ShowEnded(
                        "Sign-in needed",
                        "Sign in with your Bravely Account to send a document for signature.",
                        allowRetry: retryable);
                    return;
                }
            }

            try
            {
                SetStatus("Preparing your document…", StatusKind.Pending);
                DiagnosticState.SetSignSessionPhase("creating");
                UploadedDocument uploaded = await _client
                    .UploadDocumentAsync(_sourcePdfPath, _pageCount, _lifetimeCts.Token).ConfigureAwait(true);

                // Always QR mode: the signer is sent a QR code (and a link below it that can be
                // copied and pasted anywhere). "Send for email" is a separate action on the screen
                // that cancels this session and re-creates it addressed to the typed recipient.
                var createReq = new CreateSignSessionRequest
                {
                    DocumentId = uploaded.Id,
                    Fields = _fields,
                    SendMethod = "qr",
                };
                CreateSignSessionResponse session = await _client
                    .CreateSessionAsync(createReq, _lifetimeCts.Token).ConfigureAwait(true);

                _sessionId = session.SessionId;
                _channelKey = session.ChannelKey;
                _wsUrl = session.WsUrl;
                _signUrl = session.SignUrl;
                _sendMethod = "qr";
                _expiresAt = session.ExpiresAtUtc;

                AnalyticsService.Instance.TrackSendForSignatureInitiated(0);

                ShowShareUi(session);
                SetStatus("Waiting for the signer to open it…", StatusKind.Waiting);
                DiagnosticState.SetSignSessionPhase("waiting");
                CancelButton.IsEnabled = true;

                // Realtime socket first; polling timer stays as a 4s safety net for dropped
                // sockets / missed events.
                await ConnectRealtimeAsync().ConfigureAwait(true);

                // The timers start only after the connect attempt has returned. Events that arrive
                // from the socket meanwhile update the UI directly.
                _pollTimer.Start();
                _expiryTimer.Start();
            }
            catch (OperationCanceledException) { /* window closed */ }
            catch (MagicSigningException ex) when (ex.StatusCode == 402)
            {
                ShowEnded("GALVORIX Pro required", ex.Message, allowRetry: false);
            }
            catch (MagicSigningException ex)
            {
                // Status 0 is treated like a 5xx, so the user is offered Retry.
                bool transient = ex.StatusCode >= 500 || ex.StatusCode == 0;
                ShowEnded("We couldn't start the request", ex.Message, allowRetry: transient);
            }
            catch (Exception ex)
            {
                DiagnosticLogBuffer.Shared.Error("sign", $"sign_start failed: {ex.GetType().Name}: {LogRedaction.Redact(ex.Message)}");
                ShowEnded("We couldn't start the request",
                    "Something went wrong preparing this signing request. Please try again.",
                    allowRetry: true);
            }
        }

        private void SetQrImage(string? signUrl, string? qrSvg)
        {
            // Prefer a natively rendered bitmap of the sign URL; fall back to the server SVG.
            ImageSource? image = QrCodeRenderer.RenderFromUrl(signUrl, quietZonePixels: 8)
                ?? QrSvgRenderer.Render(qrSvg);
            QrImage.Source = image;
            // If both QR renderers return null, the image is left empty and the copyable link
            // below is the only way to share.
            QrFallbackText.Visibility = image == null ? Visibility.Visible : Visibility.Collapsed;
            if (image == null)
                DiagnosticLogBuffer.Shared.Warn("sign",
                    "SetQrImage: native + SVG QR render both failed; showing link-only hint.");
        }

        private void ShowShareUi(CreateSignSessionResponse session)
        {
            SharePanel.Visibility = Visibility.Visible;
            SigningPanel.Visibility = Visibility.Collapsed;
            DonePanel.Visibility = Visibility.Collapsed;
            EndedPanel.Visibility = Visibility.Collapsed;
            StrokeCanvas.Children.Clear();
            _mirrorPolyline = null;

            SetQrImage(session.SignUrl, session.QrSvg);
            LinkBox.Text = session.SignUrl;
            UpdateExpiryCountdown();
        }

        // ---------- Realtime sign channel ----------

        private async Task ConnectRealtimeAsync()
        {
            // Without a socket URL and channel key no socket is created, and the 4s poll becomes
            // the only update source.
            if (string.IsNullOrWhiteSpace(_wsUrl) || string.IsNullOrWhiteSpace(_channelKey)) return;

            // Capture _sessionId locally so the ticket closure doesn't reach into mutable state at
            // mint time.
            string sid = _sessionId!;
            _socket = new SignSessionSocket(
                wsUrl: _wsUrl!,
                channelKey: _channelKey!,
                // Mint a ticket right before each connect. Returning null falls the socket back to
                // the legacy auth.
                mintTicket: async ct =>
                {
                    // A null ticket makes the socket fall back to the legacy auth. A missing id
                    // therefore never blocks the connection.
                    if (string.IsNullOrWhiteSpace(sid)) return null;
                    try { return await _client.MintWsTicketAsync(sid, ct).ConfigureAwait(false); }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception e)
                    {
                        // Not fatal — the socket falls back to the legacy auth.
                        DiagnosticLogBuffer.Shared.Warn("sign", $"ws_ticket_mint failed (legacy fallback): {e.GetType().Name}");
                        return null;
                    }
                },
                runOnUi: RunOnUi);

            _socket.Ready += () => SetOfflineHint(show: false);
            _socket.SignerJoined += () =>
            {
                SetOfflineHint(show: false);
                SetStatus("The signer connected…", StatusKind.Waiting);
            };
            _socket.Opened += OnOpened;
            _socket.StrokePreview += OnStrokePreview;
            _socket.Signed += async () => await OnSignedAsync();
            _socket.SignerLeft += () =>
            {
                // Reverting to Waiting is skipped once signing has started, so the mirror view
                // stays visible.
                if (!_terminal && !_signing) SetStatus("Waiting for the signer to open it…", StatusKind.Waiting);
            };
            _socket.Expired += OnChannelExpired;
            _socket.ProtocolError += err =>
                DiagnosticLogBuffer.Shared.Warn("sign", $"sign_channel protocol_error: {LogRedaction.Redact(err ?? "")}");
            _socket.Disconnected += () =>
            {
                DiagnosticLogBuffer.Shared.Warn("sign", "sign_channel disconnected — relying on status poll");
                // Only a hint is shown. The poll keeps running, so a signature can still be picked
                // up.
                if (!_terminal) SetOfflineHint(show: true, "Live updates paused — reconnecting…");
            };
            _socket.ReconnectExhausted += () =>
            {
                DiagnosticLogBuffer.Shared.Warn("sign", "sign_channel reconnect_exhausted — status poll continues");
                if (!_terminal) SetOfflineHint(show: true, "Live updates offline — still checking for the signature.");
            };

            await _socket.ConnectAsync(_lifetimeCts.Token).ConfigureAwait(true);
        }

        private void OnOpened()
        {
            if (_terminal) return;
            SetOfflineHint(show: false);
            SetStatus("The signer opened the document…", StatusKind.Active);
            DiagnosticState.SetSignSessionPhase("opened");
            SubheadText.Text = "They've opened it. The signature will appear here as it's drawn.";
        }

        /// <summary>
        /// The first <c>stroke_preview</c> frame also switches into the sign view, so the user sees
        /// the canvas even if no <c>opened</c> frame arrived.
        /// </summary>
        private void OnStrokePreview(IReadOnlyList<StrokePoint> strokes)
        {
            if (_terminal) return;
            EnterSigningView();
            DrawStroke(strokes);
        }

        private void EnterSigningView()
        {
            if (_signing) return;
            _signing = true;
            SetStatus("They're signing…", StatusKind.Active);
            DiagnosticState.SetSignSessionPhase("signing");
            SharePanel.Visibility = Visibility.Collapsed;
            SigningPanel.Visibility = Visibility.Visible;
        }

        private void DrawStroke(IReadOnlyList<StrokePoint> strokes)
        {
            // A single point cannot form a segment, so frames with fewer than two points are
            // ignored and the polyline keeps whatever it last drew.
            if (strokes.Count < 2) return;
            // ActualWidth is 0 until the canvas has been laid out. The fallback matches the
            // 360x200 size declared in XAML, so normalized points still land in the right place on
            // an early frame.
            double w = StrokeCanvas.ActualWidth > 0 ? StrokeCanvas.ActualWidth : 360;
            double h = StrokeCanvas.ActualHeight > 0 ? StrokeCanvas.ActualHeight : 200;

            if (_mirrorPolyline == null)
            {
                _mirrorPolyline = new Polyline
                {
                    Stroke = new SolidColorBrush(Color.FromRgb(0x0A, 0x0A, 0x0A)),
                    StrokeThickness = 2.4,
                    StrokeLineJoin = PenLineJoin.Round,
                    StrokeStartLineCap = PenLineCap.Round,
                    StrokeEndLineCap = PenLineCap.Round,
                };
                // Clears anything left on the canvas so the reused polyline is the only child.
                StrokeCanvas.Children.Clear();
                StrokeCanvas.Children.Add(_mirrorPolyline);
            }

            // Take the last MaxMirrorPoints points and feed them into the polyline. Everything
            // outside the tail is intentionally dropped — capping the PointCollection caps
            // worst-case layout time regardless of how long the signer's stroke runs.
            int take = Math.Min(strokes.Count, MaxMirrorPoints);
            // Keeps only the newest points. For example, 5000 incoming points give skip=1000 and
            // take=4000, so indices 1000..4999 are drawn. With 300 points, skip is 0 and all of
            // them are drawn.
            int skip = strokes.Count > MaxMirrorPoints ? strokes.Count - MaxMirrorPoints : 0;
            var pc = new PointCollection(take);
            for (int i = skip; i < strokes.Count; i++)
                pc.Add(new Point(strokes[i].X * w, strokes[i].Y * h));
            // Each frame replaces the whole point set rather than appending to it, so the drawing
            // always matches the latest frame's list.
            _mirrorPolyline.Points = pc;
        }

        // ---------- Poll fallback ----------

        private async Task PollOnceAsync()
        {
            // Once terminal, or before a session exists, ticks do nothing.
            if (_terminal || string.IsNullOrWhiteSpace(_sessionId)) return;
            try
            {
                SignSessionStatus status = await _client.GetStatusAsync(_sessionId!, _lifetimeCts.Token).ConfigureAwait(true);
                switch (status.Status)
                {
                    case "opened":
                        // Already signing: nothing to update.
                        if (!_signing) OnOpened();
                        break;
                    case "signing":
                        EnterSigningView();
                        break;
                    case "signed":
                        await OnSignedAsync().ConfigureAwait(true);
                        break;
                    case "expired":
                        // `expired` and `cancelled` both go through OnChannelExpired, so the
                        // terminal and recreate guards apply to the poll as well.
                        OnChannelExpired("expired");
                        break;
                    case "cancelled":
                        OnChannelExpired("cancelled");
                        break;
                    // "pending" — still waiting, keep polling.
                }
            }
            catch (OperationCanceledException) { }
            catch (MagicSigningException ex) when (ex.StatusCode is 401 or 403)
            {
                // 401 and 403 end the flow without Retry, while 404 offers a new request.
                ShowEnded("Sign-in needed", ex.Message, allowRetry: false);
            }
            catch (MagicSigningException ex) when (ex.StatusCode == 404)
            {
                ShowEnded("This request has ended", "This signing request is no longer available. Start a new request to try again.", allowRetry: true);
            }
            catch (Exception ex)
            {
                // Network blip — keep polling, surface nothing terminal yet.
                DiagnosticLogBuffer.Shared.Warn("sign", $"sign_poll failed (will retry): {ex.GetType().Name}");
            }
        }

        private async Task OnSignedAsync()
        {
            // Idempotency: the realtime event and the 4s poll can both land `signed`; the first call
            // wins and the second is a no-op so we don't download twice.
            if (_terminal) return;
            // Local suppression while "Send for email" is re-creating the session: cancelling the old
            // QR can deliver a stale `signed` frame, and its background download would flip the
            // window to Done under the user even though a new email-addressed link is now live.
            if (_recreating) return;
            // The terminal flag is set before the first await. A second `signed` from the poll or
            // the socket therefore returns at the guard above instead of starting a parallel
            // download.
            _terminal = true;
            _pollTimer.Stop();
            _expiryTimer.Stop();
            _socket?.StopReconnecting();
            SetOfflineHint(show: false);

            SetStatus("Signed", StatusKind.Done);
            SharePanel.Visibility = Visibility.Collapsed;
            SigningPanel.Visibility = Visibility.Collapsed;
            EndedPanel.Visibility = Visibility.Collapsed;
            DonePanel.Visibility = Visibility.Visible;
            // No "Verified" badge yet — we show it only once DownloadAndVerifySignedAsync has
            // actually succeeded. Until then the panel reads "Fetching the signed document…".
            VerifiedBadge.Visibility = Visibility.Collapsed;
            ViewCertificateButton.Visibility = Visibility.Collapsed;
            DoneTitle.Text = "Fetching the signed document…";
            DiagnosticState.SetSignSessionPhase("downloading");

            // Disable save until the bytes are actually here. Each attempt re-fetches status before
            // downloading. No modal for transient failures; only a fully-exhausted download
            // surfaces, and then as a panel-state ("Retry") rather than a blocking dialog.
            SaveSignedButton.IsEnabled = false;
            OpenSignedButton.IsEnabled = false;
            CancelButton.IsEnabled = false;

            // Six attempts means at most five back-off waits. No wait follows the last failure.
            const int maxAttempts = 6;
            var rng = new Random();
            Exception? lastError = null;
            for (int attempt = 1; attempt <= maxAttempts; attempt++)
            {
                try
                {
                    // Status and download use CancellationToken.None, so a request that has
                    // started is not aborted. Closing the window stops the loop only at the
                    // back-off delay, which uses the lifetime token.
                    SignSessionStatus status = await _client.GetStatusAsync(_sessionId!, CancellationToken.None).ConfigureAwait(true);
                    // The status is kept for the "View certificate" dialog. It is stored before
                    // the download, so a later Retry save also refreshes it.
                    _certificateStatus = status;
                    byte[] bytes = await _client.DownloadAndVerifySignedAsync(_sessionId!, CancellationToken.None).ConfigureAwait(true);
                    _signedPdf = bytes;

                    DoneTitle.Text = "Signed";
                    SaveSignedButton.Content = "Save signed PDF";
                    ViewHistoryButton.Visibility = Visibility.Collapsed;
                    // The badge means "the bytes the user is about to save have been verified" —
                    // not merely "we received some bytes".
                    VerifiedBadge.Visibility = Visibility.Visible;
                    ViewCertificateButton.Visibility = Visibility.Visible;
                    DiagnosticState.SetSignSessionPhase("signed");
                    SaveSignedButton.IsEnabled = true;
                    OpenSignedButton.IsEnabled = true;
                    return;
                }
                catch (Exception ex)
                {
                    lastError = ex;
                    DiagnosticLogBuffer.Shared.Warn("sign",
                        $"download_signed failed attempt={attempt}/{maxAttempts}: {ex.GetType().Name}");
                    if (attempt < maxAttempts)
                    {
                        DoneTitle.Text = "We couldn't verify this signed document — retrying…";
                        // The delay grows with the attempt number through
                        // SignProtocol.ReconnectDelay. A single Random instance is reused across
                        // attempts rather than recreated each time.
                        var delay = SignProtocol.ReconnectDelay(attempt, rng);
                        try { await Task.Delay(delay, _lifetimeCts.Token).ConfigureAwait(true); }
                        catch (OperationCanceledException) { return; }
                        catch (ObjectDisposedException) { return; }
                    }
                }
            }

            // Exhausted — UI panel-state failure, no modal. Open stays disabled (we don't have
            // verified bytes) but the user can hit Retry on Save.
            DiagnosticState.SetSignSessionPhase("failed");
            // The title stays "Signed" because the signing itself completed. Only fetching the
            // verified copy failed.
            DoneTitle.Text = "Signed";
            DoneSubtitle.Text = "We're having trouble fetching the verified copy. Your signed document is safe.";
            // With no verified bytes in _signedPdf, clicking this button runs
            // RetryDownloadAndSaveAsync instead of saving.
            SaveSignedButton.Content = "Retry";
            SaveSignedButton.IsEnabled = true;
            OpenSignedButton.IsEnabled = false;
            ViewHistoryButton.Visibility = Visibility.Visible;
            DiagnosticLogBuffer.Shared.Error("sign",
                $"download_signed exhausted after {maxAttempts} attempts: {lastError?.GetType().Name ?? "unknown"}");
            // The upload is started and not awaited, so the window does not wait on it.
            GALVORIX.Services.DiagnosticUploader.Instance.UploadAutoAsync("sign_session_failed", CancellationToken.None);
        }

        /// <summary>
        /// Channel end:
        ///   <b>completed</b> — fetch the signed bytes
        ///   <b>cancelled</b> — "Request cancelled"
        ///   anything else    — "This link expired"
        /// </summary>
        private void OnChannelExpired(string reason)
        {
            if (_terminal) return;
            // Locally suppressed while re-creating this session ("Send for email"): the cancel of
            // the old QR can race a late stale frame off the realtime channel, and turning that
            // into a terminal "This link expired" panel would break the window mid-recreate.
            if (_recreating) return;
            if (string.Equals(reason, "completed", StringComparison.OrdinalIgnoreCase))
            {
                // The task is discarded. OnSignedAsync catches failures inside its retry loop, and
                // its own terminal guard makes a repeat call harmless.
                _ = OnSignedAsync();
                return;
            }
            if (string.Equals(reason, "cancelled", StringComparison.OrdinalIgnoreCase))
            {
                DiagnosticState.SetSignSessionPhase("cancelled");
                ShowEnded("Request cancelled", "This signing request was cancelled.", allowRetry: true);
                return;
            }
            DiagnosticState.SetSignSessionPhase("expired");
            ShowEnded("This link expired", "The secure link timed out before it was signed. Start a new request to try again.", allowRetry: true);
        }

        private void ViewHistory_Click(object sender, RoutedEventArgs e)
        {
            var window = new HistoryWindow { Owner = this };
            window.ShowDialog();
        }

        // ---------- Share actions ----------

        private void Copy_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(_signUrl)) return;
            try
            {
                Clipboard.SetText(_signUrl);
                CopyButton.Content = "Copied";
                // Each click starts its own 2s timer, which stops itself after restoring the
                // label.
                var revert = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
                revert.Tick += (_, _) => { CopyButton.Content = "Copy"; revert.Stop(); };
                revert.Start();
            }
            catch (Exception ex)
            {
                DiagnosticLogBuffer.Shared.Warn("sign", $"clipboard_copy failed: {ex.GetType().Name}");
            }
        }

        private void EmailBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                // Enter goes through the same handler, so the same in-flight guard applies.
                SendEmail_Click(sender, e);
            }
        }

        private async void SendEmail_Click(object sender, RoutedEventArgs e)
        {
            if (_terminal || string.IsNullOrWhiteSpace(_sessionId)) return;
            // Serialize: a double-click must not fire two Remind calls or re-create twice.
            if (_recreateInFlight) return;
            string email = EmailBox.Text?.Trim() ?? "";
            if (!LooksLikeEmail(email))
            {
                ShowEmailFeedback("Enter a valid email address.", ok: false);
                return;
            }

            EmailButton.IsEnabled = false;
            ShowEmailFeedback("Sending…", ok: true);
            _recreateInFlight = true;
            try
            {
                // In email mode the same button acts as "Remind" and keeps the session rather than
                // recreating it.
                if (_sendMethod == "email")
                {
                    // Already an email session: this is the "Remind" action — email the same recipient
                    // again, which also refreshes the link expiry here.
                    RemindResponse result = await _client.RemindAsync(_sessionId!, _lifetimeCts.Token).ConfigureAwait(true);
                    if (result.ExpiresAt.HasValue)
                        _expiresAt = DateTimeOffset.FromUnixTimeSeconds(result.ExpiresAt.Value);
                    if (result.Email?.Sent == true)
                        ShowEmailFeedback($"Sent to {email}. The link here was refreshed.", ok: true);
                    else
                        ShowEmailFeedback("Email couldn't be sent right now. Share the link or QR code above instead.", ok: false);
                    UpdateExpiryCountdown();
                    return;
                }

                // The session is on QR and the user wants the signer invited by email instead:
                // cancel this session and create the recipient-addressed one.
                await RecreateAsEmailAsync(email).ConfigureAwait(true);
            }
            catch (MagicSigningException ex)
            {
                ShowEmailFeedback(ex.Message, ok: false);
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                DiagnosticLogBuffer.Shared.Warn("sign", $"send_email failed: {ex.GetType().Name}");
                ShowEmailFeedback("Email couldn't be sent. Share the link or QR code instead.", ok: false);
            }
            finally
            {
                _recreateInFlight = false;
                // The recreate may have ended the session; only re-enable if still open.
                if (!_terminal) EmailButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// Cancel-then-create: tears down the current QR session (so the QR/link the user already
        /// shared stop working) and replaces it with a recipient-addressed session. The new
        /// link/QR replace the ones on screen.
        /// </summary>
        private async Task RecreateAsEmailAsync(string email)
        {
            string? oldSessionId = _sessionId;
            if (string.IsNullOrWhiteSpace(oldSessionId)) return;

            const string cancelFailedMessage =
                "Couldn't replace the QR link just now, so it may still be active. Check your connection and try again.";

            // The flag is raised before the old socket is torn down. Any frame the teardown
            // produces hits the `_recreating` guards in OnSignedAsync and OnChannelExpired. The
            // finally block always lowers it again.
            _recreating = true;
            try
            {
                // Drop the old socket first so its expiry/cancel frames can't land mid-recreate.
                if (_socket is not null)
                {
                    // This tells the signer over the old socket first. A failure here is only
                    // logged, because the HTTP cancel below is what decides whether to continue.
                    try { await _socket.SendCancelAsync().ConfigureAwait(true); }
                    catch (OperationCanceledException) { throw; } // let the caller's handler absorb it
                    catch (Exception e) { DiagnosticLogBuffer.Shared.Warn("sign", $"recreate: old_socket cancel_send failed: {e.GetType().Name}"); }
                    try { await _socket.DisposeAsync().ConfigureAwait(true); }
                    catch (Exception e) { DiagnosticLogBuffer.Shared.Warn("sign", $"recreate: old_socket dispose failed: {e.GetType().Name}"); }
                    // The socket is cleared so that CleanupAsync and ConnectRealtimeAsync never
                    // touch the disposed instance.
                    _socket = null;
                }

                // Only AlreadySigned, TransportError and AuthRequired stop the recreate. Every
                // other outcome, including NotFound, continues to create the email session.
                switch (await _client.CancelAsync(oldSessionId!, _lifetimeCts.Token).ConfigureAwait(true))
                {
                    case CancelOutcome.AlreadySigned:
                        // Signer finished between our last poll and this cancel — don't create a new
                        // session; download and show the signed document instead.
                        _recreating = false;
                        ShowEmailFeedback("This document was just signed — fetching it now.", ok: true);
                        await OnSignedAsync().ConfigureAwait(true);
                        return;
                    case CancelOutcome.TransportError:
                    case CancelOutcome.AuthRequired:
                        // Couldn't confirm the old QR is dead — leave the current QR in place and let
                        // the user retry.
                        ShowEmailFeedback(cancelFailedMessage, ok: false);
                        // The old session, _sessionId and the on-screen QR are left untouched, so
                        // the user can retry. The finally block still clears _recreating.
                        return;
                }
                // Cancelled or any other outcome — open the new email-addressed one.

                await CreateAndAdoptEmailSessionAsync(email).ConfigureAwait(true);
            }
            finally { _recreating = false; }
        }

        /// <summary>
        /// Creates the recipient-addressed session and swaps the on-screen link/QR over to it.
        /// </summary>
        private async Task CreateAndAdoptEmailSessionAsync(string email)
        {
            // The PDF is uploaded again. The document id from the first upload is not kept, so
            // each session gets its own upload.
            UploadedDocument uploaded = await _client
                .UploadDocumentAsync(_sourcePdfPath, _pageCount, _lifetimeCts.Token).ConfigureAwait(true);

            var invite = new CreateSignSessionRequest
            {
                DocumentId = uploaded.Id,
                Fields = _fields,
                SendMethod = "email",
                RecipientIdentifier = email,
            };
            CreateSignSessionResponse session = await _client
                .CreateSessionAsync(invite, _lifetimeCts.Token).ConfigureAwait(true);

            // Point every downstream consumer (socket re-bind, poll, polyline mirror, QR/copy) at
            // the new session.
            _sessionId = session.SessionId;
            _channelKey = session.ChannelKey;
            _wsUrl = session.WsUrl;
            _signUrl = session.SignUrl;
            _sendMethod = "email";
            _expiresAt = session.ExpiresAtUtc;
            StrokeCanvas.Children.Clear();
            _mirrorPolyline = null;

            SetQrImage(session.SignUrl, session.QrSvg);
            LinkBox.Text = session.SignUrl;
            await ConnectRealtimeAsync().ConfigureAwait(true);
            UpdateExpiryCountdown();

            bool sent = session.Email?.Sent == true;
            ShowEmailFeedback(
                sent
                    ? $"Sent to {email}. The QR link was replaced with a fresh one."
                    : "Email couldn't be sent right now. Share the link or QR code above instead.",
                ok: sent);
        }

        private void SaveSigned_Click(object sender, RoutedEventArgs e)
        {
            // Verified bytes available → save them. Otherwise re-fetch, re-verify and save.
            if (_signedPdf != null && _signedPdf.Length > 0)
            {
                SaveSignedBytes(_signedPdf);
            }
            else
            {
                // The task is discarded. RetryDownloadAndSaveAsync reports every failure in an
                // alert and re-enables the button in finally.
                _ = RetryDownloadAndSaveAsync();
            }
        }

        private async Task RetryDownloadAndSaveAsync()
        {
            if (string.IsNullOrWhiteSpace(_sessionId)) return;
            SaveSignedButton.IsEnabled = false;
            try
            {
                SignSessionStatus status = await _client.GetStatusAsync(_sessionId!, CancellationToken.None).ConfigureAwait(true);
                _certificateStatus = status;
                byte[] bytes = await _client.DownloadAndVerifySignedAsync(_sessionId!, CancellationToken.None).ConfigureAwait(true);
                _signedPdf = bytes;
                VerifiedBadge.Visibility = Visibility.Visible;
                ViewCertificateButton.Visibility = Visibility.Visible;
                OpenSignedButton.IsEnabled = true;
                SaveSignedBytes(_signedPdf);
            }
            catch (Exception ex)
            {
                GalvorixDialog.Alert(this, "GALVORIX", ex is MagicSigningException msx ? msx.Message : "Couldn't download the signed document. Please try again.", buttonText: "OK");
            }
            finally
            {
                SaveSignedButton.IsEnabled = true;
            }
        }

        private void ViewCertificate_Click(object sender, RoutedEventArgs e)
        {
            if (_certificateStatus == null) return;
            var window = new CertificateInfoWindow(_certificateStatus) { Owner = this };
            window.ShowDialog();
        }

        private void SaveSignedBytes(byte[] bytes)
        {
            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                Title = "Save signed PDF",
                Filter = "PDF documents (*.pdf)|*.pdf",
                FileName = _suggestedSignedName,
                InitialDirectory = System.IO.Path.GetDirectoryName(_sourcePdfPath),
                AddExtension = true,
                DefaultExt = ".pdf",
            };
            if (dlg.ShowDialog(this) != true) return;
            try
            {
                // The signed bytes are written through WriteOutputAtomic rather than written
                // directly.
                SignatureStampService.WriteOutputAtomic(bytes, dlg.FileName);
                DoneSubtitle.Text = $"Saved to {System.IO.Path.GetFileName(dlg.FileName)}. It includes a Certificate of Completion with the full audit trail.";
            }
            catch (Exception ex)
            {
                GalvorixDialog.Alert(this, "GALVORIX", "Couldn't save the file. " + ex.Message, buttonText: "OK");
            }
        }

        private void OpenSigned_Click(object sender, RoutedEventArgs e)
        {
            if (_signedPdf == null || _signedPdf.Length == 0) return;
            try
            {
                // Write to the user's temp folder — never next to the original (the original stays unsigned).
                string tempOut = System.IO.Path.Combine(System.IO.Path.GetTempPath(), _suggestedSignedName);
                SignatureStampService.WriteOutputAtomic(_signedPdf, tempOut);
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = tempOut, UseShellExecute = true });
            }
            catch (Exception ex)
            {
                DiagnosticLogBuffer.Shared.Warn("sign", $"open_signed_pdf failed: {ex.GetType().Name}");
            }
        }

        private async void CancelRequest_Click(object sender, RoutedEventArgs e)
        {
            if (_terminal || string.IsNullOrWhiteSpace(_sessionId))
            {
                Close();
                return;
            }
            if (!GalvorixDialog.Confirm(this, "Cancel signing request?", "The link will stop working immediately.", "Cancel request", "Keep it"))
            {
                return;
            }
            // CleanupAsync reads this flag to send one more cancel if the window closes before the
            // session ends.
            _cancelRequested = true;
            _pollTimer.Stop();
            _expiryTimer.Stop();
            CancelButton.IsEnabled = false;
            SetStatus("Cancelling…", StatusKind.Pending);
            // Realtime path: tell the signer first over the socket; the HTTP cancel below is the
            // one whose outcome decides the UI.
            if (_socket != null) await _socket.SendCancelAsync().ConfigureAwait(true);
            CancelOutcome outcome = await _client
                .CancelAsync(_sessionId!, CancellationToken.None).ConfigureAwait(true);
            switch (outcome)
            {
                case CancelOutcome.Cancelled:
                case CancelOutcome.NotFound:
                    // NotFound is treated the same as a successful cancel, because the link no
                    // longer works either way.
                    _terminal = true;
                    ShowEnded("Request cancelled", "The secure link has been revoked.", allowRetry: true);
                    break;
                case CancelOutcome.AlreadySigned:
                    // The signer finished between our last poll and this cancel. Don't strand the
                    // user: treat it like a normal completion and download the signed document.
                    _cancelRequested = false; // no cancel is owed; the request completed
                    await OnSignedAsync().ConfigureAwait(true);
                    break;
                case CancelOutcome.AuthRequired:
                    var recovery = await ActivationService.Instance
                        .EnsureSignedInAsync("send_for_signature_cancel").ConfigureAwait(true);
                    CancelButton.IsEnabled = true;
                    // The timers were stopped above, so they must be restarted here or the window
                    // would stop updating.
                    _pollTimer.Start();
                    _expiryTimer.Start();
                    SetStatus("Waiting for the signer to open it…", StatusKind.Waiting);
                    GalvorixDialog.Alert(this, "GALVORIX",
                        recovery.IsSuccess
                            ? "We couldn't cancel the request just now, so the link may still work. Try Cancel request again."
                            : "Sign in with your Bravely Account to cancel this request. The link may still work until then.",
                        buttonText: "OK");
                    break;
                default:
                    CancelButton.IsEnabled = true;
                    _pollTimer.Start();
                    _expiryTimer.Start();
                    SetStatus("Waiting for the signer to open it…", StatusKind.Waiting);
                    GalvorixDialog.Alert(this, "GALVORIX",
                        "We couldn't cancel the request just now, so the link may still work. Check your connection and try Cancel request again.",
                        buttonText: "OK");
                    break;
            }
        }

        private void Retry_Click(object sender, RoutedEventArgs e)
        {
            WantsRestart = true;
            Close();
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Close();

        private async Task CleanupAsync()
        {
            _pollTimer.Stop();
            _expiryTimer.Stop();
            DiagnosticState.SetSignSessionPhase(null);
            // If a cancel was requested but the session didn't reach a terminal state, fire one
            // more best-effort cancel so the share link doesn't stay valid until the server TTL.
            if (_cancelRequested && !_terminal && !string.IsNullOrWhiteSpace(_sessionId))
            {
                // Only OperationCanceledException is absorbed here.
                try { await _client.CancelAsync(_sessionId!, CancellationToken.None).ConfigureAwait(false); }
                catch (OperationCanceledException) { }
            }
            // The lifetime token is cancelled first so that pending polls, delays and socket work
            // end before the socket is disposed. The source is disposed last, after nothing else
            // uses it.
            try { _lifetimeCts.Cancel(); } catch { /* ignore */ }
            if (_socket != null)
            {
                try { await _socket.DisposeAsync().ConfigureAwait(false); } catch { /* ignore */ }
                _socket = null;
            }
            _lifetimeCts.Dispose();
        }

        // ---------- UI state ----------

        private enum StatusKind { Pending, Waiting, Active, Done, Ended }

        private void SetStatus(string text, StatusKind kind)
        {
            StatusLabel.Text = text;
            StatusDot.Fill = kind switch
            {
                StatusKind.Done or StatusKind.Active => (Brush)FindResource("GalvorixAccentBrush"),
                StatusKind.Ended => new SolidColorBrush(Color.FromRgb(0xB0, 0x4A, 0x4A)),
                _ => (Brush)FindResource("GalvorixTextMutedBrush"),
            };
        }

        private void SetOfflineHint(bool show, string? text = null)
        {
            if (show && text != null) OfflineChip.Text = text;
            OfflineChip.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        }

        private void ShowEnded(string title, string subtitle, bool allowRetry)
        {
            // Setting the terminal flag here makes all late socket events, poll ticks and
            // countdown updates no-ops.
            _terminal = true;
            _pollTimer.Stop();
            _expiryTimer.Stop();
            _socket?.StopReconnecting();
            SetOfflineHint(show: false);
            SetStatus(title, StatusKind.Ended);
            SharePanel.Visibility = Visibility.Collapsed;
            SigningPanel.Visibility = Visibility.Collapsed;
            DonePanel.Visibility = Visibility.Collapsed;
            EndedPanel.Visibility = Visibility.Visible;
            EndedTitle.Text = title;
            EndedSubtitle.Text = subtitle;
            // Retry only sets WantsRestart and closes, and the caller decides whether to reopen
            // the window.
            RetryButton.Visibility = allowRetry ? Visibility.Visible : Visibility.Collapsed;
            CancelButton.IsEnabled = false;
        }

        private void ShowEmailFeedback(string text, bool ok)
        {
            EmailFeedback.Text = text;
            EmailFeedback.Foreground = ok
                ? (Brush)FindResource("GalvorixTextMutedBrush")
                : new SolidColorBrush(Color.FromRgb(0xD0, 0x6A, 0x6A));
            EmailFeedback.Visibility = Visibility.Visible;
        }

        private void UpdateExpiryCountdown()
        {
            // Once the session has ended or no expiry is known, the countdown is blanked.
            if (_expiresAt == null || _terminal) { ExpiryText.Text = ""; return; }
            TimeSpan left = _expiresAt.Value - DateTimeOffset.UtcNow;
            if (left <= TimeSpan.Zero) { ExpiryText.Text = "This link has expired."; return; }
            // Minutes are truncated and seconds are padded. For example, 125 s left gives mins=2
            // and secs=5, which shows "2 min 05 s". With 45 s left it shows "45 s".
            int mins = (int)left.TotalMinutes;
            int secs = left.Seconds;
            ExpiryText.Text = mins > 0
                ? $"This link expires in {mins} min {secs:00} s."
                : $"This link expires in {secs} s.";
        }

        private void RunOnUi(Action action)
        {
            // Socket callbacks may arrive off the UI thread. Calls made on the UI thread run
            // inline, and other calls are queued to the dispatcher.
            if (Dispatcher.CheckAccess()) action();
            else Dispatcher.BeginInvoke(action);
        }

        private static bool LooksLikeEmail(string? s)
        {
            if (string.IsNullOrWhiteSpace(s)) return false;
            int at = s.IndexOf('@');
            return at > 0 && at < s.Length - 1 && s.IndexOf('.', at) > at;
        }
    }
}
