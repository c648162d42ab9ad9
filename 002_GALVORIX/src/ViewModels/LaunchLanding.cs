namespace GALVORIX.ViewModels;

/// <summary>
/// Six launch landing targets, from Welcome to Hold.
/// </summary>
internal enum LaunchLanding
{
    Welcome,
    SignIn,
    PostAuthTable,
    Experience,
    App,
    Hold,
}
