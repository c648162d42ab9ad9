namespace Galvorix.Core.Shapes;

/// <summary>The steps a shape's path is built from.</summary>
public enum ShapePathVerb { MoveTo, LineTo, CurveTo, Close }
