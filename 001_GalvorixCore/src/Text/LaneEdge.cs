namespace Galvorix.Core.Text;

/// <summary>Which edge of a lane a row sits flush against.</summary>
public enum LaneEdge { Start, End }
