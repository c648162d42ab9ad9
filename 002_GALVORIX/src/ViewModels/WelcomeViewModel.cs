using System;
using BravelyAccount.Onboarding;

namespace GALVORIX.ViewModels;

/// <summary>
/// Backs the welcome screen — the card that fronts the shared onboarding flow.
/// </summary>
public sealed class WelcomeViewModel : ViewModelBase
{
    /// <summary>
    /// Holds only display text and the journey; GetStarted stays null until the host assigns it.
    /// </summary>
    public WelcomeViewModel(BravelyJourney journey) => Journey = journey;

    /// <summary>The shared journey this welcome card lives inside.</summary>
    public BravelyJourney Journey { get; }

    /// <summary>The app name shown beside the icon.</summary>
    public string AppName => "GALVORIX";

    /// <summary>GALVORIX's one-line promise.</summary>
    public string Promise => "Edit, sign and send PDFs. Done in a minute.";

    /// <summary>Invoked by the welcome card's "Get started" button — the glue advances the journey.</summary>
    public Action? GetStarted { get; set; }
}
