// Stands in for the maker GTK library's onboarding host (BravelyGtkOnboardingHost) and its coach mark
// (BravelyGuidedStepOverlay): a dimming scrim with a hole over the step's anchor, and a card with the
// step's title, detail and a Skip button, mounted on the program's overlay container. The host grants
// nothing; it only shows the steps the program presents.
using BravelyAccount.Offer;
using BravelyAccount.Onboarding;
using Gtk;

namespace BravelyAccountGtk;

/// <summary>
/// The coach mark's scrim: its first child is a Gtk.Fixed holding four dim panes around the hole and
/// four corner patches in the hole's corners. It takes no input; the card (<see cref="Callout"/>) is
/// mounted beside it on the container, positioned by its start and top margins.
/// </summary>
public sealed class BravelyGuidedStepOverlay : Box
{
    private const double Hole = 8;
    private readonly Fixed _scrim;
    private readonly Widget[] _panes = new Widget[4];
    private readonly Widget[] _corners = new Widget[4];
    private AnchorRect? _anchorFrame;
    private int _laidOutWidth = -1, _laidOutHeight = -1;
    private uint _tick;

    public BravelyGuidedStepOverlay(Widget callout) : base(GtkUi.NoArgs)
    {
        GtkUi.ConfigureBox(this, Orientation.Vertical, 0);
        Hexpand = true;
        Vexpand = true;
        CanTarget = false;
        Callout = callout;

        _scrim = Fixed.New();
        _scrim.Hexpand = true;
        _scrim.Vexpand = true;
        for (int i = 0; i < 4; i++)
        {
            var pane = GtkUi.Box(Orientation.Vertical, 0);
            pane.AddCssClass("account-scrim");
            GtkUi.AddInlineCss(pane, "* { background-color: rgba(0, 0, 0, 0.55); }", 700);
            _panes[i] = pane;
            _scrim.Put(pane, 0, 0);
        }
        for (int i = 0; i < 4; i++)
        {
            var patch = GtkUi.Box(Orientation.Vertical, 0);
            _corners[i] = patch;
            _scrim.Put(patch, 0, 0);
        }
        Append(_scrim);

        // Re-lays the scrim out when the container's size changes.
        OnMap += (_, _) =>
        {
            if (_tick == 0) _tick = AddTickCallback((_, _) => { LayoutIfResized(); return true; });
        };
        OnUnmap += (_, _) =>
        {
            if (_tick != 0) RemoveTickCallback(_tick);
            _tick = 0;
        };
    }

    /// <summary>The step's card.</summary>
    public Widget Callout { get; }

    /// <summary>The anchor the hole is cut around (grown by 8); null or empty dims everything.</summary>
    public AnchorRect? AnchorFrame
    {
        get => _anchorFrame;
        set
        {
            _anchorFrame = value;
            Layout();
        }
    }

    private void LayoutIfResized()
    {
        if (GetWidth() != _laidOutWidth || GetHeight() != _laidOutHeight) Layout();
    }

    private void Layout()
    {
        double width = GetWidth(), height = GetHeight();
        _laidOutWidth = (int)width;
        _laidOutHeight = (int)height;
        if (width <= 0 || height <= 0) return;

        if (_anchorFrame is not { IsEmpty: false } anchor)
        {
            Place(_panes[0], 0, 0, width, height);
            for (int i = 1; i < 4; i++) Place(_panes[i], 0, 0, 0, 0);
            foreach (var patch in _corners) Place(patch, 0, 0, 0, 0);
            return;
        }

        var hole = anchor.Inflated(Hole);
        double left = Math.Clamp(hole.X, 0, width), top = Math.Clamp(hole.Y, 0, height);
        double right = Math.Clamp(hole.Right, 0, width), bottom = Math.Clamp(hole.Bottom, 0, height);

        Place(_panes[0], 0, 0, width, top);                          // above
        Place(_panes[1], 0, bottom, width, height - bottom);         // below
        Place(_panes[2], 0, top, left, bottom - top);                // left
        Place(_panes[3], right, top, width - right, bottom - top);   // right

        double radius = GuidedSpotlightGeometry.Corners(left, top, right, bottom, anchor.CornerRadius, Hole).Radius;
        Place(_corners[0], left, top, radius, radius);
        Place(_corners[1], right - radius, top, radius, radius);
        Place(_corners[2], left, bottom - radius, radius, radius);
        Place(_corners[3], right - radius, bottom - radius, radius, radius);
    }

    private void Place(Widget widget, double x, double y, double w, double h)
    {
        bool show = w >= 1 && h >= 1;
        widget.Visible = show;
        if (!show) return;
        widget.SetSizeRequest((int)Math.Round(w), (int)Math.Round(h));
        _scrim.Move(widget, Math.Round(x), Math.Round(y));
    }
}

/// <summary>
/// Presents guided steps over an overlay container: a scrim around the step's registered anchor and a
/// card placed by <see cref="GuidedSpotlightGeometry.PlaceCard"/>. A step ends when the customer skips
/// it, when the host is dismissed, or when the caller cancels (the program cancels once the step's
/// signal fired).
/// </summary>
public sealed class BravelyGtkOnboardingHost : IOnboardingHost
{
    private readonly Overlay _container;
    private readonly Window _window;
    private readonly OfferTheme _theme;
    private readonly Dictionary<string, (Widget Widget, double CornerRadius)> _anchors = new(StringComparer.Ordinal);
    private BravelyGuidedStepOverlay? _mark;
    private TaskCompletionSource<ExperienceStepOutcome>? _step;

    public BravelyGtkOnboardingHost(Overlay container, Window window, OfferTheme theme)
    {
        _container = container;
        _window = window;
        _theme = theme;
    }

    public void RegisterAnchor(string id, Widget widget, double cornerRadius = 0)
    {
        ArgumentException.ThrowIfNullOrEmpty(id);
        ArgumentNullException.ThrowIfNull(widget);
        _anchors[id] = (widget, cornerRadius);
    }

    public bool UnregisterAnchor(string? id) => !string.IsNullOrEmpty(id) && _anchors.Remove(id);

    public void Resize(OnboardingStepSize size)
    {
        if (size.Width > 0 && size.Height > 0) UiDispatcher.Post(() => _window.SetDefaultSize(size.Width, size.Height));
    }

    /// <summary>The registered anchor's bounds in the container, or null when unknown or unmapped.</summary>
    public AnchorRect? AnchorFrame(AnchorRef anchor)
    {
        if (!anchor.HasValue || !_anchors.TryGetValue(anchor.Id, out var registered)) return null;
        var widget = registered.Widget;
        if (!widget.GetMapped() || !widget.TranslateCoordinates(_container, 0, 0, out double x, out double y)) return null;
        var rect = new AnchorRect(x, y, widget.GetWidth(), widget.GetHeight(), registered.CornerRadius);
        return rect.IsEmpty ? null : rect;
    }

    public async Task<ExperienceStepOutcome> PresentAsync(ExperienceStepContext context, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(context);
        var done = new TaskCompletionSource<ExperienceStepOutcome>(TaskCreationOptions.RunContinuationsAsynchronously);
        await UiDispatcher.InvokeAsync(() => Mount(context, done)).ConfigureAwait(false);
        try
        {
            using (ct.Register(() => done.TrySetCanceled(ct)))
                return await done.Task.ConfigureAwait(false);
        }
        finally
        {
            await UiDispatcher.InvokeAsync(() => Unmount(done)).ConfigureAwait(false);
        }
    }

    /// <summary>A short "done" card after a step completed.</summary>
    public async Task ShowSuccessBeatAsync(ExperienceStepContext context, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(context);
        Widget? beat = null;
        await UiDispatcher.InvokeAsync(() =>
        {
            var card = GtkUi.Box(Orientation.Vertical, 4);
            card.AddCssClass("account-coach-card");
            card.Halign = Align.Center;
            card.Valign = Align.Center;
            card.CanTarget = false;
            card.Append(Chrome.Text("✓ Done", "account-title"));
            card.Append(Chrome.Text(context.Step.Title, "account-muted"));
            _container.AddOverlay(card);
            beat = card;
        }).ConfigureAwait(false);
        try
        {
            await Task.Delay(TimeSpan.FromMilliseconds(1200), ct).ConfigureAwait(false);
        }
        finally
        {
            await UiDispatcher.InvokeAsync(() => { if (beat is not null) RemoveFromContainer(beat); }).ConfigureAwait(false);
        }
    }

    public void Dismiss()
    {
        var step = _step;
        step?.TrySetResult(ExperienceStepOutcome.Dismissed);
        UiDispatcher.Post(() => { if (step is not null) Unmount(step); });
    }

    private void Mount(ExperienceStepContext context, TaskCompletionSource<ExperienceStepOutcome> done)
    {
        if (_step is { } previous) previous.TrySetResult(ExperienceStepOutcome.Dismissed);
        RemoveMark();
        _step = done;

        var card = GtkUi.Box(Orientation.Vertical, 8);
        card.AddCssClass("account-coach-card");
        card.Halign = Align.Start;
        card.Valign = Align.Start;
        card.SetSizeRequest(320, -1);
        if (context.Count > 1)
            card.Append(Chrome.Text($"Step {context.Index + 1} of {context.Count}", "account-muted", halign: Align.Start));
        card.Append(Chrome.Text(context.Step.Title, "account-subtitle", halign: Align.Start));
        card.Append(Chrome.Text(context.Step.Detail, "account-muted", halign: Align.Start));
        var skip = Chrome.Button("Skip", "account-link", () => done.TrySetResult(ExperienceStepOutcome.Skipped));
        skip.Halign = Align.End;
        card.Append(skip);

        var mark = new BravelyGuidedStepOverlay(card);
        _container.AddOverlay(mark);
        _container.AddOverlay(card);
        _mark = mark;

        var anchor = context.Step is GuidedExperienceStep guided ? AnchorFrame(guided.Anchor) : null;
        mark.AnchorFrame = anchor;
        PlaceCard(card, anchor, context.Step as GuidedExperienceStep);
    }

    private void PlaceCard(Widget card, AnchorRect? anchor, GuidedExperienceStep? step)
    {
        double width = _container.GetWidth(), height = _container.GetHeight();
        if (width <= 0 || height <= 0) return;
        card.Measure(Orientation.Horizontal, -1, out _, out int cardWidth, out _, out _);
        card.Measure(Orientation.Vertical, cardWidth, out _, out int cardHeight, out _, out _);
        var keepClear = new List<AnchorRect>();
        if (step is not null)
        {
            foreach (var reference in step.KeepClear)
                if (AnchorFrame(reference) is { } rect) keepClear.Add(rect);
        }
        var place = GuidedSpotlightGeometry.PlaceCard(width, height, cardWidth, cardHeight, anchor, keepClear, 12, 12);
        card.MarginStart = (int)Math.Round(place.X);
        card.MarginTop = (int)Math.Round(place.Y);
    }

    private void Unmount(TaskCompletionSource<ExperienceStepOutcome> done)
    {
        if (!ReferenceEquals(_step, done)) return;
        _step = null;
        RemoveMark();
    }

    private void RemoveMark()
    {
        if (_mark is not { } mark) return;
        _mark = null;
        RemoveFromContainer(mark.Callout);
        RemoveFromContainer(mark);
    }

    private void RemoveFromContainer(Widget widget)
    {
        if (widget.GetParent() is { } parent && ReferenceEquals(parent, _container)) widget.Unparent();
    }
}
