using Galvorix.Core.Forms;
using Galvorix.Core.Pdf;
using GALVORIX.Services.Pdf.Fonts;
using PdfSharp.Pdf;
using PdfSharp.Pdf.AcroForms;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;

namespace GALVORIX.Services.Pdf;

/// <summary>Reads an opened PDF's AcroForm fields and writes form values back.</summary>
public static class PdfFormFields
{
	// AcroForm field-flag bits (PDF 32000-1:2008, Table 221).
	private const int FfEdit = 1 << 18;
	private const int FfMultiSelect = 1 << 21;

	/// <summary>Extracts the fillable fields from PDF bytes, leaving the document untouched. The list is empty for a
	/// document with no AcroForm or on any error.</summary>
	public static IReadOnlyList<FormFieldInfo> ReadFields(byte[] pdfBytes)
	{
		// Null or empty input gives an empty list without trying to parse.
		if (pdfBytes is not { Length: > 0 })
		{
			return Array.Empty<FormFieldInfo>();
		}

		try
		{
			using var ms = new MemoryStream(pdfBytes, writable: false);
			// The document is opened read-only so the caller's bytes are never changed.
			using var document = PdfReader.Open(ms, PdfDocumentOpenMode.ReadOnly);
			return ReadFields(document);
		}
		catch
		{
			return Array.Empty<FormFieldInfo>();
		}
	}

	/// <summary>Extracts fillable fields from an already-open document. Unsupported field types are reported with
	/// <see cref="FormFieldKind.Unsupported"/>.</summary>
	public static IReadOnlyList<FormFieldInfo> ReadFields(PdfDocument document)
	{
		PdfAcroForm? form = FormOf(document);
		if (form is null)
		{
			return Array.Empty<FormFieldInfo>();
		}

		List<FormFieldInfo> result = new();
		HashSet<string> seen = new(StringComparer.Ordinal);

		// DescendantNames gives every terminal field fully qualified with the "." hierarchy separator, matching the
		// names the edit side writes back. Fall back to the top-level names if the tree cannot be walked.
		List<string> names = SafeDescendantNames(form);
		// DescendantNames can come back empty, either because it threw or because the tree is
		// flat. The top-level names are used then, so a form is never reported empty just because
		// the walk failed.
		if (names.Count == 0)
		{
			names = SafeTopLevelNames(form);
		}

		foreach (string name in names)
		{
			// Empty names, and names already seen, are skipped so each field is reported once.
			if (string.IsNullOrEmpty(name) || !seen.Add(name))
			{
				continue;
			}

			PdfAcroField? field = TryGetField(form, name);
			if (field is null)
			{
				continue;
			}

			FormFieldInfo? info = Describe(name, field);
			if (info is not null)
			{
				result.Add(info);
			}
		}

		return result;
	}

	/// <summary>True when the document has at least one supported field that is not read-only.</summary>
	public static bool HasFillableFields(byte[] pdfBytes) => ReadFields(pdfBytes).Any(static f => f.Kind != FormFieldKind.Unsupported && !f.ReadOnly);

	/// <summary>Writes the given field values into <paramref name="document"/>. Text edits naming a field with no AcroForm
	/// entry go through the document-wide widget scan instead, so such fields, and whole documents whose AcroForm is
	/// missing, are still filled.</summary>
	public static void ApplyFieldEdits(PdfDocument document, IReadOnlyList<FormFieldEdit> edits)
	{
		if (edits is null || edits.Count == 0)
		{
			return;
		}

		// Make sure the appearance fonts are registered before any /DA is read.
		BravelyNotoFontResolver.EnsureRegistered();

		List<FormFieldEdit> unlisted = new();
		PdfAcroForm? form = FormOf(document);
		if (form is null)
		{
			// No AcroForm dictionary in the catalog: every widget still carrying a name is unreachable through the form API,
			// so all named text edits go through the document scan (which also honours the field flags).
			unlisted.AddRange(edits.Where(static e => e.Kind == FormFieldKind.Text && !string.IsNullOrEmpty(e.Name)));
			ApplyUnlistedTextEdits(document, unlisted);
			return;
		}

		foreach (FormFieldEdit edit in edits)
		{
			if (string.IsNullOrEmpty(edit.Name))
			{
				continue;
			}

			PdfAcroField? field = TryGetField(form, edit.Name);
			// Only text edits fall back to the widget scan when the name is not in the form's
			// field tree. Other kinds with no field are dropped by the next check.
			if (field is null && edit.Kind == FormFieldKind.Text)
			{
				unlisted.Add(edit);
				continue;
			}

			if (field is null || field.ReadOnly)
			{
				continue;
			}

			switch (edit.Kind)
			{
				case FormFieldKind.Text when field is PdfTextField text:
					text.Text = edit.StringValue ?? string.Empty;
					break;
				case FormFieldKind.CheckBox when field is PdfCheckBoxField check:
					check.Checked = edit.BoolValue;
					break;
				// The clearing cases must come before the selecting cases for the same kind,
				// because switch cases match in order. The clearing case matches any
				// PdfChoiceField, so it also catches a combo or list whose concrete type differs.
				case FormFieldKind.Combo when edit.ClearsValue && field is PdfChoiceField clearedCombo:
					ClearChoice(clearedCombo);
					break;
				case FormFieldKind.Combo when field is PdfComboBoxField combo:
					SetChoiceByExport(combo, GetChoiceOptions(combo), edit.StringValue, IsEditableCombo(combo));
					break;
				case FormFieldKind.List when edit.ClearsValue && field is PdfChoiceField clearedList:
					ClearChoice(clearedList);
					break;
				case FormFieldKind.List when field is PdfListBoxField list:
					SetChoiceByExport(list, GetChoiceOptions(list), edit.StringValue, editableCombo: false);
					break;
				case FormFieldKind.Radio when field is PdfRadioButtonField radio:
					// A clearing radio edit is turned into the "Off" target. SelectRadio then sets
					// every widget's /AS to /Off and writes /V /Off even though no widget has an
					// Off on-state.
					SelectRadio(radio, edit.ClearsValue ? "Off" : edit.StringValue);
					break;
			}
		}

		// Bake visible text appearances BEFORE setting /NeedAppearances: with the flag set a viewer regenerates widget
		// appearances on load and discards a baked one, so it must describe whether this pass produced real appearances.
		bool appearancesBaked = true;
		try
		{
			FormAppearanceBaker.BakeAll(document, form);
		}
		catch (Exception ex)
		{
			appearancesBaked = false;
			FontLog.Warn("Form appearance baking failed; relying on /NeedAppearances fallback.", ex);
		}

		// Ask the viewer to regenerate appearance streams only when baking failed; baked appearances must be kept.
		try
		{
			form.Elements.SetBoolean("/NeedAppearances", !appearancesBaked);
		}
		catch
		{
		}

		// Unlisted edits are applied last, after the AcroForm bake and the /NeedAppearances write.
		// Each one bakes its own widget, so the form-wide flag decision does not depend on them.
		if (unlisted.Count > 0)
		{
			ApplyUnlistedTextEdits(document, unlisted);
		}
	}

	/// <summary>Writes text <paramref name="edits"/> to widgets that carry a name but are absent from AcroForm's
	/// name tree, matched by their dot-qualified name. /V is written on the ancestor that owns the name and the
	/// appearance baker draws the widget's appearance.</summary>
	private static void ApplyUnlistedTextEdits(PdfDocument document, IReadOnlyList<FormFieldEdit> edits)
	{
		if (edits.Count == 0)
		{
			return;
		}

		Dictionary<string, string> valueByName = new(StringComparer.Ordinal);
		foreach (FormFieldEdit edit in edits)
		{
			// If two edits name the same field, the later one's value wins.
			valueByName[edit.Name] = edit.StringValue ?? string.Empty;
		}

		for (int pageIndex = 0; pageIndex < document.PageCount; pageIndex++)
		{
			if (ResolveItem(document.Pages[pageIndex]!.Elements["/Annots"]) is not PdfArray annots)
			{
				continue;
			}

			foreach (PdfItem annotItem in annots.Elements)
			{
				if (ResolveItem(annotItem) is not PdfDictionary widget)
				{
					continue;
				}

				try
				{
					if (!NameIs(widget.Elements["/Subtype"], "Widget"))
					{
						continue;
					}

					// Detected widgets are suggestion slots the user never drew, so no per-name value is written
					// onto them.
					if (DetectedFieldReader.IsDetectedWidget(widget))
					{
						continue;
					}

					(string qualified, PdfDictionary? owner) = QualifiedName(widget);
					if (owner is null || !valueByName.TryGetValue(qualified, out string? value) || !NameIs(Inherited(widget, "/FT"), "Tx"))
					{
						continue;
					}

					// A known read-only form stays untouched.
					if (PdfFormFieldGeometry.ReadReadOnlyHint(widget.Owner, widget) is PdfFormFieldReadOnlySource.KnownReadOnly)
					{
						continue;
					}

					int flags = Inherited(widget, "/Ff") is PdfInteger f ? f.Value : 0;
					// Bit 1 of /Ff is the ReadOnly field flag. A widget whose own or inherited
					// flags set it is skipped, the same way listed fields are skipped when
					// ReadOnly.
					if ((flags & 1) != 0)
					{
						continue;
					}

					// An empty value removes /V rather than storing an empty string. The baker is
					// still called so the old visible text is replaced.
					if (value.Length == 0)
					{
						owner.Elements.Remove("/V");
					}
					else
					{
						owner.Elements["/V"] = PdfTextString.Create(value);
					}

					FormAppearanceBaker.BakeTextWidget(document, widget, owner, value);
				}
				catch (Exception ex)
				{
					FontLog.Warn("A value for an unlisted field was not written.", ex);
				}
			}
		}
	}

	/// <summary>Dereferences an object pointer to its value; inline values pass through unchanged.</summary>
	private static PdfItem? ResolveItem(PdfItem? item)
	{
		return item is PdfReference reference ? reference.Value : item;
	}

	/// <summary>The document's AcroForm dictionary, or null when the catalog does not declare one.</summary>
	internal static PdfAcroForm? FormOf(PdfDocument document)
	{
		try
		{
			// The catalog is checked first so that a document with no /AcroForm yields null. The
			// InvalidOperationException catch covers the accessor failing.
			return document.Internals.Catalog.Elements.ContainsKey("/AcroForm")
				? document.AcroForm
				: null;
		}
		catch (InvalidOperationException)
		{
			return null;
		}
	}

	private static bool NameIs(PdfItem? item, string name)
		=> ResolveItem(item) is PdfName n && n.Value.TrimStart('/') == name;

	/// <summary>The dot-qualified name of a widget and the nearest dictionary in its /Parent chain that carries a /T.</summary>
	private static (string Qualified, PdfDictionary? Owner) QualifiedName(PdfDictionary widget)
	{
		List<string> parts = new();
		PdfDictionary? owner = null;
		PdfDictionary? node = widget;
		// The guard caps the /Parent walk at 32 levels, so a cyclic or very deep parent chain
		// cannot loop forever. Beyond that depth the name is built from the nodes visited so far.
		for (int guard = 0; node is not null && guard < 32; node = ResolveItem(node.Elements["/Parent"]) as PdfDictionary, guard++)
		{
			if (node.Elements.ContainsKey("/T"))
			{
				string t = node.Elements.GetString("/T");
				// An empty /T adds no segment, so no doubled dot appears in the qualified name.
				if (t.Length > 0)
				{
					// Names are prepended while walking upward, so the result reads root first.
					// For example, widget "b" under parent "a" gives "a.b".
					parts.Insert(0, t);
					// The owner is the nearest node with a non-empty /T, counting from the widget
					// upward. /V is written there rather than on a nameless widget kid.
					owner ??= node;
				}
			}
		}
		return (string.Join(".", parts), owner);
	}

	/// <summary>An inheritable attribute resolved up the widget's /Parent chain (field attributes inherit per spec).</summary>
	private static PdfItem? Inherited(PdfDictionary widget, string key)
	{
		PdfDictionary? node = widget;
		// The first node found with the key wins, so a value on the widget overrides one on its
		// ancestors. The walk has the same 32-level cap as QualifiedName.
		for (int guard = 0; node is not null && guard < 32; node = ResolveItem(node.Elements["/Parent"]) as PdfDictionary, guard++)
		{
			if (node.Elements.ContainsKey(key))
			{
				return ResolveItem(node.Elements[key]);
			}
		}
		return null;
	}

	private static FormFieldInfo? Describe(string name, PdfAcroField field)
	{
		switch (field)
		{
			case PdfTextField text:
				return new FormFieldInfo
				{
					Name = name,
					Kind = FormFieldKind.Text,
					CurrentText = text.Text ?? string.Empty,
					ReadOnly = text.ReadOnly
				};

			case PdfCheckBoxField check:
				return new FormFieldInfo
				{
					Name = name,
					Kind = FormFieldKind.CheckBox,
					CurrentChecked = check.Checked,
					ReadOnly = check.ReadOnly
				};

			case PdfComboBoxField combo:
				{
					IReadOnlyList<FieldOption> comboOptions = GetChoiceOptions(combo);
					string comboCurrent = CurrentChoiceExport(combo, comboOptions);
					return new FormFieldInfo
					{
						Name = name,
						Kind = FormFieldKind.Combo,
						Options = comboOptions,
						CurrentExport = comboCurrent,
						EditableCombo = IsEditableCombo(combo),
						ReadOnly = combo.ReadOnly
					};
				}

			case PdfListBoxField list:
				{
					IReadOnlyList<FieldOption> listOptions = GetChoiceOptions(list);
					string listCurrent = CurrentChoiceExport(list, listOptions);
					return new FormFieldInfo
					{
						Name = name,
						Kind = FormFieldKind.List,
						Options = listOptions,
						CurrentExport = listCurrent,
						MultiSelect = HasFlag(list, FfMultiSelect),
						ReadOnly = list.ReadOnly
					};
				}

			case PdfRadioButtonField radio:
				{
					IReadOnlyList<FieldOption> options = RadioOptions(radio);
					return new FormFieldInfo
					{
						Name = name,
						Kind = FormFieldKind.Radio,
						Options = options,
						CurrentExport = (SafeName(radio, "/V") ?? string.Empty).TrimStart('/'),
						ReadOnly = radio.ReadOnly || options.Count == 0
					};
				}

			default:
				// Unsupported kinds are always marked read-only, so HasFillableFields never counts
				// them.
				return new FormFieldInfo { Name = name, Kind = FormFieldKind.Unsupported, ReadOnly = true };
		}
	}

	/// <summary>The /Opt entries of a choice field as export/display pairs. A plain string is export==display; a two-element
	/// array is [export, display].</summary>
	private static IReadOnlyList<FieldOption> GetChoiceOptions(PdfAcroField field)
	{
		try
		{
			PdfArray? opt = field.Elements.GetArray("/Opt");
			if (opt is not null)
			{
				List<FieldOption> list = new(opt.Elements.Count);
				for (int i = 0; i < opt.Elements.Count; i++)
				{
					PdfItem item = opt.Elements[i];
					switch (item)
					{
						case PdfString s:
							list.Add(FieldOption.Bare(s.Value));
							continue;

						case PdfArray a:
							if (a.Elements.Count >= 2 && a.Elements[0] is PdfString export && a.Elements[1] is PdfString display)
							{
								// An empty display string falls back to the export, so the option
								// never shows blank text.
								list.Add(new FieldOption(export.Value, string.IsNullOrEmpty(display.Value) ? export.Value : display.Value));
							}
							else if (a.Elements.Count >= 1 && a.Elements[0] is PdfString only)
							{
								list.Add(FieldOption.Bare(only.Value));
							}
							// Entries of any other shape, and arrays whose first element is not a
							// string, are silently dropped. This keeps option indices aligned only
							// with entries that are kept.
							break;
					}
				}
				return list;
			}
		}
		catch
		{
		}

		return Array.Empty<FieldOption>();
	}

	/// <summary>The export value of the selected option: via the selected index when set, otherwise the /V string.</summary>
	private static string CurrentChoiceExport(PdfAcroField field, IReadOnlyList<FieldOption> options)
	{
		try
		{
			int index = field switch
			{
				PdfComboBoxField combo => combo.SelectedIndex,
				PdfListBoxField list => list.SelectedIndex,
				_ => -1
			};

			// A selected index out of the option range is ignored, and the /V string is used
			// instead.
			if (index >= 0 && index < options.Count)
			{
				return options[index].Export;
			}
		}
		catch
		{
		}

		try
		{
			return field.Elements.GetString("/V") ?? string.Empty;
		}
		catch
		{
			return string.Empty;
		}
	}

	private static bool IsEditableCombo(PdfAcroField field) => HasFlag(field, FfEdit);

	private static bool HasFlag(PdfAcroField field, int bit)
	{
		try
		{
			return (SafeInt(field, "/Ff") & bit) != 0;
		}
		catch
		{
			return false;
		}
	}

	private static int SafeInt(PdfAcroField field, string key)
	{
		try
		{
			return field.Elements.ContainsKey(key) ? field.Elements.GetInteger(key) : 0;
		}
		catch
		{
			return 0;
		}
	}

	/// <summary>Sets a choice field's selected value from its export: /V and /I when the value is a valid option (or an
	/// editable combo is given free text); otherwise the field is left unchanged.</summary>
	private static void SetChoiceByExport(PdfAcroField field, IReadOnlyList<FieldOption> options, string? export, bool editableCombo)
	{
		string value = export ?? string.Empty;
		bool found = false;
		for (int i = 0; i < options.Count; i++)
		{
			if (string.Equals(options[i].Export, value, StringComparison.Ordinal))
			{
				found = true;
				break;
			}
		}

		// An unmatched value is written only for an editable combo, and only when it is non-empty.
		// Anything else leaves the field as it was.
		if (!found && !(editableCombo && !string.IsNullOrEmpty(value)))
		{
			return;
		}

		try
		{
			field.Elements.SetString("/V", value);
		}
		catch
		{
		}

		try
		{
			SetSelectedIndex(field, value, options);
		}
		catch
		{
		}
	}

	/// <summary>Writes /I from the matching option for a field, or removes a stale /I when nothing matches.</summary>
	private static void SetSelectedIndex(PdfAcroField field, string value, IReadOnlyList<FieldOption> options)
	{
		int index = -1;
		for (int i = 0; i < options.Count; i++)
		{
			if (string.Equals(options[i].Export, value, StringComparison.Ordinal))
			{
				index = i;
				break;
			}
		}

		// For free text in an editable combo no option matches. /I is removed in that case so it
		// cannot point at an option that no longer agrees with /V.
		if (index < 0)
		{
			if (field.Elements.ContainsKey("/I"))
			{
				field.Elements.Remove("/I");
			}
			return;
		}

		// The new array is tied to the field's document when one is known.
		PdfArray selected = field.Owner is not null ? new PdfArray(field.Owner) : new PdfArray();
		selected.Elements.Add(new PdfInteger(index));
		field.Elements["/I"] = selected;
	}

	/// <summary>Selects a radio group's widget (/AS and /V) given its export value; <c>null</c>/empty selects nothing.</summary>
	private static void SelectRadio(PdfRadioButtonField radio, string? exportValue)
	{
		if (string.IsNullOrEmpty(exportValue))
		{
			return;
		}

		string target = exportValue.TrimStart('/');
		bool matched = false;
		foreach (PdfDictionary widget in WidgetsOf(radio))
		{
			string? onState = RadioOnState(widget);
			// Every widget whose on-state matches is turned on, and every other widget is set to
			// /Off. A group with two widgets sharing an export therefore shows both as selected.
			if (onState is not null && string.Equals(onState, target, StringComparison.Ordinal))
			{
				widget.Elements.SetName("/AS", "/" + target);
				matched = true;
			}
			else
			{
				widget.Elements.SetName("/AS", "/Off");
			}
		}

		// /V is changed only when some widget matched, or when the target is Off. An unknown
		// export still turns every widget off but leaves /V as it was.
		if (matched)
		{
			try
			{
				radio.Elements.SetName("/V", "/" + target);
			}
			catch
			{
			}
		}
		else if (target == "Off")
		{
			try
			{
				radio.Elements.SetName("/V", "/Off");
			}
			catch
			{
			}
		}
	}

	/// <summary>Empties a choice field's value (/V and /I), for an edit that must clear rather than select first.</summary>
	private static void ClearChoice(PdfChoiceField field)
	{
		field.Elements.Remove("/V");
		field.Elements.Remove("/I");
	}

	/// <summary>The non-Off state of a widget's normal appearance (/AP /N), with the leading slash trimmed, or null.</summary>
	private static string? RadioOnState(PdfDictionary widget)
	{
		PdfDictionary? normal = widget.Elements.GetDictionary("/AP")?.Elements.GetDictionary("/N");
		if (normal is null)
		{
			return null;
		}

		foreach (KeyValuePair<string, PdfItem> kvp in normal.Elements)
		{
			string key = kvp.Key;
			if (string.Equals(key, "/Off", StringComparison.Ordinal))
			{
				continue;
			}

			// Only the first non-Off key is taken. A widget whose /N holds several on-states
			// contributes just one.
			return key.TrimStart('/');
		}

		return null;
	}

	/// <summary>The options of a radio button, deduplicated on the export value, from each widget's on-state.</summary>
	private static IReadOnlyList<FieldOption> RadioOptions(PdfRadioButtonField radio)
	{
		List<FieldOption> list = new();
		HashSet<string> seen = new(StringComparer.Ordinal);
		foreach (PdfDictionary widget in WidgetsOf(radio))
		{
			string? onState = RadioOnState(widget);
			if (!string.IsNullOrEmpty(onState) && seen.Add(onState))
			{
				list.Add(FieldOption.Bare(onState));
			}
		}
		return list;
	}

	/// <summary>The widget dictionaries belonging to a field: its /Kids when present, otherwise the field itself.</summary>
	private static IReadOnlyList<PdfDictionary> WidgetsOf(PdfAcroField field)
	{
		List<PdfDictionary> list = new();
		try
		{
			PdfArray? kids = field.Elements.GetArray("/Kids");
			if (kids is not null && kids.Elements.Count > 0)
			{
				foreach (PdfItem item in kids.Elements)
				{
					if (ResolveDict(item) is PdfDictionary kid)
					{
						list.Add(kid);
					}
				}

				// If no kid resolves to a dictionary, the code falls back to treating the field
				// itself as the widget.
				if (list.Count > 0)
				{
					return list;
				}
			}
		}
		catch
		{
		}

		list.Add(field);
		return list;
	}

	private static PdfDictionary? ResolveDict(PdfItem? item) => item switch
	{
		PdfReference reference => reference.Value as PdfDictionary,
		PdfDictionary dict => dict,
		_ => null
	};

	private static string? SafeName(PdfDictionary dict, string key)
	{
		try
		{
			return dict.Elements.ContainsKey(key) ? dict.Elements.GetName(key) : null;
		}
		catch
		{
			return null;
		}
	}

	/// <summary>Error-safe check: true when the document already carries a completed (signed) signature field.</summary>
	public static bool HasExistingSignature(byte[] pdfBytes)
	{
		if (pdfBytes is not { Length: > 0 })
		{
			return false;
		}

		try
		{
			using var ms = new MemoryStream(pdfBytes, writable: false);
			using var document = PdfReader.Open(ms, PdfDocumentOpenMode.ReadOnly);
			return HasExistingSignature(document);
		}
		catch
		{
			return false;
		}
	}

	/// <summary>Error-safe check: true when an open document already carries a completed signature field.</summary>
	public static bool HasExistingSignature(PdfDocument? document)
	{
		PdfAcroForm? form = document is null ? null : FormOf(document);
		if (form is null)
		{
			return false;
		}

		try
		{
			// Both name lists are scanned, and duplicates are allowed because only the first hit
			// matters. A signature that is reachable only at top level is still found.
			IEnumerable<string> names = SafeDescendantNames(form).Concat(SafeTopLevelNames(form));
			foreach (string name in names)
			{
				if (string.IsNullOrEmpty(name))
				{
					continue;
				}

				PdfAcroField? field = TryGetField(form, name);
				if (field is null)
				{
					continue;
				}

				if (IsPopulatedSignature(field))
				{
					return true;
				}

				// A signature's widget/value can live on a kid widget rather than the field dictionary itself.
				foreach (PdfDictionary widget in WidgetsOf(field))
				{
					// The field itself was already checked above, so it is skipped here.
					if (!ReferenceEquals(widget, field) && IsPopulatedSignature(widget))
					{
						return true;
					}
				}
			}
		}
		catch
		{
		}

		return false;
	}

	/// <summary>A dictionary is a completed signature when its /FT is /Sig and a non-null /V signature dictionary is present.</summary>
	private static bool IsPopulatedSignature(PdfDictionary dict)
	{
		try
		{
			if (!string.Equals(SafeName(dict, "/FT"), "/Sig", StringComparison.Ordinal))
			{
				return false;
			}

			if (!dict.Elements.ContainsKey("/V"))
			{
				return false;
			}

			// A placeholder signature field carries /FT /Sig but no /V (or a null one) until it is signed.
			return ResolveDict(dict.Elements["/V"]) is not null;
		}
		catch
		{
			return false;
		}
	}

	private static PdfAcroField? TryGetField(PdfAcroForm form, string name)
	{
		try
		{
			return form.Fields[name];
		}
		catch
		{
			return null;
		}
	}

	private static List<string> SafeDescendantNames(PdfAcroForm form)
	{
		try
		{
			return form.Fields.DescendantNames?.ToList() ?? new List<string>();
		}
		catch
		{
			return new List<string>();
		}
	}

	private static List<string> SafeTopLevelNames(PdfAcroForm form)
	{
		try
		{
			return form.Fields.Names?.ToList() ?? new List<string>();
		}
		catch
		{
			return new List<string>();
		}
	}
}
