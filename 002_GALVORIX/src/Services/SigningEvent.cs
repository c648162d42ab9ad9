using System.Collections.Generic;

namespace GALVORIX.Services;

/// <summary>
/// One signing meeting event the desktop receives over the room WebSocket.
/// It is a closed set of cases, so whatever consumes it can switch over
/// every case without a default arm.
///
/// Every member is `init`, so the records compare by VALUE and stay
/// immutable end to end.
/// </summary>
public abstract record SigningEvent
{
    /// <summary>
    /// The private constructor means only the nested records can derive, so the case list is
    /// closed. A consumer's switch over these cases stays exhaustive without a default arm. Any new
    /// case has to be nested here, and every such switch must then handle it. Opened, Signed,
    /// SignerJoined and SignerLeft carry no data, so all their instances are equal by value;
    /// Instance simply avoids allocating new ones.
    /// </summary>
    private SigningEvent() { }

    /// <summary>Room connection established.</summary>
    /// <remarks>Singleton: no instance state, one canonical value.</remarks>
    public sealed record Opened : SigningEvent
    {
        /// <summary>The single Opened value.</summary>
        public static readonly Opened Instance = new();
    }

    /// <summary>
    /// Live finger-stroke path for the preview.
    /// </summary>
    public sealed record StrokePreviewEvent(IReadOnlyList<StrokePoint> Points) : SigningEvent;

    /// <summary>Meeting for these roles is live.</summary>
    public sealed record Ready(IReadOnlyList<string> Roles) : SigningEvent;

    /// <summary>Signing completed.</summary>
    /// <remarks>Singleton: the signed state carries no data, so Signed is one value.</remarks>
    public sealed record Signed : SigningEvent
    {
        /// <summary>The single Signed value.</summary>
        public static readonly Signed Instance = new();
    }

    /// <summary>A foreign signer joined.</summary>
    /// <remarks>Singleton: no instance state, one canonical value.</remarks>
    public sealed record SignerJoined : SigningEvent
    {
        /// <summary>The single SignerJoined value.</summary>
        public static readonly SignerJoined Instance = new();
    }

    /// <summary>A foreign signer closed.</summary>
    /// <remarks>Singleton: no instance state, one canonical value.</remarks>
    public sealed record SignerLeft : SigningEvent
    {
        /// <summary>The single SignerLeft value.</summary>
        public static readonly SignerLeft Instance = new();
    }

    /// <summary>Room closed.</summary>
    public sealed record Ended(string Reason) : SigningEvent;

    /// <summary>Unknown wire type or malformed envelope.</summary>
    public sealed record ProtocolError(string Error) : SigningEvent;
}
