// Stands in for the maker offers library's card building (OfferCards, OfferCardSet, ResolvedOfferCard)
// and window sizing (BravelyOfferWindowSizer, OfferWindowSize, OfferWindowStep).
namespace BravelyAccount.Offer;

/// <summary>A card ready to draw: its copy, slot and product.</summary>
public sealed class ResolvedOfferCard
{
    public string Id { get; init; } = string.Empty;
    public OfferSlot Slot { get; init; }
    public OfferSlotCopy Copy { get; init; } = new();
    public OfferProduct Product { get; init; } = new();
}

/// <summary>The cards of the offers screen, the final wall and the nudge.</summary>
public sealed class OfferCardSet
{
    public IReadOnlyList<ResolvedOfferCard> Offers { get; init; } = Array.Empty<ResolvedOfferCard>();
    public IReadOnlyList<ResolvedOfferCard> Final { get; init; } = Array.Empty<ResolvedOfferCard>();
    public IReadOnlyList<ResolvedOfferCard> Nudge { get; init; } = Array.Empty<ResolvedOfferCard>();

    public static IReadOnlyList<OfferSlotCopy> Copies(IEnumerable<ResolvedOfferCard> cards)
        => cards.Select(c => c.Copy).ToArray();
}

public static class OfferCards
{
    /// <summary>
    /// Builds fresh cards (new copy objects) from the screens: every card on the offers screen and the
    /// final wall; the nudge leaves out the starter plan.
    /// </summary>
    public static OfferCardSet Build(ResolvedOfferScreens screens)
    {
        ArgumentNullException.ThrowIfNull(screens);
        ResolvedOfferCard Card(OfferCardSpec spec) => new()
        {
            Id = spec.Id,
            Slot = spec.Slot,
            Product = new OfferProduct { StoreId = spec.StoreId },
            Copy = new OfferSlotCopy
            {
                Slot = spec.Slot,
                Title = spec.Title,
                PriceLine = spec.PriceLine,
                Badge = spec.Badge,
                Bullets = spec.Bullets,
                CtaLabel = "Continue",
            },
        };

        return new OfferCardSet
        {
            Offers = screens.Cards.Select(Card).ToArray(),
            Final = screens.Cards.Select(Card).ToArray(),
            Nudge = screens.Cards.Where(c => c.Slot != OfferSlot.CheapMonthly).Select(Card).ToArray(),
        };
    }
}

/// <summary>The step a commerce window is sized for.</summary>
public enum OfferWindowStep
{
    Main,
    Onboarding,
    Money,
    FinalWall,
    Thirds,
    Grid,
}

public readonly record struct OfferWindowSize(double Width, double Height);

public static class BravelyOfferWindowSizer
{
    /// <summary>
    /// The preferred window size for a step: its natural size, kept inside 90% of the work area when
    /// the area is known (a zero area gives the natural size). Thirds takes two thirds of the area.
    /// </summary>
    public static OfferWindowSize Preferred(double areaWidth, double areaHeight, OfferWindowStep step = OfferWindowStep.Money)
    {
        (double w, double h) = step switch
        {
            OfferWindowStep.Main => (880, 640),
            OfferWindowStep.Onboarding => (880, 680),
            OfferWindowStep.Money => (1080, 760),
            OfferWindowStep.FinalWall => (1080, 760),
            OfferWindowStep.Grid => (1000, 720),
            OfferWindowStep.Thirds => (areaWidth > 0 ? Math.Max(720, areaWidth * 2 / 3) : 960,
                                       areaHeight > 0 ? Math.Max(560, areaHeight * 2 / 3) : 720),
            _ => (960, 700),
        };

        if (areaWidth > 0) w = Math.Min(w, areaWidth * 0.9);
        if (areaHeight > 0) h = Math.Min(h, areaHeight * 0.9);
        return new OfferWindowSize(Math.Round(w), Math.Round(h));
    }
}
