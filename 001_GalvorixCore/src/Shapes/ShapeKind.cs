namespace Galvorix.Core.Shapes;

/// <summary>The kinds a shape can be.</summary>
public enum ShapeKind { Line, Arrow, Rectangle, Square, Circle, Oval, Star }
