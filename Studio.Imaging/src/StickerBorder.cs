namespace Studio.Imaging;

/// <summary>The border drawn around a sticker.</summary>
public enum StickerBorder
{
    /// <summary>
    /// None is the first member and so the default value.
    /// </summary>
    None,
    Box,
    Rounded,
    Double,
}
