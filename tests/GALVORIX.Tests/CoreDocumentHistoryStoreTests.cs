/*
 * Exercises the on-disk document history: states are recorded through DocumentHistory into a
 * store, then read back by a second store over the same folder to show that they persisted. One
 * test saves and reopens a file; the other flushes past a cap on states and checks which ones
 * survive. Each test gets its own temporary folder, which Dispose deletes.
 */
using Galvorix.Core.Documents;
using Xunit;

namespace GALVORIX.Tests;

/// <summary>The document history kept on disk beneath <see cref="DocumentHistory"/>.</summary>
public sealed class CoreDocumentHistoryStoreTests : IDisposable
{
    private const string Owner = "someone@example.org";
    private readonly string _dir = Directory.CreateTempSubdirectory("galvorix-history-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    private string Root => Path.Combine(_dir, "history");

    private static byte[] Content(int n) => System.Text.Encoding.ASCII.GetBytes($"%PDF-1.7 state {n}");

    /// <summary>
    /// One flush at depth d: the history is first told an edit reached d - 1, then a recording for
    /// d is begun, given the bytes and ended, and ending it must succeed.
    /// </summary>
    private static void Flush(DocumentHistory history, int depth, byte[] data)
    {
        history.DidPush(depth - 1);
        DocumentHistory.Recording r = history.BeginFlush(depth)!;
        r.Stage(data);
        Assert.True(history.EndFlush(r));
    }

    [Fact]
    public void SavedHistoryIsReadBackByANewStoreOverTheSameFolder()
    {
        string file = Path.Combine(_dir, "doc.pdf");
        byte[] opened = Content(0), saved = Content(2);
        File.WriteAllBytes(file, opened);

        var history = new DocumentHistory(new DocumentHistoryStore(Root), file, false, opened, Owner);
        Flush(history, 1, Content(1));
        DocumentHistory.Recording save = history.BeginSave(1, history.EditCount)!;
        save.Stage(saved);
        File.WriteAllBytes(file, saved);
        history.EndSave(save, file);
        history.Close();

        // A restart: a new store over the same folder, the saved file opened again.
        var reopened = new DocumentHistory(new DocumentHistoryStore(Root), file, false, saved, Owner);

        // Two states remain: 0 holds the opened bytes and 1 the saved bytes, which replaced the
        // flushed Content(1) at that depth and carry the saved mark.
        Assert.NotNull(reopened.Key);
        Assert.Equal(2, reopened.Chain.Count);
        Assert.True(reopened.IsSaved(1));
        Assert.True(reopened.CanStepBack);
        Assert.Equal(opened, reopened.StateReader(0)!());
        Assert.Equal(saved, reopened.StateReader(1)!());
    }

    [Fact]
    public void StatesBeyondTheCapAreEvictedOldestFirstKeepingTheSavedOne()
    {
        string file = Path.Combine(_dir, "capped.pdf");
        byte[] opened = Content(0);
        File.WriteAllBytes(file, opened);
        // The second limit, 3, is the number of states the assertions below find kept.
        var store = new DocumentHistoryStore(Root, new DocumentHistoryStore.Limits(1 << 20, 3, 1 << 24));

        var history = new DocumentHistory(store, file, false, opened, Owner);
        for (int depth = 1; depth <= 5; depth++) Flush(history, depth, Content(depth));

        string key = history.Key!;
        DocumentHistoryStore.Manifest manifest = new DocumentHistoryStore(Root).ReadManifest(key)!;
        // Flushing depths 1 to 5 with room for three keeps 0, the opened state, and the newest
        // two, 4 and 5; states 1, 2 and 3 are dropped oldest first.
        Assert.Equal(new[] { 0, 4, 5 }, manifest.States.Select(s => s.Seq).Order());
        Assert.Equal(3, Directory.GetFiles(store.DirectoryFor(key), "*.state").Length);
        Assert.Equal(opened, history.StateReader(0)!());
        Assert.Equal(Content(5), history.StateReader(history.NewestIndex!.Value)!());
    }
}
