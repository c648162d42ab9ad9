/*
 * Shows a paged list of signing sessions fetched through MagicSigningClient and builds one card
 * per session in code. Each card has its own action buttons, feedback line and collapsible
 * timeline. LoadAsync fetches 25 rows per page, either replacing the list or appending to it from
 * the stored cursor, and the _loading flag keeps fetches from overlapping. Row handlers share the
 * client and report progress in their row's feedback text. A cancel that succeeds, or no longer
 * applies, reloads the whole list from the first page. Timestamps arrive as Unix seconds and
 * appear as relative text in the row and as absolute local times in tooltips and timelines.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using GALVORIX.Services;
using GALVORIX.Services.Pdf;
using GALVORIX.Services.Signing;

namespace GALVORIX.Views;

/// <summary>
/// The "Sent for signature" in-app (modal-overlay) view. Lists the user's own documents sent for signature.
/// Each row shows filename + a status chip + send method + recipient; pending rows get a Cancel action,
/// signed rows get a Download action (fetch → verify → save dialog → write). "Load more"
/// follows the next cursor.
/// </summary>
public partial class HistoryView : UserControl, ISheetContent
{
    /// <summary>
    /// Set by whoever shows the sheet; while it is null, Close_Click does nothing.
    /// </summary>
    public ModalOverlayHost? Host { get; set; }
    public Control? InitialFocus => null;

    /// <summary>
    /// One client per view instance, shared by paging, download, re-send, cancel and timeline
    /// calls.
    /// </summary>
    private readonly MagicSigningClient _client = new(null);
    /// <summary>
    /// Cursor from the last successful page. Reset clears it, and a null or empty value hides the
    /// Load more button.
    /// </summary>
    private string? _nextCursor;
    /// <summary>
    /// True only while LoadAsync runs; it is cleared in the finally block so a failed fetch cannot
    /// leave the view stuck.
    /// </summary>
    private bool _loading;

    public HistoryView()
    {
        InitializeComponent();
        AnalyticsService.Instance.TrackHistoryOpened();
        // WPF raises Loaded each time the control enters the visual tree, so re-attaching the view
        // reloads it from the first page.
        Loaded += async (_, _) => await LoadAsync(reset: true);
    }

    public bool OnDefaultAction() => false;
    public bool OnCancelRequested() => true;   // Esc closes the history sheet

    private void Close_Click(object sender, RoutedEventArgs e) => Host?.Complete(false);

    private async void Refresh_Click(object sender, RoutedEventArgs e) => await LoadAsync(reset: true);

    private async void LoadMore_Click(object sender, RoutedEventArgs e) => await LoadAsync(reset: false);

    private async Task LoadAsync(bool reset)
    {
        if (_loading) return;   // one fetch at a time — a double-click must not append the same page twice

        // This guard also drops the reload that CancelAsync requests if a fetch is already in
        // flight.
        _loading = true;
        LoadingText.Visibility = Visibility.Visible;
        ErrorPanel.Visibility = Visibility.Collapsed;
        EmptyPanel.Visibility = Visibility.Collapsed;
        // The button is disabled rather than hidden during the fetch, and the finally block
        // re-enables it. Whether it is shown is decided separately from the new cursor.
        LoadMoreButton.IsEnabled = false;

        // A reset starts from an empty panel and no cursor, so the request below asks for the
        // first page.
        if (reset)
        {
            RowsPanel.Children.Clear();
            _nextCursor = null;
            LoadMoreButton.Visibility = Visibility.Collapsed;
        }

        try
        {
            // Passing a null cursor on reset makes sure a stale cursor never skips the first page.
            var response = await _client.ListSessionsAsync(limit: 25, cursor: reset ? null : _nextCursor);

            foreach (var item in response.Rows)
            {
                RowsPanel.Children.Add(BuildRow(item));
            }

            _nextCursor = response.EffectiveNextCursor;
            LoadMoreButton.Visibility = string.IsNullOrEmpty(_nextCursor) ? Visibility.Collapsed : Visibility.Visible;
            // This counts every row in the panel, not just this page, so the empty state appears
            // only when nothing at all is listed.
            EmptyPanel.Visibility = RowsPanel.Children.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }
        catch (MagicSigningException ex)
        {
            // A 401 or 403 status is replaced by a sign-in prompt; every other status shows the
            // exception's own message.
            var message = ex.StatusCode switch
            {
                401 or 403 => "Sign in with your Bravely Account to see documents you've sent for signature.",
                402 => ex.Message,
                _ => ex.Message
            };
            ShowError(message);
        }
        catch (Exception ex)
        {
            // Any other failure is logged and shown as a generic message. Rows already shown
            // before a failed Load more stay in place.
            DiagnosticLogBuffer.Shared.Warn("sign", "HistoryView.LoadAsync failed.", ex);
            ShowError("Couldn't load your sent documents. Check your connection and try again.");
        }
        finally
        {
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
    /// Null is treated as an empty string, so it is not pending. The comparison ignores case, so
    /// "Opened" counts as pending.
    /// </summary>
    private static bool IsPending(string status)
    {
        var value = (status ?? string.Empty).ToLowerInvariant();
        return value is "created" or "opened" or "signing";
    }

    /// <summary>
    /// Builds one card whose button handlers close over this item and this card's feedback and
    /// timeline controls. Each row therefore reports only in its own slot.
    /// </summary>
    private FrameworkElement BuildRow(SignSessionListItem item)
    {
        var border = new Border
        {
            Style = (Style)FindResource("GalvorixSettingsCard"),
            Margin = new Thickness(0, 0, 0, 10)
        };
        var outer = new StackPanel();
        border.Child = outer;

        // --- top row: filename on the left, status chip on the right ---
        var top = new Grid();
        // The star column gives the filename the spare width and trims it with an ellipsis; the
        // Auto column holds the status chip built below.
        top.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        top.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        outer.Children.Add(top);

        var left = new StackPanel { Margin = new Thickness(0, 0, 12, 0) };
        Grid.SetColumn(left, 0);
        top.Children.Add(left);

        left.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = string.IsNullOrWhiteSpace(item.Filename) ? "Document" : item.Filename,
            FontWeight = FontWeights.SemiBold,
            FontSize = 14,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Foreground = (System.Windows.Media.Brush)FindResource("GalvorixTextPrimaryBrush")
        });

        var meta = new System.Windows.Controls.TextBlock
        {
            FontSize = 12,
            Foreground = (System.Windows.Media.Brush)FindResource("GalvorixTextMutedBrush"),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 3, 0, 0),
            Text = BuildMetaLine(item),
            ToolTip = BuildAbsoluteTooltip(item)
        };
        left.Children.Add(meta);

        // The line is shown only for a signed session with a signer name that SignProtocol does
        // not treat as absent. The ! then relies on that check.
        if (item.SignedAt is not null && !SignProtocol.IsSignerNameAbsent(item.SignerName))
        {
            left.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = $"Signed by {item.SignerName!.Trim()}",
                FontSize = 12,
                Foreground = (System.Windows.Media.Brush)FindResource("GalvorixTextMutedBrush"),
                Margin = new Thickness(0, 2, 0, 0)
            });
        }

        top.Children.Add(BuildStatusChip(item.Status));

        // --- action row ---
        var actions = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };
        outer.Children.Add(actions);

        var feedback = new System.Windows.Controls.TextBlock
        {
            FontSize = 12,
            Foreground = (System.Windows.Media.Brush)FindResource("GalvorixTextMutedBrush"),
            Margin = new Thickness(0, 8, 0, 0),
            Visibility = Visibility.Collapsed
        };

        // Starts collapsed and empty; ToggleTimelineAsync fills it on first open.
        var timelineHost = new StackPanel { Visibility = Visibility.Collapsed, Margin = new Thickness(0, 10, 0, 0) };

        // Download appears when the server reports a download or when the status is "signed" in
        // any letter case.
        if (item.HasDownload || string.Equals(item.Status, "signed", StringComparison.OrdinalIgnoreCase))
        {
            var download = MakeActionButton("Download signed", primary: true);
            download.Click += async (_, _) => await DownloadSignedAsync(item, download, feedback);
            actions.Children.Add(download);
        }

        // Re-send is offered only for sessions sent by email that are still pending.
        if (string.Equals(item.SendMethod, "email", StringComparison.OrdinalIgnoreCase) && IsPending(item.Status))
        {
            var resend = MakeActionButton("Re-send email");
            resend.Click += async (_, _) => await RemindRowAsync(item, resend, feedback);
            actions.Children.Add(resend);
        }

        // The Timeline button is always added after this, so the button order is Download,
        // Re-send, Cancel, Timeline, with absent ones skipped.
        if (IsPending(item.Status))
        {
            var cancel = new Button
            {
                Content = "Cancel",
                Style = (Style)FindResource("GalvorixDangerButton"),
                Margin = new Thickness(0, 0, 8, 0),
                Padding = new Thickness(12, 4, 12, 4),
                MinHeight = 28
            };
            cancel.Click += async (_, _) => await CancelAsync(item, cancel, feedback);
            actions.Children.Add(cancel);
        }

        var timeline = MakeActionButton("Timeline");
        timeline.Click += async (_, _) => await ToggleTimelineAsync(item, timeline, timelineHost, feedback);
        actions.Children.Add(timeline);

        // --- feedback + timeline slot ---
        outer.Children.Add(feedback);
        // Added after the action row, so feedback text and the timeline appear below the buttons.
        outer.Children.Add(timelineHost);

        return border;
    }

    private Button MakeActionButton(string label, bool primary = false)
    {
        var button = new Button
        {
            Content = label,
            Style = (Style)FindResource(primary ? "GalvorixPrimaryButton" : "GalvorixSecondaryButton"),
            Margin = new Thickness(0, 0, 8, 0),
            Padding = new Thickness(12, 4, 12, 4),
            MinHeight = 28
        };
        return button;
    }

    private System.Windows.Controls.Border BuildStatusChip(string status)
    {
        // Matching ignores case. An unknown or null status still reads "Waiting" but uses the
        // offline colours, so it looks different from "created".
        var (label, bgKey, borderKey, fgKey) = (status ?? string.Empty).ToLowerInvariant() switch
        {
            "created" => ("Waiting", "GalvorixConnectingTintBrush", "GalvorixConnectingBorderBrush", "GalvorixConnectingBrush"),
            "opened" or "signing" => ("Opened", "GalvorixInfoTintBrush", "GalvorixInfoBorderBrush", "GalvorixInfoBrush"),
            "signed" => ("Signed", "GalvorixSuccessTintBrush", "GalvorixSuccessBorderBrush", "GalvorixSuccessBrush"),
            "expired" => ("Expired", "GalvorixOfflineTintBrush", "GalvorixOfflineBorderBrush", "GalvorixOfflineBrush"),
            "cancelled" => ("Cancelled", "GalvorixErrorTintBrush", "GalvorixErrorBorderBrush", "GalvorixErrorBrush"),
            _ => ("Waiting", "GalvorixOfflineTintBrush", "GalvorixOfflineBorderBrush", "GalvorixOfflineBrush")
        };

        var border = new Border
        {
            Style = (Style)FindResource("GalvorixStatusPill"),
            Background = (System.Windows.Media.Brush)FindResource(bgKey),
            BorderBrush = (System.Windows.Media.Brush)FindResource(borderKey),
            BorderThickness = new Thickness(1),
            VerticalAlignment = System.Windows.VerticalAlignment.Top
        };

        border.Child = new System.Windows.Controls.TextBlock
        {
            Text = label,
            FontSize = 12,
            FontWeight = FontWeights.SemiBold,
            Foreground = (System.Windows.Media.Brush)FindResource(fgKey)
        };

        // Puts the chip in the Auto column of the row's top grid, to the right of the filename.
        Grid.SetColumn(border, 1);
        return border;
    }

    /// <summary>
    /// Example: CreatedAt two hours ago, nothing else set, recipient "a@b" gives "Sent 2h ago · to
    /// a@b". With no parts at all it returns an em dash.
    /// </summary>
    private static string BuildMetaLine(SignSessionListItem item)
    {
        var bits = new List<string>();
        if (item.CreatedAt is not null) bits.Add("Sent " + Relative(item.CreatedAt.Value));
        if (item.OpenedAt is not null) bits.Add("opened " + Relative(item.OpenedAt.Value));
        if (item.SignedAt is not null) bits.Add("signed " + Relative(item.SignedAt.Value));
        if (item.CancelledAt is not null) bits.Add("cancelled " + Relative(item.CancelledAt.Value));
        if (!string.IsNullOrWhiteSpace(item.RecipientIdentifier))
        {
            bits.Add("to " + item.RecipientIdentifier);
        }
        return bits.Count == 0 ? "—" : string.Join(" · ", bits);
    }

    /// <summary>
    /// Unlike the meta line, this includes the expiry time and leaves out the recipient. It returns
    /// an empty string when no timestamp is set.
    /// </summary>
    private static string BuildAbsoluteTooltip(SignSessionListItem item)
    {
        var bits = new List<string>();
        if (item.CreatedAt is not null) bits.Add("Sent: " + Absolute(item.CreatedAt.Value));
        if (item.OpenedAt is not null) bits.Add("Opened: " + Absolute(item.OpenedAt.Value));
        if (item.SignedAt is not null) bits.Add("Signed: " + Absolute(item.SignedAt.Value));
        if (item.CancelledAt is not null) bits.Add("Cancelled: " + Absolute(item.CancelledAt.Value));
        if (item.ExpiresAt is not null) bits.Add("Link expires: " + Absolute(item.ExpiresAt.Value));
        return bits.Count == 0 ? string.Empty : string.Join("\n", bits);
    }

    private static string Absolute(long epochSeconds)
    {
        // "g" is the general short date and time pattern of the current culture, shown in the
        // local time zone.
        var local = DateTimeOffset.FromUnixTimeSeconds(epochSeconds).ToLocalTime();
        return local.ToString("g");
    }

    /// <summary>
    /// Example: 90 minutes ago is not under 60 minutes but is 1.5 hours, so the result is "1h ago".
    /// From seven days on, it shows the local short date.
    /// </summary>
    private static string Relative(long epochSeconds)
    {
        var when = DateTimeOffset.FromUnixTimeSeconds(epochSeconds);
        var delta = DateTimeOffset.UtcNow - when;
        // Clock skew could make a timestamp lie in the future; clamping turns that into "just now"
        // instead of a negative count.
        if (delta < TimeSpan.Zero) delta = TimeSpan.Zero;

        if (delta.TotalMinutes < 1) return "just now";
        if (delta.TotalMinutes < 60) return $"{(int)delta.TotalMinutes}m ago";
        if (delta.TotalHours < 24) return $"{(int)delta.TotalHours}h ago";
        if (delta.TotalDays < 7) return $"{(int)delta.TotalDays}d ago";
        return when.ToLocalTime().ToString("d");
    }

    /// <summary>
    /// The button stays disabled from the fetch until the write finishes or fails, so one row
    /// cannot start two downloads.
    /// </summary>
    private async Task DownloadSignedAsync(SignSessionListItem item, Button button, System.Windows.Controls.TextBlock feedback)
    {
        button.IsEnabled = false;
        ShowFeedback(feedback, "Fetching the verified copy…");
        try
        {
            // The bytes are fetched before the dialog opens, so a failed fetch never shows a save
            // dialog.
            var bytes = await _client.DownloadAndVerifySignedAsync(item.SessionId);

            // Example: Filename "report.pdf" suggests "report (signed).pdf"; a blank name suggests
            // "Document (signed).pdf".
            var saveFileDialog = new Microsoft.Win32.SaveFileDialog
            {
                Title = "Save signed PDF",
                Filter = "PDF documents (*.pdf)|*.pdf",
                FileName = Path.GetFileNameWithoutExtension(string.IsNullOrWhiteSpace(item.Filename) ? "Document.pdf" : item.Filename) + " (signed).pdf",
                AddExtension = true,
                DefaultExt = ".pdf"
            };

            // If the user dismisses the dialog, the fetched bytes are dropped and the feedback
            // line is hidden.
            if (saveFileDialog.ShowDialog(Window.GetWindow(this)) != true)
            {
                ShowFeedback(feedback, null);
                return;
            }

            // Disk IO off the UI thread.
            await Task.Run(() => SignatureStampService.WriteOutputAtomic(bytes, saveFileDialog.FileName));
            AnalyticsService.Instance.TrackHistoryDownload();
            ShowFeedback(feedback, "Saved to " + Path.GetFileName(saveFileDialog.FileName) + ".");
        }
        catch (Exception ex)
        {
            // This catch also covers write failures, so they get the same fetch message.
            DiagnosticLogBuffer.Shared.Warn("sign", "History download failed.", ex);
            ShowFeedback(feedback, "We're having trouble fetching the verified copy. Your signed document is safe — try again in a moment.");
        }
        finally
        {
            button.IsEnabled = true;
        }
    }

    /// <summary>
    /// Follows the same pattern as download: disable the button, show progress in the row, and
    /// re-enable it in finally.
    /// </summary>
    private async Task RemindRowAsync(SignSessionListItem item, Button button, System.Windows.Controls.TextBlock feedback)
    {
        button.IsEnabled = false;
        ShowFeedback(feedback, "Re-sending…");
        try
        {
            var response = await _client.RemindAsync(item.SessionId);
            // Only an explicit Sent of true counts as success. A missing Email part gets the retry
            // message.
            ShowFeedback(feedback, response.Email?.Sent == true ? "Invite re-sent." : "Email couldn't be sent right now. Try again in a minute.");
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
    /// Declining the confirmation returns before anything changes, so the button and feedback stay
    /// untouched.
    /// </summary>
    private async Task CancelAsync(SignSessionListItem item, Button button, System.Windows.Controls.TextBlock feedback)
    {
        if (!GalvorixDialog.Confirm(Window.GetWindow(this), "Cancel signing request?", "The link stops working immediately.", "Cancel request", "Keep it", true))
        {
            return;
        }

        button.IsEnabled = false;
        ShowFeedback(feedback, "Cancelling…");

        var outcome = await _client.CancelAsync(item.SessionId);
        switch (outcome)
        {
            // NotFound is reported as cancelled too, because either way no pending request remains
            // to cancel.
            case CancelOutcome.Cancelled:
            case CancelOutcome.NotFound:
                ShowFeedback(feedback, "Request cancelled.");
                // The reset reload clears every row, including this one, so this feedback text
                // lasts only until the new list is built.
                await LoadAsync(reset: true);
                break;
            case CancelOutcome.AlreadySigned:
                ShowFeedback(feedback, "This document was already signed — refresh to download it.");
                await LoadAsync(reset: true);
                break;
            // For these outcomes the row stays, so the button is re-enabled for another try.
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
    /// Clicking while the timeline is open only hides it. Each reopen fetches the events again
    /// instead of reusing the previous list.
    /// </summary>
    private async Task ToggleTimelineAsync(SignSessionListItem item, Button button, StackPanel host, System.Windows.Controls.TextBlock feedback)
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
            // Old entries are cleared only after a successful fetch. On failure the host stays
            // collapsed and keeps its previous children.
            host.Children.Clear();

            if (events.Count == 0)
            {
                host.Children.Add(new System.Windows.Controls.TextBlock
                {
                    Text = "No activity recorded yet.",
                    FontSize = 12,
                    Foreground = (System.Windows.Media.Brush)FindResource("GalvorixTextMutedBrush")
                });
            }

            foreach (var ev in events)
            {
                host.Children.Add(new System.Windows.Controls.TextBlock
                {
                    FontSize = 12,
                    Foreground = (System.Windows.Media.Brush)FindResource("GalvorixTextMutedBrush"),
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 0, 0, 3),
                    Text = FormatEvent(ev)
                });
            }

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
    /// Example: an event "signed" with an Actor and an Ip gives "&lt;local time&gt; — Signed
    /// (actor, ip)". A missing time shows an em dash.
    /// </summary>
    private static string FormatEvent(SignSessionEvent ev)
    {
        var when = ev.At is null ? "—" : Absolute(ev.At.Value);
        var what = HumanizeEvent(ev.Event);
        var detail = new List<string>();
        if (!string.IsNullOrWhiteSpace(ev.Actor)) detail.Add(ev.Actor!);
        if (!string.IsNullOrWhiteSpace(ev.Ip)) detail.Add(ev.Ip!);
        if (!string.IsNullOrWhiteSpace(ev.Detail)) detail.Add(ev.Detail!);
        return detail.Count == 0 ? $"{when} — {what}" : $"{when} — {what} ({string.Join(", ", detail)})";
    }

    private static string HumanizeEvent(string? eventType)
    {
        // A null type matches none of the constants and falls to the IsNullOrEmpty guard, giving
        // "Activity". An unknown "link_forwarded" becomes "Link forwarded".
        return eventType?.ToLowerInvariant() switch
        {
            "request_created" => "Request created",
            "link_opened" or "opened" => "Link opened",
            "signing_started" or "signing" => "Signing started",
            "signed" or "completed" => "Signed",
            "sealed" => "Document sealed",
            "cancelled" => "Request cancelled",
            "expired" => "Link expired",
            "reminder_sent" or "remind" => "Reminder sent",
            "copy_emailed" => "Signer emailed a copy",
            "copy_downloaded" => "Signer downloaded a copy",
            "copy_saved_to_library" => "Copy saved to your cloud library",
            "revoked" => "Request cancelled",
            _ when string.IsNullOrEmpty(eventType) => "Activity",
            _ => char.ToUpperInvariant(eventType!.Replace('_', ' ')[0]) + eventType[1..].Replace('_', ' ')
        };
    }

    /// <summary>
    /// A null or empty message hides the line, which is how the cancelled save dialog clears
    /// earlier progress text.
    /// </summary>
    private static void ShowFeedback(System.Windows.Controls.TextBlock feedback, string? message)
    {
        if (string.IsNullOrEmpty(message)) { feedback.Visibility = Visibility.Collapsed; return; }
        feedback.Text = message;
        feedback.Visibility = Visibility.Visible;
    }
}
