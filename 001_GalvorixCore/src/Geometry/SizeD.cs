namespace Galvorix.Core.Geometry;

/// <summary>A width and height in points or pixels.</summary>
public readonly record struct SizeD(double Width, double Height);
