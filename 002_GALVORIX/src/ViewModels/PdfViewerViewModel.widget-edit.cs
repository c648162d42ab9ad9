using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using GALVORIX.Services.Pdf;
using Galvorix.Core.Forms;

namespace GALVORIX.ViewModels;

public sealed partial class PdfViewerViewModel
{
	IReadOnlyDictionary<int, IReadOnlyList<FormWidgetSpot>>? WidgetSpots()
	{
		var bytes = _renderer.CurrentBytes;
		// The cache is tied to the identity of the byte array; any new array, even one with equal
		// contents, discards the spots.
		if (!ReferenceEquals(_widgetSpotsBytes, bytes))
		{
			_widgetSpots = null;
			_widgetSpotsLoading = false;
			_widgetSpotsBytes = bytes;
		}
		// This never blocks: it returns null until the background load fills the cache, and the
		// loading flag prevents a second load.
		if (_widgetSpots == null && !_widgetSpotsLoading && bytes != null)
		{
			_ = LoadWidgetSpotsAsync(bytes);
		}
		return _widgetSpots;
	}

	// Reads the widget spots and the field infos (first field per name) together.
	static (IReadOnlyDictionary<int, IReadOnlyList<FormWidgetSpot>> Spots,
		IReadOnlyDictionary<string, FormFieldInfo> Infos) ReadWidgets(byte[] bytes)
	{
		return (PdfFormWidgets.Read(bytes),
			PdfFormFields.ReadFields(bytes).GroupBy(f => f.Name)
				.ToDictionary(g => g.Key, g => g.First()));
	}

	async Task LoadWidgetSpotsAsync(byte[] bytes)
	{
		_widgetSpotsLoading = true;
		var (spots, infos) = await Task.Run(() => ReadWidgets(bytes)).ConfigureAwait(true);
		// If the document changed during the read, the result is discarded and the loading flag is
		// left to the newer load.
		if (!ReferenceEquals(_widgetSpotsBytes, bytes))
		{
			return;
		}
		_widgetSpots = spots;
		_fieldInfos = infos;
		_widgetSpotsLoading = false;
	}

	internal async Task<IReadOnlyDictionary<int, IReadOnlyList<FormWidgetSpot>>>
		WidgetSpotsAsync()
	{
		var quick = WidgetSpots();
		if (quick != null)
		{
			return quick;
		}
		var bytes = _renderer.CurrentBytes;
		if (bytes == null)
		{
			return new Dictionary<int, IReadOnlyList<FormWidgetSpot>>();
		}
		var (spots, infos) = await Task.Run(() => ReadWidgets(bytes)).ConfigureAwait(true);
		// This read runs alongside any background load; it fills the cache only if the document is
		// unchanged, but it always returns its own result.
		if (ReferenceEquals(_widgetSpotsBytes, bytes))
		{
			_widgetSpots = spots;
			_fieldInfos = infos;
			_widgetSpotsLoading = false;
		}
		return spots;
	}

	// The form widget under a click, top of the stack first. Check boxes, radios, lists and
	// combos always answer; a text field answers only when it's a comb or password field or the
	// page box can't take placed text.
	public FormWidgetSpot? PageWidgetAt(int pageIndex, double nx, double ny)
	{
		if (!HasDocument
			|| WidgetSpots() is not { } byPage || !byPage.TryGetValue(pageIndex, out var spots))
		{
			return null;
		}
		var user = PageUserPoint(pageIndex, nx, ny);
		// Spots are walked from the end, so the last-listed spot, the one on top, wins where spots
		// overlap.
		for (int i = spots.Count - 1; i >= 0; i--)
		{
			var spot = spots[i];
			if (!spot.Rect.Contains(user.X, user.Y))
			{
				continue;
			}
			return spot.Kind switch
			{
				FormFieldKind.Text when spot.IsComb || spot.IsPassword || PlacedTextPageBox(pageIndex).Item2 != 0 => spot,
				FormFieldKind.Text => null,
				FormFieldKind.CheckBox or FormFieldKind.Radio or FormFieldKind.List
					or FormFieldKind.Combo => spot,
				_ => null,
			};
		}
		return null;
	}

	// What the widget says right now - the held edit wins over the file's own value.
	public string CurrentText(string fieldName)
	{
		var pending = PendingEdit(fieldName);
		if (pending?.Kind == FormFieldKind.Text)
		{
			return pending.StringValue;
		}
		return _fieldInfos.TryGetValue(fieldName, out var info) ? info.CurrentText : string.Empty;
	}

	// Records a text-field answer (clipped to the field's max length) as a held edit;
	// retyping the same answer adds nothing.
	public void SetTextValue(FormWidgetSpot spot, string text)
	{
		if (spot.Kind != FormFieldKind.Text || !CanUseWidget(spot))
		{
			return;
		}
		text = FieldTextLayout.ClipToMaxLength(text ?? string.Empty, spot.MaxLength);
		if (CurrentText(spot.FieldName) == text)
		{
			return;
		}
		SetFormValue(new FormFieldEdit
		{
			Name = spot.FieldName, Kind = FormFieldKind.Text, StringValue = text,
		});
	}

	public NormRect WidgetBox(FormWidgetSpot spot)
	{
		var (nx, ny, nw, nh) = NativeMarks.FromUserRect(spot.Rect, PageBoxOf(spot.PageIndex));
		return new NormRect(nx, ny, nw, nh);
	}

	/// <summary>
	/// The last matching edit is taken, so the newest held edit for a name wins.
	/// </summary>
	FormFieldEdit? PendingEdit(string name)
		=> _formEdits.LastOrDefault(e => e.Name == name);

	public bool IsChecked(FormWidgetSpot spot)
	{
		var pending = PendingEdit(spot.FieldName);
		if (pending != null && pending.Kind == FormFieldKind.CheckBox)
		{
			return pending.BoolValue;
		}
		return _fieldInfos.TryGetValue(spot.FieldName, out var info) && info.CurrentChecked;
	}

	// The field's current export value - the held edit wins over the file's own (a check box's
	// held edit answers through IsChecked instead).
	public string CurrentExport(string fieldName)
	{
		var pending = PendingEdit(fieldName);
		if (pending != null && pending.Kind != FormFieldKind.CheckBox)
		{
			return pending.StringValue;
		}
		return _fieldInfos.TryGetValue(fieldName, out var info) ? info.CurrentExport : string.Empty;
	}

	public IReadOnlyList<FieldOption> OptionsOf(string fieldName)
		=> _fieldInfos.TryGetValue(fieldName, out var info) ? info.Options : Array.Empty<FieldOption>();

	// A widget is usable when neither it nor its field is read-only and nothing else is running.
	public bool CanUseWidget(FormWidgetSpot spot)
		=> HasDocument && !spot.ReadOnly && !_isBusy && !IsOcrRunning
			&& (!_fieldInfos.TryGetValue(spot.FieldName, out var info)
			|| !info.ReadOnly);

	public void ToggleCheckBox(FormWidgetSpot spot)
	{
		if (spot.Kind != FormFieldKind.CheckBox || !CanUseWidget(spot))
		{
			return;
		}
		SetFormValue(new FormFieldEdit
		{
			Name = spot.FieldName, Kind = FormFieldKind.CheckBox, BoolValue = !IsChecked(spot),
		});
	}

	// Choosing a radio SELECTS - it never toggles. Picking the already-chosen one is a no-op
	// (no edit layer, no undo).
	public void ChooseRadio(FormWidgetSpot spot)
	{
		if (spot.Kind != FormFieldKind.Radio || spot.OnState is not { } onState || !CanUseWidget(spot)
			|| CurrentExport(spot.FieldName) == onState)
		{
			return;
		}
		SetFormValue(new FormFieldEdit
		{
			Name = spot.FieldName, Kind = FormFieldKind.Radio, StringValue = onState,
		});
	}

	// Picks a list or combo option by its export value; picking the current value is a no-op.
	public void ChooseOption(FormWidgetSpot spot, string export)
	{
		if (spot.Kind is not (FormFieldKind.List or FormFieldKind.Combo) || !CanUseWidget(spot)
			|| CurrentExport(spot.FieldName) == export)
		{
			return;
		}
		SetFormValue(new FormFieldEdit
		{
			Name = spot.FieldName, Kind = spot.Kind, StringValue = export ?? string.Empty,
		});
	}

	// The one form-value write path (text, check box, radio, list, combo): remembers the
	// file's own value once per field, replaces the field's pending edit, and pushes one undo
	// step that restores the value shown before.
	void SetFormValue(FormFieldEdit edit)
	{
		// The file's own value is recorded only on the first edit of each field, so later edits
		// can't overwrite the baseline.
		if (!_heldFormValues.ContainsKey(edit.Name)
			&& FileValueOf(edit.Name, edit.Kind) is { } preserved)
		{
			_heldFormValues[edit.Name] = preserved;
		}
		// The shown value is read before the replace, so undo restores what was on screen and not
		// the new value.
		var shown = ShownValueOf(edit.Name, edit.Kind);
		ReplaceFormEdit(edit.Name, PendingFor(edit));
		_overlays.PushCustom(() => ReplaceFormEdit(edit.Name, PendingFor(shown)),
			() => ReplaceFormEdit(edit.Name, PendingFor(edit)), "form-value");
	}

	// A value equal to the file's own needs no pending edit.
	FormFieldEdit? PendingFor(FormFieldEdit value)
		=> _heldFormValues.TryGetValue(value.Name, out var file) && SameValue(file, value)
			? null : value;
}
