namespace GALVORIX.Gtk;

/// <summary>
/// GALVORIX's theme colour values: canvas, surface, text, muted text, border, accent and its inks,
/// the page backdrop/edge and the swatch ring.
/// </summary>
internal sealed record GalvorixPalette(
    string Canvas,
    string Surface,
    string Text,
    string Muted,
    string Border,
    string Accent,
    string AccentInk,
    string OnAccent,
    string PageBackdrop,
    string PageEdge,
    string SwatchRing);
