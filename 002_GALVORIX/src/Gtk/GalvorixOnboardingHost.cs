using GALVORIX.Onboarding;
using BravelyAccount.Offer;
using BravelyAccount.Onboarding;
using BravelyAccountGtk;
using Gdk;
using Gtk;
using Pango;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace GALVORIX.Gtk;

/// <summary>
/// The onboarding host for the GTK app. It wraps the library's own host and keeps each guided step's coach mark on its
/// anchor. While a step is up, a tick callback on the overlay container re-measures the anchor, rounds the scrim's corners
/// and re-places the card.
/// </summary>
internal sealed class GalvorixOnboardingHost : IOnboardingHost
{
    private readonly BravelyGtkOnboardingHost _inner;
    private readonly Overlay _container;
    private GuidedExperienceStep? _followedStep;
    private int _followGeneration;
    private uint _followTick;
    private BravelyGuidedStepOverlay? _cornersRepaintedFor;
    private string? _cornersRepaintedWith;
    private bool _reportedCornerShape;

    // The anchors this host was asked for. They are kept here so they can be measured again on every tick while a step is followed.
    private readonly Dictionary<string, Registered> _anchors = new(StringComparer.Ordinal);

    public GalvorixOnboardingHost(Overlay container, Window window, OfferTheme theme)
    {
        _inner = new BravelyGtkOnboardingHost(container, window, theme);
        _container = container;

        // The dim belongs to the overlay container rather than to any one step, so it is installed once, before any step mounts.
        CoachMarkDim.Install(container);
    }

    public void RegisterAnchor(string id, Widget widget, double cornerRadius = 0, bool spotlit = true)
    {
        _inner.RegisterAnchor(id, widget, cornerRadius);
        _anchors[id] = new Registered(widget, cornerRadius, spotlit);
    }

    public bool UnregisterAnchor(string? id)
    {
        // A blank id is still passed to the inner host, so its return value decides the result.
        if (!string.IsNullOrWhiteSpace(id)) _anchors.Remove(id);
        return _inner.UnregisterAnchor(id);
    }

    public void Resize(OnboardingStepSize size) => _inner.Resize(size);

    /// <summary>
    /// The frame the spotlight hole is cut from. For a spotlit anchor it is the outline grown into an anchor rect
    /// (<see cref="Measure"/>). For any other anchor it is the bare outline. It is <see langword="null"/> for an unknown or unmapped anchor.
    /// </summary>
    public AnchorRect? AnchorFrame(AnchorRef anchor)
    {
        if (!anchor.HasValue || !_anchors.TryGetValue(anchor.Id, out var registered)) return null;
        // A spotlit anchor goes through AnchorFor, which returns null for a zero-size outline. A
        // non-spotlit anchor returns the outline as measured.
        return registered.Spotlit ? Measure(registered) : Outline(registered.Widget);
    }

    /// <summary>
    /// Presents a step. For a guided step with an anchor, the coach mark follows the anchor on the container's tick
    /// callback for as long as the step is up. Any other step uses the library's own present unchanged.
    /// </summary>
    public async Task<ExperienceStepOutcome> PresentAsync(ExperienceStepContext context, CancellationToken ct)
    {
        if (context.Step is not GuidedExperienceStep guided || !guided.Anchor.HasValue)
            return await _inner.PresentAsync(context, ct).ConfigureAwait(false);

        // Follow runs on the UI thread because it registers a tick callback on the container. The
        // generation it returns ties this present to the follower, so a later present can take the
        // follower over.
        var generation = await UiDispatcher.InvokeAsync(() => Follow(guided)).ConfigureAwait(false);
        try
        {
            return await _inner.PresentAsync(context, ct).ConfigureAwait(false);
        }
        finally
        {
            // The step has closed either way. Stop following only if no later present has taken over the follower.
            UiDispatcher.Post(() => Unfollow(generation));
        }
    }

    public Task ShowSuccessBeatAsync(ExperienceStepContext context, CancellationToken ct)
    {
        return _inner.ShowSuccessBeatAsync(context, ct);
    }

    public void Dismiss()
    {
        // The follower is torn down on the UI thread; the library dismisses its own overlays.
        UiDispatcher.Post(StopFollowing);
        _inner.Dismiss();
    }

    /// <summary>
    /// Binds the mark to its button: a tick callback on the container keeps it there while the anchor moves. The callback
    /// runs on the widget clock rather than the idle loop because the loop is quiet between input events. An idle-driven
    /// follower would therefore stop exactly when the coach mark is on screen.
    /// </summary>
    private int Follow(GuidedExperienceStep step)
    {
        _followedStep = step;
        // Only one tick callback is ever registered. A second present just rebinds _followedStep,
        // and the running tick picks up the new step on its next frame.
        if (_followTick == 0) _followTick = _container.AddTickCallback((Widget _, FrameClock _) => FollowTick(
        ));
        // The generation goes up on every present, including one that reuses an existing tick. An
        // older present's Unfollow then sees a mismatch and leaves the newer step followed.
        return ++_followGeneration;
    }

    /// <summary>
    /// Tears the follower down only if the present it belongs to has not been superseded. A later present has already
    /// bound the follower to its own step, so it must not be stopped from here.
    /// </summary>
    private void Unfollow(int generation)
    {
        if (generation == _followGeneration) StopFollowing();
    }

    private void StopFollowing()
    {
        _followedStep = null;
        // Clearing the repaint cache makes the next followed coach mark restyle its corners even
        // when the radius and colour are unchanged.
        _cornersRepaintedFor = null;
        _cornersRepaintedWith = null;
        if (_followTick == 0) return;
        // Once the tick is removed, the id is zeroed so the next Follow registers a fresh callback
        // instead of reusing a dead one.
        try { _container.RemoveTickCallback(_followTick); } catch { /* already gone with the container */ }
        _followTick = 0;
    }

    /// <summary>
    /// Keeps the mark on its button. If there is no followed step, no mark or no mapped button, the tick does nothing and
    /// the overlay stays where it was. The callback is removed only after a failure.
    /// </summary>
    private bool FollowTick()
    {
        try
        {
            // With no step waiting on one of our anchors there is nothing to follow.

            var step = _followedStep;
            // Returning true keeps the callback alive. A step whose anchor is registered later, or
            // whose mark mounts later, is picked up on a following frame.
            if (step is null || !_anchors.TryGetValue(step.Anchor!.Id, out var registered)) return true;

            if (CoachMark() is not { } coachMark) return true;

            // An unmapped control has no outline. The mark then keeps its last frame instead of jumping to the corner.

            if (Outline(registered.Widget) is not { } outline) return true;

            // The mark's anchor frame is updated only when the measured anchor has actually moved.
            if (SpotlightGeometry.AnchorFor(outline.X, outline.Y, outline.Width, outline.Height, registered.CornerRadius) is { } adopted
              && SpotlightGeometry.Moved(coachMark.AnchorFrame, adopted))
                coachMark.AnchorFrame = adopted;

            // The scrim's corners follow the rounding of the shown frame.
            if (coachMark.AnchorFrame is { IsEmpty: false } shown) RoundCorners(coachMark, shown);

            // The card is placed again against the size that is actually on screen.
            PlaceCard(coachMark, step, outline);

            // True keeps the tick running every frame until StopFollowing removes it.
            return true;
        }
        catch (Exception ex)
        {
            GALVORIX.Services.DiagnosticLogBuffer.Shared.Warn("onboarding", "Keeping the coach mark on its button failed", ex);
            // Returning false makes GTK drop the callback itself, so only the id is zeroed here
            // and RemoveTickCallback is not called. A later Follow can then register a new one.
            _followedStep = null;
            _followTick = 0;
            return false;
        }
    }

    /// <summary>
    /// Places the mark's card against the overlay's actual size. The card is measured at the overlay's real width, and the
    /// placement policy then decides where it goes.
    /// </summary>
    private void PlaceCard(
        BravelyGuidedStepOverlay coachMark,
        GuidedExperienceStep step,
        AnchorRect anchor)
    {
        double width = _container.GetWidth(), height = _container.GetHeight();
        if (width <= 0 || height <= 0) return; // not allocated yet; the library's own pass placed it

        var callout = coachMark.Callout;
        // The card's position is carried in its start and top margins. Those margins are taken off
        // the measured size so they are not counted as card.
        var horizontalMargins = callout.MarginStart + callout.MarginEnd;
        var verticalMargins = callout.MarginTop + callout.MarginBottom;

        // The natural width comes first. The height of wrapping content is then measured for that width.

        callout.Measure(Orientation.Horizontal, -1, out _, out int wantedWidth, out _, out _);

        // The card is never wider than the overlay minus 24, which leaves 12 on each side. For
        // example, a wanted width of 500 with margins of 40 on an overlay 400 wide gives min(460,
        // 376) = 376.
        double cardWidth = Math.Min(wantedWidth - horizontalMargins, width - 24);
        if (cardWidth <= 0) return;

        // The vertical measure takes the full widget width, margins included, so the card's own
        // margins are added back before measuring and subtracted afterwards.
        callout.Measure(Orientation.Vertical, (int)Math.Round(cardWidth) + horizontalMargins, out _, out int cardHeight, out _, out _);
        cardHeight -= verticalMargins;
        if (cardHeight <= 0) return;

        // The step's own policy (GalvorixExperience.CardWaitsAtBottom) decides whether the card waits at the bottom.
        // Every other step uses the library's placement.
        var (x, y) = SpotlightGeometry.PlaceCard(
            GalvorixExperience.CardWaitsAtBottom(step.Id), width, height, cardWidth, cardHeight, anchor, KeepClearOutlines(step));
        // Rounding is needed because margins are integers. Comparing against the rounded values
        // keeps sub-pixel jitter from causing writes.
        int horizontalOffset = (int)Math.Round(x), verticalOffset = (int)Math.Round(y);

        // Move only on change. Every margin write queues a relayout, and the follower ticks every frame while the guide is up.
        if (callout.MarginStart != horizontalOffset) callout.MarginStart = horizontalOffset;
        if (callout.MarginTop != verticalOffset) callout.MarginTop = verticalOffset;
    }

    /// <summary>
    /// Cuts the corners of the mark's scrim at the hole's corner radius. The corner patches are restyled only when the
    /// radius or the dim colour changes, so a tick on which nothing has moved does no GTK work at all.
    /// </summary>
    private void RoundCorners(BravelyGuidedStepOverlay coachMark, AnchorRect shown)
    {
        double width = _container.GetWidth(), height = _container.GetHeight();
        if (width <= 0 || height <= 0) return; // not allocated yet; no corner system to point at

        double hole = SpotlightGeometry.HoleCornerRadius(shown, width, height);
        if (hole <= 0) return;

        // The patches fade into the same dim colour the scrim draws in the current appearance.

        string dim = CoachMarkDim.Rgba(GalvorixTheme.IsLight);
        // The cache key combines the radius and the colour. A change of appearance therefore
        // restyles the patches even when the hole has not moved.
        string css = FormattableString.Invariant($"{hole}|{dim}");
        // The cache holds the coach mark by reference. A newly mounted overlay with the same
        // radius and colour is still restyled.
        if (ReferenceEquals(_cornersRepaintedFor, coachMark) && _cornersRepaintedWith == css) return;

        // Patch 0 is top-left, 1 is top-right, 2 is bottom-left and 3 is bottom-right, in the order of SpotlightCorner.
        if (CornerPatches(coachMark) is not { } patches)
        {
            // The warning is logged only once per host, because this runs on every tick.
            if (!_reportedCornerShape)
            {
                _reportedCornerShape = true;
                GALVORIX.Services.DiagnosticLogBuffer.Shared.Warn(
                    "onboarding", "The coach mark's scrim is not four panes and four corner patches; its corners were left as the library drew them");
            }
            return;
        }

        foreach (var corner in Enum.GetValues<SpotlightCorner>())
            GtkUi.AddInlineCss(patches[(int)corner], SpotlightGeometry.CornerPatchCss(corner, hole, dim), 802);

        _cornersRepaintedFor = coachMark;
        _cornersRepaintedWith = css;
    }

    /// <summary>
    /// The library's scrim is a GtkFixed of exactly eight children: four scrim panes followed by four corner patches. The
    /// method returns the last four. This is the one place where the coach mark's shape is assumed. Any other shape
    /// returns <see langword="null"/>, and the corners are then left as the library drew them.
    /// </summary>
    private static Widget[]? CornerPatches(BravelyGuidedStepOverlay coachMark)
    {
        // The coach mark's first child is its scrim.

        var overlayRoot = coachMark.GetFirstChild() as Fixed;
        if (overlayRoot is null) return null;

        var children = new List<Widget>(capacity: 8);
        for (var child = overlayRoot.GetFirstChild(); child is not null; child = child.GetNextSibling()) children.Add(child);

        // Any child count other than eight is treated as an unknown shape, rather than guessing
        // which children are patches.
        return children.Count == 8 ? children.GetRange(index: 4, count: 4).ToArray() : null;
    }

    /// <summary>
    /// The outlines of the registered anchors the step asks the card to keep clear of. An anchor that is unknown,
    /// unmapped or empty is skipped.
    /// </summary>
    private List<AnchorRect> KeepClearOutlines(GuidedExperienceStep step)
    {
        var outlines = new List<AnchorRect>(step.KeepClear.Count);
        foreach (AnchorRef reference in step.KeepClear)
        {
            // Keep-clear anchors that were never registered here are skipped without notice.
            if (!_anchors.TryGetValue(reference.Id, out Registered registered)) continue;
            if (Outline(registered.Widget) is { IsEmpty: false } outline) outlines.Add(outline);
        }
        return outlines;
    }

    /// <summary>
    /// The library's coach-mark overlay: the first of our container's children that is one, or <see langword="null"/> while none is up.
    /// </summary>
    private BravelyGuidedStepOverlay? CoachMark()
    {
        for (var child = _container.GetFirstChild(); child is not null; child = child.GetNextSibling())
        {
            if (child is BravelyGuidedStepOverlay coachMark) return coachMark;
        }
        return null;
    }

    /// <summary>The registered widget's outline grown into the anchor rect the spotlight uses
    /// (<see cref="SpotlightGeometry.AnchorFor(double, double, double, double, double)"/>).</summary>
    private AnchorRect? Measure(Registered registered)
    {
        return Outline(registered.Widget) is { } outline
            ? SpotlightGeometry.AnchorFor(
                outline.X,
                outline.Y,
                outline.Width,
                outline.Height,
                registered.CornerRadius
            )
            : null;
    }

    /// <summary>
    /// The bounds of <paramref name="widget"/>'s margin box, translated into the overlay container's coordinates. It is
    /// <see langword="null"/> when the widget is unmapped or cannot be translated into the container. It is never a zero rect.
    /// </summary>
    private AnchorRect? Outline(Widget widget)
    {
        try
        {
            // An unmapped control reports {0,0} 0x0. That means "not there" rather than "the top left corner", and
            // handing it out would pull the mark to the corner.
            if (!widget.GetMapped()) return null;
            // A widget that is not in the container's tree cannot be translated. It is then
            // treated like an unmapped widget.
            if (!widget.TranslateCoordinates(_container, 0, 0, out double originX, out double originY)) return null;
            return SpotlightGeometry.Outline(
                originX,
                originY,
                widget.GetWidth(),
                widget.GetHeight(),
                widget.GetAllocatedWidth(),
                widget.GetAllocatedHeight()
            );
        }
        catch { return null; }
    }

    private readonly record struct Registered(Widget Widget, double CornerRadius, bool Spotlit);
}
