namespace Galvorix.Core.Forms;

using Galvorix.Core.Geometry;

/// <summary>A page region as coverage the way <see cref="TextMark">marks</see> read it: one byte per pixel,
/// 255 where nothing is drawn. Pixels sit at <see cref="Scale"/> per PDF point over the region's box,
/// row 0 at its top. MuPDF's pixmap and PDFKit's bitmap are the two producers, and this is the one
/// thing both become before a decision sees either.</summary>
public sealed class GreyBitmap
{
    /// <summary>Pixels per PDF point.</summary>
    public const double Scale = 2;

    /// <summary>A darkness level in grey values.</summary>
    public const int PaperDarkness = 16;

    /// <summary>The grey pixels, row by row — held as given, not copied.</summary>
    internal readonly byte[] Data;

    public GreyBitmap(byte[] pixels, int width, int height, RectD box)
    {
        ArgumentNullException.ThrowIfNull(pixels);
        if (width <= 0) {
            throw new ArgumentOutOfRangeException(nameof(width));
        }

        if (height <= 0) {
            throw new ArgumentOutOfRangeException(nameof(height));
        }

        // Widened to long so width × height cannot overflow before the check; a longer array is
        // accepted and only the first width × height bytes are read.
        if (pixels.Length < (long)width * height) {
            throw new ArgumentException("Fewer pixels than width × height.", nameof(pixels));
        }

        this.Data = pixels;
        this.Width = width;
        this.Height = height;
        this.Box = box;
    }

    public int Width { get; }

    public int Height { get; }

    /// <summary>The PDF region these pixels render — CropBox for marks, the field block for fields.</summary>
    public RectD Box { get; }

    /// <summary>One pixel's coverage, 255 where nothing is drawn.</summary>
    public byte this[int x, int row] => this.Data[row * this.Width + x];

    /// <summary>Row 0 at the box's top — how MuPDF hands back a pixmap, so rows of one arrive without transposing.</summary>
    public ReadOnlySpan<byte> Pixels => this.Data.AsSpan(0, this.Width * this.Height);

    /// <summary>Whether <paramref name="cropBox"/> is one our rasterisers can size a page for at all — a
    /// degenerate one gives a <c>0×0</c> bitmap (PDFKit throws on it) and offsets that are not defined.</summary>
    public static bool CanRender(RectD cropBox) =>
        !cropBox.IsNull && cropBox.Width > 1 && cropBox.Height > 1
        && double.IsFinite(cropBox.Width) && double.IsFinite(cropBox.Height);

    /// <summary>The pixel dimensions a page's crop box renders at, the one place this scale lives.</summary>
    public static (int Width, int Height) PixelSize(RectD cropBox) =>
        ((int)Math.Ceiling(cropBox.Width * Scale), (int)Math.Ceiling(cropBox.Height * Scale));

    /// <summary>Rec.601 luma of one pixel — both back-ends weight channels by color response, not equally
    /// (equal reads pure blue as grey 86 and lets blue ink under the floor).</summary>
    public static byte Grey(int r, int g, int b) =>
        (byte)((299 * Math.Clamp(r, 0, 255) + 587 * Math.Clamp(g, 0, 255) + 114 * Math.Clamp(b, 0, 255) + 500) / 1000);

    /// <summary>Grey coverage over white paper from a 32-bit buffer laid out as PDFKit lays it: rows
    /// <paramref name="rowBytes"/> apart, <c>BGRA</c>, by default <c>premultiplied</c>.</summary>
    public static GreyBitmap FromBgra(ReadOnlySpan<byte> pixels, int width, int height, int rowBytes, RectD box, bool premultiplied = true) =>
        From32(pixels, width, height, rowBytes, box, premultiplied, bgr: true);

    /// <summary><see cref="FromBgra"/> for buffers whose channels are red, green, blue, alpha — by default not
    /// premultiplied.</summary>
    public static GreyBitmap FromRgba(ReadOnlySpan<byte> pixels, int width, int height, int rowBytes, RectD box, bool premultiplied = false) =>
        From32(pixels, width, height, rowBytes, box, premultiplied, bgr: false);

    private static GreyBitmap From32(ReadOnlySpan<byte> pixels, int width, int height, int rowBytes, RectD box, bool premultiplied, bool bgr)
    {
        if (width <= 0) {
            throw new ArgumentOutOfRangeException(nameof(width));
        }

        if (height <= 0) {
            throw new ArgumentOutOfRangeException(nameof(height));
        }

        // Rows may be padded, but never narrower than four bytes per pixel.
        if (rowBytes < width * 4) {
            throw new ArgumentOutOfRangeException(nameof(rowBytes));
        }

        // The last row needs only its pixels, not a full stride, so a buffer trimmed after the
        // final pixel is still accepted.
        if (pixels.Length < (long)rowBytes * (height - 1) + width * 4) {
            throw new ArgumentException("Fewer bytes than the rows need.", nameof(pixels));
        }

        var data = new byte[width * height];
        for (var y = 0; y < height; y++) {
            // One row's worth read once; the channel order is chosen by whose buffer this is.
            var row = pixels.Slice(y * rowBytes, width * 4);
            var target = y * width;
            for (var x = 0; x < width; x++) {
                var i = x * 4;
                int first = row[i];
                int third = row[i + 2];
                int alpha = row[i + 3];
                var r = bgr ? third : first;
                int g = row[i + 1];
                var b = bgr ? first : third;
                // Opaque pixels skip compositing; every other one is blended onto white so
                // transparency reads as paper.
                if (alpha != 255) {
                    r = OnWhite(r, alpha, premultiplied);
                    g = OnWhite(g, alpha, premultiplied);
                    b = OnWhite(b, alpha, premultiplied);
                }

                data[target + x] = Grey(r, g, b);
            }
        }

        return new(data, width, height, box);
    }

    /// <summary>A channel over white at the pixel's alpha, for premultiplied and straight buffers alike.</summary>
    private static int OnWhite(int c, int a, bool premultiplied) => premultiplied
        ? Math.Min(255, c + (255 - a))
        : (int)Math.Round((c * a + 255.0 * (255 - a)) / 255, MidpointRounding.AwayFromZero);

    /// <summary>Whether one pixel is ink rather than paper — a pixel past the raster's edge is not
    /// ink, which is what makes <c>RowRun</c> read a mark off the page's edge as just more paper.</summary>
    public bool IsDark(int x, int row) =>
        x >= 0 && x < this.Width && row >= 0 && row < this.Height
        && this.Data[row * this.Width + x] <= RuledLineDetector.DarkThreshold;

    /// <summary>The row a PDF y reads on — rounded, not floored.</summary>
    public int RowForY(double y) => (int)Math.Round((this.Box.MaxY - y) * Scale, MidpointRounding.AwayFromZero);

    /// <summary>The column a PDF x reads on.</summary>
    public int ColumnForX(double x) => (int)Math.Round((x - this.Box.MinX) * Scale, MidpointRounding.AwayFromZero);

    /// <summary>The PDF y a row's top edge is at — the inverse of <see cref="RowForY"/>.</summary>
    public double YForRow(int row) => this.Box.MaxY - row / Scale;

    /// <summary>The PDF x a column's left edge is at.</summary>
    public double XForColumn(int column) => this.Box.MinX + column / Scale;
}
