namespace Galvorix.Core.Pages;

/// <summary>
/// The direction a page is turned in.
/// </summary>
public enum RotateDirection { Left, Right }

/// <summary>When a thumbnail is drawn: already fresh, now, or after a delay.</summary>
public enum ThumbnailRefresh { Fresh, DrawNow, DrawAfterDelay }
