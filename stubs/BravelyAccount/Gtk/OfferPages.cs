// Stands in for the maker GTK library's money screens: the offers page (BravelyOffersPage), the final
// paywall (BravelyFinalPaywall), the mid-trial nudge (BravelyTrialNudge) and the trial chip
// (BravelyTrialChip). Plain GTK boxes that show the resolved offer copy and cards and raise the events
// the program listens to; they decide nothing about access.
using BravelyAccount.Offer;
using BravelyAccount.Onboarding;
using Gtk;

namespace BravelyAccountGtk;

/// <summary>A plan card's purchase request: the copy the card was drawn with.</summary>
public sealed class OfferSlotRequestedEventArgs : EventArgs
{
    public OfferSlotRequestedEventArgs(OfferSlotCopy copy) => Copy = copy;

    public OfferSlotCopy Copy { get; }
}

/// <summary>The plan cards row and the busy state shared by the money screens.</summary>
public abstract class OfferCardsSurface : Box
{
    private readonly Box _cards;
    private readonly List<(OfferSlotCopy Copy, Button Cta)> _ctas = new();
    private bool _isBusy;
    private OfferSlot? _busySlot;

    protected OfferCardsSurface(OfferTheme theme) : base(GtkUi.NoArgs)
    {
        Theme = theme;
        GtkUi.ConfigureBox(this, Orientation.Vertical, 14);
        AddCssClass("account-surface");
        Headline = Chrome.Text(string.Empty, "account-title");
        Subhead = Chrome.Text(string.Empty, "account-subtitle");
        _cards = GtkUi.Box(Orientation.Horizontal, 14);
        _cards.Halign = Align.Center;
        _cards.Homogeneous = true;
    }

    protected OfferTheme Theme { get; }
    protected Label Headline { get; }
    protected Label Subhead { get; }
    protected Box Cards => _cards;

    public BravelyJourney? Journey { get; init; }

    public event EventHandler<OfferSlotRequestedEventArgs>? SlotPurchaseRequested;

    public bool IsBusy
    {
        get => _isBusy;
        set { _isBusy = value; SyncBusy(); }
    }

    public OfferSlot? BusySlot
    {
        get => _busySlot;
        set { _busySlot = value; SyncBusy(); }
    }

    /// <summary>Draws <paramref name="cards"/> with the copy of <paramref name="screens"/>.</summary>
    public void ApplyOfferScreens(ResolvedOfferScreens screens, IEnumerable<ResolvedOfferCard> cards)
    {
        ArgumentNullException.ThrowIfNull(screens);
        ArgumentNullException.ThrowIfNull(cards);
        Headline.SetText(HeadlineFor(screens));
        Subhead.SetText(screens.Subhead);

        for (var child = _cards.GetFirstChild(); child is not null; child = _cards.GetFirstChild())
            _cards.Remove(child);
        _ctas.Clear();

        foreach (var card in cards)
            _cards.Append(BuildCard(card.Copy));
        SyncBusy();
    }

    protected virtual string HeadlineFor(ResolvedOfferScreens screens) => screens.Headline;

    protected virtual void SyncBusy()
    {
        foreach (var (copy, cta) in _ctas)
        {
            cta.Sensitive = !_isBusy;
            cta.Label = _isBusy && _busySlot == copy.Slot ? "Opening checkout…" : copy.CtaLabel;
        }
    }

    private Widget BuildCard(OfferSlotCopy copy)
    {
        var card = GtkUi.Box(Orientation.Vertical, 8);
        card.AddCssClass("account-card");
        if (copy.Badge is { Length: > 0 } badge)
        {
            card.AddCssClass("account-card-featured");
            var label = Chrome.Text(badge, "account-badge", wrap: false, halign: Align.Start);
            card.Append(label);
        }
        card.Append(Chrome.Text(copy.Title, "account-subtitle", halign: Align.Start));
        card.Append(Chrome.Text(copy.PriceLine, "account-price", halign: Align.Start));
        foreach (var bullet in copy.Bullets)
            card.Append(Chrome.Text("✓ " + bullet, "account-muted", halign: Align.Start));

        var cta = Chrome.Button(copy.CtaLabel, "account-cta", () =>
        {
            if (!_isBusy) SlotPurchaseRequested?.Invoke(this, new OfferSlotRequestedEventArgs(copy));
        });
        cta.Vexpand = true;
        cta.Valign = Align.End;
        card.Append(cta);
        _ctas.Add((copy, cta));
        return card;
    }
}

/// <summary>The plan cards with their doors: back, sync purchases, sign out and quit.</summary>
public abstract class OfferDoorsSurface : OfferCardsSurface
{
    private readonly Label _status;
    private readonly Box _activation;
    private readonly Label _appName;
    private bool _activating;

    protected OfferDoorsSurface(OfferTheme theme, bool withBack) : base(theme)
    {
        _appName = Chrome.Text(string.Empty, "account-muted");
        Append(_appName);
        Append(Headline);
        Append(Subhead);
        Append(Cards);

        _status = Chrome.Text(string.Empty, "account-muted");
        _status.Visible = false;
        Append(_status);

        _activation = GtkUi.Box(Orientation.Horizontal, 10);
        _activation.Halign = Align.Center;
        _activation.Append(Chrome.Text("Waiting for your purchase to confirm…", "account-muted", wrap: false));
        _activation.Append(Chrome.Button("Continue in background", "account-secondary", () => ContinueInBackgroundRequested?.Invoke()));
        _activation.Visible = false;
        Append(_activation);

        var doors = GtkUi.Box(Orientation.Horizontal, 8);
        doors.Halign = Align.Center;
        if (withBack)
        {
            BackButton = Chrome.Button("Back", "account-link", () => BackRequested?.Invoke(this, EventArgs.Empty));
            doors.Append(BackButton);
        }
        doors.Append(Chrome.Button("Sync purchases", "account-link", () => SyncPurchasesRequested?.Invoke(this, EventArgs.Empty)));
        doors.Append(Chrome.Button("Sign out", "account-link", () => SignOutRequested?.Invoke(this, EventArgs.Empty)));
        QuitButton = Chrome.Button("Quit", "account-link", () => QuitRequested?.Invoke(this, EventArgs.Empty));
        doors.Append(QuitButton);
        Append(doors);
    }

    protected Button? BackButton { get; }
    protected Button QuitButton { get; }

    public string AppName
    {
        get => _appName.GetText();
        init => _appName.SetText(value ?? string.Empty);
    }

    public string? StatusMessage
    {
        get => _status.Visible ? _status.GetText() : null;
        set => Chrome.SetText(_status, value);
    }

    public bool Activating
    {
        get => _activating;
        set { _activating = value; _activation.Visible = value; }
    }

    public event EventHandler? BackRequested;
    public event EventHandler? SyncPurchasesRequested;
    public event EventHandler? SignOutRequested;
    public event EventHandler? QuitRequested;
    public event Action? ContinueInBackgroundRequested;
}

public sealed class BravelyOffersPage : OfferDoorsSurface
{
    private OffersOrigin _origin;

    public BravelyOffersPage(OfferTheme theme) : base(theme, withBack: true)
    {
        QuitButton.Visible = false;
    }

    public bool ShowQuit
    {
        get => QuitButton.Visible;
        init => QuitButton.Visible = value;
    }

    /// <summary>How the customer got here; the back door is labelled for it.</summary>
    public OffersOrigin Origin
    {
        get => _origin;
        set
        {
            _origin = value;
            if (BackButton is not null)
                BackButton.Label = value is OffersOrigin.Pullback or OffersOrigin.PremiumMidTrial ? "Not now" : "Back";
        }
    }
}

public sealed class BravelyFinalPaywall : OfferDoorsSurface
{
    public BravelyFinalPaywall(OfferTheme theme) : base(theme, withBack: false)
    {
    }

    protected override string HeadlineFor(ResolvedOfferScreens screens) => $"Keep using {screens.AppName}";
}

public sealed class BravelyTrialNudge : OfferCardsSurface
{
    private readonly Label _appName;
    private readonly Label _timeline;
    private TimeSpan _trialAge;
    private TimeSpan _remaining;

    public BravelyTrialNudge(OfferTheme theme) : base(theme)
    {
        _appName = Chrome.Text(string.Empty, "account-muted");
        _timeline = Chrome.Text(string.Empty, "account-subtitle");
        Append(_appName);
        Append(Headline);
        Append(_timeline);
        Append(Cards);
        var keepTrying = Chrome.Button("Keep trying for free", "account-link", () => KeepTryingRequested?.Invoke(this, EventArgs.Empty));
        keepTrying.Halign = Align.Center;
        Append(keepTrying);
    }

    public string AppName
    {
        get => _appName.GetText();
        init => _appName.SetText(value ?? string.Empty);
    }

    public TimeSpan TrialAge
    {
        get => _trialAge;
        init { _trialAge = value; SyncTimeline(); }
    }

    public TimeSpan Remaining
    {
        get => _remaining;
        set { _remaining = value; SyncTimeline(); }
    }

    public event EventHandler? KeepTryingRequested;

    private void SyncTimeline()
        => _timeline.SetText(_trialAge > TimeSpan.Zero
            ? $"You started your trial {Chrome.Duration(_trialAge)} ago · {Chrome.Duration(_remaining)} left"
            : $"{Chrome.Duration(_remaining)} left in your trial");
}

/// <summary>The trial's remaining time with a "See offers" door, shown above the app while a trial runs.</summary>
public sealed class BravelyTrialChip : Box
{
    private readonly Label _remaining;

    public BravelyTrialChip(OfferTheme theme) : base(GtkUi.NoArgs)
    {
        GtkUi.ConfigureBox(this, Orientation.Horizontal, 8);
        AddCssClass("account-chip");
        _remaining = Chrome.Text("Trial", "account-muted", wrap: false);
        _remaining.Valign = Align.Center;
        Append(_remaining);
        Append(Chrome.Button("See offers", "account-link", () => SeeOffersRequested?.Invoke(this, EventArgs.Empty)));
    }

    public event EventHandler? SeeOffersRequested;

    public void UpdateRemaining(TimeSpan remaining)
        => _remaining.SetText(remaining > TimeSpan.Zero ? $"Trial · {Chrome.Duration(remaining)} left" : "Trial ended");
}
