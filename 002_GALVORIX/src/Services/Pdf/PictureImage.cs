namespace GALVORIX.Services.Pdf;

/// <summary>A decoded picture as PNG bytes plus its pixel size.</summary>
public sealed record PictureImage(byte[] Png, int Width, int Height);
