using System;
using System.Globalization;

using Galvorix.Core.Color;
using Galvorix.Core.Pdf;
using Galvorix.Core.Fonts;

namespace Galvorix.Core.Text;

/// <summary>
/// The style a new text box starts with: the fresh style, overridden by what
/// the user committed in earlier sessions, if anything.
///
/// These are preferences, not document state: nothing in this type writes
/// to a document.
/// </summary>
public sealed class TextStyleDefaults
{
    public const string FaceKey = "galvorix.textStyle.face";

    public const string SizeKey = "galvorix.textStyle.size";

    public const string InkKey = "galvorix.textStyle.ink";

    private readonly IPreferenceStore _store;

    private readonly FontCatalog _catalog;

    /// <summary>
    /// Both collaborators are kept as given; Style reads the store on every access, so a change to
    /// the store shows on the next read.
    /// </summary>
    public TextStyleDefaults(IPreferenceStore store, FontCatalog catalog)
    {
        _store = store;
        _catalog = catalog;
    }

    public PlacedTextStyle Style
    {
        get
        {
            var style = PlacedTextStyle.Fresh;

            // An absent or a now-unresolvable face (a custom font removed
            // between sessions) keeps the fresh style's face.
            var face = _store.GetString(FaceKey);
            // An empty name is kept without a catalog lookup; any other name must still resolve.
            if (face != null && (face.Length == 0 || _catalog.Resolve(face) is not null))
            {
                style = style.WithFace(face);
            }

            // The size is stored culture-free. A stored value outside the
            // plausible range is ignored.
            if (double.TryParse(
                    _store.GetString(SizeKey),
                    System.Globalization.NumberStyles.Float,
                    CultureInfo.InvariantCulture,
                    out var size) && size is >= 4d
                                          and <= 400d)
            {
                // The bounds are inclusive: 4 and 400 are kept, 3.9 and 400.5 are dropped, and an
                // absent or unparsable value fails TryParse.
                style = style.WithSize(size);
            }

            // Normalize yields null for an absent or unusable stored ink, which keeps the fresh
            // ink.
            var ink = TextInk.Normalize(_store.GetString(InkKey));
            if (ink is not null)
            {
                style = style.WithInk(ink);
            }

            return style;
        }
    }

    /// <summary>
    /// Remembers what the user commits: face, size and ink as style
    /// preferences, border ink and border weight through the border
    /// defaults. Other changes are not remembered.
    /// </summary>
    public void Remember(TextStyleChange change)
    {
        switch (change)
        {
            case TextStyleChange.Face face:
                _store.SetString(FaceKey, face.Name);
                break;

            case TextStyleChange.Size size:
                // "R" with the invariant culture writes 12.5 as "12.5", which the invariant parse
                // in Style reads back to the same double.
                _store.SetString(SizeKey,
                    size.Points.ToString("R", CultureInfo.InvariantCulture));
                break;

            // An ink that does not normalize is not stored, so the previous ink default survives.
            case TextStyleChange.Ink ink when TextInk.Normalize(ink.Hex) is { } normalized:
                _store.SetString(InkKey, normalized);
                break;

            // Each call builds border defaults over the same store, so nothing is cached between
            // calls; Border and Align changes match no case and are not remembered.
            case TextStyleChange.BorderInk or TextStyleChange.BorderWeight:
                new TextBorderDefaults(_store).Remember(change);
                break;
        }
    }

    /// <summary>
    /// The border a new text box wears, as the border defaults remember it.
    /// </summary>
    public TextBorder Border => new TextBorderDefaults(_store).Border;
}
