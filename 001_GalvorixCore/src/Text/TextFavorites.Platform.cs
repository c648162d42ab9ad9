/*
 * In-memory favorites storage whose Load and Save copy lists rather than sharing them.
 */
namespace Galvorix.Core.Text;

public sealed class MemoryFavoritesStorage : IFavoritesStorage
{
    List<string> _entries = new();
    public IReadOnlyList<string> Load() => _entries.ToList();
    public void Save(IReadOnlyList<string> entries) => _entries = entries.ToList();
}
