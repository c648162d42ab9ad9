/*
 * Pages through the signed-in user's sent signing requests and renders each one as a card built in
 * code. LoadAsync fetches 25 rows at a time from the shared client and appends them. It remembers
 * the server's cursor in _nextCursor for the next Load more, and _loading makes overlapping calls
 * return at once. Each card's buttons run async handlers that write to that card's own feedback
 * line. A confirmed cancel re-runs a reset load, which rebuilds every card. Server timestamps are
 * Unix seconds, shown as relative text with local absolute times in a tooltip.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using GALVORIX.Services;
using GALVORIX.Services.Pdf;
using GALVORIX.Services.Signing;
using Microsoft.Win32;

namespace GALVORIX.Views
{
    /// <summary>
    /// "Documents you've sent" cloud history — a flat, top-to-bottom list of every Magic Sign request
    /// the signed-in user has created, current status plus a click-to-expand compact timeline
    /// and per-row Download signed · Re-send email · Cancel · Timeline controls.
    /// </summary>
    public partial class HistoryWindow : Window
    {
        /// <summary>
        /// One client instance serves the list, download, re-send, cancel and timeline calls for
        /// the window's whole lifetime.
        /// </summary>
        private readonly MagicSigningClient _client = new(null);
        /// <summary>
        /// Cursor for the next page as returned by the last successful fetch; null or empty means
        /// no further page, which hides Load more.
        /// </summary>
        private string? _nextCursor;
        /// <summary>
        /// Set before the first await and cleared in finally, so a Refresh or Load more click
        /// during a fetch is ignored instead of appending a second page out of order.
        /// </summary>
        private bool _loading;

        public HistoryWindow()
        {
            InitializeComponent();
            AnalyticsService.Instance.TrackHistoryOpened();
            // The first page is requested once the window has loaded; LoadAsync shows its own
            // failures in ErrorPanel.
            Loaded += async (_, _) => await LoadAsync(reset: true);
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Close();

        private async void Refresh_Click(object sender, RoutedEventArgs e) => await LoadAsync(reset: true);

        private async void LoadMore_Click(object sender, RoutedEventArgs e) => await LoadAsync(reset: false);

        /// <summary>
        /// With reset, starts over from the first page; otherwise appends the page after
        /// _nextCursor. In both cases the loading text is shown and stale error or empty panels are
        /// hidden first.
        /// </summary>
        private async Task LoadAsync(bool reset)
        {
            if (_loading) return;
            _loading = true;
            LoadingText.Visibility = Visibility.Visible;
            ErrorPanel.Visibility = Visibility.Collapsed;
            EmptyPanel.Visibility = Visibility.Collapsed;
            // Disabled even when already collapsed; finally re-enables it whatever the outcome.
            LoadMoreButton.IsEnabled = false;

            if (reset)
            {
                // Rows are cleared before the request, so a failed refresh leaves an empty list
                // with only the error panel showing.
                RowsPanel.Children.Clear();
                _nextCursor = null;
                LoadMoreButton.Visibility = Visibility.Collapsed;
            }

            try
            {
                // Example: the first call passes a null cursor; if the reply carries a next
                // cursor, Load more appears and the next click passes that cursor and appends rows
                // under the existing ones.
                var response = await _client.ListSessionsAsync(pageSize: 25, cursor: reset ? null : _nextCursor);
                foreach (var item in response.Rows)
                    RowsPanel.Children.Add(BuildRow(item));

                _nextCursor = response.EffectiveNextCursor;
                LoadMoreButton.Visibility = string.IsNullOrEmpty(_nextCursor) ? Visibility.Collapsed : Visibility.Visible;
                // Counts all rows in the panel, not just this page, so an empty later page after
                // earlier rows does not show the empty state.
                EmptyPanel.Visibility = RowsPanel.Children.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            }
            catch (MagicSigningException ex)
            {
                // 401 and 403 become a sign-in prompt; 402 and every other code show the server's
                // message unchanged.
                string message = ex.StatusCode switch
                {
                    401 or 403 => "Sign in with your Bravely Account to see documents you've sent for signature.",
                    402 => ex.Message,
                    _ => ex.Message
                };
                ShowError(message);
            }
            catch (Exception ex)
            {
                // Anything other than a signing-client error is logged and reduced to a generic
                // connection message.
                DiagnosticLogBuffer.Shared.Warn("sign", "HistoryWindow.LoadAsync failed.", ex);
                ShowError("Couldn't load your sent documents. Check your connection and try again.");
            }
            finally
            {
                // Clearing the flag here lets Refresh work again after a failed load.
                _loading = false;
                LoadingText.Visibility = Visibility.Collapsed;
                LoadMoreButton.IsEnabled = true;
            }
        }

        private void ShowError(string message)
        {
            ErrorText.Text = message;
            ErrorPanel.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Exact lowercase match: a status in other casing counts as not pending, so its card gets
        /// no Re-send or Cancel even though the chip lowercases before choosing a label.
        /// </summary>
        private static bool IsPending(string status) =>
            status is "created" or "opened" or "signing";

        /// <summary>
        /// Card layout from top to bottom: a header grid (title block and status chip), the action
        /// buttons, one feedback line, then the collapsed timeline host. The handlers capture this
        /// row's item and controls, so each card reports only its own outcomes.
        /// </summary>
        private FrameworkElement BuildRow(SignSessionListItem item)
        {
            var card = new Border
            {
                Style = (Style)FindResource("GalvorixSettingsCard"),
                Margin = new Thickness(0, 0, 0, 10),
            };

            var stack = new StackPanel();
            card.Child = stack;

            // Header line: filename (left, ellipsized) and status chip (right).
            var header = new Grid();
            // The star column takes the remaining width so a long filename is trimmed with an
            // ellipsis while the auto column keeps the chip at its natural size.
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            stack.Children.Add(header);

            var titleStack = new StackPanel { Margin = new Thickness(0, 0, 12, 0) };
            Grid.SetColumn(titleStack, 0);
            header.Children.Add(titleStack);

            titleStack.Children.Add(new TextBlock
            {
                Text = string.IsNullOrWhiteSpace(item.Filename) ? "Document" : item.Filename,
                FontWeight = FontWeights.SemiBold,
                FontSize = 14,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Foreground = (System.Windows.Media.Brush)FindResource("GalvorixTextPrimaryBrush"),
            });

            // Relative timestamps in the row body (with the absolute time as a tooltip).
            var metaLine = BuildMetaLine(item);
            var metaText = new TextBlock
            {
                FontSize = 12,
                Foreground = (System.Windows.Media.Brush)FindResource("GalvorixTextMutedBrush"),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 3, 0, 0),
                Text = metaLine,
                ToolTip = BuildAbsoluteTooltip(item),
            };
            titleStack.Children.Add(metaText);

            // The signer line needs both a signed time and a name that SignProtocol does not treat
            // as absent; the name is trimmed before display.
            if (item.SignedAt != null && !SignProtocol.IsSignerNameAbsent(item.SignerName))
            {
                titleStack.Children.Add(new TextBlock
                {
                    Text = $"Signed by {item.SignerName!.Trim()}",
                    FontSize = 12,
                    Foreground = (System.Windows.Media.Brush)FindResource("GalvorixTextMutedBrush"),
                    Margin = new Thickness(0, 2, 0, 0),
                });
            }

            // BuildStatusChip already places the chip in column 1.
            header.Children.Add(BuildStatusChip(item.Status));

            // Action row: Download (when downloadable/signed) · Re-send (email sessions, pending) ·
            // Cancel (pending) · Timeline (always). A shared slot line under the buttons hosts the
            // deferred outcome copy; a collapsible host underneath hosts the expanded timeline list.
            var actions = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };
            stack.Children.Add(actions);
            // Shared by every button on the card, so the most recent action's message replaces the
            // previous one.
            var feedback = new TextBlock
            {
                FontSize = 12,
                Foreground = (System.Windows.Media.Brush)FindResource("GalvorixTextMutedBrush"),
                Margin = new Thickness(0, 8, 0, 0),
                Visibility = Visibility.Collapsed,
            };
            var timelineHost = new StackPanel
            {
                Visibility = Visibility.Collapsed,
                Margin = new Thickness(0, 10, 0, 0),
            };

            // Shown when the server flags a download or the status is "signed" in any casing, so
            // either condition alone is enough.
            if (item.HasDownload || string.Equals(item.Status, "signed", StringComparison.OrdinalIgnoreCase))
            {
                var download = MakeActionButton("Download signed", primary: true);
                download.Click += async (_, _) => await DownloadSignedAsync(item, download, feedback);
                actions.Children.Add(download);
            }

            // Re-send appears only for email-delivered requests that are still pending.
            if (string.Equals(item.SendMethod, "email", StringComparison.OrdinalIgnoreCase) && IsPending(item.Status))
            {
                var resend = MakeActionButton("Re-send email");
                resend.Click += async (_, _) => await RemindRowAsync(item, resend, feedback);
                actions.Children.Add(resend);
            }

            if (IsPending(item.Status))
            {
                // Same size and spacing as MakeActionButton, but with the danger style.
                var cancel = new Button
                {
                    Content = "Cancel",
                    Style = (Style)FindResource("GalvorixDangerButton"),
                    Margin = new Thickness(0, 0, 8, 0),
                    MinHeight = 28,
                    Padding = new Thickness(12, 4, 12, 4),
                };
                cancel.Click += async (_, _) => await CancelAsync(item, cancel, feedback);
                actions.Children.Add(cancel);
            }

            var timeline = MakeActionButton("Timeline");
            timeline.Click += async (_, _) => await ToggleTimelineAsync(item, timeline, timelineHost, feedback);
            actions.Children.Add(timeline);

            // Added after the buttons so the order reads actions, outcome message, timeline.
            stack.Children.Add(feedback);
            stack.Children.Add(timelineHost);

            return card;
        }

        /// <summary>
        /// Primary buttons get the primary style, all others the secondary one; margin and size
        /// match the cancel button.
        /// </summary>
        private Button MakeActionButton(string label, bool primary = false) => new Button
        {
            Content = label,
            Style = (Style)FindResource(primary ? "GalvorixPrimaryButton" : "GalvorixSecondaryButton"),
            Margin = new Thickness(0, 0, 8, 0),
            MinHeight = 28,
            Padding = new Thickness(12, 4, 12, 4),
        };

        private Border BuildStatusChip(string status)
        {
            // Compares lowercased, so "Signed" and "signed" give the same chip. Any unrecognised
            // status still reads "Waiting", but with offline colours rather than the connecting
            // colours used for "created".
            var (label, tintKey, borderKey, textKey) = status.ToLowerInvariant() switch
            {
                "created" => ("Waiting", "GalvorixConnectingTintBrush", "GalvorixConnectingBorderBrush", "GalvorixConnectingBrush"),
                "opened" or "signing" => ("Opened", "GalvorixInfoTintBrush", "GalvorixInfoBorderBrush", "GalvorixInfoBrush"),
                "signed" => ("Signed", "GalvorixSuccessTintBrush", "GalvorixSuccessBorderBrush", "GalvorixSuccessBrush"),
                "expired" => ("Expired", "GalvorixOfflineTintBrush", "GalvorixOfflineBorderBrush", "GalvorixOfflineBrush"),
                "cancelled" => ("Cancelled", "GalvorixErrorTintBrush", "GalvorixErrorBorderBrush", "GalvorixErrorBrush"),
                _ => ("Waiting", "GalvorixOfflineTintBrush", "GalvorixOfflineBorderBrush", "GalvorixOfflineBrush"),
            };

            var chip = new Border
            {
                Style = (Style)FindResource("GalvorixStatusPill"),
                Background = (System.Windows.Media.Brush)FindResource(tintKey),
                BorderBrush = (System.Windows.Media.Brush)FindResource(borderKey),
                BorderThickness = new Thickness(1),
                VerticalAlignment = VerticalAlignment.Top,
            };
            chip.Child = new TextBlock
            {
                Text = label,
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                Foreground = (System.Windows.Media.Brush)FindResource(textKey),
            };
            Grid.SetColumn(chip, 1);
            return chip;
        }

        /// <summary>
        /// Example: created 90 minutes ago, opened 5 minutes ago, recipient set gives "Sent 1h ago
        /// · opened 5m ago · to &lt;recipient&gt;". With no timestamps and no recipient it returns
        /// an em dash.
        /// </summary>
        private static string BuildMetaLine(SignSessionListItem item)
        {
            var parts = new List<string>();
            if (item.CreatedAt != null) parts.Add($"Sent {Relative(item.CreatedAt.Value)}");
            if (item.OpenedAt != null) parts.Add($"opened {Relative(item.OpenedAt.Value)}");
            if (item.SignedAt != null) parts.Add($"signed {Relative(item.SignedAt.Value)}");
            if (item.CancelledAt != null) parts.Add($"cancelled {Relative(item.CancelledAt.Value)}");
            if (!string.IsNullOrWhiteSpace(item.RecipientIdentifier)) parts.Add($"to {item.RecipientIdentifier}");
            return parts.Count > 0 ? string.Join(" · ", parts) : "—";
        }

        /// <summary>
        /// One line per known timestamp, including the link expiry that the meta line leaves out;
        /// no timestamps give an empty tooltip.
        /// </summary>
        private static string BuildAbsoluteTooltip(SignSessionListItem item)
        {
            var parts = new List<string>();
            if (item.CreatedAt != null) parts.Add($"Sent: {Absolute(item.CreatedAt.Value)}");
            if (item.OpenedAt != null) parts.Add($"Opened: {Absolute(item.OpenedAt.Value)}");
            if (item.SignedAt != null) parts.Add($"Signed: {Absolute(item.SignedAt.Value)}");
            if (item.CancelledAt != null) parts.Add($"Cancelled: {Absolute(item.CancelledAt.Value)}");
            if (item.ExpiresAt != null) parts.Add($"Link expires: {Absolute(item.ExpiresAt.Value)}");
            return parts.Count > 0 ? string.Join("\n", parts) : "";
        }

        private static string Absolute(long epochSeconds)
        {
            // "g" is the current culture's short date plus short time, after conversion to the
            // local time zone.
            var local = DateTimeOffset.FromUnixTimeSeconds(epochSeconds).ToLocalTime();
            return local.ToString("g");
        }

        /// <summary>
        /// Whole units, truncated: 59 seconds gives "just now", 90 minutes gives "1h ago", 30 hours
        /// gives "1d ago". Seven days or more falls back to the local short date.
        /// </summary>
        private static string Relative(long epochSeconds)
        {
            var then = DateTimeOffset.FromUnixTimeSeconds(epochSeconds);
            var diff = DateTimeOffset.UtcNow - then;
            // Timestamps ahead of the local clock clamp to zero and read "just now" rather than a
            // negative age.
            if (diff < TimeSpan.Zero) diff = TimeSpan.Zero;
            if (diff.TotalMinutes < 1) return "just now";
            if (diff.TotalMinutes < 60) return $"{(int)diff.TotalMinutes}m ago";
            if (diff.TotalHours < 24) return $"{(int)diff.TotalHours}h ago";
            if (diff.TotalDays < 7) return $"{(int)diff.TotalDays}d ago";
            return then.ToLocalTime().ToString("d");
        }

        /// <summary>
        /// Downloads and verifies the signed PDF before asking where to save it, so a cancelled
        /// dialog still costs one fetch. The button stays disabled until the whole attempt ends.
        /// </summary>
        private async Task DownloadSignedAsync(SignSessionListItem item, Button button, TextBlock feedback)
        {
            button.IsEnabled = false;
            ShowFeedback(feedback, "Fetching the verified copy…");
            try
            {
                var bytes = await _client.DownloadAndVerifySignedAsync(item.SessionId);
                // The extension is dropped before the suffix is added; a blank filename gives
                // "Document (signed).pdf".
                var baseName = Path.GetFileNameWithoutExtension(string.IsNullOrWhiteSpace(item.Filename) ? "Document.pdf" : item.Filename);
                var dialog = new SaveFileDialog
                {
                    Title = "Save signed PDF",
                    Filter = "PDF documents (*.pdf)|*.pdf",
                    FileName = $"{baseName} (signed).pdf",
                    AddExtension = true,
                    DefaultExt = ".pdf",
                };
                // ShowDialog returns a nullable bool, so only an explicit true saves.
                if (dialog.ShowDialog(this) == true)
                {
                    // The file write runs on the thread pool so the window stays responsive during
                    // it.
                    await Task.Run(() => SignatureStampService.WriteOutputAtomic(bytes, dialog.FileName));
                    AnalyticsService.Instance.TrackHistoryDownload();
                    ShowFeedback(feedback, $"Saved to {Path.GetFileName(dialog.FileName)}.");
                }
                else
                {
                    // Dismissing the dialog hides the "Fetching" message instead of leaving it on
                    // screen.
                    ShowFeedback(feedback, null);
                }
            }
            catch (Exception ex)
            {
                // Fetch, verification and file-write failures all end here with one message.
                DiagnosticLogBuffer.Shared.Warn("sign", "History download failed.", ex);
                ShowFeedback(feedback, "We're having trouble fetching the verified copy. Your signed document is safe — try again in a moment.");
            }
            finally
            {
                button.IsEnabled = true;
            }
        }

        /// <summary>
        /// MagicSigningException shows the server's message; any other exception is logged and
        /// shown as a generic message.
        /// </summary>
        private async Task RemindRowAsync(SignSessionListItem item, Button button, TextBlock feedback)
        {
            button.IsEnabled = false;
            ShowFeedback(feedback, "Re-sending…");
            try
            {
                var result = await _client.RemindAsync(item.SessionId);
                // A call that returns without error still counts as a failure unless Email is
                // present and Sent is true.
                ShowFeedback(feedback, result.Email?.Sent == true
                    ? "Invite re-sent."
                    : "Email couldn't be sent right now. Try again in a minute.");
            }
            catch (MagicSigningException ex)
            {
                ShowFeedback(feedback, ex.Message);
            }
            catch (Exception ex)
            {
                DiagnosticLogBuffer.Shared.Warn("sign", "History re-send failed.", ex);
                ShowFeedback(feedback, "Email couldn't be sent right now. Try again in a minute.");
            }
            finally
            {
                button.IsEnabled = true;
            }
        }

        /// <summary>
        /// Asks for confirmation first; declining returns before any request, leaving the button
        /// and feedback untouched.
        /// </summary>
        private async Task CancelAsync(SignSessionListItem item, Button button, TextBlock feedback)
        {
            if (!GalvorixDialog.Confirm(this, "Cancel signing request?", "The link stops working immediately.", "Cancel request", "Keep it", destructive: true))
                return;
            button.IsEnabled = false;
            ShowFeedback(feedback, "Cancelling…");
            var outcome = await _client.CancelAsync(item.SessionId);
            switch (outcome)
            {
                // NotFound is reported the same as a successful cancel.
                case CancelOutcome.Cancelled:
                case CancelOutcome.NotFound:
                    ShowFeedback(feedback, "Request cancelled.");
                    // A reset load clears and rebuilds every card, so this message and the
                    // disabled button go with the old card. If a load is already running, the
                    // reload is skipped and this card keeps both.
                    await LoadAsync(reset: true);
                    break;
                case CancelOutcome.AlreadySigned:
                    ShowFeedback(feedback, "This document was already signed — refresh to download it.");
                    await LoadAsync(reset: true);
                    break;
                // Only the outcomes that leave the request in place re-enable the button so the
                // user can retry.
                case CancelOutcome.AuthRequired:
                    ShowFeedback(feedback, "Sign in again to manage this request.");
                    button.IsEnabled = true;
                    break;
                default:
                    ShowFeedback(feedback, "Couldn't cancel just now. Check your connection and try again.");
                    button.IsEnabled = true;
                    break;
            }
        }

        /// <summary>
        /// A click on an expanded timeline just collapses it. Each expand fetches the events again,
        /// so the list reflects the latest activity.
        /// </summary>
        private async Task ToggleTimelineAsync(SignSessionListItem item, Button button, StackPanel host, TextBlock feedback)
        {
            if (host.Visibility == Visibility.Visible)
            {
                host.Visibility = Visibility.Collapsed;
                return;
            }

            button.IsEnabled = false;
            try
            {
                var events = await _client.GetSessionEventsAsync(item.SessionId);
                // Cleared before refilling so repeated expands do not stack duplicate lines.
                host.Children.Clear();
                if (events.Count == 0)
                {
                    host.Children.Add(new TextBlock
                    {
                        Text = "No activity recorded yet.",
                        FontSize = 12,
                        Foreground = (System.Windows.Media.Brush)FindResource("GalvorixTextMutedBrush"),
                    });
                }

                foreach (var ev in events)
                {
                    var line = new TextBlock
                    {
                        FontSize = 12,
                        Foreground = (System.Windows.Media.Brush)FindResource("GalvorixTextMutedBrush"),
                        TextWrapping = TextWrapping.Wrap,
                        Margin = new Thickness(0, 0, 0, 3),
                        Text = FormatEvent(ev),
                    };
                    host.Children.Add(line);
                }

                // The host becomes visible only after a successful fetch; on error it stays
                // collapsed and the message goes to the feedback line.
                host.Visibility = Visibility.Visible;
            }
            catch (MagicSigningException ex)
            {
                ShowFeedback(feedback, ex.Message);
            }
            catch (Exception ex)
            {
                DiagnosticLogBuffer.Shared.Warn("sign", "History timeline load failed.", ex);
                ShowFeedback(feedback, "Couldn't load the timeline. Try again in a moment.");
            }
            finally
            {
                button.IsEnabled = true;
            }
        }

        /// <summary>
        /// Example: a "link_opened" event with an actor and an IP gives "&lt;local time&gt; — Link
        /// opened (&lt;actor&gt;, &lt;ip&gt;)". A missing time shows an em dash, and with no extras
        /// the parentheses are omitted.
        /// </summary>
        private static string FormatEvent(SignSessionEvent ev)
        {
            var at = ev.At is { } t ? Absolute(t) : "—";
            var label = HumanizeEvent(ev.Event);
            var extras = new List<string>();
            if (!string.IsNullOrWhiteSpace(ev.Actor)) extras.Add(ev.Actor!);
            if (!string.IsNullOrWhiteSpace(ev.Ip)) extras.Add(ev.Ip!);
            if (!string.IsNullOrWhiteSpace(ev.Detail)) extras.Add(ev.Detail!);
            return extras.Count > 0
                ? $"{at} — {label} ({string.Join(", ", extras)})"
                : $"{at} — {label}";
        }

        /// <summary>
        /// Known types, matched case-insensitively, map to fixed labels, and null or empty gives
        /// "Activity". Anything else keeps its own casing, gets a capital first letter and has
        /// underscores turned to spaces, so "payment_failed" becomes "Payment failed".
        /// </summary>
        private static string HumanizeEvent(string? eventType) => eventType?.ToLowerInvariant() switch
        {
            "request_created" => "Request created",
            "opened" or "link_opened" => "Link opened",
            "signing_started" or "signing" => "Signing started",
            "signed" or "completed" => "Signed",
            "sealed" => "Document sealed",
            "cancelled" or "revoked" => "Request cancelled",
            "expired" => "Link expired",
            "remind" or "reminder_sent" => "Reminder sent",
            "copy_emailed" => "Signer emailed a copy",
            "copy_downloaded" => "Signer downloaded a copy",
            "copy_saved_to_library" => "Copy saved to your cloud library",
            var other when string.IsNullOrEmpty(other) => "Activity",
            _ => char.ToUpperInvariant(eventType![0]) + eventType[1..].Replace('_', ' '),
        };

        /// <summary>
        /// A null or empty message hides the line but leaves the old text in place; the next
        /// visible message overwrites it.
        /// </summary>
        private static void ShowFeedback(TextBlock feedback, string? message)
        {
            var visible = !string.IsNullOrEmpty(message);
            feedback.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            if (visible)
            {
                feedback.Text = message;
            }
        }
    }
}
