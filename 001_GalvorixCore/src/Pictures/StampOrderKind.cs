namespace Galvorix.Core.Pictures;

/// <summary>The kind of item a stacking-order change acts on.</summary>
public enum StampOrderKind { Stamp, Shape, Mark }
