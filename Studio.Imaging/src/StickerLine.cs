/*
 * One sticker text line, its style, and whether a rule follows it (off by default).
 */
using Studio.Core;

namespace Studio.Imaging;

public sealed record StickerLine(string Text, StampStyle Style, bool RuleBelow = false);
