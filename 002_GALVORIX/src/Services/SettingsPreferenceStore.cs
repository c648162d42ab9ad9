namespace GALVORIX.Services;

/// <summary>
/// The desktop preference store, backed by <see cref="SettingsStore"/>. Strings only, and the value
/// is never interpreted here: an unknown key is simply stored.
/// </summary>
public sealed class SettingsPreferenceStore : Galvorix.Core.Text.IPreferenceStore
{
    /// <summary>
    /// Both calls pass straight through to SettingsStore; nothing is cached in this class.
    /// </summary>
    public string? GetString(string key) => SettingsStore.GetString(key);

    public void SetString(string key, string value) => SettingsStore.SetString(key, value);
}
