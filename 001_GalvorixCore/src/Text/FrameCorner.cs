namespace Galvorix.Core.Text;

/// <summary>A corner of the frame.</summary>
public enum FrameCorner { TopLeft, TopRight, BottomLeft, BottomRight }
