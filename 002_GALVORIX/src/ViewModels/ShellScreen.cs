namespace GALVORIX.ViewModels;

/// <summary>
/// Six top-level shell screens; Loading is zero, so it is the default.
/// </summary>
public enum ShellScreen
{
    Loading,
    Welcome,
    Onboarding,
    Money,
    Main,
    Settings,
}
