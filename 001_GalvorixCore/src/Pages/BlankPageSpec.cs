namespace Galvorix.Core.Pages;

/// <summary>Пустая страница в своей ориентации, в точках до <c>/Rotate</c>, уже разобранная.</summary>
public readonly record struct BlankPageSpec(double Width, double Height, int Rotate)
{
    /// <summary>
    /// 612x792 points is 8.5x11 inches at 72 points per inch.
    /// </summary>
    public static BlankPageSpec Letter => new(BlankPages.LetterWidth, BlankPages.LetterHeight, 0); // 8.5x11" портретное

    /// <summary>Годный к вставке, угол нормализуется так же, как в <see cref="BlankPages.TryParse" />.</summary>
    public bool IsValid =>
        BlankPages.NormalizedRotate(Rotate) != null
        && double.IsFinite(Width) && double.IsFinite(Height) && Width > 0 && Height > 0;
}
