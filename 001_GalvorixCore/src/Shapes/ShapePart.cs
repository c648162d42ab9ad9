namespace Galvorix.Core.Shapes;

/// <summary>How a shape is painted, filled or stroked.</summary>
public enum ShapePaintMode { Fill, Stroke }
