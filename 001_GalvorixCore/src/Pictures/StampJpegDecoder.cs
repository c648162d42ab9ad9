namespace Galvorix.Core.Pictures;

/// <summary>Decodes JPEG bytes into a stamp image.</summary>
public delegate StampImage StampJpegDecoder(byte[] jpeg);
