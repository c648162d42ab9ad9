// Stands in for the Tesseract .NET wrapper's TesseractEngine, Pix, Page, ResultIterator, Rect and
// TesseractException: the members the OCR code calls, over the libtesseract5 C API (see Native.cs).
namespace Tesseract;

/// <summary>Raised when the native engine cannot be set up or a page cannot be recognised.</summary>
public sealed class TesseractException : Exception
{
    public TesseractException(string message) : base(message) { }
}

/// <summary>A Tesseract engine loaded with the given language data.</summary>
public sealed class TesseractEngine : IDisposable
{
    private IntPtr _handle;
    private bool _pageOpen;

    public TesseractEngine(string datapath, string language, EngineMode engineMode)
    {
        _handle = Native.TessBaseAPICreate();
        if (_handle == IntPtr.Zero)
        {
            throw new TesseractException("Failed to create the Tesseract engine.");
        }

        if (Native.TessBaseAPIInit2(_handle, datapath ?? string.Empty, language, (int)engineMode) != 0)
        {
            Native.TessBaseAPIDelete(_handle);
            _handle = IntPtr.Zero;
            throw new TesseractException($"Failed to initialise Tesseract with language '{language}' from '{datapath}'.");
        }
    }

    /// <summary>Recognises <paramref name="image"/>; only one page may be open on an engine at a time.</summary>
    public Page Process(Pix image, PageSegMode pageSegMode)
    {
        ObjectDisposedException.ThrowIf(_handle == IntPtr.Zero, this);
        ArgumentNullException.ThrowIfNull(image);
        if (_pageOpen)
        {
            throw new InvalidOperationException("Only one page can be processed at a time; dispose the previous page first.");
        }

        Native.TessBaseAPISetPageSegMode(_handle, (int)pageSegMode);
        Native.TessBaseAPISetImage2(_handle, image.Handle);
        // Recognition runs here inside Process, so a failure throws TesseractException at this
        // point; the real wrapper recognises lazily when the page is first read, and there a
        // failed recognition throws InvalidOperationException.
        if (Native.TessBaseAPIRecognize(_handle, IntPtr.Zero) != 0)
        {
            Native.TessBaseAPIClear(_handle);
            throw new TesseractException("Tesseract failed to recognise the image.");
        }

        _pageOpen = true;
        return new Page(this);
    }

    internal IntPtr Handle => _handle;

    internal void ReleasePage()
    {
        if (_handle != IntPtr.Zero)
        {
            Native.TessBaseAPIClear(_handle);
        }
        _pageOpen = false;
    }

    public void Dispose()
    {
        if (_handle != IntPtr.Zero)
        {
            Native.TessBaseAPIEnd(_handle);
            Native.TessBaseAPIDelete(_handle);
            _handle = IntPtr.Zero;
        }
    }
}

/// <summary>A Leptonica image.</summary>
public sealed class Pix : IDisposable
{
    private IntPtr _handle;

    private Pix(IntPtr handle) => _handle = handle;

    internal IntPtr Handle => _handle;

    /// <summary>Decodes an encoded image (PNG, JPEG, TIFF, …) held in memory.</summary>
    public static Pix LoadFromMemory(byte[] bytes)
    {
        ArgumentNullException.ThrowIfNull(bytes);
        var handle = Native.pixReadMem(bytes, (UIntPtr)bytes.Length);
        if (handle == IntPtr.Zero)
        {
            throw new IOException("Failed to load image from memory.");
        }
        return new Pix(handle);
    }

    public void Dispose()
    {
        if (_handle != IntPtr.Zero)
        {
            Native.pixDestroy(ref _handle);
            _handle = IntPtr.Zero;
        }
    }
}

/// <summary>The recognition result of one image on an engine.</summary>
public sealed class Page : IDisposable
{
    private TesseractEngine? _engine;

    internal Page(TesseractEngine engine) => _engine = engine;

    public ResultIterator GetIterator()
    {
        ObjectDisposedException.ThrowIf(_engine is null, this);
        return new ResultIterator(Native.TessBaseAPIGetIterator(_engine.Handle));
    }

    public void Dispose()
    {
        _engine?.ReleasePage();
        _engine = null;
    }
}

/// <summary>A pixel rectangle from the iterator (X1/Y1 top-left, X2/Y2 bottom-right).</summary>
public readonly struct Rect
{
    public Rect(int x1, int y1, int width, int height)
    {
        X1 = x1;
        Y1 = y1;
        Width = width;
        Height = height;
    }

    public int X1 { get; }
    public int Y1 { get; }
    public int Width { get; }
    public int Height { get; }
    public int X2 => X1 + Width;
    public int Y2 => Y1 + Height;
}

/// <summary>Walks the recognised layout; an empty page yields an iterator with nothing in it.</summary>
public sealed class ResultIterator : IDisposable
{
    private IntPtr _handle;

    internal ResultIterator(IntPtr handle) => _handle = handle;

    private IntPtr PageIterator => Native.TessResultIteratorGetPageIterator(_handle);

    public void Begin()
    {
        if (_handle != IntPtr.Zero)
        {
            Native.TessPageIteratorBegin(PageIterator);
        }
    }

    public string GetText(PageIteratorLevel level)
    {
        // A disposed iterator gives an empty string here, as an empty page does, and so do the
        // other members below with 0 or false; the real wrapper throws ObjectDisposedException
        // once the iterator is disposed.
        if (_handle == IntPtr.Zero)
        {
            return string.Empty;
        }

        var text = Native.TessResultIteratorGetUTF8Text(_handle, (int)level);
        // When there is no text, this stub returns an empty string, whereas the real wrapper
        // returns null.
        if (text == IntPtr.Zero)
        {
            return string.Empty;
        }

        try
        {
            return System.Runtime.InteropServices.Marshal.PtrToStringUTF8(text) ?? string.Empty;
        }
        finally
        {
            Native.TessDeleteText(text);
        }
    }

    public float GetConfidence(PageIteratorLevel level)
        => _handle == IntPtr.Zero ? 0f : Native.TessResultIteratorConfidence(_handle, (int)level);

    public bool TryGetBoundingBox(PageIteratorLevel level, out Rect bounds)
    {
        if (_handle != IntPtr.Zero
            && Native.TessPageIteratorBoundingBox(PageIterator, (int)level, out int left, out int top, out int right, out int bottom) != 0)
        {
            bounds = new Rect(left, top, right - left, bottom - top);
            return true;
        }

        bounds = default;
        return false;
    }

    public bool Next(PageIteratorLevel level)
        => _handle != IntPtr.Zero && Native.TessResultIteratorNext(_handle, (int)level) != 0;

    public void Dispose()
    {
        if (_handle != IntPtr.Zero)
        {
            Native.TessResultIteratorDelete(_handle);
            _handle = IntPtr.Zero;
        }
    }
}
