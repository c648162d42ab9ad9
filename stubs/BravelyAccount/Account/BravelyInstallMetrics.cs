// Stands in for the maker account library's install metrics: a per-install id and a once-per-install
// "first open" marker, both kept in the program's IBravelyStorage.
using System.Text;

namespace BravelyAccount;

public static class BravelyInstallMetrics
{
    internal const string InstallIdKey = "install_id.v1";
    internal const string FirstOpenKey = "install_first_open.v1";

    // The account service and the error firehose mint the id concurrently at launch; one gate keeps
    // them from writing two different ids.
    private static readonly SemaphoreSlim Gate = new(1, 1);

    /// <summary>The stored install id, minted and stored on first use.</summary>
    public static async Task<string> GetOrCreateInstallIdAsync(IBravelyStorage storage)
    {
        ArgumentNullException.ThrowIfNull(storage);
        await Gate.WaitAsync().ConfigureAwait(false);
        try
        {
            var stored = await storage.GetSecretAsync(InstallIdKey).ConfigureAwait(false);
            if (stored is { Length: > 0 })
            {
                var id = Encoding.UTF8.GetString(stored).Trim();
                if (id.Length > 0) return id;
            }

            var minted = Guid.NewGuid().ToString("N");
            await storage.SetSecretAsync(InstallIdKey, Encoding.UTF8.GetBytes(minted)).ConfigureAwait(false);
            return minted;
        }
        finally
        {
            Gate.Release();
        }
    }

    /// <summary>True exactly once per install: the first call records the marker.</summary>
    public static async Task<bool> TryMarkFirstOpenAsync(IBravelyStorage storage)
    {
        ArgumentNullException.ThrowIfNull(storage);
        await Gate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (await storage.GetSecretAsync(FirstOpenKey).ConfigureAwait(false) is not null) return false;
            var at = DateTimeOffset.UtcNow.ToString("o");
            await storage.SetSecretAsync(FirstOpenKey, Encoding.UTF8.GetBytes(at)).ConfigureAwait(false);
            return true;
        }
        finally
        {
            Gate.Release();
        }
    }
}
