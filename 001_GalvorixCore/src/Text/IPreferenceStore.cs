namespace Galvorix.Core.Text;

/// <summary>Where preferences are held between runs, behind a handle so tests can supply their own.</summary>
public interface IPreferenceStore
{
    /// <summary>
    /// The value held under the key.
    /// </summary>
    string GetString(string key);
    void SetString(string key, string value);
}
