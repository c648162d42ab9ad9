using System.Linq;
using BravelyAccount.Offer;
using BravelyAccount.Onboarding;

namespace GALVORIX.Onboarding;

/// <summary>
/// GALVORIX's side of the no-card lane: its built-in screens carry no chooser door, and the lane
/// opens only when the served setup for this app offers it.
/// </summary>
public static class NoCardLane
{
    /// Built-in copy carries no chooser door.
    public static OfferScreensBuiltin Builtin => GalvorixOffers.Builtin;

    /// Whether the served setup for this app opens the lane.
    public static bool IsOpen(OfferSetup served)
        => served is not null && served.App == "galvorix" && served.NoCardTrial.Available;

    /// <summary>
    /// Whether the chooser renders its "me" door from a served, non-built-in setup.
    /// </summary>
    public static bool ChooserDoorServed(OfferSetup served)
    {
        // Only a setup served for "galvorix" with the no-card trial available is checked any
        // further.
        if (!IsOpen(served))
            return false;

        // The built-in set is resolved against the served setup, so the source check below tells
        // whether served data took effect.
        var screens = OfferScreens.Resolve(Builtin, served, null);
        // A "me" door only counts when it came from a served setup, never from the built-in set.
        return !screens.Source.IsBuiltin
               && screens.Chooser.Doors.Any(d => d.Kind == ResolvedOfferScreens.DoorKind.Me);
    }

    /// <summary>
    /// "Try now" is offered only when the trial policy allows it and the served chooser has the door.
    /// </summary>
    public static bool TryNowAvailable(AccessState access, OfferSetup served)
        => TrialChooserPolicy.TryNowAvailable(access) && ChooserDoorServed(served);

    /// Whether extending the account is available and the lane is open.
    public static bool ExtensionAvailable(AccessState access, OfferSetup served)
        => access.ExtensionAvailable && IsOpen(served);

    /// The routed money surface, falling back to the chooser when an account extension is
    /// routed but not available.
    public static MoneySurface Route(AccessState access, OfferSetup served)
    {
        // Only the ExtendAccount surface is redirected; every other routed surface passes through
        // as it is.
        var surface = MoneySurfaceRouter.For(access);
        return surface == MoneySurface.ExtendAccount && !ExtensionAvailable(access, served)
            ? MoneySurface.Chooser
            : surface;
    }
}
