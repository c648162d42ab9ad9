using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Galvorix.Core.Documents;

public sealed class DocumentHistory
{
    private readonly DocumentHistoryStore _store;
    private readonly List<Entry> _chain = new();
    private readonly List<Recording> _inFlight = new();
    private DocumentHistoryStore.Manifest? _manifest;
    private DocumentHistoryStore.FileStamp? _openedStamp;
    private BaseCopy? _pendingBase;
    private byte[]? _openedBytes;
    private IDisposable? _sessionLock;
    private bool _baseUnavailable;
    private long _othersBytes;
    private long _editCount;
    private long _unkeepableAt = -1;
    private bool _abandoned;

    public DocumentHistory(DocumentHistoryStore store, string? filePath, bool isProtected,
                           byte[]? openedBytes = null, string? owner = null,
                           string? openedSha256 = null)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        Owner = string.IsNullOrEmpty(owner) ? null : owner;
        IsProtected = isProtected;
        FilePath = string.IsNullOrEmpty(filePath) ? null : System.IO.Path.GetFullPath(filePath);
        if (FilePath is null)
        {
            if (!KeepsNone) _openedBytes = openedBytes;
            return;
        }
        _openedStamp = DocumentHistoryStore.FileStamp.Of(FilePath);
        if (isProtected)
        {
            var dropped = _store.KeyFor(FilePath, Owner);
            if (System.IO.Directory.Exists(_store.DirectoryFor(dropped)))
                _store.RemoveHistory(dropped);
            return;
        }
        if (Owner is null) return;
        Resume(FilePath, openedBytes, openedSha256);
    }

    private bool KeepsNone => IsProtected || Owner is null;

    public bool IsProtected { get; }

    public string? Owner { get; }

    public string? FilePath { get; private set; }

    /// <summary>Null while keeping is off, while the file has no home yet, or while keeping is broken.</summary>
    public string? Key { get; private set; }

    public bool IsProvisional => DocumentHistoryStore.IsProvisional(Key);

    public IReadOnlyList<Entry> Chain => _chain;

    public readonly record struct Entry(int Seq, int? Depth)
    {
        /// <summary>
        /// Null while this state is not yet tied to a step the user can reach. Two equal
        /// non-null values name the same step.
        /// </summary>
        public int? Depth { get; init; } = Depth;
    }

    /// <summary>The step the current content stands at, or null while none does.</summary>
    public int? Anchor { get; private set; }

    /// <summary>True once the document holds an edit no completed recording has captured.</summary>
    public bool HasUnrecordedEdit { get; private set; }

    /// <summary>
    /// True once this session went on from the step recorded as current, giving that step two
    /// diverging futures. Its future then no longer follows on from that step, and where the
    /// session stood at an earlier step says nothing about the file as that step showed it.
    /// </summary>
    public bool Tainted { get; private set; }

    /// <summary>
    /// True while kept states that the last save did not include lie ahead of the current step.
    /// </summary>
    public bool DraftHoldsNewerState { get; private set; }

    public long EditCount => _editCount;

    /// <summary>
    /// Bumps whenever anything the draft observably holds changes, so a control comparing one
    /// with another can tell the draft has moved since it was read.
    /// </summary>
    public long Generation { get; private set; }

    /// <summary>The step Step Back lands on, or null at the first step of a branch.</summary>
    public int? StepBackTarget()
    {
        // Without keeping, or with no current step, neither direction is available.
        if (Key is null || Anchor is not { } step) return null;
        // A tainted step has moved on from what was recorded, so Step Back first returns to that
        // same step.
        if (Tainted) return step;
        return step > 0 ? step - 1 : null;
    }

    /// <summary>
    /// The step Step Forward lands on, or null while none is reachable: the next entry, as long
    /// as it is not tied to a step of this session.
    /// </summary>
    public int? StepForwardTarget()
    {
        if (Key is null || Anchor is not { } step) return null;
        // An entry carrying a step belongs to this session's edit stack and is reached by undo,
        // not by Step Forward.
        if (step + 1 >= _chain.Count || _chain[step + 1].Depth is not null) return null;
        return step + 1;
    }

    public bool CanStepBack => StepBackTarget() is not null;

    public bool CanStepForward => StepForwardTarget() is not null;

    /// <summary>
    /// True while an edit has gone unrecorded and nothing in flight will capture it. Keeping
    /// that against one recording is what lets a goto start a second while the first still
    /// finishes, without leaving the content never kept for the state it stands on.
    /// </summary>
    public bool NeedsRecording => Key is not null && HasUnrecordedEdit &&
        _unkeepableAt != _editCount &&
        !_inFlight.Any(r => !r.Stale && r.EditCount == _editCount);

    /// <summary>Settles once every recording in flight has ended or been cut.</summary>
    public Task RecordingsSettled() => Task.WhenAll(_inFlight.Select(r => r.Settled).ToArray());

    /// <summary>True when the state at <paramref name="index"/> is part of the last save.</summary>
    public bool IsSaved(int index) =>
        index >= 0 && index < _chain.Count &&
        _manifest is { Committed.Count: > 0 } m &&
        _chain[index].Seq == m.Committed[^1];

    /// <summary>
    /// True when keeping holds a state a further Step Forward would reopen as a fresh draft
    /// rather than restoring: a committed state ahead of <paramref name="index"/> that the
    /// last save did not include.
    /// </summary>
    public bool HasUnsavedStatesAhead(int index)
    {
        if (_manifest is null || index < 0) return false;
        var saved = _manifest.Committed.ToHashSet();
        for (int i = index + 1; i < _chain.Count; i++)
            if (!saved.Contains(_chain[i].Seq)) return true;
        return false;
    }

    /// <summary>
    /// Bytes of the committed state, read lazily so a flush off the UI thread does not copy the
    /// whole document just to leave history marked for loading. The result is null when that
    /// state can no longer be read or the file has changed since it was opened.
    /// </summary>
    public Func<byte[]?>? StateReader(int index)
    {
        if (Key is not { } key || _manifest is null || index < 0 || index >= _chain.Count) return null;
        int seq = _chain[index].Seq;
        if (_manifest.StateOf(seq) is not { } s) return null;
        if (s.InFile && _pendingBase is { } pending && pending.Seq == seq)
        {
            // Between opening the file and the first edit these bytes are all that can restore
            // that state, and the file may move or change by the time it is loaded.
            if (pending.Source is { } source)
            {
                var store = _store;
                var expected = pending.Stamp;
                return () =>
                {
                    if (DocumentHistoryStore.FileStamp.Of(source) != expected) return null;
                    try
                    {
                        return System.IO.File.ReadAllBytes(source);
                    }
                    catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
                    {
                        store.Report("The file as it was opened could not be read again.", ex);
                        return null;
                    }
                };
            }
            var held = pending.Bytes;
            return () => held;
        }
        return () => _store.ReadState(seq, key);
    }

    /// <summary>The step of the document as it stands now, or null while there is none.</summary>
    public int? NewestIndex => _chain.Count > 0 ? _chain.Count - 1 : null;

    /// <summary>
    /// What a load would hand back at <paramref name="index"/>: a saved file, restored content,
    /// or a fresh draft because kept work sits ahead of it.
    /// </summary>
    public StepOutcome OutcomeOf(int index) =>
        HasUnsavedStatesAhead(index) ? StepOutcome.NewerWorkAhead :
        IsSaved(index) ? StepOutcome.SavedFile : StepOutcome.UnsavedState;

    public enum StepOutcome
    {
        SavedFile,
        UnsavedState,
        NewerWorkAhead,
    }

    /// <summary>A Step Back, Step Forward, or loading a historical file moved the document.</summary>
    public void DidStep(int index)
    {
        if (index < 0 || index >= _chain.Count) return;
        Generation++;
        Anchor = index;
        // After a step no entry stays tied to the edit stack, and every capture in flight now
        // describes content that is no longer shown.
        for (int i = 0; i < _chain.Count; i++)
            _chain[i] = _chain[i] with { Depth = null };
        HasUnrecordedEdit = false;
        Tainted = false;
        foreach (var r in _inFlight) r.Stale = true;
        DraftHoldsNewerState = HasUnsavedStatesAhead(index);
    }

    // ---- Edit intake

    /// <summary>
    /// Content was about to be pushed on the stack at <paramref name="depthBefore"/>; that step
    /// is lost even if the push is then refused, so everything at it or past it yields a retake.
    /// </summary>
    public void DidPush(int depthBefore) => NoteEdit(depthBefore);

    /// <summary>
    /// Content at <paramref name="depth"/> changed some other way (an Apply), which this session's
    /// future from there carries a step alone cannot capture.
    /// </summary>
    public void ContentChanged(int depth)
    {
        NoteEdit(depth);
        // An Apply at the opened step changes content that a step cannot undo, so that step now
        // has two futures.
        if (depth == 0 && !KeepsNone && Key is not null) Tainted = true;
    }

    private void NoteEdit(int keepUpTo)
    {
        if (KeepsNone || _abandoned) return;
        Generation++;
        StartFromOpenedFile();
        _editCount++;
        HasUnrecordedEdit = true;
        DraftHoldsNewerState = false;
        if (Key is null)
        {
            return;
        }
        int before = _chain.Count;
        // Order matters: kept states ahead are dropped before session states past the edit, and
        // flushes past it are marked stale last.
        DropStatesAhead();
        DropSessionStates(d => d > keepUpTo);
        Cut(keepUpTo);
        // Otherwise an abandoned future is still on disk for every reopen of the file to offer.
        if (_chain.Count != before) Persist();
    }

    /// <summary>
    /// The document came back to an edit stack it already stood at, which no step captured, so
    /// any recording of an earlier state stops describing what is now shown and any recording of
    /// a later one stops describing a path that was given up. <paramref name="depth"/> is where
    /// that stack stands, like <see cref="NoteEdit"/>'s.
    /// </summary>
    public void SessionRestarted(int depth)
    {
        if (KeepsNone || _abandoned) return;
        Generation++;
        StartFromOpenedFile();
        _editCount++;
        HasUnrecordedEdit = true;
        DraftHoldsNewerState = false;
        foreach (var r in _inFlight) r.Stale = true;
        if (Key is null) return;
        DropStatesAhead();
        DropSessionStates(d => d > depth);
        // No entry can still be matched by step after the stack restarted, so the newest entry
        // becomes the current step and is marked tainted.
        for (int i = 0; i < _chain.Count; i++)
            _chain[i] = _chain[i] with { Depth = null };
        Anchor = _chain.Count > 0 ? _chain.Count - 1 : null;
        Tainted = true;
        Persist();
    }

    // ---- Entries

    /// <summary>
    /// The remembered steps of an entry whichever way it only ever shrinks. Used by Undo All,
    /// which cuts the stack back through the entries above its base.
    /// </summary>
    public void Retag(Func<int, int> map)
    {
        bool changed = false;
        int? last = null;
        for (int i = 0; i < _chain.Count; i++)
        {
            // A gap with no step breaks the run, so entries on either side of it are never merged
            // even when they map to the same step.
            if (_chain[i].Depth is not { } from) { last = null; continue; }
            int to = map(from);
            // When two consecutive entries map to the same step they now name one step, so the
            // later one is removed; the index steps back so the loop does not skip the entry that
            // slides into its place.
            if (to == last) { _chain.RemoveAt(i--); changed = true; continue; }
            if (to != from) { _chain[i] = _chain[i] with { Depth = to }; changed = true; }
            last = to;
        }
        // Recordings in flight are remapped too, so a capture that finishes after Undo All still
        // lands on the step it now belongs to.
        foreach (var r in _inFlight) r.Depth = map(r.Depth);
        if (!changed) return;
        Generation++;
        Persist();
    }

    // ---- Capture

    /// <summary>
    /// Content bytes need capturing at <paramref name="depth"/> and need not end as a state:
    /// they may back a pending provisional one.
    /// </summary>
    public Recording? BeginFlush(int depth)
    {
        if (Key is null) return null;
        var r = new Recording(_store, depth, _editCount, HasUnrecordedEdit, _pendingBase, isSave: false);
        _inFlight.Add(r);
        return r;
    }

    /// <summary>
    /// Returns null when keeping is off or has been abandoned, since the caller then keeps nothing.
    /// </summary>
    public Recording? BeginSave(int depth, long editCount)
    {
        if (KeepsNone || _abandoned) return null;
        // Needed while keeping is broken too, since a save lands even then.
        var r = new Recording(_store, depth, editCount,
                              HasUnrecordedEdit && editCount == _editCount,
                              _pendingBase, isSave: true);
        _inFlight.Add(r);
        return r;
    }

    /// <summary>Abandons a recording without keeping anything.</summary>
    public void Discard(Recording? r)
    {
        if (r is null || r.Ended) return;
        // The staged file is discarded even if ending throws, and waiters are always released.
        try { End(r); _store.DiscardStaged(r.StagedPath); }
        finally { r.Settle(); }
    }

    /// <summary>Returns true when a state was stored and recorded.</summary>
    public bool EndFlush(Recording? r)
    {
        if (r is null || r.Ended) return false;
        try
        {
            End(r);
            // A flush is kept when an edit is still unrecorded, or when its step is deeper than
            // the opened state, or the chain is tainted, and no entry holds that step yet; a stale
            // flush or one with keeping off is always dropped.
            bool needed = !r.Stale && Key is not null &&
                (HasUnrecordedEdit ||
                 ((r.Depth > 0 || Tainted) && !_chain.Any(e => e.Depth == r.Depth)));
            if (!needed)
            {
                _store.DiscardStaged(r.StagedPath);
                return false;
            }

            if (r.StagedPath is not { } staged || !AddStaged(r, out int seq))
            {
                Unkeepable(r);
                return false;
            }
            // A kept state ahead of this step is given up: its chain-slots are overwritten
            // below, so keeping its data would leave it recorded but unreachable.
            Generation++;
            Place(new Entry(seq, r.Depth));
            bool fits = EnforceDocumentCaps(seq);
            if (!fits) Unkeepable(r);
            else if (r.EditCount == _editCount) HasUnrecordedEdit = false;
            Persist();
            return fits;
        }
        finally { r.Settle(); }
    }

    /// <summary>
    /// Completes keeping of the state written for a save -- or does nothing when
    /// <paramref name="r"/> is null because keeping is off.
    /// </summary>
    public void EndSave(Recording? r, string path)
    {
        if (r is null || r.Ended) return;
        try
        {
        End(r);
        if (_abandoned) { _store.DiscardStaged(r.StagedPath); return; }
        Generation++;
        _openedBytes = null;
        DraftHoldsNewerState = false;

        if (r.StagedPath is null || r.Sha256 is null)
        {
            _store.DiscardStaged(r.StagedPath);
            SaveNotKept(path);
            return;
        }
        if (Key is null) { Begin(path, r); return; }
        if (!AddStaged(r, out int seq, r.Sha256)) { SaveNotKept(path); return; }

        // The keeping travels with the document, so a Save As carries it under the new name.
        // A goto that cancelled behind the save leaves the tip no longer standing at the saved
        // state, which taints it: replacing that entry would erase, on every reopen, an edit
        // that was never recorded. Appended instead so the taint bit stays attached to it.
        if (!r.UnrecordedAtCapture && !Tainted && r.Depth == 0 && Anchor is { } tip)
            _chain[tip] = new Entry(seq, null);
        else
            Place(new Entry(seq, r.Depth));
        if (r.EditCount == _editCount) HasUnrecordedEdit = false;
        var at = _chain.FindIndex(e => e.Seq == seq);
        // The saved chain becomes every entry up to and including the saved state, which is what a
        // later reopen resumes.
        if (at >= 0 && _manifest is not null) _manifest.Committed = _chain.Take(at + 1).Select(e => e.Seq).ToList();
        MoveAlong(path);
        EnforceDocumentCaps(seq);
        // Record whether an unsaved state remains ahead rather than only invalidating at the
        // moment of saving.
        DraftHoldsNewerState = Anchor is { } ahead && HasStatesAheadOfAStep(ahead);
        Persist();
        }
        finally { r.Settle(); }
    }

    private void SaveNotKept(string path)
    {
        // With unsaved states still ahead, the history is kept and moved under the new path with
        // its saved chain cleared; otherwise it is removed and keeping restarts from the saved
        // file.
        if (Key is not null && _manifest is not null && Anchor is { } tip && HasStatesAheadOfAStep(tip))
        {
            // Keeping follows the document under its live path, so the states recorded ahead of
            // this step belong to this file whatever its new name. Only the save's own record is
            // given up: the stale committed chain is cleared so a Step Back cannot land on a
            // state in the new file that it does not actually contain.
            _manifest.Committed.Clear();
            DraftHoldsNewerState = true;
            MoveAlong(path);
            Persist();
            return;
        }
        var old = Key;
        if (old is not null) RemoveThisHistory(old);
        Forget();
        FilePath = System.IO.Path.GetFullPath(path);
        _openedStamp = DocumentHistoryStore.FileStamp.Of(FilePath);
        _baseUnavailable = false;
    }

    /// <summary>True when any unsaved state to undo lies above <paramref name="anchor"/>.</summary>
    private bool HasStatesAheadOfAStep(int anchor)
    {
        if (_manifest is null) return false;
        var saved = _manifest.Committed.ToHashSet();
        for (int i = anchor + 1; i < _chain.Count; i++)
            if (_chain[i].Depth is null && !saved.Contains(_chain[i].Seq)) return true;
        return false;
    }

    /// <summary>The document was left as restored from a crash, whatever its steps now read.</summary>
    public void Recovered(byte[] data)
    {
        if (KeepsNone || _abandoned || data is null) return;
        Generation++;
        if (FilePath is null) { _openedBytes = data; return; }
        StartFromOpenedFile();
        if (Key is not { } key || _manifest is null) return;
        Tainted = true;
        DraftHoldsNewerState = false;
        // Content larger than the per-document limit cannot be kept, so it stays marked as
        // unrecorded.
        if (data.Length > _store.Caps.BytesPerDocument) { HasUnrecordedEdit = true; return; }
        var seq = _manifest.NextSeq;
        if (!_store.WriteState(data, seq, key)) { HasUnrecordedEdit = true; return; }
        _manifest.NextSeq++;
        _manifest.States.Add(new DocumentHistoryStore.State { Seq = seq, ByteCount = data.Length });
        Place(new Entry(seq, 0));
        // When eviction had to take the recovered state itself, it still counts as unrecorded.
        HasUnrecordedEdit = !EnforceDocumentCaps(seq);
        Persist();
    }

    /// <summary>
    /// A reopen of the untouched file passed the bytes it already read. Refused once the opened
    /// bytes are no longer held.
    /// </summary>
    public bool OpenedAs(byte[] bytes)
    {
        if (bytes is null || _openedBytes is null) return false;
        Generation++;
        _openedBytes = bytes;
        return true;
    }

    /// <summary>Follows operations that rename the loaded file.</summary>
    public void FileMoved(string path)
    {
        Generation++;
        if (FilePath is null) return;
        FilePath = System.IO.Path.GetFullPath(path);
        // An uncopied opened file is read from its new path; the stamp still guards against the
        // content having changed.
        if (_pendingBase is not null && Key is not null)
            _pendingBase = new BaseCopy(_store, FilePath, _pendingBase.Stamp, _pendingBase.Seq);
        if (Key is null) return;
        MoveAlong(path);
        Persist();
    }

    /// <summary>Ends keeping without committing, e.g. a failed Save As into another folder.</summary>
    public void Abandon()
    {
        Generation++;
        _abandoned = true;
        _openedBytes = null;
        Forget();
    }

    /// <summary>The document is being replaced deliberately, just before the window closes.</summary>
    public void Close()
    {
        Generation++;
        _openedBytes = null;
        foreach (var r in _inFlight) r.Stale = true;
        if (Key is not { } key || _manifest is null) return;
        // With at most the opened state saved there is nothing worth resuming, so the whole
        // history goes.
        if (_manifest.Committed.Count <= 1) { RemoveThisHistory(key); Forget(); return; }
        // The session's unsaved steps end here; the file on disk still runs to the last save.
        _chain.Clear();
        // Only the saved chain survives the window, with its last entry as current.
        _chain.AddRange(_manifest.Committed.Select(s => new Entry(s, null)));
        Anchor = _chain.Count - 1;
        Persist();
        Forget();
    }

    // ---- Writing

    private void Unkeepable(Recording r)
    {
        _store.DiscardStaged(r.StagedPath);
        // Marking the current edit count as unkeepable stops NeedsRecording from asking again for
        // the same edit; a later edit clears it.
        if (r.EditCount == _editCount && HasUnrecordedEdit) _unkeepableAt = _editCount;
    }

    /// <summary>
    /// Finishes a recording: records it as ended and applies the copy of the document as it was
    /// opened, if that copy has been taken.
    /// </summary>
    private void End(Recording r)
    {
        r.Ended = true;
        _inFlight.Remove(r);
        // After abandoning, the recording is left stale and its base copy discarded instead of
        // applied.
        if (_abandoned) { r.Stale = true; _store.DiscardStaged(r.BaseCopy?.StagedPath); return; }
        ApplyBaseCopy(r.BaseCopy);
    }

    // ---- Resuming

    private void Resume(string path, byte[]? openedBytes, string? openedSha256)
    {
        var key = _store.KeyFor(path, Owner);
        var found = _store.ReadManifest(key);
        if (found is null) { if (System.IO.Directory.Exists(_store.DirectoryFor(key))) _store.RemoveHistory(key); return; }
        // States still marked as living in the file, or whose data is gone from disk, are dropped
        // from the chain before matching.
        var committed = found.Committed.Where(seq => found.StateOf(seq) is { InFile: false } s &&
            _store.HasState(seq, key)).ToList();
        // A history names the file it was kept for, and the chain only makes sense over the bytes
        // the user opened. Matching the bytes themselves, rather than a stamp taken when the file
        // was last read, is what keeps this from attaching a chain to a later version of the same
        // path. A history with a single state has nothing to resume either.
        var newest = found.Committed.Count > 0 ? found.StateOf(found.Committed[^1]) : null;
        // Resuming needs at least two readable states, the newest committed state still readable,
        // a size equal to the file on disk, and a content hash equal to the one recorded at the
        // last save; any mismatch removes the whole history.
        bool matches = committed.Count > 1 && newest?.Sha256 is { } sha &&
            committed[^1] == newest.Seq &&
            _openedStamp is { Size: var size } && size == newest.ByteCount &&
            (openedSha256 ?? (openedBytes is not null
                ? DocumentHistoryStore.Sha256Hex(openedBytes)
                : DocumentHistoryStore.Sha256OfFile(path))) == sha;
        if (!matches) { _store.RemoveHistory(key); return; }
        Key = key;
        found.Committed = committed;
        found.Path = path;
        _manifest = found;
        _chain.Clear();
        _chain.AddRange(committed.Select(seq => new Entry(seq, null)));
        Anchor = _chain.Count - 1;
        _othersBytes = _store.TotalBytes(key);
        Persist();
        _store.RemoveStrayFiles(key, committed);
    }

    /// <summary>
    /// Keeping begins with whatever the user has opened, never with an edit, because that is
    /// what makes a save "back to the original" land at the beginning of the chain. Re-taking
    /// the copy when the file has since changed would make a later save undo that change
    /// rather than the edits shown since opening, so keeping stays off instead.
    /// </summary>
    private void StartFromOpenedFile()
    {
        if (Key is not null || _baseUnavailable) return;
        if (FilePath is null) { StartFromOpenedBytes(); return; }
        var now = DocumentHistoryStore.FileStamp.Of(FilePath);
        // Keeping turns off for good when the file on disk no longer matches the stamp taken at
        // opening, or when it alone exceeds the per-document byte limit.
        if (_openedStamp is not { } opened || now != opened || opened.Size > _store.Caps.BytesPerDocument)
        {
            _baseUnavailable = true;
            return;
        }
        var key = _store.KeyFor(FilePath, Owner);
        // Any history left under this key is cleared first, since the new chain starts over from
        // the opened file.
        _store.RemoveHistory(key);
        Key = key;
        _manifest = NewManifest(FilePath);
        var seq = _manifest.NextSeq++;
        _manifest.States.Add(new DocumentHistoryStore.State
        { Seq = seq, ByteCount = opened.Size, InFile = true });
        _manifest.Committed = new List<int> { seq };
        _chain.Clear(); _chain.Add(new Entry(seq, null));
        Anchor = 0;
        _pendingBase = new BaseCopy(_store, FilePath, opened, seq);
        _othersBytes = _store.TotalBytes(key);
        // When the manifest cannot be written, keeping is torn down and stays off, so a later edit
        // does not retry.
        if (!Persist()) { RemoveThisHistory(key); Forget(); _baseUnavailable = true; }
    }

    private void StartFromOpenedBytes()
    {
        var data = _openedBytes;
        _openedBytes = null;
        if (data is null || data.Length > _store.Caps.BytesPerDocument) { _baseUnavailable = true; return; }
        var key = DocumentHistoryStore.NewProvisionalKey();
        Key = key;
        _manifest = NewManifest("");
        var seq = _manifest.NextSeq++;
        _manifest.States.Add(new DocumentHistoryStore.State
        { Seq = seq, ByteCount = data.Length, InFile = true });
        _manifest.Committed = new List<int>();
        _chain.Clear(); _chain.Add(new Entry(seq, null));
        Anchor = 0;
        _pendingBase = new BaseCopy(_store, data, seq);
        _othersBytes = _store.TotalBytes(key);
        HoldSession();
        if (!Persist()) { RemoveThisHistory(key); Forget(); _baseUnavailable = true; }
    }

    private void ApplyBaseCopy(BaseCopy? job)
    {
        if (job is null || !job.Ran) return;
        // A base copy that is no longer the pending one was superseded; its staged file is dropped
        // rather than adopted.
        if (!ReferenceEquals(job, _pendingBase))
        {
            _store.DiscardStaged(job.StagedPath);
            job.Release();
            return;
        }
        _pendingBase = null;
        job.Release();
        if (Key is not { } key || _manifest?.StateOf(job.Seq) is not { } s)
        {
            _store.DiscardStaged(job.StagedPath);
            return;
        }
        // Once the opened copy is adopted into the store, the state no longer depends on the file
        // on disk and is marked as held by the store.
        if (job.StagedPath is not null && _store.AdoptState(job.StagedPath, job.Seq, key))
        {
            s.InFile = false;
            Persist();
            return;
        }
        _store.DiscardStaged(job.StagedPath);
        RemoveState(job.Seq);
        // If that was the only state, nothing can be restored, so keeping is dropped and stays
        // off.
        if (_chain.Count == 0) { RemoveThisHistory(key); Forget(); _baseUnavailable = true; return; }
        Persist();
    }

    // ---- Mutation

    private void Begin(string path, Recording r)
    {
        var full = System.IO.Path.GetFullPath(path);
        var key = _store.KeyFor(full, Owner);
        _store.RemoveHistory(key);
        Key = key;
        FilePath = full;
        _manifest = NewManifest(full);
        _pendingBase = null;
        if (!AddStaged(r, out int seq, r.Sha256))
        {
            RemoveThisHistory(key);
            Forget();
            return;
        }
        _manifest.Committed = new List<int> { seq };
        _chain.Clear();
        // A save taken at the opened step starts a plain file chain; one taken partway through the
        // stack stays tied to its step, with no current step yet.
        if (r.Depth == 0) { _chain.Add(new Entry(seq, null)); Anchor = 0; }
        else { _chain.Add(new Entry(seq, r.Depth)); Anchor = null; }
        // Any edit made after the save was captured remains unrecorded.
        HasUnrecordedEdit = r.EditCount != _editCount;
        Tainted = false;
        _baseUnavailable = false;
        _othersBytes = _store.TotalBytes(key);
        Persist();
    }

    private DocumentHistoryStore.Manifest NewManifest(string path) => new()
    {
        Path = path,
        Owner = DocumentHistoryStore.OwnerToken(Owner),
        CreatedUnix = _store.NowUnix,
        LastOpenedUnix = _store.NowUnix,
        NextSeq = 0
    };

    private bool AddStaged(Recording r, out int seq, string? sha256 = null)
    {
        seq = -1;
        if (Key is not { } key || _manifest is null || r.StagedPath is null)
        {
            _store.DiscardStaged(r.StagedPath);
            return false;
        }
        seq = _manifest.NextSeq;
        if (!_store.AdoptState(r.StagedPath, seq, key))
        {
            _store.DiscardStaged(r.StagedPath);
            return false;
        }
        _manifest.NextSeq++;
        _manifest.States.Add(new DocumentHistoryStore.State
        { Seq = seq, ByteCount = r.ByteCount, Sha256 = sha256 });
        return true;
    }

    /// <summary>Records a state at its step, discarding any kept path past it.</summary>
    private void Place(Entry entry)
    {
        DropStatesAhead();
        int start = (Anchor ?? -1) + 1;
        // A state goes to the slot already holding its step when one exists past the current step,
        // so a retake of a step replaces its earlier capture rather than adding a second entry for
        // it.
        int i = _chain.FindIndex(start, e => e.Depth == entry.Depth);
        if (i >= 0) { _chain[i] = entry; return; }
        int depth = entry.Depth.GetValueOrDefault();
        // Otherwise the entry is inserted before the first later entry with a deeper step, keeping
        // the session entries ordered by step; entries with no step count as lowest and never stop
        // the search.
        int at = _chain.FindIndex(start, e => (e.Depth ?? int.MinValue) > depth);
        _chain.Insert(at < 0 ? _chain.Count : at, entry);
    }

    /// <summary>Drops every kept state ahead of the current step, its path included.</summary>
    private void DropStatesAhead()
    {
        if (Anchor is not { } anchor) return;
        for (int i = _chain.Count - 1; i > anchor; i--)
            if (_chain[i].Depth is null) _chain.RemoveAt(i);
    }

    /// <summary>Removes session entries whose step the predicate drops.</summary>
    private void DropSessionStates(Func<int, bool> drops)
    {
        _chain.RemoveAll(e => e.Depth is { } d && drops(d));
    }

    /// <summary>Marks as stale every flush in flight past the step that is kept.</summary>
    private void Cut(int keepUpTo)
    {
        foreach (var r in _inFlight)
            if (!r.IsSave && r.Depth > keepUpTo) r.Stale = true;
    }

    private void MoveAlong(string path)
    {
        FilePath = System.IO.Path.GetFullPath(path);
        if (Key is not { } key) return;
        var moved = _store.KeyFor(FilePath, Owner);
        if (moved != key)
        {
            bool carriedAhead = Anchor is { } anchor && HasStatesAheadOfAStep(anchor);
            bool wasProvisional = IsProvisional;
            ReleaseSession();

            // The session hold is released before moving, since it is held per key.
            if (!_store.MoveHistory(key, moved))
            {
                // The history could not be moved to the new key; keep the edits on disk under
                // the key they were written with.
                if (carriedAhead && _manifest is not null)
                {
                    // Re-taking the session hold keeps an unsaved chain on disk through the
                    // absence of any committed state, so it stays there after this window closes.
                    if (wasProvisional) HoldSession();
                    _manifest.Committed.Clear();
                    _manifest.Path = FilePath;
                    return;
                }
                RemoveThisHistory(key);
                Forget();
                // With nothing ahead worth keeping, keeping restarts against the file at its new
                // path.
                _openedStamp = DocumentHistoryStore.FileStamp.Of(FilePath);
                return;
            }
            Key = moved;
        }
        if (_manifest is not null) _manifest.Path = FilePath;
    }

    private void HoldSession()
    {
        if (_sessionLock is null && Key is { } key && IsProvisional)
            _sessionLock = _store.HoldSession(key);
    }

    private void ReleaseSession()
    {
        var lockFile = _sessionLock; _sessionLock = null; lockFile?.Dispose();
    }

    private void RemoveThisHistory(string key)
    {
        ReleaseSession();
        _store.RemoveHistory(key);
    }

    internal void LetGoAsACrashWouldForTests() => ReleaseSession();

    // ---- Limits

    /// <summary>
    /// Evicts the oldest states until the document fits its limits, sparing the saved state and
    /// unsaved states ahead. Returns false when <paramref name="newest"/> had to go.
    /// </summary>
    private bool EnforceDocumentCaps(int newest)
    {
        RemoveUnreferencedStates();
        if (Key is not { } key || _manifest is null) return false;
        // The saved state and unsaved states ahead are never evicted; with only those left the
        // loop ends even over the limits.
        int? saved = _manifest.Committed.Count > 0 ? _manifest.Committed[^1] : null;
        var fits = true;
        var limits = _store.Caps;
        var ahead = new HashSet<int>();
        if (Anchor is { } anchor)
            for (int i = anchor + 1; i < _chain.Count; i++)
                if (_chain[i].Depth is null && !_manifest.Committed.Contains(_chain[i].Seq))
                    ahead.Add(_chain[i].Seq);
        while (_manifest.States.Count > limits.StatesPerDocument ||
               _manifest.TotalBytes > limits.BytesPerDocument)
        {
            var evict = _manifest.States.Where(s =>
                    s.Seq != saved && !ahead.Contains(s.Seq))
                .OrderBy(s => s.Seq).FirstOrDefault();
            if (evict is null) break;
            if (evict.Seq == newest) fits = false;
            RemoveState(evict.Seq);
        }
        // When all histories together exceed the overall limit, the store makes room elsewhere and
        // reports how many bytes the others now use.
        if (_othersBytes + _manifest.TotalBytes > limits.BytesInAll)
            _othersBytes = _store.MakeRoomInAll(key, _manifest.TotalBytes);
        return fits;
    }

    private void RemoveState(int seq)
    {
        if (_manifest is null) return;
        _manifest.States.RemoveAll(s => s.Seq == seq);
        _manifest.Committed.Remove(seq);
        var i = _chain.FindIndex(e => e.Seq == seq);
        if (i >= 0)
        {
            _chain.RemoveAt(i);
            if (Anchor is { } a)
            {
                // Removing an entry before the current step shifts the current step down by one;
                // removing the current step itself moves it back one and taints it, since its
                // content is gone.
                if (i < a) Anchor = a - 1;
                else if (i == a) { Anchor = a > 0 ? a - 1 : null; Tainted = true; }
            }
        }
        if (Key is { } key) _store.RemoveState(seq, key);
    }

    /// <summary>Writes the manifest; false when keeping is off or the write failed.</summary>
    private bool Persist()
    {
        RemoveUnreferencedStates();
        if (Key is not { } key || _manifest is null) return false;
        _manifest.LastOpenedUnix = _store.NowUnix;
        return _store.SaveManifest(_manifest, key);
    }

    private void RemoveUnreferencedStates()
    {
        if (Key is not { } key || _manifest is null) return;
        // A state stays while either the chain or the saved chain names it.
        var referenced = _chain.Select(e => e.Seq).Concat(_manifest.Committed).ToHashSet();
        foreach (var s in _manifest.States.Where(s => !referenced.Contains(s.Seq)).ToList())
        {
            _store.RemoveState(s.Seq, key);
            _manifest.States.Remove(s);
        }
    }

    private void Forget()
    {
        ReleaseSession();
        Key = null;
        _manifest = null;
        _chain.Clear();
        Anchor = null;
        HasUnrecordedEdit = false;
        Tainted = false;
        DraftHoldsNewerState = false;
        _pendingBase = null;
    }

    // ---- Recording

    /// <summary>A per-window hold on the document's bytes exactly as first opened.</summary>
    public sealed class BaseCopy
    {
        private readonly DocumentHistoryStore _store;
        private readonly object _gate = new();
        private bool _ran;
        private byte[]? _bytes;

        internal BaseCopy(DocumentHistoryStore store, string source,
                          DocumentHistoryStore.FileStamp stamp, int seq)
        {
            _store = store;
            Source = source;
            Stamp = stamp;
            Seq = seq;
        }

        internal BaseCopy(DocumentHistoryStore store, byte[] bytes, int seq)
        {
            _store = store;
            _bytes = bytes;
            Seq = seq;
        }

        internal string? Source { get; }
        internal DocumentHistoryStore.FileStamp Stamp { get; }
        internal int Seq { get; }
        internal byte[]? Bytes { get { lock (_gate) return _bytes; } }
        internal string? StagedPath { get; private set; }

        internal bool Ran { get { lock (_gate) return _ran; } }

        /// <summary>First run wins; later callers reuse the staged path.</summary>
        internal void Run()
        {
            lock (_gate)
            {
                if (_ran) return;
                _ran = true;
                // The copy runs at most once under the lock; a copy from the file is checked
                // against the stamp taken at opening.
                StagedPath = Source is not null ? _store.StageCopy(Source, Stamp)
                    : _bytes is not null ? _store.StageBytes(_bytes) : null;
            }
        }

        internal void Release()
        {
            // The held bytes are let go once the copy is applied or discarded, so the document is
            // not kept in memory twice.
            lock (_gate) _bytes = null;
        }
    }

    /// <summary>One capture in flight, holding the content it staged by path.</summary>
    public sealed class Recording
    {
        private readonly DocumentHistoryStore _store;
        private readonly TaskCompletionSource _settled =
            new(TaskCreationOptions.RunContinuationsAsynchronously);

        internal Recording(DocumentHistoryStore store, int depth, long editCount,
                           bool unrecordedAtCapture, BaseCopy? baseCopy, bool isSave)
        {
            _store = store;
            Depth = depth;
            EditCount = editCount;
            UnrecordedAtCapture = unrecordedAtCapture;
            BaseCopy = baseCopy;
            IsSave = isSave;
        }

        public int Depth { get; internal set; }
        internal long EditCount { get; }
        internal bool UnrecordedAtCapture { get; }
        internal BaseCopy? BaseCopy { get; }
        internal bool IsSave { get; }
        internal bool Stale { get; set; }
        internal bool Ended { get; set; }
        internal string? StagedPath { get; private set; }
        internal long ByteCount { get; private set; }
        internal string? Sha256 { get; private set; }

        // Completes once the recording has ended or been discarded.
        internal Task Settled => _settled.Task;

        internal void Settle() => _settled.TrySetResult();

        /// <summary>Takes the document's bytes as they were opened. Call before any change is written.</summary>
        public void KeepFileAsOpened() => BaseCopy?.Run();

        public void Stage(byte[]? data)
        {
            KeepFileAsOpened();
            // Only the first staging counts; later calls with other data are ignored.
            if (StagedPath is not null || data is null) return;
            ByteCount = data.Length;
            if (IsSave) Sha256 = DocumentHistoryStore.Sha256Hex(data);
            // Oversized content is sized and, for a save, hashed, but not staged, so ending it
            // keeps nothing.
            if (data.Length > _store.Caps.BytesPerDocument) return;
            StagedPath = _store.StageBytes(data);
        }
    }
}
