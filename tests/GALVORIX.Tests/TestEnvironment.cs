using System.Runtime.CompilerServices;

namespace GALVORIX.Tests;

/// <summary>
/// Before any test runs, the program's outgoing addresses (the settings each client reads once)
/// point at loopback ports nothing serves (the app-events port only while the opt-out test serves
/// it), so no test reaches past this machine. A test that needs a server gives its client one of its own.
/// </summary>
internal static class TestEnvironment
{
    [ModuleInitializer]
    internal static void KeepTrafficOnThisMachine()
    {
        foreach (var (name, value) in new[]
        {
            // A free loopback port: the analytics opt-out test serves the app-events mirror there.
            ("GALVORIX_APP_EVENTS_URL", $"http://127.0.0.1:{TestFiles.FreePort()}/api/app-events"),
            ("GALVORIX_DIAGNOSTICS_URL", "http://127.0.0.1:9/diagnostics"),
            ("GALVORIX_SIGNING_URL", "http://127.0.0.1:9"),
            ("GALVORIX_SCAN_URL", "http://127.0.0.1:9"),
            ("GALVORIX_SIGNATURES_URL", "http://127.0.0.1:9"),
            ("GALVORIX_PAYFIRST_CLAIMS_URL", "http://127.0.0.1:9/api/payfirst/claims/consume"),
            ("GALVORIX_UPDATE_FEED_URL", "http://127.0.0.1:9/updates"),
        })
        {
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable(name)))
                Environment.SetEnvironmentVariable(name, value);
        }
    }
}
