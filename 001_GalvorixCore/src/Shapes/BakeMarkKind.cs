namespace Galvorix.Core.Shapes;

/// <summary>Which kind of mark is baked: a picture, a shape or a stamp.</summary>
public enum BakeMarkKind { Picture, Shape, Stamp }
