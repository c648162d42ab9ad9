namespace Galvorix.Core.Pictures;

/// <summary>What a paste holds: nothing, a copy, files, or image data.</summary>
public enum PicturePasteKind { None, Copy, Files, Data }
