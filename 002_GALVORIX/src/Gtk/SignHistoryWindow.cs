/*
 * Shows a modal history of signing requests and lets the user act on each one from its row.
 * ShowAsync builds the window and holds the paging state (rows, cursor, busy flag) in local
 * variables shared by nested functions: LoadAsync fetches pages, and Render rebuilds the row cards
 * with BuildRow. Each row's buttons start the download, remind, cancel or timeline calls, and
 * these report results in one shared status label. Cancel and timeline open their own modals
 * through ConfirmCancelAsync and PresentTimeline. The static helpers turn a session's status word
 * and epoch-second timestamps into chip, meta and tooltip text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using GALVORIX.Services;
using GALVORIX.Services.Pdf;
using GALVORIX.ViewModels;
using BravelyAccountGtk;
using Gtk;
using static BravelyAccountGtk.GtkUi;

namespace GALVORIX.Gtk;

/// <summary>
/// Signing-request History (Linux): a modal listing the user's own signing
/// requests, newest-first. A Load more button pages over the server's
/// <c>nextCursor</c>, and Refresh reloads the list. Each row shows filename, a state chip, a
/// relative sent time with the absolute date in its tooltip, the signer name for
/// signed rows, and actions - Download signed / Resend email /
/// Cancel / Timeline - revealed per state.
/// </summary>
internal static class SignHistoryWindow
{
    /// <summary>
    /// Page size passed to ListSessionsAsync on every load, for the first page and for each Load
    /// more page.
    /// </summary>
    private const int PageLimit = 25;

    /// <summary>
    /// Completes the returned task when the history window is closed, not when the first load
    /// finishes; the load is started without being awaited.
    /// </summary>
    public static Task ShowAsync(Window parent, SignSessionClient client, Action<string>? track)
    {
        // Set to true from the close-request handler, so awaiting callers resume once the window
        // goes away.
        var tcs = new TaskCompletionSource<bool>();
        var dialog = GalvorixDialogs.NewModal(parent, "Sent for signature");
        dialog.SetDefaultSize(600, 640);

        var root = GalvorixDialogs.ModalBox();
        var title = new Label { Halign = Align.Start, Hexpand = true, Xalign = 0f };
        title.AddCssClass("h2");
        title.SetText("Sent for signature");
        var header = Box(Orientation.Horizontal, 8);
        header.Append(title);
        var refresh = Button.NewWithLabel("Refresh");
        refresh.AddCssClass("flat");
        refresh.Valign = Align.Center;
        refresh.TooltipText = "Check your requests again";
        header.Append(refresh);
        root.Append(header);

        // A single status line shared by loading, every row action and the timeline fetch; each
        // new message replaces the last one.
        var status = new Label { Halign = Align.Start, Wrap = true, Xalign = 0f, Visible = false };
        status.AddCssClass("muted");
        root.Append(status);

        var scroller = new ScrolledWindow { Hexpand = true, Vexpand = true };
        // Every row widget lives in this one box; the empty-state label rides along
        // in it and is shown/hidden as rows come and go.
        var list = Box(Orientation.Vertical, 8);
        scroller.SetChild(list);
        root.Append(scroller);

        // Appended to the list now and again by Render only when there are no rows, so it never
        // sits beside real row cards.
        var emptyLabel = new Label
        {
            Halign = Align.Center,
            Valign = Align.Center,
            Wrap = true,
            MaxWidthChars = 44,
            Justify = Justification.Center,
            Visible = false,
        };
        emptyLabel.AddCssClass("muted");
        emptyLabel.SetText("Documents you send for signature will show up here.");
        list.Append(emptyLabel);

        // Not appended here; Render adds it to the end of the list only while a next cursor is
        // present.
        var loadMore = Button.NewWithLabel("Load more");
        loadMore.AddCssClass("cta-ghost");
        loadMore.Halign = Align.Center;
        loadMore.Visible = false;

        var row = GalvorixDialogs.ButtonRow();
        row.Append(GalvorixDialogs.ModalButton("Close", primary: false, () => dialog.Close()));
        root.Append(row);

        dialog.SetChild(root);

        // — Paging / refresh state ———————————————————————————————————

        string? nextCursor = null;
        // Rows collected across all loaded pages; a reset load clears them and Load more appends
        // to them, so Render always draws the full set.
        var rows = new List<SessionListItem>();
        // Guards LoadAsync against overlapping calls, such as a Refresh click while a Load more
        // request is still in flight.
        var busy = false;

        // A null or empty message hides the label rather than leaving an empty gap.
        void UpdateStatus(string? text)
        {
            status.SetText(text ?? string.Empty);
            status.Visible = !string.IsNullOrEmpty(text);
        }

        void Render()
        {
            // Rebuild the scroller's rows from scratch. The (complete) client list
            // makes this cheap, and it keeps virtualisation out of the picture for
            // what is at most a few dozen rows.
            for (var child = list.GetFirstChild(); child is not null;)
            {
                // The next sibling is read before Remove, because after removal the child no
                // longer points into the list.
                var next = child.GetNextSibling();
                list.Remove(child);
                child = next;
            }

            // With no rows the method returns early, so Load more is not shown even if a cursor
            // came back.
            if (rows.Count == 0)
            {
                emptyLabel.Visible = true;
                list.Append(emptyLabel);
                return;
            }

            foreach (var item in rows)
            {
                list.Append(BuildRow(item));
            }

            // A null or empty cursor means the server has no more pages, so the button is left out
            // of the rebuilt list.
            if (!string.IsNullOrEmpty(nextCursor))
            {
                loadMore.Visible = true;
                list.Append(loadMore);
            }
        }

        async Task LoadAsync(bool reset)
        {
            // A second call while busy is dropped, not queued; the user has to click again after
            // the first load ends.
            if (busy)
            {
                return;
            }

            busy = true;
            refresh.Sensitive = false;
            // "Loading…" shows only on a reset while the list is still empty; refreshing a filled
            // list keeps the old rows in view without the text.
            UpdateStatus(reset && rows.Count == 0 ? "Loading…" : null);
            try
            {
                // A reset sends a null cursor to start from the newest page; otherwise the stored
                // cursor continues after the last page loaded.
                var page = await client.ListSessionsAsync(
                    PageLimit,
                    reset ? null : nextCursor);
                // State changes and the redraw happen together inside one posted callback, so
                // rows, cursor and widgets stay in step.
                UiDispatcher.Post(() =>
                {
                    if (reset)
                    {
                        rows.Clear();
                    }
                    rows.AddRange(page.All);
                    nextCursor = page.NextCursor;
                    UpdateStatus(null);
                    Render();
                });
            }
            catch (SignApiException ex)
            {
                // The server's own message is shown for API errors, while any other failure gets
                // the generic connection text below.
                UiDispatcher.Post(() => UpdateStatus(ex.Message));
            }
            catch (Exception)
            {
                UiDispatcher.Post(() => UpdateStatus(
                    "Couldn't load your signing requests. Check your connection and try again."));
            }
            finally
            {
                // The flag is cleared right away, but the button is re-enabled through a posted
                // callback like the other widget updates.
                busy = false;
                UiDispatcher.Post(() => refresh.Sensitive = true);
            }
        }

        // — Row actions ——————————————————————————————————————————————

        async Task DownloadSignedAsync(SessionListItem item, Button button)
        {
            // Disabling the clicked button stops a second download on the same row until this one
            // finishes.
            button.Sensitive = false;
            UpdateStatus("Fetching the verified copy…");
            try
            {
                // The status call is needed to get the final document hash, which the download
                // request takes as an argument.
                var statusInfo = await client.GetStatusAsync(item.SessionId);
                // A hash that doesn't normalise is raised as a SignApiException, so the catch
                // below shows this "not ready" text as the status message.
                if (!PdfHash.TryNormalizeSha256Hex(statusInfo.FinalSha256, out var digest))
                {
                    throw new SignApiException(
                        "The verified copy isn't ready yet. Try again shortly.", 0);
                }
                var bytes = await client.DownloadSignedAsync(item.SessionId, digest);

                // The extension is dropped and a suffix added, e.g. "report.pdf" gives "report
                // (signed).pdf"; a blank filename gives "document (signed).pdf".
                var baseName = Path.GetFileNameWithoutExtension(
                    string.IsNullOrWhiteSpace(item.Filename) ? "document.pdf" : item.Filename!);
                // The bytes are downloaded before the save picker opens, so cancelling the picker
                // throws away data already fetched.
                var dest = await GalvorixDialogs.SavePdfAsync(dialog, $"{baseName} (signed).pdf");
                if (string.IsNullOrEmpty(dest))
                {
                    UiDispatcher.Post(() => UpdateStatus(null));
                    return; // user cancelled the save picker
                }

                // The file is written through PdfSigningService.WriteAtomicAsync, and only after
                // it returns is the event tracked and the saved name shown.
                await PdfSigningService.WriteAtomicAsync(dest, bytes);
                track?.Invoke("history_download");
                UiDispatcher.Post(() => UpdateStatus($"Saved to {Path.GetFileName(dest)}."));
            }
            catch (SignApiException ex)
            {
                UiDispatcher.Post(() => UpdateStatus(ex.Message));
            }
            catch (Exception)
            {
                UiDispatcher.Post(() => UpdateStatus("Couldn't fetch the verified copy. Please try again."));
            }
            finally
            {
                UiDispatcher.Post(() => button.Sensitive = true);
            }
        }

        async Task RemindAsync(SessionListItem item, Button button)
        {
            button.Sensitive = false;
            try
            {
                // Resend succeeds only when the response reports the email as sent; a missing
                // Email object or Sent false shows the fallback text.
                var result = await client.RemindAsync(item.SessionId);
                UiDispatcher.Post(() => UpdateStatus(
                    result.Email?.Sent == true
                        ? "Invite sent again."
                        : "We couldn't email the invite right now. Share the link from the original request instead."));
            }
            catch (SignApiException ex)
            {
                UiDispatcher.Post(() => UpdateStatus(ex.Message));
            }
            catch (Exception)
            {
                UiDispatcher.Post(() => UpdateStatus("Couldn't resend the invite. Please try again."));
            }
            finally
            {
                UiDispatcher.Post(() => button.Sensitive = true);
            }
        }

        async Task CancelAsync(SessionListItem item, Button button)
        {
            // Confirmation comes before the button is disabled, so choosing Keep request or
            // closing the confirm leaves the row untouched.
            if (!await ConfirmCancelAsync(dialog))
            {
                return;
            }

            button.Sensitive = false;
            // As with the other row actions, an exception from the cancel call is shown in the
            // status line.
            try
            {
                var outcome = await client.CancelWithOutcomeAsync(item.SessionId);
                switch (outcome)
                {
                    // NotFound gets the same message and reload as a successful cancel, because
                    // either way the request is no longer active.
                    case CancelOutcome.Cancelled:
                    case CancelOutcome.NotFound:
                        UiDispatcher.Post(() =>
                        {
                            UpdateStatus("Request cancelled.");
                            // A full reset reload redraws the row with its new state and drops
                            // Resend and Cancel from it.
                            _ = LoadAsync(reset: true);
                        });
                        break;
                    case CancelOutcome.AlreadySigned:
                        UiDispatcher.Post(() =>
                        {
                            UpdateStatus("That document was already signed.");
                            _ = LoadAsync(reset: true);
                        });
                        break;
                    // Any other outcome keeps the current list and says the request is still
                    // active; no reload is started.
                    default:
                        UiDispatcher.Post(() => UpdateStatus(
                            "We couldn't cancel the request just now. It's still active. Try again."));
                        break;
                }
            }
            catch (SignApiException ex)
            {
                UiDispatcher.Post(() => UpdateStatus(ex.Message));
            }
            catch (Exception)
            {
                UiDispatcher.Post(() => UpdateStatus(
                    "Couldn't cancel the request. It may still be active. Please try again."));
            }
            finally
            {
                UiDispatcher.Post(() => button.Sensitive = true);
            }
        }

        // — Timeline ————————————————————————————————————————————————

        async Task ShowTimelineAsync(SessionListItem item)
        {
            IReadOnlyList<SessionEvent> events;
            try
            {
                // Events are fetched before any dialog opens, so a failure only writes to the
                // status line and no empty timeline appears.
                events = await client.GetEventsAsync(item.SessionId);
            }
            catch (SignApiException ex)
            {
                UiDispatcher.Post(() => UpdateStatus(ex.Message));
                return;
            }
            catch (Exception)
            {
                UiDispatcher.Post(() => UpdateStatus("Couldn't load the timeline. Please try again."));
                return;
            }

            // The timeline opens as a separate modal whose parent is the history window.
            UiDispatcher.Post(() => PresentTimeline(dialog, item, events));
        }

        // — Row construction ——————————————————————————————————————

        Widget BuildRow(SessionListItem item)
        {
            // Every card holds a top line (filename plus chip), a meta line with a tooltip, and an
            // action row.
            var card = Box(Orientation.Vertical, 6);
            card.AddCssClass("card");
            card.MarginTop = 2;
            card.MarginBottom = 2;

            var top = Box(Orientation.Horizontal, 8);
            var filename = new Label { Halign = Align.Start, Hexpand = true, Xalign = 0f, Ellipsize = Pango.EllipsizeMode.Middle };
            filename.SetText(string.IsNullOrWhiteSpace(item.Filename) ? "Document" : item.Filename);
            top.Append(filename);
            top.Append(StatusChip(item));
            card.Append(top);

            var meta = new Label { Halign = Align.Start, Wrap = true, Xalign = 0f };
            meta.AddCssClass("muted");
            meta.SetText(MetaLine(item));
            meta.TooltipText = AbsoluteLine(item);
            card.Append(meta);

            var actions = Box(Orientation.Horizontal, 6);
            // Buttons are chosen from the mapped state, not the raw status, so server words such
            // as "pending" and "signing" act like "waiting" and "opened".
            var state = EffectiveState(item);

            // A null HasDownload counts as available; only an explicit false hides Download signed
            // on a signed row.
            if (state == "signed" && item.HasDownload != false)
            {
                var download = Button.NewWithLabel("Download signed");
                download.AddCssClass("flat");
                download.OnClicked += (_, _) => _ = DownloadSignedAsync(item, download);
                actions.Append(download);
            }

            // Resend/Cancel only make sense while the request is still live on the
            // server - a signed/cancelled/expired row's actions would just error.
            var live = state == "waiting" || state == "opened";
            // Resend appears only for live requests sent by email, compared case-insensitively;
            // live requests sent another way still get Cancel.
            if (live && string.Equals(item.SendMethod, "email", StringComparison.OrdinalIgnoreCase))
            {
                var resend = Button.NewWithLabel("Resend email");
                resend.AddCssClass("flat");
                resend.OnClicked += (_, _) => _ = RemindAsync(item, resend);
                actions.Append(resend);
            }

            if (live)
            {
                var cancel = Button.NewWithLabel("Cancel");
                cancel.AddCssClass("flat");
                cancel.OnClicked += (_, _) => _ = CancelAsync(item, cancel);
                actions.Append(cancel);
            }

            // Timeline is added to every row whatever its state.
            var timeline = Button.NewWithLabel("Timeline");
            timeline.AddCssClass("flat");
            timeline.OnClicked += (_, _) => _ = ShowTimelineAsync(item);
            actions.Append(timeline);

            card.Append(actions);
            return card;
        }

        // — Load on open —————————————————————————————————————————

        refresh.OnClicked += (_, _) => _ = LoadAsync(reset: true);
        // Refresh starts over from the first page, while Load more continues from the stored
        // cursor.
        loadMore.OnClicked += (_, _) => _ = LoadAsync(reset: false);

        // Returning false lets GTK go on and close the window after the task is completed.
        dialog.OnCloseRequest += (_, _) =>
        {
            tcs.TrySetResult(true);
            return false;
        };

        dialog.Present();
        // The first load starts after Present, so the window is already on screen while the list
        // is fetched.
        _ = LoadAsync(reset: true);
        return tcs.Task;
    }

    /// <summary>Maps a server status word to the row's single visible state word.</summary>
    private static string EffectiveState(SessionListItem item) => item.Status.ToLowerInvariant() switch
    {
        "created" or "pending" or "waiting" => "waiting",
        "signing" or "opened" => "opened",
        "signed" => "signed",
        "cancelled" => "cancelled",
        "expired" => "expired",
        _ => "waiting",
    };

    /// <summary>
    /// Builds the colored state label next to each filename; anything not mapped to another state
    /// shows as Waiting.
    /// </summary>
    private static Label StatusChip(SessionListItem item)
    {
        // Each state picks its display text and a background/foreground color pair for the chip.
        var (text, background, foreground) = EffectiveState(item) switch
        {
            "opened" => ("Opened", "#1E3A5F", "#7CC0FF"),
            "signed" => ("Signed", "#173B26", "#63D68C"),
            "expired" => ("Expired", "#2A2A2A", "#9A9A9A"),
            "cancelled" => ("Cancelled", "#3B1B1B", "#F08484"),
            _ => ("Waiting", "#3A3110", "#FFD60A"),
        };

        var chip = new Label { Halign = Align.End, Valign = Align.Center };
        chip.SetText(text);
        chip.AddCssClass("history-chip");
        // The inline CSS rule targets the history-chip class that was added to this label on the
        // line above.
        AddInlineCss(chip, $".history-chip {{ background-color:{background}; color:{foreground}; border-radius:9px; padding:2px 9px; font-size:11px; }}");
        return chip;
    }

    /// <summary>"Signed by &lt;name&gt; · sent 2d ago · opened 5h ago · signed 3h ago"</summary>
    private static string MetaLine(SessionListItem item)
    {
        // Timestamps are added in a fixed order (sent, opened, signed, cancelled) and missing ones
        // are skipped.
        var parts = new List<string>();

        // The signer prefix appears only for rows mapped to signed and only when
        // NormalizeSignerName gives a non-null name.
        if (EffectiveState(item) == "signed"
            && SendForSignatureViewModel.NormalizeSignerName(item.SignerName) is { } signerName)
        {
            parts.Add($"Signed by {signerName}");
        }

        if (item.CreatedAt is { } createdAt)
        {
            parts.Add($"sent {Relative(createdAt)}");
        }
        if (item.OpenedAt is { } openedAt)
        {
            parts.Add($"opened {Relative(openedAt)}");
        }
        if (item.SignedAt is { } signedAt)
        {
            parts.Add($"signed {Relative(signedAt)}");
        }
        if (item.CancelledAt is { } cancelledAt)
        {
            parts.Add($"cancelled {Relative(cancelledAt)}");
        }

        // With no signer and no timestamps the line shows a dash, so the meta row is never blank.
        return parts.Count > 0 ? string.Join(" · ", parts) : "—";
    }

    /// <summary>The absolute local date/time lines, shown only in the tooltip.</summary>
    private static string AbsoluteLine(SessionListItem item)
    {
        // Unlike the meta line, this list also shows the link expiry time and has no signer name.
        var parts = new List<string>();
        if (item.CreatedAt is { } createdAt)
        {
            parts.Add($"Sent {Absolute(createdAt)}");
        }
        if (item.OpenedAt is { } openedAt)
        {
            parts.Add($"Opened {Absolute(openedAt)}");
        }
        if (item.SignedAt is { } signedAt)
        {
            parts.Add($"Signed {Absolute(signedAt)}");
        }
        if (item.CancelledAt is { } cancelledAt)
        {
            parts.Add($"Cancelled {Absolute(cancelledAt)}");
        }
        if (item.ExpiresAt is { } expiresAt)
        {
            parts.Add($"Link expires {Absolute(expiresAt)}");
        }
        // One entry per line; an empty string is returned when there are no timestamps.
        return parts.Count > 0 ? string.Join("\n", parts) : string.Empty;
    }

    /// <summary>
    /// A coarse relative time ("just now", "5m ago", "3h ago", "2d ago"), falling back
    /// to the absolute date for future times and for anything 30 days old or more.
    /// </summary>
    internal static string Relative(long epochSeconds)
    {
        // Timestamps are Unix seconds in UTC and are compared against the current UTC time.
        var then = DateTimeOffset.FromUnixTimeSeconds(epochSeconds);
        var now = DateTimeOffset.UtcNow;
        var span = now - then;
        // A time later than the local clock shows as an absolute date, since "ago" wording
        // wouldn't make sense.
        if (span < TimeSpan.Zero)
        {
            return Absolute(epochSeconds);
        }

        // Each step truncates by casting to int, so 90 minutes gives TotalHours 1.5 and reads "1h
        // ago", and 59 seconds reads "just now".
        if (span.TotalMinutes < 1)
        {
            return "just now";
        }
        if (span.TotalHours < 1)
        {
            return $"{(int)span.TotalMinutes}m ago";
        }
        if (span.TotalDays < 1)
        {
            return $"{(int)span.TotalHours}h ago";
        }
        // At exactly 30 days or more, e.g. 45 days, the exact date is shown instead of a day
        // count.
        if (span.TotalDays < 30)
        {
            return $"{(int)span.TotalDays}d ago";
        }
        return Absolute(epochSeconds);
    }

    /// <summary>
    /// Formats in the machine's local time zone on a 24-hour clock, e.g. "2024-03-05 14:07" style
    /// text.
    /// </summary>
    private static string Absolute(long epochSeconds) =>
        DateTimeOffset.FromUnixTimeSeconds(epochSeconds)
            .ToLocalTime()
            .ToString("yyyy-MM-dd HH:mm");

    /// <summary>Destructive confirm before cancelling a live signing request.</summary>
    private static Task<bool> ConfirmCancelAsync(Window parent)
    {
        // Resolves to true only when Cancel request is clicked; Keep request or closing the window
        // gives false.
        var tcs = new TaskCompletionSource<bool>();
        var dialog = GalvorixDialogs.NewModal(parent, "Cancel signing request?");

        var root = GalvorixDialogs.ModalBox();
        root.Append(GalvorixDialogs.WrapLabel(
            "This revokes the signing link immediately — the recipient won't be able to sign. You can always send a new request."));

        var row = GalvorixDialogs.ButtonRow();
        row.Append(GalvorixDialogs.ModalButton("Keep request", primary: false, () => Answer(false)));
        row.Append(GalvorixDialogs.ModalButton("Cancel request", primary: true, () => Answer(true)));
        root.Append(row);
        dialog.SetChild(root);

        // After Answer sets a result, the Close it calls also fires this handler, but
        // TrySetResult(false) does nothing then and the first answer stands.
        dialog.OnCloseRequest += (_, _) =>
        {
            tcs.TrySetResult(false);
            return false;
        };

        dialog.Present();
        return tcs.Task;

        // The result is set before Close, so the chosen answer wins over the false that the
        // close-request handler would set.
        void Answer(bool result)
        {
            tcs.TrySetResult(result);
            dialog.Close();
        }
    }

    /// <summary>
    /// Draws events in the order the server returned them, without re-sorting; each has a headline
    /// plus an optional muted detail line.
    /// </summary>
    private static void PresentTimeline(Window parent, SessionListItem item, IReadOnlyList<SessionEvent> events)
    {
        var dialog = GalvorixDialogs.NewModal(parent, "Timeline");
        dialog.SetDefaultSize(460, 420);

        var root = GalvorixDialogs.ModalBox();
        var title = new Label { Halign = Align.Start };
        title.AddCssClass("h2");
        title.SetText(string.IsNullOrWhiteSpace(item.Filename) ? "Timeline" : item.Filename);
        root.Append(title);

        var scroller = new ScrolledWindow { Hexpand = true, Vexpand = true };
        var list = Box(Orientation.Vertical, 8);
        scroller.SetChild(list);
        root.Append(scroller);

        // An empty event list shows a short placeholder instead of an empty scroll area.
        if (events.Count == 0)
        {
            var muted = new Label { Halign = Align.Start, Xalign = 0f };
            muted.AddCssClass("muted");
            muted.SetText("No activity recorded yet.");
            list.Append(muted);
        }
        else
        {
            foreach (var evt in events)
            {
                var entry = Box(Orientation.Vertical, 2);
                var headline = new Label { Halign = Align.Start, Wrap = true, Xalign = 0f };
                // Events without a timestamp show only the event name, without the date prefix and
                // separator.
                headline.SetText(evt.At is { } at
                    ? $"{Absolute(at)} · {evt.Event}"
                    : evt.Event);
                entry.Append(headline);

                // Actor, detail and address are joined with dots and blank values skipped; if all
                // are blank the detail label is not added.
                var detailParts = new List<string>();
                if (!string.IsNullOrWhiteSpace(evt.Actor))
                {
                    detailParts.Add(evt.Actor!);
                }
                if (!string.IsNullOrWhiteSpace(evt.Detail))
                {
                    detailParts.Add(evt.Detail!);
                }
                if (!string.IsNullOrWhiteSpace(evt.Ip))
                {
                    detailParts.Add(evt.Ip!);
                }
                if (detailParts.Count > 0)
                {
                    var detail = new Label { Halign = Align.Start, Wrap = true, Xalign = 0f };
                    detail.AddCssClass("muted");
                    detail.SetText(string.Join(" · ", detailParts));
                    entry.Append(detail);
                }

                list.Append(entry);
            }
        }

        var row = GalvorixDialogs.ButtonRow();
        row.Append(GalvorixDialogs.ModalButton("Close", primary: true, () => dialog.Close()));
        root.Append(row);

        dialog.SetChild(root);
        dialog.Present();
    }
}
