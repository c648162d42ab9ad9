using System;

namespace GALVORIX.Services;

/// <summary>
/// One saved hand-drawn signature: its stored PNG file name, display label and sync state.
/// </summary>
public sealed class SavedSignature
{
    public string? RemoteId { get; set; }

    public bool Uploaded { get; set; }

    public string? Source { get; set; }

    /// <summary>
    /// A 32-character hex id, fresh for each new object unless set at creation.
    /// </summary>
    public string Id { get; init; } = Guid.NewGuid().ToString("N");

    public string Label { get; set; } = "Signature";

    /// <summary>
    /// Seconds since the Unix epoch, in UTC.
    /// </summary>
    public long CreatedAtUnix { get; init; } = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    public string FileName { get; init; } = "";
}
