/*
 * Shows a semi-transparent preview of the pending signature in one page grid and rebuilds every
 * page's tagged overlays: annotations, staged signature-field outlines, placed stamps and the
 * selection. Positions are stored as fractions of the page and multiplied by the grid's Width and
 * Height when drawn. The preview is tracked by two fields, the image and the grid that holds it;
 * RemovePreview clears both, and EnsurePreview only rebuilds when the host grid changes.
 * RedrawAllMarkers removes and re-adds only its own tags, so the preview and other layers survive
 * a redraw. Pages whose containers are not generated yet are retried later at idle priority.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using GALVORIX.Services;
using GALVORIX.Services.Pdf;
using GALVORIX.Services.Pdf.Editing;
using GALVORIX.Services.Signing;
using Microsoft.Win32;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace GALVORIX;

public partial class MainWindow
{
    /// <summary>
    /// Keeps one preview image alive across repeated calls for the same grid. Moving to another
    /// grid detaches the old image first, so at most one grid holds it. The null-forgiving read
    /// means _pendingSignaturePng must be set before this runs. Width, Height and Margin are not
    /// set here.
    /// </summary>
    private void EnsurePreview(Grid hostGrid)
    {
        // Same grid and an existing image means nothing to rebuild; this keeps repeated calls
        // cheap.
        if (ReferenceEquals(_previewHostGrid, hostGrid) && _previewImage is not null)
            return;
        RemovePreview();
        _previewImage = new Image
        {
            Source = LoadBitmap(_pendingSignaturePng!),
            Opacity = 0.65,
            IsHitTestVisible = false,
            Stretch = Stretch.Fill,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
        };
        hostGrid.Children.Add(_previewImage);
        _previewHostGrid = hostGrid;
    }

    /// <summary>
    /// Detaches the image from the grid it was recorded in, then forgets both. The next
    /// EnsurePreview then always builds a fresh image.
    /// </summary>
    private void RemovePreview()
    {
        if (_previewImage is not null && _previewHostGrid is not null)
            _previewHostGrid.Children.Remove(_previewImage);
        _previewImage = null;
        _previewHostGrid = null;
    }

    /// <summary>
    /// Strip every tagged overlay (markers, annotations, selection, signature fields) from each
    /// realized page container grid, then re-add them from _annotations, _stagedSignFields and
    /// _placements. The preview Image in the _previewHostGrid is left intact.
    /// </summary>
    private void RedrawAllMarkers(int attempt = 0)
    {
        // Set when any page has no container or grid yet, so the whole pass is scheduled again.
        bool deferred = false;
        for (int i = 0; i < _pages.Count; i++)
        {
            if (PagesList.ItemContainerGenerator.ContainerFromIndex(i) is not DependencyObject container)
            {
                // Container not generated yet (window resize / scroll). Retry once layout settles.
                deferred = true;
                continue;
            }
            if (FindPageGrid(container) is not Grid grid) { deferred = true; continue; }

            // Walks backwards so RemoveAt does not shift children that have not been checked yet.
            for (int c = grid.Children.Count - 1; c >= 0; c--)
            {
                // The preview image is skipped by reference before the tag test, so a redraw never
                // removes it even if it carries one of these tags.
                if (grid.Children[c] is Image img &&
                    ReferenceEquals(img, _previewImage))
                    continue;
                if (grid.Children[c] is FrameworkElement maybe &&
                    (maybe.Tag as string == "marker" || maybe.Tag as string == "annot" ||
                     maybe.Tag as string == "selection" || maybe.Tag as string == "sigfield"))
                    grid.Children.RemoveAt(c);
            }

            // Annotations come first, so sign fields, stamps and the selection are stacked above
            // them in this grid.
            foreach (var annotation in _annotations.Where(a => a.PageIndex == i))
                AddAnnotationOverlay(grid, annotation);

            // Outline the signature field being placed (Tag "sigfield") so it's
            // visible until the field is placed/cancelled, as a dashed accent box.
            foreach (var field in _stagedSignFields.Where(f => f.Page - 1 == i))
            {
                // Staged fields use a 1-based Page, hence the minus one in the filter. Example: X
                // = 0.25 on an 800-wide grid gives a left margin of 200. Width and height never go
                // below 1 pixel.
                var outline = new Rectangle
                {
                    Stroke = (Brush)FindResource("GalvorixAccentBrush"),
                    StrokeThickness = 2,
                    StrokeDashArray = new DoubleCollection { 4, 3 },
                    Fill = new SolidColorBrush(Color.FromArgb(0x33, 0xFF, 0xD6, 0x0A)),
                    RadiusX = 4,
                    RadiusY = 4,
                    IsHitTestVisible = false,
                    HorizontalAlignment = HorizontalAlignment.Left,
                    VerticalAlignment = VerticalAlignment.Top,
                    Tag = "sigfield",
                    Width = Math.Max(1, field.W * grid.Width),
                    Height = Math.Max(1, field.H * grid.Height),
                    Margin = new Thickness(field.X * grid.Width, field.Y * grid.Height, 0, 0),
                };
                grid.Children.Add(outline);
            }

            // Stamps are sized from their fractions with no minimum, so a zero-size fraction
            // yields a zero-size image.
            foreach (var p in _placements.Where(p => p.PageIndex == i))
            {
                var marker = new Image
                {
                    Source = LoadBitmap(p.PngBytes),
                    Stretch = Stretch.Fill,
                    IsHitTestVisible = false,
                    HorizontalAlignment = HorizontalAlignment.Left,
                    VerticalAlignment = VerticalAlignment.Top,
                    Tag = "marker",
                    Width = p.NormWidth * grid.Width,
                    Height = p.NormHeight * grid.Height,
                    Margin = new Thickness(p.NormX * grid.Width, p.NormY * grid.Height, 0, 0),
                };
                // The selected stamp's visual is replaced on each redraw, so _selMarkVisual always
                // points at the element now in the tree.
                if (ReferenceEquals(p, _selectedStamp)) _selMarkVisual = marker;
                grid.Children.Add(marker);
            }

            // Added last in each grid, so the selection sits above markers and annotations.
            AddSelectionOverlayIfAny(grid, i);
        }

        // Attempt 0 plus up to five idle-priority retries. After that, pages that still have no
        // container are left without overlays until the next call.
        if (deferred && attempt < 5)
            Dispatcher.BeginInvoke(new Action(() => RedrawAllMarkers(attempt + 1)),
                System.Windows.Threading.DispatcherPriority.ApplicationIdle);
    }
    /// <summary>
    /// Turns one annotation into a WPF element on the page grid by scaling its fractions by the
    /// grid's pixel size. The selected note is also recorded here for later use. A kind with no
    /// case adds nothing.
    /// </summary>
    private void AddAnnotationOverlay(Grid grid, PdfAnnotationItem annotation)
    {
        double gw = grid.Width;
        double gh = grid.Height;
        // A grid without a set size would give zero or NaN geometry, so nothing is drawn.
        if (gw <= 0 || gh <= 0) return;

        switch (annotation.Kind)
        {
            case AnnotationKind.Highlight:
                // Alpha 96 of 255 tints the page with the annotation colour while the text
                // underneath stays visible.
                var highlight = new Rectangle
                {
                    Fill = new SolidColorBrush(Color.FromArgb(96, annotation.Color.R, annotation.Color.G, annotation.Color.B)),
                    IsHitTestVisible = false,
                    HorizontalAlignment = HorizontalAlignment.Left,
                    VerticalAlignment = VerticalAlignment.Top,
                    Tag = "annot",
                    Width = annotation.NormWidth * gw,
                    Height = annotation.NormHeight * gh,
                    Margin = new Thickness(annotation.NormX * gw, annotation.NormY * gh, 0, 0),
                };
                grid.Children.Add(highlight);
                break;

            case AnnotationKind.Ink:
                // Each point is a normalised (x, y) pair, scaled to pixels, so the stroke follows
                // the zoom.
                var stroke = new Polyline
                {
                    Stroke = new SolidColorBrush(annotation.Color),
                    StrokeThickness = 2,
                    StrokeLineJoin = PenLineJoin.Round,
                    StrokeStartLineCap = PenLineCap.Round,
                    StrokeEndLineCap = PenLineCap.Round,
                    IsHitTestVisible = false,
                    HorizontalAlignment = HorizontalAlignment.Left,
                    VerticalAlignment = VerticalAlignment.Top,
                    Tag = "annot",
                    Points = new PointCollection(annotation.Points.Select(p => new Point(p.Item1 * gw, p.Item2 * gh))),
                };
                grid.Children.Add(stroke);
                break;

            case AnnotationKind.Whiteout:
                var whiteout = new Rectangle
                {
                    Fill = Brushes.White,
                    IsHitTestVisible = false,
                    HorizontalAlignment = HorizontalAlignment.Left,
                    VerticalAlignment = VerticalAlignment.Top,
                    Tag = "annot",
                    Width = annotation.NormWidth * gw,
                    Height = annotation.NormHeight * gh,
                    Margin = new Thickness(annotation.NormX * gw, annotation.NormY * gh, 0, 0),
                };
                grid.Children.Add(whiteout);
                break;

            case AnnotationKind.ReplacementText:
                // Replacement text drawn at the annotation's top-left, sized to its box height.
                var textBlock = new TextBlock
                {
                    Text = annotation.Text,
                    Foreground = Brushes.Black,
                    Background = Brushes.Transparent,
                    FontSize = Math.Max(1, annotation.NormHeight * gh * 0.92),
                    IsHitTestVisible = false,
                    HorizontalAlignment = HorizontalAlignment.Left,
                    VerticalAlignment = VerticalAlignment.Top,
                    Tag = "annot",
                    Margin = new Thickness(annotation.NormX * gw, annotation.NormY * gh, 0, 0),
                };
                grid.Children.Add(textBlock);
                break;

            case AnnotationKind.Note:
                // Wrapped plain text inside a tinted sticky-note box; Tag
                // "annot" so the bulk refresh treats it alongside
                // highlight/ink/whiteout.
                // Fraction notes track the zoom; their LineHeight is pinned to
                // the Noto line pitch.
                bool metricFrac = annotation.NoteFontFraction > 0;
                // A positive NoteFontFraction chooses the metric mode, with the font taken from
                // the page height; otherwise the size comes from the box height.
                double fontPx = metricFrac
                    ? TextEditGeometry.NoteFontSizeFromFraction(annotation.NoteFontFraction, gh)
                    : TextEditGeometry.NoteFontSize(annotation.NormHeight * gh);
                double pageHPtN = PageDisplaySizePt(annotation.PageIndex).Item2;
                // Pixels per PDF point at the current zoom. Example: a 1100-pixel grid over a
                // 792-point page gives about 1.39. When the page height is unknown, 96/72 is used
                // instead.
                double ptToPx = pageHPtN > 0 ? gh / pageHPtN : 96.0 / 72.0;
                var noteText = new TextBlock
                {
                    Text = string.IsNullOrEmpty(annotation.NoteDisplayText) ? annotation.Text : annotation.NoteDisplayText,
                    FontSize = Math.Max(1, fontPx),
                    FontFamily = (FontFamily)FindResource("GalvorixSans"),
                    Foreground = Brushes.Black,
                    TextWrapping = metricFrac ? TextWrapping.NoWrap : TextWrapping.Wrap,
                    TextTrimming = metricFrac ? TextTrimming.None : TextTrimming.CharacterEllipsis,
                };
                if (metricFrac)
                {
                    // The line pitch is measured in points from the font size for the page height
                    // in points, then converted to pixels, so line spacing scales with the zoom.
                    double noteLineHeightPt = NotoText.SansLineMetricsPt(TextEditGeometry.NoteFontSizeFromFraction(
                        annotation.NoteFontFraction, pageHPtN)).Item3;
                    // BlockLineHeight makes WPF use exactly this LineHeight, not the font's own
                    // spacing.
                    noteText.LineHeight = Math.Max(1, noteLineHeightPt * ptToPx);
                    noteText.LineStackingStrategy = LineStackingStrategy.BlockLineHeight;
                }
                // In metric mode the padding is two points in pixels minus one, never negative.
                // Example: 2 × 1.39 − 1 ≈ 1.78 pixels. Other notes get a fixed 4/3-pixel padding.
                var noteBox = new Border
                {
                    Background = new SolidColorBrush(Color.FromArgb(56, annotation.Color.R, annotation.Color.G, annotation.Color.B)),
                    BorderBrush = new SolidColorBrush(Color.FromArgb(235, annotation.Color.R, annotation.Color.G, annotation.Color.B)),
                    BorderThickness = new Thickness(1),
                    IsHitTestVisible = false,
                    HorizontalAlignment = HorizontalAlignment.Left,
                    VerticalAlignment = VerticalAlignment.Top,
                    Tag = "annot",
                    Width = annotation.NormWidth * gw,
                    Height = annotation.NormHeight * gh,
                    Margin = new Thickness(annotation.NormX * gw, annotation.NormY * gh, 0, 0),
                    Padding = metricFrac
                        ? new Thickness(Math.Max(0, 2 * ptToPx - 1))
                        : new Thickness(4, 3, 4, 3),
                    Child = noteText,
                };
                // The selected note's freshly built box is stored so later code refers to the
                // element now in the grid.
                if (ReferenceEquals(annotation, _selectedNote))
                    _selMarkVisual = noteBox;
                grid.Children.Add(noteBox);
                break;
        }
    }

}
