using System.Text;

namespace Studio.Natives;

/// <summary>
/// Plain text out of an RTF <em>stream</em> the way Word reads one: the font table first,
/// then <c>\ansicpg</c>/<c>\fcharset</c> to pick each byte's code page, characters and
/// control words in order, <c>\u</c> with its <c>\uc</c> fallback, <c>\par</c>-class symbols
/// as line breaks, the destinations that hold no text dropped. Word writes a
/// hex byte, or <c>\u</c> plus the same character in <c>\uc</c>'s CP-1252 fallback, for
/// every non-ASCII character, so emitting both would print each one twice.
/// </summary>
public static class RtfText
{
    /// <summary>
    /// Destinations that are formats, not text: the font / colour / list tables, embedded
    /// pictures and objects, bookmarks, field instructions, shape properties, comment
    /// metadata, form fields and document metadata (operator, template). Notes are kept.
    /// </summary>
    private static readonly HashSet<string> Skipped = new(StringComparer.Ordinal)
    {
        "fonttbl",
        "colortbl",
        "stylesheet",
        "listtable",
        "listoverridetable",
        "revtbl",
        "rsidtbl",
        "generator",
        "info",
        "pict",
        "shppict",
        "nonshppict",
        "objdata",
        "objclass",
        "objname",
        "fldinst",
        "datafield",
        "themedata",
        "colorschememapping",
        "datastore",
        "latentstyles",
        "xmlnstbl",
        "mmathPr",
        "pgdsctbl",
        "filetbl",
        "bkmkstart",
        "bkmkend",
        "wgrffmtfilter",
        "passwordhash",
        "protusertbl",
        "xmlopen",
        "xmlclose",
        "fontemb",
        "fontfile",
        "falt",
        "panose",
        "template",
        "userprops",
        "docvar",
        "blipuid",
        "sp",
        "sn",
        "sv",
        "shprslt",
        "pntxta",
        "pntxtb",
        "atnid",
        "atnauthor",
        "atndate",
        "atnparent",
        "atnref",
        "formfield",
        "ffname",
        "ffdeftext",
        "ffhelptext",
        "ffstattext",
        "ffentrymcr",
        "ffexitmcr",
        "ffformat",
        "do",
        "category",
        "operator",
    };

    /// <summary>Destinations behind <c>\*</c> that are still read: shape instructions hold the shape's text.</summary>
    private static readonly HashSet<string> KeptOptional = new(StringComparer.Ordinal) { "shpinst" };

    /// <summary>Control symbols that are a character in themselves; anything else drops.</summary>
    private static readonly Dictionary<string, string> Symbols = new(StringComparer.Ordinal)
    {
        ["par"] = "\n",
        ["line"] = "\n",
        ["sect"] = "\n",
        ["page"] = "\n",
        ["row"] = "\n",
        ["cell"] = "\t",
        ["nestcell"] = "\t",
        ["tab"] = "\t",
        ["emdash"] = "—",
        ["endash"] = "–",
        ["emspace"] = " ",
        ["enspace"] = " ",
        ["qmspace"] = " ",
        ["bullet"] = "•",
        ["lquote"] = "‘",
        ["rquote"] = "’",
        ["ldblquote"] = "“",
        ["rdblquote"] = "”",
        ["zwj"] = "",
        ["zwnj"] = "",
        ["ltrmark"] = "",
        ["rtlmark"] = "",
    };

    static RtfText() =>
        // Encoding.GetEncoding only knows the built-ins; the legacy code pages (\ansicpg932,
        // \fcharset238...) are registered.
        Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);

    /// <summary>
    /// True only when the first five bytes are exactly "{\rtf". The check is case-sensitive, and a
    /// head shorter than five bytes is never RTF.
    /// </summary>
    public static bool Looks(ReadOnlySpan<byte> head) =>
        head.Length >= 5 && head[..5].SequenceEqual("{\\rtf"u8);

    /// <summary>
    /// Text stops at the brace that closes the outermost group, so bytes after the document are
    /// never read. A stream that ends first still returns what was read.
    /// </summary>
    public static string Read(byte[] rtf)
    {
        // This is the document default. \ansicpg replaces it, and a font with no known charset
        // falls back to it.
        var encoding = Encoding.GetEncoding(1252); // \ansicpg default
        // Filled only inside the font table. A font number defined twice keeps its last charset.
        var fonts = new Dictionary<int, int>(); // \fN -> \fcharset
        var fontDefinition = -1;

        // The capacity is a guess. Markup usually takes up much of the byte count.
        var text = new StringBuilder(rtf.Length / 2);
        // Consecutive text bytes are decoded together so that a double-byte code page sees the
        // lead and trail bytes as one character. Decoding byte by byte would split them.
        var pending = new List<byte>(); // bytes of one (possibly multi-byte) code-page run
        var states = new Stack<State>();
        var state = new State { Encoding = encoding };

        // Must run before anything that can change the group's encoding, such as a brace, \f or
        // \ansicpg. Otherwise the waiting bytes would decode in the wrong code page.
        void Flush()
        {
            if (pending.Count == 0)
            {
                return;
            }

            text.Append(state.Encoding.GetString([.. pending]));
            pending.Clear();
        }

        // Bytes still pending come before the emitted value, so they are flushed first.
        void Emit(string value)
        {
            if (state.Skip)
            {
                return;
            }

            Flush();
            text.Append(value);
        }

        // Each hex byte, control symbol, control word or plain byte spends one unit. A brace
        // clears what is owed.
        var skipBytes = 0; // bytes still owed by an earlier \uN
        var i = 0;
        var length = rtf.Length;
        var depth = 0;

        while (i < length)
        {
            var value = rtf[i];

            switch (value)
            {
                case (byte)'{':
                    Flush();
                    states.Push(state);
                    state = state.Copy();
                    i++;
                    skipBytes = 0;
                    continue;

                case (byte)'}':
                    Flush();
                    if (states.Count > 0)
                    {
                        state = states.Pop();
                    }
                    // Once the stack is empty, the \rtf1 group itself has closed.
                    if (states.Count == 0 && ++depth > 0)
                    {
                        i++;
                        return Text();
                    }
                    i++;
                    skipBytes = 0;
                    continue;

                case (byte)'\r' or (byte)'\n':
                    i++; // raw line breaks mean nothing inside a \rtf1 stream
                    continue;

                case (byte)'\\':
                    // Reading \x at the end would run past the buffer.
                    if (i + 1 >= length) // a trailing backslash ends the stream
                    {
                        return Text();
                    }

                    var next = rtf[i + 1];

                    if (next == '\'') // \'hh
                    {
                        // Both digits must be hex, or the escape yields nothing. Either way four
                        // bytes are consumed.
                        if (i + 3 < length && Hex(rtf[i + 2]) is var high && high >= 0 && Hex(rtf[i + 3]) is var low && low >= 0)
                        {
                            if (skipBytes > 0)
                            {
                                skipBytes--;
                            }
                            else if (!state.Skip)
                            {
                                // \'e9 gives 14*16+9 = 233. That byte waits in pending and is
                                // decoded in the group's code page.
                                pending.Add((byte)((high * 16) + low));
                            }
                        }

                        i += 4;
                        continue;
                    }

                    // A control symbol is a backslash and one non-letter, two bytes in all. A
                    // symbol the switch does not list produces no text.
                    if (!IsLetter(next))
                    {
                        i += 2;

                        // \<symbol> escapes the character itself - keep a brace, or a body that
                        // quotes markup (\{ or \}) loses the character whole.
                        if (skipBytes > 0 && next is not ((byte)'{' or (byte)'}'))
                        {
                            skipBytes--;
                            continue;
                        }

                        switch (next)
                        {
                            case (byte)'-':
                                continue; // hyphenation hint
                            case (byte)'\\':
                                Emit("\\");
                                break;
                            case (byte)'{':
                                Emit("{");
                                break;
                            case (byte)'}':
                                Emit("}");
                                break;
                            case (byte)'~':
                                Emit("\u00A0");
                                break;
                            case (byte)'_':
                                Emit("-"); // nonbreaking hyphen
                                break;
                            // The flag lives on this group's copy and applies only to the control
                            // word that follows.
                            case (byte)'*': // ignorable destination marker
                                state.Optional = true;
                                break;
                            case (byte)'\r' or (byte)'\n':
                                Emit("\n"); // escaped line break is \par
                                break;
                            case (byte)'\t':
                                Emit("\t"); // escaped tab is \tab, a tab character
                                break;
                        }

                        continue;
                    }

                    // A control word: letters, an optional signed parameter, at most one space delimiter.
                    // Word reads 32 letters of a control word and ignores the rest.
                    var wordStart = i + 1;
                    var wordEnd = wordStart;
                    while (wordEnd < length && IsLetter(rtf[wordEnd]) && wordEnd - wordStart < 32)
                    {
                        wordEnd++;
                    }

                    var word = Encoding.ASCII.GetString(rtf, wordStart, wordEnd - wordStart);

                    // A parameter may be negative (\u for a code point past 0x7FFF).
                    int? param = null;
                    var negative = false;
                    // A '-' is a sign only when a digit follows it. Otherwise it is left for the
                    // text.
                    if (wordEnd < length && rtf[wordEnd] == '-' && wordEnd + 1 < length && IsDigit(rtf[wordEnd + 1]))
                    {
                        negative = true;
                        wordEnd++;
                    }
                    if (wordEnd < length && IsDigit(rtf[wordEnd]))
                    {
                        long parsed = 0;
                        var digits = 0;
                        while (wordEnd < length && IsDigit(rtf[wordEnd]))
                        {
                            if (digits++ < 10) // only the first ten digits count
                            {
                                parsed = (parsed * 10) + (rtf[wordEnd] - '0');
                            }

                            wordEnd++;
                        }
                        param = (int)Math.Clamp(negative ? -parsed : parsed, int.MinValue, int.MaxValue);
                    }

                    // Only one space is a delimiter. A second space is text.
                    if (wordEnd < length && rtf[wordEnd] == ' ') // one space ends the control word
                    {
                        wordEnd++;
                    }

                    i = wordEnd;

                    // \binN is raw: its bytes must not be read as tokens.
                    if (word == "bin")
                    {
                        i += Math.Max(0, param ?? 0);
                        continue;
                    }

                    // A control word inside the fallback is spent as one unit and has no other
                    // effect, not even \par.
                    if (skipBytes > 0)
                    {
                        skipBytes--;
                        continue;
                    }

                    // A destination behind \* is skipped whole unless it is one still read.
                    if (state.Optional)
                    {
                        // Set state.Skip on this group's copy, so the rest of the group is dropped
                        // until its '}'.
                        state.Optional = false;

                        if (!KeptOptional.Contains(word))
                        {
                            state.Skip = true;
                            continue;
                        }
                    }

                    switch (word)
                    {
                        case "plain": // \plain restates the character formatting; it carries no text
                            continue;

                        case "u" when param is not null: // Unicode code point, then skip \ucN fallback bytes
                            var codePoint = param.Value;
                            Emit(((char)(codePoint < 0 ? codePoint + 0x10000 : codePoint)).ToString());
                            // The fallback is owed even in a skipped group, so its bytes are not
                            // read as text.
                            skipBytes = state.SkipAfterUnicode;
                            break;

                        case "uc":
                            state.SkipAfterUnicode = Math.Clamp(param ?? 1, 0, 16);
                            break;

                        // This changes both the document default and the current group. A code
                        // page that cannot be loaded leaves both unchanged.
                        case "ansicpg" when param is not null: // bytes after this are CP <code page>
                            if (TryEncoding(param.Value) is { } codePage)
                            {
                                Flush();
                                encoding = codePage;
                                state.Encoding = codePage;
                            }
                            break;

                        // Handled here, ahead of the Skipped lookup, so the font names are hidden.
                        // The nested font groups inherit InFontTable from this group's copy.
                        case "fonttbl":
                            state.InFontTable = true;
                            state.Skip = true;
                            break;

                        // Names the font that the next \fcharset describes. A bare \f gives -1,
                        // and that \fcharset is then ignored.
                        case "f" when state.InFontTable:
                            fontDefinition = param ?? -1;
                            break;

                        case "f" when param is not null:
                            // An unknown font or charset is the document code page, not the one before it
                            Flush();
                            state.Encoding = (fonts.TryGetValue(param.Value, out var charset) ? CharsetEncoding(charset) : null) ?? encoding;
                            break;

                        case "fcharset" when state.InFontTable && fontDefinition >= 0 && param is not null:
                            fonts[fontDefinition] = param.Value;
                            break;

                        default:
                            // Skip holds until the group's '}' restores the outer state.
                            if (Skipped.Contains(word))
                            {
                                state.Skip = true;
                            }
                            else if (Symbols.TryGetValue(word, out var symbol))
                            {
                                Emit(symbol);
                            }

                            break;
                    }

                    continue;
            }

            if (skipBytes > 0)
            {
                skipBytes--;
                i++;
                continue;
            }

            if (!state.Skip)
            {
                pending.Add(value);
            }

            i++;
        }

        // An unbalanced stream can end mid-run; its bytes are still text.
        Flush();

        return text.ToString();

        string Text()
        {
            Flush();
            return text.ToString();
        }
    }

    private static bool IsLetter(byte b) =>
        b is >= (byte)'a' and <= (byte)'z' or >= (byte)'A' and <= (byte)'Z';

    private static bool IsDigit(byte b) =>
        b is >= (byte)'0' and <= (byte)'9';

    /// <summary>-1 if <paramref name="b"/> is not a hex digit.</summary>
    private static int Hex(byte b) => b switch
    {
        >= (byte)'0' and <= (byte)'9' => b - '0',
        >= (byte)'a' and <= (byte)'f' => b - 'a' + 10,
        >= (byte)'A' and <= (byte)'F' => b - 'A' + 10,
        _ => -1,
    };

    /// <summary>
    /// Only 1–65535 is tried. Zero, negative or larger values give null.
    /// </summary>
    private static Encoding? TryEncoding(int codePage)
    {
        try
        {
            return codePage is > 0 and < 65536 ? Encoding.GetEncoding(codePage) : null;
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException)
        {
            // An unknown code page is not a reason to lose the body text the way a throw would.
            return null;
        }
    }

    /// <summary>The code page a \fcharset font is written in; null = Word's document default.</summary>
    private static Encoding? CharsetEncoding(int charset) => charset switch
    {
        0 => TryEncoding(1252),
        2 => null, // Symbol: no sensible Unicode mapping exists, the document codepage is right
        77 => TryEncoding(10000),
        128 => TryEncoding(932),
        129 => TryEncoding(949),
        130 => TryEncoding(1361),
        134 => TryEncoding(936),
        136 => TryEncoding(950),
        161 => TryEncoding(1253),
        162 => TryEncoding(1254),
        163 => TryEncoding(1258),
        177 => TryEncoding(1255),
        178 => TryEncoding(1256),
        186 => TryEncoding(1257),
        204 => TryEncoding(1251),
        222 => TryEncoding(874),
        238 => TryEncoding(1250),
        _ => null,
    };

    /// <summary>
    /// Copied at every '{' and restored at '}'. The shallow copy shares the Encoding instance,
    /// which is never mutated.
    /// </summary>
    private sealed class State
    {
        public bool Skip;
        public int SkipAfterUnicode = 1;
        /// <summary>
        /// Always assigned when the first State is built, and copies carry it on.
        /// </summary>
        public Encoding Encoding = null!;
        public bool InFontTable;
        public bool Optional;

        public State Copy() => (State)MemberwiseClone();
    }
}
