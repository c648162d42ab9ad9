namespace GALVORIX.Services;

/// <summary>
/// Where a client sends its requests: its own address, unless the environment setting it names
/// holds an absolute http or https URL (a local server, for example).
/// </summary>
internal static class ServerAddress
{
    public static string Resolve(string variable, string defaultAddress)
    {
        string? overrideUrl = Environment.GetEnvironmentVariable(variable);
        // Only an absolute http or https URL is accepted; anything else falls back to the default
        // address after a log line.
        if (!string.IsNullOrWhiteSpace(overrideUrl))
        {
            overrideUrl = overrideUrl.Trim();
            if (Uri.TryCreate(overrideUrl, UriKind.Absolute, out var overrideUri) &&
                (overrideUri.Scheme == Uri.UriSchemeHttp || overrideUri.Scheme == Uri.UriSchemeHttps))
            {
                return overrideUrl.TrimEnd('/');
            }
            DiagnosticLogBuffer.Shared.Warn("settings", "invalid_address_override variable=" + variable);
        }
        return defaultAddress;
    }
}
