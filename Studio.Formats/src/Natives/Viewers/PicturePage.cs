namespace Studio.Formats.Natives.Viewers;

/// <summary>
/// One page of a picture document, already decoded and rasterised, ready to be
/// shown. Bytes rather than a platform bitmap, so the viewers stay free of the
/// platform bitmap type.
/// </summary>
internal sealed record PicturePage(byte[] Png, int Width, int Height);
