using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GALVORIX.Services;
using BravelyAccountGtk;

namespace GALVORIX.ViewModels;

// A Find that came up empty. FindNoResultsPolicy decides whether a miss surfaces on its own;
// the grace delay and the notice itself live here.
public sealed partial class PdfViewerViewModel
{
	void ClearRulesCache()
	{
		lock (_rulesGate)
		{
			_rulesCache.Clear();
		}
	}

	// One detection pass per page and document, shared by the new-text lanes and the paste.
	System.Threading.Tasks.Task<(IReadOnlyList<Galvorix.Core.Forms.RuledLine> Rules,
		Galvorix.Core.Forms.ITextLayer? Text)> RulesTask(int pageIndex)
	{
		byte[]? bytes = _renderer.CurrentBytes;
		Galvorix.Core.Geometry.RectD crop = default;
		int missing;
		System.Threading.Tasks.Task<(IReadOnlyList<Galvorix.Core.Forms.RuledLine> Rules,
			Galvorix.Core.Forms.ITextLayer? Text)> task;
		lock (_rulesGate)
		{
			// The key includes the document epoch, so a reopened or replaced document never reuses
			// an older page's task. A faulted task stays cached until ClearRulesCache runs.
			var key = (_documentEpoch, pageIndex);
			if (_rulesCache.TryGetValue(key, out task))
			{
				return task;
			}
			(crop, missing) = PlacedTextPageBox(pageIndex);
			// With no bytes, an unrenderable box or a page that can't take placed text, an
			// already-completed empty result is cached, so callers block on nothing.
			task = bytes == null || missing != 0 || !Galvorix.Core.Forms.GreyBitmap.CanRender(crop)
				? System.Threading.Tasks.Task.FromResult<(IReadOnlyList<Galvorix.Core.Forms.RuledLine> Rules,
					Galvorix.Core.Forms.ITextLayer? Text)>(
					(Array.Empty<Galvorix.Core.Forms.RuledLine>(), null))
				: System.Threading.Tasks.Task.Run(() =>
					GALVORIX.Services.Pdf.FieldScanRunner.RulesAndText(bytes, pageIndex, crop));
			_rulesCache[key] = task;
		}
		return task;
	}

	/// <summary>Starts the page's detection pass now so the first New Text placement doesn't stall.</summary>
	void WarmRules(int pageIndex)
	{
		if (!HasDocument || pageIndex < 0 || pageIndex >= PageCount)
		{
			return;
		}
		RulesTask(pageIndex);
	}

	(Galvorix.Core.Text.TextLaneSpec Lanes, bool AdoptedLines) ResolveNewTextLanes(int pageIndex,
		double x, double y, Galvorix.Core.Text.TextFont font, Galvorix.Core.Geometry.RectD crop)
	{
		try
		{
			// This blocks the caller until the pass finishes; WarmRules starts the pass early so
			// the wait is usually short.
			var (rules, underlyingText) = RulesTask(pageIndex).GetAwaiter().GetResult();
			if (rules.Count > 0)
			{
				return Galvorix.Core.Forms.RuledTextPlacement.Resolve(x, y, font, crop, rules,
					underlyingText);
			}
		}
		catch (Exception ex)
		{
			// Never fatal - adapting to printed lines is a comfort; the plain box is the floor.
			DiagnosticLogBuffer.Shared.Warn("fields",
				"Reading a page's printed rules failed; the text starts as a plain box.", ex);
		}
		return (Galvorix.Core.Text.TextLaneSpec.Plain(x, y, font, crop), false);
	}

	IReadOnlyList<Galvorix.Core.Forms.RuledLine> RulesForPaste(int pageIndex)
	{
		try
		{
			// A failed pass gives a paste with no printed lines rather than an exception.
			return RulesTask(pageIndex).GetAwaiter().GetResult().Rules;
		}
		catch
		{
			return Array.Empty<Galvorix.Core.Forms.RuledLine>();
		}
	}

	// Sends a field event with a copy of its properties.
	void TrackField(string name, IReadOnlyDictionary<string, object?> properties)
	{
		// The dictionary is copied so the tracker never holds the caller's instance.
		_analytics?.Track(name, properties.ToDictionary(kv => kv.Key, kv => kv.Value));
	}

	// Testing seams.
	internal Task DetectFieldsForTestsAsync() => DetectFieldsAsync();

	internal IReadOnlyList<Galvorix.Core.Forms.RuledLine> RulesForTests(int pageIndex)
		=> RulesTask(pageIndex).GetAwaiter().GetResult().Rules;

	public NoResultsNotice? FindNoResultsNotice
	{
		get => _findNoResultsNotice;
		private set => SetField(ref _findNoResultsNotice, value);
	}

	public bool FindNoTextLayer => _findNoTextLayer;

	/// <summary>
	/// True once the bar has finished searching (neither indexing nor a search pending).
	/// </summary>
	internal bool FindSearchSettledForTests => !_findSearchPending && !_findIndexing;

	// Submit = Enter or the Go button: step to the next (or previous) match, or, when there is none,
	// present the notice - deferred while the background search is still running.
	public void SubmitFind(bool reverse = false)
	{
		if (!_isFindOpen || string.IsNullOrEmpty(_findText))
		{
			return;
		}
		if (_matches.Count > 0)
		{
			if (reverse)
			{
				FindPrev();
			}
			else
			{
				FindNext();
			}
			return;
		}
		if (_findIndexing || _findSearchPending)
		{
			// The search hasn't finished yet; the notice waits for its outcome.
			_pendingSubmitNotice = true;
			return;
		}
		PresentNoResults();
	}

	// Dismissing the notice hands focus back to the find field.
	public void DismissFindNoResultsNotice()
	{
		if (FindNoResultsNotice == null)
		{
			return;
		}
		FindNoResultsNotice = null;
		// The counter increments on every dismiss, so the view sees a change even when focus is
		// requested twice in a row.
		FindFieldFocusRequest++;
		OnPropertyChanged(nameof(FindFieldFocusRequest));
	}

	void CancelNoResultsNotice()
	{
		// The source is detached before it is cancelled, so a grace callback that is already
		// queued fails its ReferenceEquals check.
		var previous = _noticeCts;
		_noticeCts = null;
		try
		{
			previous?.Cancel();
		}
		catch (ObjectDisposedException)
		{
		}
		_pendingSubmitNotice = false;
		FindNoResultsNotice = null;
	}

	// Called once a search has actually ended in zero matches. A deferred submit presents
	// unconditionally (the user asked for the answer); anything else defers to
	// FindNoResultsPolicy and then waits out the grace delay.
	void RaiseNoResultsNotice()
	{
		if (_pendingSubmitNotice)
		{
			_pendingSubmitNotice = false;
			PresentNoResults();
			return;
		}
		// Automatic presentation is left to the policy, which is told of every shown query through
		// Remember in PresentNoResults.
		if (!_noResultsPolicy.ShouldAutoPresent(_findText, _findCaseSensitive, _findWholeWord))
		{
			return;
		}
		var cts = new CancellationTokenSource();
		var previousCts = _noticeCts;
		_noticeCts = cts;
		try
		{
			previousCts?.Cancel();
		}
		catch (ObjectDisposedException)
		{
		}
		// The query is snapshotted here so the notice can be dropped if the user edits the text or
		// toggles an option during the grace delay.
		var query = (_findText, _findCaseSensitive, _findWholeWord);
		_ = PresentAfterGraceAsync(query, cts);
	}

	async Task PresentAfterGraceAsync((string Text, bool CaseSensitive, bool WholeWord) query,
		CancellationTokenSource cts)
	{
		try
		{
			// ConfigureAwait(false) resumes off the UI thread, so every check on view-model state
			// happens inside the posted callback.
			await Task.Delay(NoResultsNoticeGraceMs, cts.Token).ConfigureAwait(false);
		}
		catch (OperationCanceledException)
		{
			return;
		}

		UiDispatcher.Post(() =>
		{
			// A cancel or a newer cycle supersedes this one.
			if (cts.IsCancellationRequested || !ReferenceEquals(_noticeCts, cts))
			{
				return;
			}
			var current = (_findText, _findCaseSensitive, _findWholeWord);
			if (current.Item1 != query.Text
				|| current.Item2 != query.CaseSensitive
				|| current.Item3 != query.WholeWord)
			{
				return;
			}
			if (_matches.Count > 0 || _findIndexing || _findSearchPending)
			{
				// A result landed (or a search is still running) inside the grace window.
				return;
			}
			PresentNoResults();
		});
	}

	void PresentNoResults()
	{
		if (!_isFindOpen || string.IsNullOrEmpty(_findText))
		{
			return;
		}
		// Each notice gets a new sequence number, so repeating the same query still produces a
		// distinct notice value.
		_noticeSeq++;
		_noResultsPolicy.Remember(_findText, _findCaseSensitive, _findWholeWord);
		_analytics?.Track("search_no_results_notice", null);
		FindNoResultsNotice = new NoResultsNotice(_noticeSeq, _findText, _findCaseSensitive, _findWholeWord,
			_findNoTextLayer);
	}
}
