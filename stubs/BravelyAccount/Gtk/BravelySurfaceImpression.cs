// Stands in for the maker GTK library's once-per-surface impression: the first time a surface shows
// with a journey, its "shown" funnel event is emitted; later showings emit nothing.
using BravelyAccount.Onboarding;

namespace BravelyAccountGtk;

public sealed class BravelySurfaceImpression
{
    private readonly HashSet<string> _fired = new(StringComparer.Ordinal);

    /// <summary>Emits through <paramref name="emit"/> once per <paramref name="key"/> (null = the surface itself).</summary>
    public void Fire(BravelyJourney? journey, string? key, Action<BravelyJourney> emit)
    {
        if (journey is null || emit is null) return;
        if (!_fired.Add(key ?? string.Empty)) return;
        emit(journey);
    }
}
