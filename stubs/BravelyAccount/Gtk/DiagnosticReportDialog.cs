// Stands in for the maker GTK library's diagnostic-report result dialog (BravelyDiagnosticReportDialog,
// BravelyDiagnosticReportOutcome): a small modal window that shows the outcome of the program's own
// diagnostic upload, with Try Again after a failure.
using Gtk;

namespace BravelyAccountGtk;

public sealed class BravelyDiagnosticReportOutcome
{
    private BravelyDiagnosticReportOutcome(bool succeeded, string? shortCode, string? serverError)
    {
        Succeeded = succeeded;
        ShortCode = shortCode;
        ServerError = serverError;
    }

    public bool Succeeded { get; }
    public string? ShortCode { get; }
    public string? ServerError { get; }

    public static BravelyDiagnosticReportOutcome Success(string? shortCode) => new(true, shortCode, null);

    public static BravelyDiagnosticReportOutcome Failure(string? serverError) => new(false, null, serverError);
}

public static class BravelyDiagnosticReportDialog
{
    public static void Present(Window parent, BravelyDiagnosticReportOutcome outcome, Action retry)
    {
        ArgumentNullException.ThrowIfNull(outcome);
        var dialog = Window.New();
        dialog.Title = outcome.Succeeded ? "Report sent" : "Report not sent";
        dialog.SetModal(true);
        dialog.SetResizable(false);
        if (parent is not null) dialog.SetTransientFor(parent);

        var body = GtkUi.Box(Orientation.Vertical, 12);
        body.MarginTop = body.MarginBottom = body.MarginStart = body.MarginEnd = 20;
        body.Append(Chrome.Text(outcome.Succeeded ? "Thanks — your diagnostic report was sent." : "The diagnostic report couldn't be sent.",
            "account-subtitle", halign: Align.Start));

        if (outcome.Succeeded && !string.IsNullOrEmpty(outcome.ShortCode))
        {
            body.Append(Chrome.Text($"Reference code: {outcome.ShortCode}", "account-muted", halign: Align.Start));
        }
        else if (!outcome.Succeeded && !string.IsNullOrEmpty(outcome.ServerError))
        {
            body.Append(Chrome.Text(outcome.ServerError, "account-muted", halign: Align.Start));
        }

        var buttons = GtkUi.Box(Orientation.Horizontal, 8);
        buttons.Halign = Align.End;
        if (!outcome.Succeeded)
        {
            buttons.Append(Chrome.Button("Try Again", "account-secondary", () =>
            {
                dialog.Close();
                retry?.Invoke();
            }));
        }
        buttons.Append(Chrome.Button("Close", "account-cta", dialog.Close));
        body.Append(buttons);

        dialog.SetChild(body);
        dialog.Present();
    }
}
