using GALVORIX.Services.Pdf;
using SkiaSharp;
using Galvorix.Core.Fonts;
using Galvorix.Core.Forms;
using Galvorix.Core.Geometry;
using System.Buffers;
using System.Drawing;
using GALVORIX.Teams;
using System.Security.Cryptography.X509Certificates;
using Galvorix.Core.Marks;
using Path = System.IO.Path;
using File = System.IO.File;
using Bravely.App.Teams;
using Bravely.App.PasswordManager;
using Galvorix.Core.Color;

namespace GALVORIX.ViewModels;

public sealed partial class PdfViewerViewModel : ViewModelBase, ITeamDocumentSource
{
    /// <summary>A run of PDF text picked for editing.</summary>
    public sealed partial record TextEditSelection;

    /// <summary>
    /// A signer's identity: name, email address and when it was signed.
    /// </summary>
    private sealed record DigitalSignatureFacts(string Name, string Email, string SignedAt);

    /// <summary>A PDF to print, with its job name, page count and current page.</summary>
    public sealed record PrintRequest(byte[] Pdf, string JobName, int PageCount, int CurrentPage);

    /// <summary>
    /// A field's border: its width and color.
    /// </summary>
    public readonly record struct FieldBorder(double Width, Rgb24 Color);

    /// <summary>
    /// What reading the form fields hands back: the field model, the widgets, and each
    /// widget's border by object reference.
    /// </summary>
    internal sealed record FieldRead(IReadOnlyList<DetectedField> Model,
        IReadOnlyList<FormWidget> Widgets,
        IReadOnlyDictionary<(int Obj, int Gen), FieldBorder> Borders);

    /// <summary>
    /// One field's paint state: the widget and page rect it answers to, its look, background,
    /// border, format and value, and whether it is being typed in or selected.
    /// </summary>
    public sealed partial record FieldPaint(StackedWidget Widget,
        RectD Rect,
        FieldLookKind Look,
        Rgb24? Background,
        FieldBorder? Border,
        TextFieldFormat Format,
        string Value,
        bool IsBeingTyped,
        bool IsSelected);
}
