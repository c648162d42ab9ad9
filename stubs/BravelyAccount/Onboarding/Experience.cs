// Stands in for the maker onboarding library's guided experience: its configuration, steps, anchors,
// the host contract and the spotlight geometry the coach marks are placed with.
namespace BravelyAccount.Onboarding;

public enum AppValueType
{
    Time,
    Money,
}

/// <summary>An app's onboarding: its promise and guided steps.</summary>
public sealed class OnboardingConfig
{
    public string AppSlug { get; init; } = string.Empty;
    public string AppName { get; init; } = string.Empty;
    public string Promise { get; init; } = string.Empty;
    public AppValueType ValueType { get; init; }
    public object? Lockup { get; init; }
    public bool ShowGuarantee { get; init; }
    public IReadOnlyList<ExperienceStep> Steps { get; init; } = Array.Empty<ExperienceStep>();
}

/// <summary>A named place in the app's UI a step points at.</summary>
public readonly record struct AnchorRef(string Id)
{
    public bool HasValue => !string.IsNullOrEmpty(Id);
}

/// <summary>A rectangle in the overlay's coordinates, with the corner radius of the thing it outlines.</summary>
public readonly record struct AnchorRect
{
    public AnchorRect(double x, double y, double width, double height) : this(x, y, width, height, 0) { }

    public AnchorRect(double x, double y, double width, double height, double cornerRadius)
    {
        X = x;
        Y = y;
        Width = width;
        Height = height;
        CornerRadius = cornerRadius;
    }

    public double X { get; }
    public double Y { get; }
    public double Width { get; }
    public double Height { get; }
    public double CornerRadius { get; }
    public double Right => X + Width;
    public double Bottom => Y + Height;
    public bool IsEmpty => Width <= 0 || Height <= 0;

    /// <summary>Grown by <paramref name="by"/> on every side; a rounded corner grows with it.</summary>
    public AnchorRect Inflated(double by)
        => new(X - by, Y - by, Width + 2 * by, Height + 2 * by, CornerRadius > 0 ? CornerRadius + by : 0);
}

/// <summary>One step of the experience.</summary>
public abstract class ExperienceStep
{
    protected ExperienceStep(string id, string title, string detail)
    {
        Id = id;
        Title = title;
        Detail = detail;
    }

    public string Id { get; }
    public string Title { get; }
    public string Detail { get; }

    /// <summary>A step with a coach mark on <paramref name="anchor"/>, keeping clear of <paramref name="requires"/>.</summary>
    public static ExperienceStep Guided(string id, string title, string detail, AnchorRef anchor, string sceneId,
        IReadOnlyList<AnchorRef>? requires = null)
        => new GuidedExperienceStep(id, title, detail, anchor, sceneId, requires ?? Array.Empty<AnchorRef>());
}

public sealed class GuidedExperienceStep : ExperienceStep
{
    internal GuidedExperienceStep(string id, string title, string detail, AnchorRef anchor, string sceneId,
        IReadOnlyList<AnchorRef> keepClear) : base(id, title, detail)
    {
        Anchor = anchor;
        SceneId = sceneId;
        KeepClear = keepClear;
    }

    public AnchorRef Anchor { get; }
    public string SceneId { get; }

    /// <summary>Anchors the step also needs on screen; the card must not cover them.</summary>
    public IReadOnlyList<AnchorRef> KeepClear { get; }
}

public sealed class ExperienceStepContext
{
    public ExperienceStepContext(ExperienceStep step, int index = 0, int count = 1)
    {
        Step = step;
        Index = index;
        Count = count;
    }

    public ExperienceStep Step { get; }
    public int Index { get; }
    public int Count { get; }
}

public enum ExperienceStepOutcome
{
    Completed,
    Skipped,
    Dismissed,
}

/// <summary>The window size a step asks for.</summary>
public readonly record struct OnboardingStepSize(int Width, int Height);

/// <summary>Shows the experience's steps over the app.</summary>
public interface IOnboardingHost
{
    bool UnregisterAnchor(string? id);
    void Resize(OnboardingStepSize size);
    AnchorRect? AnchorFrame(AnchorRef anchor);
    Task<ExperienceStepOutcome> PresentAsync(ExperienceStepContext context, CancellationToken ct);
    Task ShowSuccessBeatAsync(ExperienceStepContext context, CancellationToken ct);
    void Dismiss();
}

public readonly record struct CardPlacement(double X, double Y);

public readonly record struct SpotlightCorners(double Radius);

/// <summary>Where a coach card goes, and how the spotlight hole's corners are rounded.</summary>
public static class GuidedSpotlightGeometry
{
    /// <summary>
    /// Places a card of <paramref name="cardWidth"/> x <paramref name="cardHeight"/> in an area of
    /// <paramref name="width"/> x <paramref name="height"/>: below the anchor, else above, right, left
    /// (centred on the anchor along the other axis, <paramref name="gap"/> from it), taking the first
    /// that fits inside <paramref name="margin"/> and overlaps neither the anchor nor a keep-clear rect.
    /// With no anchor the card is centred; when nothing fits, the candidate with the least overlap wins.
    /// </summary>
    public static CardPlacement PlaceCard(double width, double height, double cardWidth, double cardHeight,
        AnchorRect? anchor, IReadOnlyList<AnchorRect> keepClear, int margin, int gap)
    {
        double ClampX(double x) => Math.Max(margin, Math.Min(x, width - margin - cardWidth));
        double ClampY(double y) => Math.Max(margin, Math.Min(y, height - margin - cardHeight));

        if (anchor is not { IsEmpty: false } a)
            return new CardPlacement(ClampX((width - cardWidth) / 2), ClampY((height - cardHeight) / 2));

        var candidates = new (double X, double Y, bool Fits)[]
        {
            (ClampX(a.X + (a.Width - cardWidth) / 2), a.Bottom + gap, a.Bottom + gap + cardHeight <= height - margin),
            (ClampX(a.X + (a.Width - cardWidth) / 2), a.Y - gap - cardHeight, a.Y - gap - cardHeight >= margin),
            (a.Right + gap, ClampY(a.Y + (a.Height - cardHeight) / 2), a.Right + gap + cardWidth <= width - margin),
            (a.X - gap - cardWidth, ClampY(a.Y + (a.Height - cardHeight) / 2), a.X - gap - cardWidth >= margin),
        };

        var avoid = new List<AnchorRect>(keepClear ?? Array.Empty<AnchorRect>()) { a };
        double Overlap(double x, double y)
        {
            double total = 0;
            foreach (var r in avoid)
            {
                double w = Math.Min(x + cardWidth, r.Right) - Math.Max(x, r.X);
                double h = Math.Min(y + cardHeight, r.Bottom) - Math.Max(y, r.Y);
                if (w > 0 && h > 0) total += w * h;
            }
            return total;
        }

        foreach (var c in candidates)
        {
            if (c.Fits && Overlap(c.X, c.Y) <= 0) return new CardPlacement(c.X, c.Y);
        }

        var best = candidates
            .Select(c => (X: ClampX(c.X), Y: ClampY(c.Y)))
            .OrderBy(c => Overlap(c.X, c.Y))
            .First();
        return new CardPlacement(best.X, best.Y);
    }

    /// <summary>
    /// The corner radius of a hole cut <paramref name="hole"/> outside a shape rounded at
    /// <paramref name="cornerRadius"/>: the grown radius, never more than half the hole's shorter side.
    /// </summary>
    public static SpotlightCorners Corners(double left, double top, double right, double bottom, double cornerRadius, double hole)
    {
        double w = right - left, h = bottom - top;
        if (w <= 0 || h <= 0) return new SpotlightCorners(0);
        double radius = Math.Max(0, cornerRadius) + Math.Max(0, hole);
        return new SpotlightCorners(Math.Min(radius, Math.Min(w, h) / 2));
    }
}
