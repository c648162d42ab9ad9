using System.Globalization;
using Galvorix.Core.Geometry;

namespace Galvorix.Core.Forms;

/// <summary>
/// The model after the batch, the fields the batch added and the number of distinct pages those
/// fields sit on.
/// </summary>
public sealed record DetectedFieldBatch(
    IReadOnlyList<DetectedField> Model,
    IReadOnlyList<DetectedField> Added,
    int Pages)
{
    /// <summary>
    /// Counts only what this batch added, so a pass over a document with earlier fields still
    /// reports the new ones alone.
    /// </summary>
    public string Status => DetectFieldsText.Added(Added.Count, Pages);
}

/// <summary>
/// Placing, moving and removing detected fields as edits of the model: each one
/// returns a new list and leaves the list it was given as it was.
/// </summary>
public static class DetectedFieldEdits
{
    /// <summary>Place a whole batch at once (an Auto-Detect with several hits): one
    /// new model and one list of what was added, for the lot.</summary>
    public static DetectedFieldBatch AddBatch(
        IReadOnlyList<DetectedField> model,
        IEnumerable<(int page, RectD rect, string name)> proposals,
        IEnumerable<string>? authorFieldNames = null)
    {
        // Ordinal, so names differing only in case count as two distinct names here.
        var taken = new HashSet<string>(model.Select(f => f.Name), StringComparer.Ordinal);
        if (authorFieldNames is not null) taken.UnionWith(authorFieldNames);

        var added = new List<DetectedField>();
        foreach (var (page, rect, name) in proposals)
        {
            var unique = name;
            // Each suffix is built from the proposed name, not from the last try: a taken "Name"
            // and "Name 2" give "Name 3", never "Name 2 2".
            for (var suffix = 2; taken.Contains(unique); suffix++)
                unique = $"{name} {suffix.ToString(CultureInfo.InvariantCulture)}";
            // Marking the chosen name taken stops two proposals in one batch from ending up with
            // the same name.
            taken.Add(unique);
            added.Add(DetectedField.Create(page, rect, unique));
        }
        // Added fields go after the existing ones, so existing indexes stay valid for undo.
        var merged = model.Concat(added).ToList();
        return new DetectedFieldBatch(
            merged, added, added.Select(f => f.PageIndex).Distinct().Count());
    }

    /// <summary>
    /// The names the document already has. A widget made for a detected field is
    /// not one of them. A widget the author placed, or a line in the model, is
    /// what a name must not collide with. Once one name is seen twice, AcroForm
    /// resolves both to the first and every later write for either goes to it.
    /// </summary>
    public static IReadOnlySet<string> TakenNames(
        IEnumerable<FormWidget> fileWidgets, IEnumerable<DetectedField> model) =>
        fileWidgets.Where(w => !w.IsDetected && w.FullName.Length > 0)
            .Select(w => w.FullName)
            .Concat(model.Where(f => f.Name.Length > 0).Select(f => f.Name))
            .ToHashSet(StringComparer.Ordinal);

    /// <summary>
    /// Returns the unchanged model, null and -1 when no field has the id; the index is what Insert
    /// needs to put the field back.
    /// </summary>
    public static (IReadOnlyList<DetectedField> model, DetectedField? removed, int index) Remove(
        IReadOnlyList<DetectedField> model, string id)
    {
        var index = IndexOf(model, id);
        if (index < 0) return (model, null, -1);
        var list = model.ToList();
        var removed = list[index];
        list.RemoveAt(index);
        return (list, removed, index);
    }

    /// <summary>
    /// A field lands back at the index it had. Appending it loses the order it
    /// was numbered in.
    /// </summary>
    public static IReadOnlyList<DetectedField> Insert(
        IReadOnlyList<DetectedField> model, DetectedField field, int index)
    {
        // An import can land the same id twice, and the one the undo put back has
        // to be the one it took out and no other.
        var list = model.Where(f => f.Id != field.Id).ToList();
        // Clamped because the list may have shrunk since the index was taken: an index of 9 on a
        // 4-item list appends.
        list.Insert(Math.Clamp(index, 0, list.Count), field);
        return list;
    }

    /// <summary>
    /// An unknown id hands back the same list instance, not a copy.
    /// </summary>
    public static IReadOnlyList<DetectedField> Replace(
        IReadOnlyList<DetectedField> model, DetectedField updated)
    {
        var index = IndexOf(model, updated.Id);
        if (index < 0) return model;
        var list = model.ToList();
        list[index] = updated;
        return list;
    }

    /// <summary>
    /// Remove a set of fields by id: the batch of an undone Auto-Detect pass.
    /// </summary>
    public static IReadOnlyList<DetectedField> RemoveBatch(
        IReadOnlyList<DetectedField> model, IEnumerable<DetectedField> batch)
    {
        // Matched by id rather than by record equality, so a field moved or renamed after the pass
        // still goes with its batch.
        var ids = batch.Select(f => f.Id).ToHashSet(StringComparer.Ordinal);
        return model.Where(f => !ids.Contains(f.Id)).ToList();
    }

    /// <summary>Find a field by id.</summary>
    public static DetectedField? Find(IReadOnlyList<DetectedField> model, string id)
    {
        var index = IndexOf(model, id);
        return index < 0 ? null : model[index];
    }

    /// <summary>
    /// The first match wins when an id occurs more than once.
    /// </summary>
    static int IndexOf(IReadOnlyList<DetectedField> model, string id)
    {
        for (var i = 0; i < model.Count; i++)
            if (model[i].Id == id) return i;
        return -1;
    }

    /// <summary>
    /// Null when the field didn't move, which is what a click and a lift with no
    /// movement between them are: none of it is an edit.
    /// </summary>
    public static DetectedField? DragResult(DetectedField before, RectD after) =>
        before.Rect == after ? null : before.WithRect(after);
}
