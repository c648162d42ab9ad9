namespace Galvorix.Core.Shapes;

/// <summary>How a shape is painted, filled or stroked.</summary>
public enum ShapePaintMode { Fill, Stroke }

/// <summary>How the corner between two strokes of a path is drawn, mitred or rounded.</summary>
public enum ShapeLineJoin { Miter, Round }
