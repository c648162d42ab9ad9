using Galvorix.Core.Color;

namespace Galvorix.Core.Forms;

/// <summary>What one row of the sign-here menu is: drawing a new signature, a separator, a header, or a saved signature.</summary>
public enum SignHereItemKind { DrawSignature, Separator, Header, SavedSignature }
