namespace GALVORIX.Services;

/// <summary>
/// Three sign-in providers; Apple is zero, so it is the default value.
/// </summary>
public enum AuthProvider
{
    Apple,
    Google,
    Email,
}
