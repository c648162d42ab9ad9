using GALVORIX.Services.Pdf;
using GALVORIX.Services.Pdf.Fonts;
using BravelyAccountGtk;
using Gdk;
using Gtk;
using SkiaSharp;

namespace GALVORIX.Gtk;

/// <summary>
/// The signature wizard's draw/import card. Draw a signature on white, or bring one in: upload, paste,
/// or drop an image of one. A keyed import opens <i>locked</i> and shows the keyed image as it will be
/// placed. An import where keying found no ink opens in crop, where a drag picks out the ink. The result
/// is the tightly-cropped keyed signature that is placed on pages.
/// </summary>
internal sealed class SignaturePad : Box
{
    private const float PictureInset = 8f;
    private const float ImportedInset = 16f;

    /// <summary>The face used for the placeholder text, loaded once.</summary>
    private static SKTypeface? _hintFace;
    private static bool _hintFaceLoaded;

    private readonly SkiaCanvas _canvas;
    private readonly List<StrokeRasterizer.Stroke> _strokes = new();
    private StrokeRasterizer.Stroke? _active;
    private double _dragStartX;
    private double _dragStartY;

    /// <summary>The decoded picture while the crop editor is up; null for a drawing.</summary>
    private SignatureSource? _source;
    private SKImage? _sourceImage;

    /// <summary>The applied import. While it is held the pad is locked: HasInk stays on and new
    /// strokes are refused, so new ink is never blended with the keyed image.</summary>
    private SignatureImportResult? _imported;
    private SKImage? _importedImage;
    private bool _cropping;
    private SignatureCropRect? _crop;
    private SignatureCropRect? _appliedCrop;
    private (double X, double Y)? _cropAnchor;
    private bool _importing;
    private bool _dragOver;

    public uint StrokeArgb { get; set; } = 0xFF141414u;
    public float StrokeWidth { get; set; } = 2.6f;

    public bool HasInk => _imported != null || _strokes.Count > 0;
    public bool HasSource => _source != null;
    public bool HasImport => _imported != null;
    public bool IsCropping => _cropping && _source != null;

    /// <summary>True when the drawn crop selects a usable region of the picture.</summary>
    public bool CropReady
    {
        get
        {
            var source = _source;
            return source != null && SignatureInkKeying.IsUsableCrop(_crop, source.Width, source.Height);
        }
    }

    /// <summary>True while an import is being keyed off the UI thread - the pad shows a quiet state and
    /// refuses new input until the result lands.</summary>
    public bool IsImporting
    {
        get => _importing;
        set
        {
            if (_importing == value) return;
            _importing = value;
            _canvas.QueueRender();
        }
    }

    /// <summary>Raised whenever the ink changes (a stroke, an import lands, a clear).</summary>
    public event Action? InkChanged;

    /// <summary>Raised when the crop state changes (<see cref="IsCropping"/> / <see cref="CropReady"/>)
    /// so the caller can refresh the crop chrome.</summary>
    public event Action? StateChanged;

    /// <summary>Raised when a file is dropped on the pad, normalised to a single path - or null when the
    /// drop carried nothing usable.</summary>
    public event Action<string?>? FileDropped;

    public SignaturePad() : base(GtkUi.NoArgs)
    {
        GtkUi.ConfigureBox(this, Orientation.Vertical, 0);
        Hexpand = true;
        Vexpand = true;

        _canvas = new SkiaCanvas { RenderFrame = RenderInk };
        Append(_canvas);

        // A drag inks the pad; during a crop it draws the crop rectangle instead.
        var drag = GestureDrag.New();
        drag.OnDragBegin += (_, args) =>
        {
            if (_importing) return;
            _dragStartX = args.StartX;
            _dragStartY = args.StartY;
            if (IsCropping)
            {
                var point = PicturePoint(args.StartX, args.StartY);
                _cropAnchor = point;
                _crop = SignatureInkKeying.CropFromPoints(point.X, point.Y, point.X, point.Y);
                _canvas.QueueRender();
                StateChanged?.Invoke();
                return;
            }
            // A locked import refuses strokes. Without this check, new drawn ink would be stored
            // under the keyed image and never shown or exported.
            if (_imported != null) return; // locked to the keyed import
            _active = new StrokeRasterizer.Stroke();
            _active.Points.Add(new SKPoint((float)args.StartX, (float)args.StartY));
            _strokes.Add(_active);
            _canvas.QueueRender();
        };
        drag.OnDragUpdate += (_, args) =>
        {
            // A crop drag is tracked by the anchor, not by IsCropping. A drag that started in crop
            // keeps resizing the crop even if the crop state changes before it ends.
            if (_cropAnchor is { } anchor)
            {
                // GestureDrag reports offsets from the start point, so the start is added back to
                // get the pointer's widget position.
                var point = PicturePoint(_dragStartX + args.OffsetX, _dragStartY + args.OffsetY);
                _crop = SignatureInkKeying.CropFromPoints(anchor.X, anchor.Y, point.X, point.Y);
                _canvas.QueueRender();
                StateChanged?.Invoke();
                return;
            }
            if (_active == null) return;
            _active.Points.Add(new SKPoint((float)(_dragStartX + args.OffsetX), (float)(_dragStartY + args.OffsetY)));
            _canvas.QueueRender();
        };
        drag.OnDragEnd += (_, _) =>
        {
            if (_cropAnchor is { } anchor)
            {
                _cropAnchor = null;
                StateChanged?.Invoke();
                return;
            }
            if (_active == null) return;
            _active = null;
            InkChanged?.Invoke();
        };
        _canvas.AddController(drag);

        WireDrop();
    }

    /// <summary>Wipe the ink and any import. Also drops a crop source - leftover crop state must never
    /// strand the pad, and clearing is the explicit way out of both.</summary>
    public void Clear()
    {
        _strokes.Clear();
        _active = null;
        DropImportState();
        _canvas.QueueRender();
        InkChanged?.Invoke();
        StateChanged?.Invoke();
    }

    /// <summary>Put an imported picture on the pad. A keyed result opens locked; a null
    /// <paramref name="keyed"/> means keying found no ink - the picture is kept and the crop editor
    /// opens over it for manual cropping.</summary>
    public void ShowImport(SignatureSource source, SignatureImportResult? keyed)
    {
        _strokes.Clear();
        _active = null;
        DropImportState();
        _source = source;
        // The pixel copy is taken as unpremultiplied RGBA with a 4-bytes-per-pixel row stride.
        // Source.Pixels is expected to hold exactly Width*Height*4 bytes in that layout.
        _sourceImage = SKImage.FromPixelCopy(
            new SKImageInfo(source.Width, source.Height, SKColorType.Rgba8888, SKAlphaType.Unpremul),
            source.Pixels, source.Width * 4);
        // SetImported runs before _cropping is set, so a keyed import opens locked and a null
        // result opens the crop editor with HasInk still false.
        if (keyed is { } result) SetImported(result);
        _cropping = keyed == null;
        _canvas.QueueRender();
        InkChanged?.Invoke();
        StateChanged?.Invoke();
    }

    /// <summary>Re-open the crop editor over the kept picture so the ink can be reframed.</summary>
    public void EnterCrop()
    {
        if (_source == null) return;
        _cropping = true;
        _canvas.QueueRender();
        StateChanged?.Invoke();
    }

    /// <summary>Commit the drawn crop: re-key just that picture region into the new locked result.</summary>
    public void ApplyCrop()
    {
        if (_source == null || _crop is not { } crop) return;
        var keyed = SignatureImageImport.Extract(_source, crop);
        SetImported(keyed);
        // The applied crop is remembered so CancelCrop can put back this selection after a later,
        // abandoned edit.
        _appliedCrop = crop;
        _cropping = false;
        _canvas.QueueRender();
        InkChanged?.Invoke();
        StateChanged?.Invoke();
    }

    /// <summary>Abandon the crop editor and restore the previously committed result - a drawing, or the
    /// locked import if one was already applied.</summary>
    public void CancelCrop()
    {
        // With no applied import, cancelling has nothing to return to. The picture is discarded
        // entirely and the pad goes back to an empty drawing.
        if (_imported == null)
        {
            DropImportState();
            InkChanged?.Invoke();
        }
        else
        {
            // With an applied import, the selection is restored to the crop that produced it.
            // Re-entering crop then shows the committed region, not the abandoned drag.
            _crop = _appliedCrop;
            _cropping = false;
        }
        _cropAnchor = null;
        _canvas.QueueRender();
        StateChanged?.Invoke();
    }

    /// <summary>The ink as a tightly-cropped transparent PNG plus its aspect ratio, or null for no ink.</summary>
    public (byte[] Png, double Aspect)? ExportPng()
    {
        // A held import always wins over strokes. Strokes cannot coexist with it, because the pad
        // refuses them while locked.
        if (_imported is { } keyed) return (keyed.Png, keyed.Aspect);
        var keyedDrawing = StrokeRasterizer.RasterizeInk(_strokes, StrokeWidth, StrokeArgb, PictureInset, 3f);
        if (keyedDrawing is not { } drawing) return null;
        var (png, crop) = drawing;
        // A zero-height crop falls back to a square aspect rather than dividing by zero.
        var aspect = crop.Height > 0f ? crop.Width / crop.Height : 1.0;
        return (png, aspect);
    }

    private void SetImported(SignatureImportResult keyed)
    {
        // The previous decoded image is disposed before being replaced. SetImported is called
        // again by ApplyCrop while an import is already held.
        _importedImage?.Dispose();
        _imported = keyed;
        _importedImage = SKImage.FromEncodedData(keyed.Png);
    }

    private void DropImportState()
    {
        // The native Skia images are disposed here. The pad only ever holds one source and one
        // import, so every replacement must pass through this.
        _sourceImage?.Dispose();
        _sourceImage = null;
        _importedImage?.Dispose();
        _importedImage = null;
        _source = null;
        _imported = null;
        _crop = null;
        _appliedCrop = null;
        _cropAnchor = null;
        _cropping = false;
    }

    /// <summary>Registers file drop on the pad. A registration failure is swallowed: a pad without drop
    /// degrades to upload and paste.</summary>
    private void WireDrop()
    {
        try
        {
            var drop = DropTarget.New(GObject.Type.String, DragAction.Copy);
            drop.OnEnter += (_, _) =>
            {
                // Returning None while keying is in progress rejects the drag outright, so no
                // highlight appears.
                if (_importing) return DragAction.None;
                _dragOver = true;
                _canvas.QueueRender();
                return DragAction.Copy;
            };
            drop.OnLeave += (_, _) =>
            {
                _dragOver = false;
                _canvas.QueueRender();
            };
            drop.OnDrop += OnDropped;
            AddController(drop);
        }
        catch
        {
        }
    }

    private bool OnDropped(DropTarget sender, DropTarget.DropSignalArgs args)
    {
        // The highlight is cleared before the importing check, so a refused drop never leaves the
        // outline on screen.
        _dragOver = false;
        _canvas.QueueRender();
        if (_importing) return false;
        string? data;
        try
        {
            data = args.Value.GetString();
        }
        catch
        {
            data = null;
        }
        FileDropped?.Invoke(SignatureImageImport.FirstDroppedPath(data));
        // Returning true accepts the drop even when nothing usable came through. The handler then
        // receives null and deals with it.
        return true;
    }

    /// <summary>The picture's rect on the pad: aspect-fit and centred.</summary>
    private SKRect PictureRect(float width, float height)
    {
        var source = _source;
        if (source == null) return SKRect.Empty;
        // ImportedInset is subtracted once here, so the picture keeps 8px per side. The Math.Max
        // floor of 1 keeps the scale positive on a collapsed widget. A 1000x500 picture on a
        // 416x216 pad gets scale min(400/1000, 200/500) = 0.4, drawn 400x200 at 8,8.
        var maxW = Math.Max(1f, width - ImportedInset);
        var maxH = Math.Max(1f, height - ImportedInset);
        var scale = Math.Min(maxW / source.Width, maxH / source.Height);
        var drawW = source.Width * scale;
        var drawH = source.Height * scale;
        var left = (width - drawW) / 2f;
        var top = (height - drawH) / 2f;
        return new SKRect(left, top, left + drawW, top + drawH);
    }

    /// <summary>Map widget pixels into the source picture's normalised 0-1 space, for crop drag events.</summary>
    private (double X, double Y) PicturePoint(double x, double y)
    {
        var rect = PictureRect(_canvas.GetWidth(), _canvas.GetHeight());
        // When there is no source or no room, every drag point maps to the origin, so the crop
        // collapses to a zero-size rectangle rather than dividing by zero.
        if (rect.Width <= 0f || rect.Height <= 0f) return (0, 0);
        // Points dragged outside the picture fall below 0 or above 1. CropFromPoints and
        // IsUsableCrop receive the raw values, so any clamping is left to them.
        return ((x - rect.Left) / rect.Width, (y - rect.Top) / rect.Height);
    }

    private void RenderInk(SKCanvas canvas, int width, int height)
    {
        canvas.Clear(SKColors.White);
        if (IsCropping && _sourceImage != null)
        {
            RenderCrop(canvas, width, height);
        }
        else if (_importedImage != null)
        {
            var maxW = Math.Max(1f, width - ImportedInset * 2f);
            var maxH = Math.Max(1f, height - ImportedInset * 2f);
            // Unlike the crop view, the keyed import is never scaled up past 1:1, only down to fit
            // inside a 16px margin on each side. A 200x60 signature on a 600x200 pad is drawn at
            // its own size, centred at 200,70.
            var scale = Math.Min(1f, Math.Min(maxW / _importedImage.Width, maxH / _importedImage.Height));
            var drawW = _importedImage.Width * scale;
            var drawH = _importedImage.Height * scale;
            var left = (width - drawW) / 2f;
            var top = (height - drawH) / 2f;
            canvas.DrawImage(_importedImage, new SKRect(left, top, left + drawW, top + drawH),
                new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear));
        }
        else
        {
            RenderStrokes(canvas);
            if (_strokes.Count == 0) RenderPlaceholder(canvas, width, height);
        }

        if (_dragOver)
        {
            using var outline = new SKPaint
            {
                Color = SKColor.Parse(GalvorixTheme.Palette.AccentInk),
                IsAntialias = true,
                Style = SKPaintStyle.Stroke,
                StrokeWidth = 2f,
            };
            canvas.DrawRect(new SKRect(1f, 1f, width - 1f, height - 1f), outline);
        }
    }

    private void RenderStrokes(SKCanvas canvas)
    {
        using var paint = new SKPaint
        {
            Color = new SKColor(
                (byte)((StrokeArgb >> 16) & 0xFF),
                (byte)((StrokeArgb >> 8) & 0xFF),
                (byte)(StrokeArgb & 0xFF),
                (byte)((StrokeArgb >> 24) & 0xFF)),
            StrokeWidth = StrokeWidth,
            IsAntialias = true,
            Style = SKPaintStyle.Stroke,
            StrokeCap = SKStrokeCap.Round,
            StrokeJoin = SKStrokeJoin.Round,
        };
        foreach (var stroke in _strokes)
        {
            if (stroke.Points.Count == 0) continue;
            // A single-point stroke, a tap, is drawn as a filled dot of the stroke width, because
            // a one-point path would draw nothing.
            if (stroke.Points.Count == 1)
            {
                var point = stroke.Points[0];
                using var dot = new SKPaint { Color = paint.Color, IsAntialias = true, Style = SKPaintStyle.Fill };
                canvas.DrawCircle(point.X, point.Y, StrokeWidth / 2f, dot);
                continue;
            }
            using var path = new SKPath();
            path.MoveTo(stroke.Points[0]);
            for (var i = 1; i < stroke.Points.Count; i++) path.LineTo(stroke.Points[i]);
            canvas.DrawPath(path, paint);
        }
    }

    /// <summary>The faint drawing hint, set in Noto Sans Regular at 14/12 where it loads; otherwise in
    /// the default face.</summary>
    private void RenderPlaceholder(SKCanvas canvas, int width, int height)
    {
        using var ink = new SKPaint { Color = new SKColor(0x73, 0x73, 0x73), IsAntialias = true };
        var face = HintFace();
        using var headline = new SKFont(face, 14f);
        using var hint = new SKFont(face, 12f);
        var x = width / 2f;
        var y = height / 2f;
        if (_importing)
        {
            canvas.DrawText("Reading your image…", x, y + 5f, SKTextAlign.Center, headline, ink);
            return;
        }
        canvas.DrawText("Draw your signature here", x, y - 3f, SKTextAlign.Center, headline, ink);
        canvas.DrawText("or upload, paste, or drop a screenshot of one", x, y + 15f, SKTextAlign.Center, hint, ink);
    }

    /// <summary>The crop editor: the whole picture, everything outside the selection dimmed, and the
    /// selection outlined with a dashed rectangle.</summary>
    private void RenderCrop(SKCanvas canvas, int width, int height)
    {
        var rect = PictureRect(width, height);
        canvas.DrawImage(_sourceImage!, rect, new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear));
        // A fresh click makes a zero-size crop. It is not drawn until the drag gives it some width
        // or height, so a bare click shows no dimming.
        if (_crop is not { } crop || (crop.W <= 0 && crop.H <= 0)) return;
        var selection = new SKRect(
            rect.Left + (float)(crop.X * rect.Width),
            rect.Top + (float)(crop.Y * rect.Height),
            rect.Left + (float)((crop.X + crop.W) * rect.Width),
            rect.Top + (float)((crop.Y + crop.H) * rect.Height));

        // The outside of the selection goes dark, so what will be kept is unambiguous.
        canvas.Save();
        // The difference clip leaves the selection undimmed. Save and Restore must bracket it, or
        // the dashed border and the drag-over outline would also be clipped away from the
        // selection.
        canvas.ClipRect(selection, SKClipOperation.Difference);
        using (var dim = new SKPaint { Color = new SKColor(0x0A, 0x0A, 0x0A, 0x80) })
        {
            canvas.DrawRect(rect, dim);
        }
        canvas.Restore();

        using var dash = SKPathEffect.CreateDash([6f, 4f], 0f);
        using var border = new SKPaint
        {
            Color = SKColor.Parse(GalvorixTheme.Palette.AccentInk),
            IsAntialias = true,
            Style = SKPaintStyle.Stroke,
            StrokeWidth = 2f,
            PathEffect = dash,
        };
        canvas.DrawRect(selection, border);
    }

    private static SKTypeface HintFace()
    {
        // The flag is set before loading, so a failed or missing font is tried only once and the
        // default face is used from then on.
        if (!_hintFaceLoaded)
        {
            _hintFaceLoaded = true;
            try
            {
                if (NotoFonts.TryLoad(NotoFace.SansRegular, out var bytes))
                {
                    using var data = SKData.CreateCopy(bytes);
                    _hintFace = SKTypeface.FromData(data);
                }
            }
            catch
            {
                _hintFace = null;
            }
        }
        return _hintFace ?? SKTypeface.Default;
    }
}
