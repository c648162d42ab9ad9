namespace GALVORIX.Services;

/// <summary>
/// Nested Slot class holds three uppercase string keys: HOOK, GSO and FRONT_LTV.
/// </summary>
public static class OnboardingFunnel
{
    public static class Slot
    {
        public const string Hook = "HOOK";
        public const string Gso = "GSO";
        public const string FrontLtv = "FRONT_LTV";
    }
}
