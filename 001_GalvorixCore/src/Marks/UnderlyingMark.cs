namespace Galvorix.Core.Marks;

/// <summary>The arrow keys a mark can be nudged with.</summary>
public enum NudgeArrow { Left, Right, Up, Down }

/// <summary>The corner a mark is dragged by.</summary>
public enum MarkCorner { BottomLeft, BottomRight, TopLeft, TopRight }
