using System;
using System.Threading.Tasks;
using GALVORIX.Services;
using GALVORIX.Services.Signing;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using QRCoder;

namespace GALVORIX.Views
{
    /// <summary>
    /// Modal that lets the desktop start a "Scan from phone" session.
    /// Shows a QR code the phone scans, counts down to expiry and polls the session
    /// status every few seconds. When the phone uploads the PDF, the desktop
    /// downloads it, hands it back as the result and closes this modal.
    /// </summary>
    public partial class ScanFromPhoneView : System.Windows.Controls.UserControl, ISheetContent, IDisposable
    {
        private readonly ScanSessionClient _client = new();
        private readonly DispatcherTimer _pollTimer;
        private readonly DispatcherTimer _expiryTimer;
        private ScanSessionSocket _socket;
        private readonly System.Threading.CancellationTokenSource _lifetimeCts = new();

        private string _sessionId;
        private DateTimeOffset? _expiresAt;
        private bool _terminal;     // a result/cancel has happened; stop polling.
        private bool _downloadInFlight;
        // The document id we've already opened. Polling can observe the same uploaded
        // state more than once before the modal closes; downloading + opening it twice
        // would add a duplicate tab.
        private string _openedDocumentId;

        public ModalOverlayHost Host { get; set; }
        public byte[] ResultBytes { get; private set; }

        public ScanFromPhoneView()
        {
            InitializeComponent();

            _pollTimer = new DispatcherTimer
            {
                // Poll every 5 s.
                Interval = TimeSpan.FromSeconds(5)
            };
            // DispatcherTimer ticks on the UI thread, so PollOnceAsync can touch elements
            // directly. It catches its own exceptions, so none escape this async handler.
            _pollTimer.Tick += async (_, _) => await PollOnceAsync();

            _expiryTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(1)
            };
            _expiryTimer.Tick += (_, _) => UpdateExpiryCountdown();

            Loaded += async (_, _) => await StartAsync();
        }

        public System.Windows.Controls.Control InitialFocus => null;
        public bool OnDefaultAction() => false;
        /// <summary>
        /// Cancel is always allowed, whatever state the session is in.
        /// </summary>
        public bool OnCancelRequested() => true;

        /// <summary>
        /// Cleanup runs without being awaited. Dispose returns before the cancel request and socket
        /// close finish.
        /// </summary>
        public void Dispose() => _ = CleanupAsync();

        private async Task StartAsync()
        {
            SetStatus("Preparing…", pending: true);

            // A scan session needs a signed-in account, so sign in first.
            if (!ActivationService.Instance.HasValidSession)
            {
                SetStatus("Signing you in…", pending: true);
                var signIn = await ActivationService.Instance
                    .EnsureSignedInAsync("scan_from_phone")
                    .ConfigureAwait(true);
                if (!signIn.IsSuccess)
                {
                    ShowEnded("Sign-in needed", "Sign in with your Bravely Account to scan from your phone.");
                    return;
                }
            }

            try
            {
                var session = await _client.CreateSessionAsync(_lifetimeCts.Token).ConfigureAwait(true);
                _sessionId = session.SessionId;
                // A non-positive ExpiresAt means no expiry is known. The countdown label then
                // stays empty and never ends the session.
                _expiresAt = session.ExpiresAt > 0 ? session.ExpiresAtUtc : null;

                // Render the QR from the relay SVG.
                var qr = QrSvgRenderer.Render(session.QrSvg, 220);
                if (qr is not null)
                    QrImage.Source = qr;
                QrPanel.Visibility = Visibility.Visible;

                SetStatus("Waiting for your phone…", pending: true);
                UpdateExpiryCountdown();
                _expiryTimer.Start();

                // Listen on the session's socket so lifecycle events arrive as they happen;
                // HTTP polling below stays as the fallback.
                _socket = new ScanSessionSocket(
                    session.WsUrl,
                    session.ChannelKey,
                    // The socket may raise events off the UI thread; marshal every event back
                    // onto the dispatcher before touching a UIElement.
                    action => Dispatcher.Invoke(action));

                _socket.PhoneJoined += () => SetStatus("Scanning on your phone…", pending: true);
                _socket.Opened += () => SetStatus("Scanning on your phone…", pending: true);
                _socket.Progress += (page, total) => SetStatus(
                    total > 0 ? $"Scanning page {page} of {total}…" : "Scanning…",
                    pending: true);
                // Pushed as soon as the phone uploads, without waiting for the next poll.
                _socket.Uploaded += (docId, _, _) => HandleUploadedAsync(docId);
                _socket.PhoneLeft += () => SetStatus("Waiting for your phone…", pending: true);
                _socket.Expired += _ => ShowEnded("Scan ended",
                    "This scan code is no longer active. Close and try again.");

                // Polling starts regardless of whether the socket connects, so status still
                // arrives without live events.
                _socket.ConnectAsync(_lifetimeCts.Token);

                _pollTimer.Start();
            }
            catch (OperationCanceledException)
            {
                // Closed while starting — CleanupAsync handles the session.
            }
            catch (ScanSessionException ex)
            {
                // A 404 from session creation is shown as the feature being unavailable rather
                // than as a failure.
                ShowEnded(ex.StatusCode == 404 ? "Scanning isn't available yet" : "Couldn't start scanning",
                    ex.Message);
            }
            catch (Exception ex)
            {
                DiagnosticLogBuffer.Shared.Warn("scan", "ScanFromPhoneView: session start failed.", ex);
                ShowEnded("Couldn't start scanning", "Please check your connection and try again.");
            }
        }

        private async Task PollOnceAsync()
        {
            // Ticks before a session id exists, or after an end state, do nothing.
            if (_terminal || string.IsNullOrWhiteSpace(_sessionId)) return;

            try
            {
                var status = await _client.GetStatusAsync(_sessionId, _lifetimeCts.Token)
                    .ConfigureAwait(true);

                switch (status.Status)
                {
                    case "uploaded":
                        if (!string.IsNullOrWhiteSpace(status.DocumentId))
                        {
                            await HandleUploadedAsync(status.DocumentId).ConfigureAwait(true);
                        }
                        break;
                    case "expired":
                    case "cancelled":
                        // An expired or cancelled session cannot recover, so polling stops and the
                        // code is hidden.
                        ShowEnded("Scan ended", "This scan code is no longer active. Close and try again.");
                        break;
                    case "opened":
                        SetStatus("Scanning on your phone…", pending: true);
                        break;
                    default:
                        // Still waiting — no UI change.
                        break;
                }
            }
            catch (OperationCanceledException)
            {
                // Lifetime CTS cancelled (close / navigate away).
            }
            catch (ScanSessionException ex)
            {
                // Log and keep polling.
                DiagnosticLogBuffer.Shared.Warn(
                    "scan",
                    $"ScanFromPhoneView: status poll returned HTTP {ex.StatusCode} (will retry).",
                    ex);
            }
            catch (Exception ex)
            {
                // Transient — keep polling; do not kill the modal over one bad poll.
                DiagnosticLogBuffer.Shared.Warn("scan", "ScanFromPhoneView: status poll failed; will retry.", ex);
            }
        }

        private async Task HandleUploadedAsync(string documentId)
        {
            // Only one download may run at a time. Once a result or an end state exists, later
            // upload events are dropped.
            if (_terminal || _downloadInFlight) return;
            // Already opened this exact document for this session — ignore the duplicate
            // so we never open a second copy of the scan.
            if (string.Equals(_openedDocumentId, documentId, StringComparison.Ordinal)) return;
            // Record the id before the first await. A socket push and a poll can both report the
            // same upload, and the second one must see it as already taken while the download is
            // still running.
            _openedDocumentId = documentId;
            _downloadInFlight = true;
            // Stop both timers before awaiting the download. Otherwise the countdown reaching zero
            // mid-download would call ShowEnded and replace the "bringing over" state.
            _pollTimer.Stop();
            _expiryTimer.Stop();
            SetStatus("Bringing your scan over…", pending: true);

            try
            {
                byte[] bytes = await _client.DownloadDocumentAsync(documentId, _lifetimeCts.Token)
                    .ConfigureAwait(true);

                // An empty body is treated like a failed download, so no zero-byte document is
                // handed back as the result.
                if (bytes.Length == 0)
                {
                    ShowEnded("Couldn't open the scan", "The scan didn't download correctly. Please try again.");
                    return;
                }

                ResultBytes = bytes;
                // Set terminal before completing the host. CleanupAsync then skips cancelling the
                // relay session that just delivered the result.
                _terminal = true;
                Host?.Complete(true);
            }
            catch (OperationCanceledException)
            {
                // Closed during download — cleanup ran.
            }
            catch (Exception ex)
            {
                DiagnosticLogBuffer.Shared.Warn(
                    "scan",
                    $"ScanFromPhoneView: document download failed for id='{documentId}'.",
                    ex);
                // Clear the id on failure so it no longer counts as opened. ShowEnded below still
                // marks the session terminal.
                _openedDocumentId = null;
                ShowEnded("Couldn't open the scan", "The scan didn't download correctly. Please try again.");
            }
            finally
            {
                _downloadInFlight = false;
            }
        }

        private void UpdateExpiryCountdown()
        {
            if (_expiresAt is null)
            {
                ExpiryLabel.Text = "";
                return;
            }

            var remaining = _expiresAt.Value - DateTimeOffset.UtcNow;
            // The code ends locally once the expiry time passes, even if no expired event or poll
            // result has arrived yet.
            if (remaining <= TimeSpan.Zero)
            {
                ExpiryLabel.Text = "";
                ShowEnded("Scan code expired", "Close and try again to get a fresh code.");
                return;
            }

            // Minutes are truncated from the total and seconds are zero-padded. For example, 125 s
            // left shows "2:05" and 59 s shows "0:59".
            ExpiryLabel.Text = $"Code expires in {(int)remaining.TotalMinutes}:{remaining.Seconds:D2}";
        }

        private void SetStatus(string label, bool pending)
        {
            StatusLabel.Text = label;
            StatusDot.Fill = pending
                ? (System.Windows.Media.Brush)FindResource("GalvorixAccentBrush")
                : (System.Windows.Media.Brush)FindResource("GalvorixTextMutedBrush");
        }

        private void ShowEnded(string title, string body)
        {
            // Marking the session terminal here means a later close does not send a cancel for it.
            _terminal = true;
            _pollTimer.Stop();
            _expiryTimer.Stop();

            QrPanel.Visibility = Visibility.Collapsed;
            EndedPanel.Visibility = Visibility.Visible;
            EndedTitle.Text = title;
            EndedBody.Text = body;
            SetStatus(title, pending: false);
            // In an end state nothing is left to cancel, so the button only closes.
            CloseButton.Content = "Close";
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Host?.Complete(false);
        }

        private async Task CleanupAsync()
        {
            _pollTimer.Stop();
            _expiryTimer.Stop();

            // Cancel first so in-flight polls, downloads and the socket stop before the session is
            // cancelled.
            try { _lifetimeCts.Cancel(); }
            catch { /* already disposed */ }

            // If this modal ends without reaching a terminal state (user closed),
            // cancel the relay session. Best-effort.
            if (!_terminal && !string.IsNullOrWhiteSpace(_sessionId))
            {
                try
                {
                    // No token is passed, since the lifetime token is already cancelled at this
                    // point.
                    await _client.CancelAsync(_sessionId).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    DiagnosticLogBuffer.Shared.Warn(
                        "scan",
                        "ScanFromPhoneView: cancel session failed on close.",
                        ex);
                }
            }

            // Close our socket connection.
            if (_socket is not null)
            {
                try { await _socket.DisposeAsync().ConfigureAwait(false); }
                catch { /* already closed */ }
                _socket = null;
            }

            // Dispose the token source last, after the socket that was connected with its token
            // has been closed.
            _lifetimeCts.Dispose();
        }
    }
}
