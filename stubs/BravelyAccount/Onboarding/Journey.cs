// Stands in for the maker onboarding library's funnel emitters (BravelyJourney, OnboardingFlow), the
// step signals (OnboardingSignals), the choices the trial screens report and their copy. Events go to
// the sink the program hands in; nothing is sent anywhere by the library itself.
namespace BravelyAccount.Onboarding;

public enum TrialChooserChoice
{
    SeeOffers,
    StartTrial,
}

public enum TrialExpiryChoice
{
    SeeOffers,
    Extend,
}

/// <summary>Receives a funnel event: its name and properties.</summary>
public delegate void JourneySink(string eventName, IReadOnlyDictionary<string, object?> properties);

/// <summary>The trial timeline's funnel events.</summary>
public sealed class BravelyJourney
{
    private readonly JourneySink? _sink;

    public BravelyJourney(JourneySink? sink = null) => _sink = sink;

    public void EmitTrialChooserShown(bool tryNowAvailable)
        => Emit("trial_chooser_shown", ("try_now_available", tryNowAvailable));

    public void EmitTrialChooserChoice(TrialChooserChoice choice)
        => Emit("trial_chooser_choice", ("choice", choice == TrialChooserChoice.SeeOffers ? "see_offers" : "start_trial"));

    public void EmitTrialExpiryChooserShown() => Emit("trial_expiry_chooser_shown");

    public void EmitTrialExpiryChoice(TrialExpiryChoice choice)
        => Emit("trial_expiry_choice", ("choice", choice == TrialExpiryChoice.SeeOffers ? "see_offers" : "extend"));

    private void Emit(string name, params (string Key, object? Value)[] properties)
        => _sink?.Invoke(name, properties.ToDictionary(p => p.Key, p => p.Value));
}

/// <summary>The sign-in funnel's events.</summary>
public sealed class OnboardingFlow
{
    private readonly JourneySink? _sink;

    public OnboardingFlow(JourneySink? sink = null) => _sink = sink;

    public void EmitLoginScreenShown()
        => _sink?.Invoke("login_screen_shown", new Dictionary<string, object?>());
}

/// <summary>The program fires a step id when the customer did the thing the step asks for.</summary>
public sealed class OnboardingSignals
{
    private readonly HashSet<string> _fired = new(StringComparer.Ordinal);

    /// <summary>Raised (on the firing thread) the first time each step id fires.</summary>
    public event Action<string>? Fired;

    public void Fire(string stepId)
    {
        if (string.IsNullOrEmpty(stepId)) return;
        lock (_fired)
        {
            if (!_fired.Add(stepId)) return;
        }
        Fired?.Invoke(stepId);
    }

    public bool HasFired(string stepId)
    {
        lock (_fired) return _fired.Contains(stepId);
    }
}

public static class OnboardingCopy
{
    public static string ChooserBody(string appName)
        => $"Choose how to start with {appName}: see the plans, or try it first where a trial is offered.";
}
