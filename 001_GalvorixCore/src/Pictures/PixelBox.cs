namespace Galvorix.Core.Pictures;

/// A rectangle of whole pixels: X and Y from the top left, Width and Height how far.
public readonly record struct PixelBox(int X, int Y, int Width, int Height);
