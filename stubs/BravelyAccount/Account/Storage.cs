// Stands in for the maker account library's storage contracts (IBravelyStorage, IBravelyStoreIdentity),
// which the program implements in Services/LinuxFileStorage.cs.
namespace BravelyAccount;

/// <summary>Secret storage the account library keeps its session, install id and markers in.</summary>
public interface IBravelyStorage
{
    Task SetSecretAsync(string key, byte[] value, CancellationToken ct = default);

    /// <summary>The stored bytes; null only when the key is confirmed absent.</summary>
    Task<byte[]?> GetSecretAsync(string key, CancellationToken ct = default);

    Task RemoveSecretAsync(string key, CancellationToken ct = default);
}

/// <summary>Names the physical store, so two storages over the same place can be told apart.</summary>
public interface IBravelyStoreIdentity
{
    string StoreIdentity { get; }
}
