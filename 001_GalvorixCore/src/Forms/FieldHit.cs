namespace Galvorix.Core.Forms;

/// <summary>Which part of a placed field a point is over: the two edge handles, the delete cross, or the body.</summary>
public enum FieldHit { Start, End, Delete, Body }
