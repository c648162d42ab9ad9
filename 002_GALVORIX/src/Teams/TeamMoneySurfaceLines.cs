/*
 * Builds two widgets for the team offer surfaces. The first is a link-styled button that records a
 * "teams_link_opened" event and opens the team plan page in the browser. The second is a centred
 * row with a message and an "Open Team Library" button that describes a read-only team whose
 * library can still be downloaded. That row stays in step with the store's Changed event.
 */
using System.Diagnostics.CodeAnalysis;
using GALVORIX.Gtk;
using GALVORIX.Services;
using Gtk;

namespace GALVORIX.Teams;

internal static class TeamMoneySurfaceLines
{
    public static Widget PurchaseForATeam()
    {
        var label = Button.NewWithLabel("Purchase for a Team");
        label.AddCssClass("money-footer-link");
        label.Halign = Align.Start;
        label.MarginBottom = 12;
        label.TooltipText = "Opens the team plan on our website";
        label.OnClicked += (_, _) =>
        {
            // When Shared is null, no event is recorded, but the page still opens.
            TeamsStore.Shared?.Track("teams_link_opened", null,
                new Dictionary<string, object?> { ["surface"] = "offer_page" });
            PlatformLauncher.OpenUrl("https://vendor.example/galvorix/teams");
        };
        return label;
    }

    /// <summary>The read-only team library entry: shown while a read-only team can still be
    /// reached, with a button that opens its library.</summary>
    public static Widget ReadOnlyTeamLibrary(TeamsStore store, Action openLibrary)
    {
        var row = BravelyAccountGtk.GtkUi.Box(Orientation.Vertical, 6);
        row.Halign = Align.Center;
        row.MarginTop = 8;
        row.MarginBottom = 4;

        var line = new Label { Halign = Align.Center, Wrap = true, Justify = Justification.Center };
        line.AddCssClass("muted");
        row.Append(line);

        var open = Button.NewWithLabel("Open Team Library");
        open.AddCssClass("cta-ghost");
        open.Halign = Align.Center;
        open.OnClicked += (_, _) => openLibrary();
        row.Append(open);

        // Refresh hides the whole row when there is no store or no reachable read-only team.
        // Otherwise it shows the team name and, when TeamTime.Day yields a date from PurgeAfter,
        // the last day for downloads.
        void Refresh()
        {
            var team = store?.ReadOnlyTeamStillReachable;
            row.Visible = team is not null;
            if (team is null) return;
            var day = TeamTime.Day(team.PurgeAfter);
            line.SetText(day is not null
                ? $"{team.Name} is read only. You can download what is in its library until {day}."
                : $"{team.Name} is read only. You can still download what is in its library.");
        }

        // The handler is attached only when there is a store. It is removed on unrealize, so the
        // store stops refreshing a row that has left the screen.
        if (store is not null)
        {
            store.Changed += Changed;
            row.OnUnrealize += (_, _) => store.Changed -= Changed;
        }
        // Changed does not update the widgets inline. It posts Refresh through the UI dispatcher.
        void Changed() => BravelyAccountGtk.UiDispatcher.Post(Refresh);
        // The first Refresh sets the row's visibility and text before any change arrives.
        Refresh();
        return row;
    }
}
