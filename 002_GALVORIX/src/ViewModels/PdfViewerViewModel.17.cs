using GALVORIX.Services.ContentProcessing;
using GALVORIX.Services.Pdf;
using GALVORIX.Services.Print;
using GALVORIX.Services.Storage;
using GALVORIX.Services.Logging;
using SkiaSharp;
using Galvorix.Core.Annotations;
using Galvorix.Core.Annotations.Appearance;
using Galvorix.Core.Annotations.Data;
using Galvorix.Core.Attachments;
using Galvorix.Core.Attachments.Inspection;
using Galvorix.Core.Content;
using Galvorix.Core.Content.Builder;
using Galvorix.Core.Content.Data;
using Galvorix.Core.Content.Operators;
using Galvorix.Core.Content.OperatorsBuilder;
using Galvorix.Core.Content.Scan;
using Galvorix.Core.Content.Transform;
using Galvorix.Core.Document;
using Galvorix.Core.Document.Data;
using Galvorix.Core.Document.Info;
using Galvorix.Core.Document.Mutation;
using Galvorix.Core.Fonts;
using Galvorix.Core.Forms;
using Galvorix.Core.Forms.Calc;
using Galvorix.Core.Forms.Data;
using Galvorix.Core.Forms.Geometry;
using Galvorix.Core.Forms.Model;
using Galvorix.Core.Forms.Modify;
using Galvorix.Core.Forms.Recalc;
using Galvorix.Core.Forms.Web;
using Galvorix.Core.Geometry;
using Galvorix.Core.Images;
using Galvorix.Core.Images.Data;
using Galvorix.Core.ImportExport;
using Galvorix.Core.Modification.Annotations;
using Galvorix.Core.Modification.Comments;
using Galvorix.Core.Modification.Content;
using Galvorix.Core.Modification.Forms;
using Galvorix.Core.Modification.Geometry;
using Galvorix.Core.Modification.Pages;
using Galvorix.Core.ObjectModel.Model;
using Galvorix.Core.Pages.Boxes;
using Galvorix.Core.Primitives;
using Galvorix.Core.Recovery;
using Galvorix.Core.Security.Permissions;
using Galvorix.Core.Security.Preflight;
using Galvorix.Core.Security.Signatures.Appearance;
using Galvorix.Core.Security.Signatures.Id;
using Galvorix.Core.Security.Timestamps;
using Galvorix.Core.Sequences;
using Galvorix.Core.Writing;
using System.Buffers;
using System.Drawing;
using Galvorix.Core.Modification.Security;
using Galvorix.Common;
using GALVORIX.Teams;
using System.Security.Cryptography.X509Certificates;
using Galvorix.Core.Marks;
using Galvorix.Core.Access;
using Galvorix.Core.Content.ContentAnalyse;
using Galvorix.Core.ObjectModel.Serialization;
using Galvorix.Core.Security.Signatures;
using Galvorix.Core.Security.Signatures.Cms;
using Galvorix.Core.Security.Signatures.Data;
using Galvorix.Core.Security.Signatures.Padding;
using Galvorix.Core.Security.Signatures.Data.Reading;
using Galvorix.Core.Security.Signatures.Policy;
using Galvorix.Core.Security.Signatures.Policy.Reading;
using Galvorix.Core.Security.Signatures.Validation;
using Galvorix.Core.Writing.Data;
using Path = System.IO.Path;
using File = System.IO.File;
using Color = Galvorix.Core.Color.Color;
using Encryption = Galvorix.Core.Pdf.Encryption;
using Bravely.App.Teams;
using Bravely.App.PasswordManager;
using GALVORIX.Services.Forms;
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
