using System.Text.Json.Serialization;

namespace GALVORIX.Services.Pdf;

/// <summary>JSON metadata row for a saved signature. <see cref="Id"/> matches <c>{id}.png</c>.</summary>
public sealed class SignatureEntry
{
    /// <summary>
    /// A fresh 32-character hex id per entry; deserialisation overwrites it for stored rows.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "Signature";     // user label
    public string FileName { get; set; } = "";          // "{id}.png" – relative to SignaturesDirectory
    public long CreatedAtUnix { get; set; }

    // Backend sync state. Default false so entries start out marked as "needs sync".
    public bool Uploaded { get; set; }
    public string? RemoteId { get; set; }

    /// <summary>
    /// Derived from FileName at each read and not stored in the JSON, so only the relative name is
    /// persisted.
    /// </summary>
    [JsonIgnore]
    public string FilePath => AppPaths.ResolvePathUnderRoot(
        AppPaths.SignaturesDirectory,
        FileName);
}
