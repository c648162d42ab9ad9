namespace Galvorix.Core.Text;

/// <summary>How the lines of a text box sit across its width.</summary>
public enum TextBoxAlignment { Left, Center, Right }
