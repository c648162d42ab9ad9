namespace Galvorix.Core.Forms;

/// <summary>How the text of a field sits across its width.</summary>
public enum FieldAlignment { Left, Center, Right }
