/*
 * Immutable record pairing a page's HTML with a read-only map of named files, both as strings.
 */
using System.Collections.Generic;

namespace Studio.Formats.Natives.Sheets;

public sealed record SheetPageContent(string Html, IReadOnlyDictionary<string, string> Files);
