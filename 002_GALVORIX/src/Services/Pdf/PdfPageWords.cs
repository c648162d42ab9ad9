using System.Collections.Generic;

namespace GALVORIX.Services.Pdf;

/// <summary>One word of a page as <see cref="PdfWordExtractor"/> reads it: its text, its box as
/// page fractions (top-left origin) and its baseline as a fraction of the page height.</summary>
public sealed record PdfWordBox(string Text, SearchNormRect Rect, double BaselineNormY);

/// <summary>A page's words and its size in points.</summary>
public sealed record PdfPageWords(IReadOnlyList<PdfWordBox> Words, double PageWidthPt, double PageHeightPt);
