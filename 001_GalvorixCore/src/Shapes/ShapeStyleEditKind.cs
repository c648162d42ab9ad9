namespace Galvorix.Core.Shapes;

/// <summary>What a style edit does to the undo history: nothing, a new step, or an amended step.</summary>
public enum ShapeStyleEditKind { None, NewStep, Amended }
