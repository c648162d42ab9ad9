using System;
using System.Collections.Generic;
using GALVORIX.Services;

namespace GALVORIX.ViewModels;

/// <summary>
/// Signature-field placement for send for signature: the boxes the sender draws on the pages,
/// the one being named and resized, and the type the next box asks the signer for. Coordinates
/// are page-normalized (0..1); field pages are 1-based, as on the wire.
/// </summary>
public sealed partial class PdfViewerViewModel
{
    /// <summary>The box being named, moved or resized; null when none is active.</summary>
    public PlacedSignatureField? ActiveField =>
        _activeFieldIndex >= 0 && _activeFieldIndex < _placedFields.Count ? _placedFields[_activeFieldIndex] : null;

    /// <summary>The active box's index in the placed list; -1 when none is active.</summary>
    public int ActiveFieldIndex => ActiveField is null ? -1 : _activeFieldIndex;

    /// <summary>What the next box drawn asks the signer for.</summary>
    public SignFieldKind PendingFieldType => _pendingFieldType;

    /// <summary>True while boxes are placed and waiting to be sent.</summary>
    public bool HasPendingSignatureField => _placedFields.Count > 0;

    /// <summary>True once as many boxes are placed as one request carries.</summary>
    public bool PlacedFieldsAtCap => _placedFields.Count >= SignFieldWire.MaxFields;

    /// <summary>The field bar's one-line hint for where the placement stands.</summary>
    public string FieldPlacementHint =>
        ActiveField is not null ? "Drag the box to move it, or a corner to resize it."
        : PlacedFieldsAtCap ? $"Up to {SignFieldWire.MaxFields} boxes can be sent at once."
        : _placedFields.Count > 0 ? "Drag another box, or choose Continue."
        : "Drag a box where they should fill in, or click for the usual size.";

    /// <summary>The placed boxes on one page (0-based), each with its index in the placed list.</summary>
    public IEnumerable<(int Index, PlacedSignatureField Field)> PlacedFieldsForPage(int pageIndex)
    {
        for (int i = 0; i < _placedFields.Count; i++)
            if (_placedFields[i].Page == pageIndex + 1)
                yield return (i, _placedFields[i]);
    }

    /// <summary>Sets what the next box asks for; an active box is retargeted to that type, at
    /// least that type's minimum size.</summary>
    public void ArmFieldType(SignFieldKind kind)
    {
        _pendingFieldType = kind;
        if (ActiveField is { } field && field.Type != kind)
            _placedFields[_activeFieldIndex] = (field with { Type = kind, Required = kind.DefaultRequired() }).Clamped();
        FieldsChanged();
    }

    /// <summary>The minimum size of the box being resized, as page fractions.</summary>
    public (double W, double H) MinSignatureFieldSizeNorm() =>
        (ActiveField?.Type ?? _pendingFieldType).MinSize();

    /// <summary>
    /// Places a box from a finished drag on the current page. A tap (no real drag) places the
    /// type's usual size centered on the press point. Nothing is placed past the cap.
    /// </summary>
    public void StageSignatureField(NormRect rect, bool tap)
    {
        if (!HasDocument) return;
        if (PlacedFieldsAtCap)
        {
            Notice = $"Up to {SignFieldWire.MaxFields} boxes can be sent at once.";
            FieldsChanged();
            return;
        }
        int page = Math.Clamp(_pageIndex, 0, Math.Max(0, PageCount - 1)) + 1;
        var kind = _pendingFieldType;
        var field = tap
            ? PlacedSignatureField.Default(kind, page, rect.X, rect.Y)
            : new PlacedSignatureField
            {
                Page = page, Type = kind, Required = kind.DefaultRequired(),
                X = rect.X, Y = rect.Y, W = rect.Width, H = rect.Height,
            }.Clamped();
        _placedFields.Add(field);
        _activeFieldIndex = _placedFields.Count - 1;
        FieldsChanged();
    }

    /// <summary>Makes a placed box the active one; its type becomes the armed type.</summary>
    public void SelectPlacedField(int index)
    {
        if (index < 0 || index >= _placedFields.Count) return;
        _activeFieldIndex = index;
        _pendingFieldType = _placedFields[index].Type;
        FieldsChanged();
    }

    /// <summary>Moves or resizes the active box, kept within its page at its type's minimum size.</summary>
    public void UpdatePendingSignatureField(double x, double y, double w, double h)
    {
        if (ActiveField is not { } field) return;
        var moved = (field with { X = x, Y = y, W = w, H = h }).Clamped();
        if (moved == field) return;
        _placedFields[_activeFieldIndex] = moved;
        FieldsChanged();
    }

    /// <summary>Shifts the active box by page fractions, kept within its page.</summary>
    public void NudgeActiveField(double dx, double dy)
    {
        if (ActiveField is not { } field) return;
        UpdatePendingSignatureField(field.X + dx, field.Y + dy, field.W, field.H);
    }

    /// <summary>Names the active box; a blank name falls back to the type's label on the wire.
    /// Only the box is repainted: the name entry being typed in is not rewritten.</summary>
    public void SetActiveFieldLabel(string label)
    {
        if (ActiveField is not { } field || field.Label == (label ?? "")) return;
        _placedFields[_activeFieldIndex] = field with { Label = label ?? "" };
        RaiseRepaint();
    }

    /// <summary>Whether the signer must fill the active box.</summary>
    public void SetActiveFieldRequired(bool required)
    {
        if (ActiveField is not { } field || field.Required == required) return;
        _placedFields[_activeFieldIndex] = field with { Required = required };
        FieldsChanged();
    }

    /// <summary>Takes the active box off the page; no box is active afterwards.</summary>
    public void RemoveActiveField()
    {
        if (ActiveField is null) return;
        _placedFields.RemoveAt(_activeFieldIndex);
        _activeFieldIndex = -1;
        FieldsChanged();
    }

    /// <summary>Leaves the active box as it is, so the next drag places a new one.</summary>
    public void BeginAnotherField()
    {
        if (PlacedFieldsAtCap) return;
        _activeFieldIndex = -1;
        if (_tool != ViewerTool.SignatureField) Tool = ViewerTool.SignatureField;
        FieldsChanged();
    }

    /// <summary>Drops every placed box and leaves field placement.</summary>
    public void CancelPendingSignatureField()
    {
        ClearPlacedFields();
        Notice = null;
        if (_tool == ViewerTool.SignatureField) Tool = ViewerTool.None;
    }

    /// <summary>
    /// Escape: deselects the active box, else the selected mark, else drops the placed boxes.
    /// False when there was nothing to dismiss.
    /// </summary>
    public bool DismissSelectionOrPendingField()
    {
        if (ActiveField is not null)
        {
            _activeFieldIndex = -1;
            FieldsChanged();
            return true;
        }
        if (_selectedOverlay is not null)
        {
            SelectOverlay(null);
            return true;
        }
        if (_placedFields.Count > 0)
        {
            CancelPendingSignatureField();
            return true;
        }
        return false;
    }

    /// <summary>Drops every placed box.</summary>
    private void ClearPlacedFields()
    {
        if (_placedFields.Count == 0 && _activeFieldIndex < 0) return;
        _placedFields.Clear();
        _activeFieldIndex = -1;
        FieldsChanged();
    }

    /// <summary>Tells the views the placed boxes changed.</summary>
    private void FieldsChanged()
    {
        OnPropertyChanged(nameof(ActiveField));
        OnPropertyChanged(nameof(PendingFieldType));
        OnPropertyChanged(nameof(HasPendingSignatureField));
        OnPropertyChanged(nameof(PlacedFieldsAtCap));
        OnPropertyChanged(nameof(FieldPlacementHint));
        RaiseRepaint();
    }
}
