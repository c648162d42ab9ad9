namespace GALVORIX.ViewModels;

/// <summary>One page of the organize workspace: its number (= its order) and thumbnail.</summary>
public sealed class PageSlot : ViewModelBase
{
    private int _number;

    /// <summary>
    /// Seeds a slot for a zero-based page index — <see cref="Number"/> starts one-based
    /// (<c>i + 1</c>).
    /// </summary>
    public PageSlot(int zeroBasedIndex)
    {
        // Number starts equal to OriginalIndex + 1 and drifts from it once pages are moved or
        // deleted.
        _number = zeroBasedIndex + 1;
        OriginalIndex = zeroBasedIndex;
    }

    /// <summary>Where this page was when the session began (before any move or delete).</summary>
    public int OriginalIndex { get; }

    /// <summary>Position in the organized document, 1-based (the number shown on the tile).</summary>
    public int Number
    {
        get => _number;
        set
        {
            // Label is derived from Number, so its change is raised only when Number actually
            // changes.
            if (SetField(ref _number, value))
                OnPropertyChanged(nameof(Label));
        }
    }

    /// <summary>The tile's visible caption.</summary>
    public string Label => Number.ToString();

    /// <summary>
    /// The rendered page as PNG; null until the page's turn in the thumbnail pass — the tile keeps its
    /// numbered placeholder meanwhile.
    /// </summary>
    public byte[]? ThumbnailPng
    {
        get => _thumbnailPng;
        set => SetField(ref _thumbnailPng, value);
    }

    private byte[]? _thumbnailPng;
}
