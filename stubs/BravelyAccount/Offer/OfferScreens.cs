// Stands in for the maker offers library's offer screens: the built-in catalogue
// (OfferScreensBuiltin), the served setup and its store (OfferSetup, OfferSetupStore; nothing is ever
// served here, so the built-in screens are always used), and the resolution into ResolvedOfferScreens.
namespace BravelyAccount.Offer;

using BravelyAccount.Onboarding;

/// <summary>The plan slots the offer cards fill.</summary>
public enum OfferSlot
{
    CheapMonthly,
    BestValue,
    Premium,
}

public static class OfferSlotExtensions
{
    /// <summary>The slot's name on the wire (analytics, served setups).</summary>
    public static string WireValue(this OfferSlot slot) => slot switch
    {
        OfferSlot.CheapMonthly => "cheap_monthly",
        OfferSlot.BestValue => "best_value",
        OfferSlot.Premium => "premium",
        _ => slot.ToString().ToLowerInvariant(),
    };
}

/// <summary>How the customer reached the offer cards.</summary>
public enum OffersOrigin
{
    SeeOffers,
    ExpirySeeOffers,
    NudgePlans,
    Pullback,
    PremiumMidTrial,
    ExhaustedSeeOffers,
}

/// <summary>The copy of one plan card.</summary>
public sealed class OfferSlotCopy
{
    public OfferSlot Slot { get; init; }
    public string Title { get; init; } = string.Empty;
    public string PriceLine { get; init; } = string.Empty;
    public string? Badge { get; init; }
    public IReadOnlyList<string> Bullets { get; init; } = Array.Empty<string>();
    public string CtaLabel { get; init; } = "Continue";
}

/// <summary>The product behind a card; <see cref="StoreId"/> is the plan id handed to checkout.</summary>
public sealed class OfferProduct
{
    public string? StoreId { get; init; }
}

/// <summary>One card of the built-in catalogue.</summary>
public sealed record OfferCardSpec(string Id, OfferSlot Slot, string StoreId, string Title, string PriceLine,
    string? Badge, IReadOnlyList<string> Bullets);

/// <summary>The built-in offer catalogue, drawn whenever no setup is served.</summary>
public sealed class OfferScreensBuiltin
{
    private OfferScreensBuiltin(string appName, string appSlug, AppValueType valueType, bool showStarterAnchor,
        bool showGuaranteeOnPlan, IReadOnlyList<OfferCardSpec> cards, string? intro)
    {
        AppName = appName;
        AppSlug = appSlug;
        ValueType = valueType;
        ShowStarterAnchor = showStarterAnchor;
        ShowGuaranteeOnPlan = showGuaranteeOnPlan;
        Cards = cards;
        Intro = intro;
    }

    public string AppName { get; }
    public string AppSlug { get; }
    public AppValueType ValueType { get; }
    public bool ShowStarterAnchor { get; }
    public bool ShowGuaranteeOnPlan { get; }
    public IReadOnlyList<OfferCardSpec> Cards { get; }
    public string? Intro { get; }

    /// <summary>
    /// The desktop catalogue: the starter monthly plan (when <paramref name="showStarterAnchor"/>), the
    /// yearly best-value plan and the premium plan. <paramref name="prices"/> replaces a slot's price
    /// line; without it the price is shown at checkout.
    /// </summary>
    public static OfferScreensBuiltin Desktop(string appName, string appSlug, AppValueType valueType,
        bool showStarterAnchor, IReadOnlyDictionary<OfferSlot, string>? prices, IReadOnlyDictionary<OfferSlot, string>? introOffers,
        string? intro, bool showGuaranteeOnPlan)
    {
        string Price(OfferSlot slot, string fallback)
        {
            var line = prices is not null && prices.TryGetValue(slot, out var p) ? p : fallback;
            return introOffers is not null && introOffers.TryGetValue(slot, out var i) ? $"{i} · then {line}" : line;
        }

        string? guarantee = showGuaranteeOnPlan ? "30-day money-back guarantee" : null;
        IReadOnlyList<string> Bullets(params string?[] lines) => lines.Where(l => !string.IsNullOrEmpty(l)).Select(l => l!).ToArray();

        var cards = new List<OfferCardSpec>();
        if (showStarterAnchor)
        {
            cards.Add(new OfferCardSpec("desktop_cheap_monthly", OfferSlot.CheapMonthly, $"{appSlug}_pro_monthly",
                $"{appName} Pro", Price(OfferSlot.CheapMonthly, "Monthly · price shown at checkout"), null,
                Bullets($"Everything in {appName}", "Cancel any time")));
        }
        cards.Add(new OfferCardSpec("desktop_best_value", OfferSlot.BestValue, "bravely_premium_yearly",
            "Premium Yearly", Price(OfferSlot.BestValue, "Yearly · price shown at checkout"), "Best value",
            Bullets($"Everything in {appName}", "Every app included", guarantee)));
        cards.Add(new OfferCardSpec("desktop_premium", OfferSlot.Premium, "bravely_premium_monthly",
            "Premium Monthly", Price(OfferSlot.Premium, "Monthly · price shown at checkout"), null,
            Bullets($"Everything in {appName}", "Every app included", guarantee)));

        return new OfferScreensBuiltin(appName, appSlug, valueType, showStarterAnchor, showGuaranteeOnPlan, cards, intro);
    }
}

/// <summary>The no-card trial part of a served setup.</summary>
public sealed class NoCardTrialSetup
{
    public bool Available { get; init; }
}

/// <summary>An offer setup served for an app.</summary>
public sealed class OfferSetup
{
    public string App { get; init; } = string.Empty;
    public string Revision { get; init; } = string.Empty;
    public NoCardTrialSetup NoCardTrial { get; init; } = new();
    public IReadOnlyList<OfferCardSpec>? Cards { get; init; }
    public bool ChooserMeDoor { get; init; }
}

/// <summary>An exchange rate the served prices may be converted with.</summary>
public sealed record OfferExchangeRate(string Currency, decimal Rate);

/// <summary>
/// Holds the latest served offer setup. Nothing is served here: <see cref="Latest"/> stays null and the
/// built-in screens are resolved.
/// </summary>
public sealed class OfferSetupStore
{
    public enum Trigger
    {
        Launch,
        Paywall,
    }

    public bool Enabled { get; set; }

    public bool IsPinned => false;

    public OfferSetup? Latest => null;

    public Task RefreshAsync() => RefreshAsync(Trigger.Launch);

    public Task RefreshAsync(Trigger trigger) => Task.CompletedTask;

    public ResolvedOfferScreens? ScreensNow(OfferScreensBuiltin builtin)
        => OfferScreens.Resolve(builtin, Latest, null);

    public Task<ResolvedOfferScreens?> ScreensAsync(OfferScreensBuiltin builtin)
        => Task.FromResult(ScreensNow(builtin));
}

/// <summary>Where a resolution came from; equal sources mean the same screens.</summary>
public sealed record OfferScreensSource(bool IsBuiltin, string App, string Revision);

/// <summary>The resolved commerce screens: the chooser, and the cards of the offers, final and nudge screens.</summary>
public sealed class ResolvedOfferScreens
{
    public enum DoorKind
    {
        Offers,
        Me,
    }

    public sealed record Door(DoorKind Kind, string Title);

    public sealed record ChooserScreen(IReadOnlyList<Door> Doors);

    internal ResolvedOfferScreens(OfferScreensSource source, string appName, ChooserScreen chooser,
        IReadOnlyList<OfferCardSpec> cards, string headline, string subhead, string? intro)
    {
        Source = source;
        AppName = appName;
        Chooser = chooser;
        Cards = cards;
        Headline = headline;
        Subhead = subhead;
        Intro = intro;
    }

    public OfferScreensSource Source { get; }
    public string AppName { get; }
    public ChooserScreen Chooser { get; }
    public IReadOnlyList<OfferCardSpec> Cards { get; }
    public string Headline { get; }
    public string Subhead { get; }
    public string? Intro { get; }
}

public static class OfferScreens
{
    /// <summary>
    /// Resolves the screens: a served setup for the same app with cards replaces the built-in cards;
    /// otherwise the built-in catalogue is used. Only a served setup can add the "me" chooser door.
    /// </summary>
    public static ResolvedOfferScreens Resolve(OfferScreensBuiltin builtin, OfferSetup? setup, OfferExchangeRate? exchangeRate)
    {
        ArgumentNullException.ThrowIfNull(builtin);
        bool served = setup is not null && setup.App == builtin.AppSlug && setup.Cards is { Count: > 0 };
        var doors = new List<ResolvedOfferScreens.Door> { new(ResolvedOfferScreens.DoorKind.Offers, "See Offers Now") };
        if (served && setup!.ChooserMeDoor && setup.NoCardTrial.Available)
            doors.Add(new(ResolvedOfferScreens.DoorKind.Me, "Try Now, No Card Required"));

        var headline = builtin.ValueType == AppValueType.Time
            ? $"Get more done with {builtin.AppName}"
            : $"Unlock {builtin.AppName}";
        return new ResolvedOfferScreens(
            served ? new OfferScreensSource(false, setup!.App, setup.Revision) : new OfferScreensSource(true, builtin.AppSlug, "builtin"),
            builtin.AppName,
            new ResolvedOfferScreens.ChooserScreen(doors),
            served ? setup!.Cards! : builtin.Cards,
            headline,
            "Pick the plan that fits. You can cancel any time.",
            builtin.Intro);
    }
}
