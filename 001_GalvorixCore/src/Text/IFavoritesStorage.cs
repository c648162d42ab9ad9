namespace Galvorix.Core.Text;

/// <summary>Where the favourite fonts are kept between runs, behind a handle so tests can supply their own.</summary>
public interface IFavoritesStorage
{
    /// <summary>The family names kept.</summary>
    System.Collections.Generic.IReadOnlyList<string> Load();
    /// <summary>
    /// Keeps the given family names, to be returned by the next load.
    /// </summary>
    void Save(System.Collections.Generic.IReadOnlyList<string> entries);
}
