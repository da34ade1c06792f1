using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Xml;
using ExcelDataReader.Exceptions;
using UglyToad.PdfPig;
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;
using UglyToad.PdfPig.Exceptions;
using Studio.Formats.Natives;
using CompoundFile = Studio.Formats.Natives.CompoundFile;

namespace Studio.Natives;

/// <summary>
/// What reading a file's words gave: how it went, the text when there is some, the
/// password that opened it, the dates found, why there is no text, and the file's kind.
/// </summary>
public sealed record NativeTextResult(NativeTextStatus Status, string? Text, string? Password,
    IReadOnlyCollection<string>? AutoDates, string? Detail, string Kind);

/// <summary>The knobs a host might turn; the defaults do the full job.</summary>
public sealed class NativeTextOptions
{
    /// <summary>Passwords to try on protected files, after the well known default.</summary>
    public IReadOnlyList<string> Passwords { get; init; } = Array.Empty<string>();

    /// <summary>Whether spreadsheet reading says which sheet each value is on.</summary>
    public bool SheetNames { get; init; } = true;

    /// <summary>
    /// Whether a file the reader doesn't know may be handed to its registered Windows
    /// reader, which also reads the old formats this code can't.
    /// </summary>
    public bool WindowsFilters { get; init; } = true;
}

/// <summary>
/// Finds a file's words without Word or Excel. It reads the Office formats, looks at the
/// signature where there is one, and leaves the rest to the registered Windows filters.
/// </summary>
public static class NativeText
{
    // Spreadsheet reading defaults a workbook with the empty password on, so an
    // unlocked one reads as if that were its password.
    private const string ExcelDefault = "VelvetSweatshop";

    private const string LockedMessage =
        "Password protected. Older Office files locked with a password can't be opened here; open it in Office to unlock it.";

    /// <summary>Reads a file's words.</summary>
    /// <param name="path">The file; its extension is what decides how it is read.</param>
    /// <param name="options">What the caller supplies: passwords to try, and which parts of the job run.</param>
    /// <param name="cancel">Lets you stop while a big document is being read.</param>
    public static NativeTextResult Read(string path, NativeTextOptions? options = null,
        CancellationToken cancel = default)
    {
        // A missing options object means the defaults: no passwords, sheet names on, filters on.
        options ??= new NativeTextOptions();
        var extension = Path.GetExtension(path);
        if (!File.Exists(path))
        {
            // The kind comes from the extension alone, because a missing file has no content to
            // look at.
            return Fail(NativeTextStatus.Missing, "The native file can't be found.", Kind(extension));
        }

        try
        {
            var head = new byte[8];
            using (var peek = File.OpenRead(path))
            {
                // A file shorter than eight bytes leaves the rest of head as zeros, so no
                // signature matches and an empty file falls through to the extension checks and
                // then the filter.
                peek.ReadAtLeast(head, head.Length, throwOnEndOfStream: false);
            }

            // A zip archive: an Office Open XML file, or an archive with no words in it.
            if (head[0] is 0x50 && head[1] is 0x4B)
            {
                return Zip(File.ReadAllBytes(path), null, path, options, cancel);
            }
            // The old formats, which are containers of their own.
            if (CompoundFile.Looks(head))
            {
                return Compound(path, options, cancel);
            }
            // An RTF file is markup; decoding and stripping it gives the words.
            if (RtfText.Looks(head))
            {
                return Done(RtfText.Read(File.ReadAllBytes(path)), null, null, "Word");
            }
            // The extension alone is also enough, so a file named .pdf whose first bytes aren't
            // the signature still goes to the PDF reader.
            if (head.AsSpan(0, 5).SequenceEqual("%PDF-"u8) || extension.Equals(".pdf", StringComparison.OrdinalIgnoreCase))
            {
                return Pdf(path, options);
            }
            if (PlainText.Contains(extension))
            {
                return Done(DecodeText(File.ReadAllBytes(path)), null, Array.Empty<string>(), "Text");
            }

            // Anything no signature or extension claimed goes to the Windows filter. It fails as
            // NotSupported when filters are off or none is registered.
            return Filter(path, extension, null, options, cancel, Kind(extension));
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // Cancellation is rethrown by the clause above before any of these catches, so a
            // stopped read is never reported as damaged.
            return Fail(NativeTextStatus.Damaged, "The file can't be read (" + error.Message + ")", Kind(extension));
        }
        catch (Exception error) when (error is InvalidDataException or HeaderException or InvalidOperationException
            or ArgumentException or XmlException or FormatException or IndexOutOfRangeException
            or EndOfStreamException or NotSupportedException or OverflowException)
        {
            return Fail(NativeTextStatus.Damaged, "The file looks damaged (" + error.Message + ")", Kind(extension));
        }
        catch (Exception error)
        {
            // Any other exception is reported as NotSupported, not Damaged.
            return Fail(NativeTextStatus.NotSupported, "The file couldn't be read (" + error.Message + ")", Kind(extension));
        }
    }

    private static NativeTextResult Zip(byte[] bytes, string? password, string path,
        NativeTextOptions options, CancellationToken cancel)
    {
        using var stream = new MemoryStream(bytes, writable: false);
        using var archive = new ZipArchive(stream, ZipArchiveMode.Read);
        var dates = new HashSet<string>();
        // A zip that is none of these four kinds falls to the default branch and goes to the
        // filter.
        switch (OpenXmlText.KindOf(archive))
        {
            case OpenXmlText.Kind.Word:
                return Done(OpenXmlText.Word(archive, dates), password, dates, "Word");
            case OpenXmlText.Kind.PowerPoint:
                return Done(OpenXmlText.PowerPoint(archive, dates), password, dates, "PowerPoint");
            case OpenXmlText.Kind.Xps:
                return Done(OpenXmlText.Xps(archive), password, null, "XPS");
            case OpenXmlText.Kind.Excel:
                // The package's dates are collected first, then the sheets are read from
                // the start of the same bytes; a binary workbook reports no dates.
                OpenXmlText.ExcelDates(archive, dates);
                // Reading the dates moved through the archive's stream; the sheet reader needs it
                // back at the start of the package bytes.
                stream.Position = 0;
                // A package with xl/workbook.bin is a binary workbook, so it reports null dates
                // rather than the empty set.
                var inferDefault = archive.GetEntry("xl/workbook.bin") is null ? dates : null;
                return Done(SheetText.Read(stream, null, options.SheetNames), password, inferDefault, "Excel");
            default:
                // An archive this code doesn't read goes to the Windows filter.
                return Filter(path, Path.GetExtension(path), password, options, cancel, Kind(Path.GetExtension(path)));
        }
    }

    private static NativeTextResult Compound(string path, NativeTextOptions options, CancellationToken cancel)
    {
        var bytes = File.ReadAllBytes(path);
        var file = CompoundFile.Open(bytes);

        // Password protection over any Office format: an encrypted package whose
        // decrypted content is a ZIP, read through the normal switch above.
        var extension = Path.GetExtension(path);
        if (OfficeCrypto.IsEncryptedPackage(file))
        {
            var kind = Kind(extension);
            NotSupportedException? unsupported = null;
            foreach (var (candidate, remember) in Candidates(options))
            {
                cancel.ThrowIfCancellationRequested();
                try
                {
                    if (OfficeCrypto.Decrypt(file, candidate) is { } packageBytes)
                    {
                        // The default password opens with remember false, so a file locked only by
                        // the default reports no password.
                        return Zip(packageBytes, remember ? candidate : null, path, options, cancel);
                    }
                }
                catch (NotSupportedException error)
                {
                    unsupported = error;
                    // The first NotSupportedException ends the loop, so no later candidate is
                    // tried once one has reported the encryption as unsupported.
                    break;
                }
            }

            if (unsupported is not null)
            {
                return Fail(NativeTextStatus.PasswordProtected,
                    "Password protected: " + unsupported.Message, kind);
            }
            return Fail(NativeTextStatus.PasswordProtected,
                options.Passwords.Count == 0
                    ? "Password protected. Add passwords to try and run it again."
                    : "Password protected, and none of the passwords in the list opened it.", kind);
        }
        // An old workbook may hold its sheets under either stream name.
        if (file.HasTop("Workbook") || file.HasTop("Book"))
        {
            return OldExcel(bytes, file, options);
        }
        if (file.HasTop("WordDocument"))
        {
            // The old Word streams: the text, with the dates found in it.
            try
            {
                var dates = new HashSet<string>();
                return Done(OldOfficeText.Word(file, dates), null, dates, "Word");
            }
            catch (OldOfficeText.LockedException)
            {
                return Fail(NativeTextStatus.PasswordProtected, LockedMessage, "Word");
            }
            catch (OldOfficeText.TooOldException)
            {
                // A version this reader doesn't know; the filter may read it below.
            }
        }
        else if (file.HasTop("PowerPoint Document"))
        {
            try
            {
                return Done(OldOfficeText.PowerPoint(file), null, null, "PowerPoint");
            }
            catch (OldOfficeText.LockedException)
            {
                return Fail(NativeTextStatus.PasswordProtected, LockedMessage, "PowerPoint");
            }
            catch (OldOfficeText.TooOldException)
            {
                // A version this reader doesn't know, as with Word above.
            }
        }

        // Anything else goes to the filter, handed with the extension its content has:
        // a file whose extension doesn't match is copied to a temporary file with the
        // right one, read, and the copy deleted.
        var format = file.HasTop("WordDocument") ? ".doc"
            : file.HasTop("PowerPoint Document") ? ".ppt" : null;
        // .dot and .wiz count as a match for Word content, and .pps and .pot for PowerPoint
        // content, so those are read in place with no copy.
        if (format is not null && !Path.GetExtension(path).Equals(format, StringComparison.OrdinalIgnoreCase)
            && !(format == ".doc" && Path.GetExtension(path).ToLowerInvariant() is ".dot" or ".wiz")
            && !(format == ".ppt" && Path.GetExtension(path).ToLowerInvariant() is ".pps" or ".pot"))
        {
            // A fresh GUID in the name keeps reads running at the same time from sharing a scratch
            // file.
            var scratch = Path.Combine(Path.GetTempPath(), "idwb-" + Guid.NewGuid().ToString("N") + format);
            File.Copy(path, scratch);
            try
            {
                return Filter(scratch, format, null, options, cancel, Kind(format));
            }
            finally
            {
                try
                {
                    // A copy that can't be deleted is left behind, so the filter's result is still
                    // returned.
                    File.Delete(scratch);
                }
                catch (IOException)
                {
                }
            }
        }
        // The kind comes from the content where it is known, so a .doc file with a stray extension
        // is still reported as Word.
        return Filter(path, Path.GetExtension(path), null, options, cancel, Kind(format ?? Path.GetExtension(path)));
    }

    /// <summary>An old workbook, read with no password first and then with each candidate.</summary>
    private static NativeTextResult OldExcel(byte[] bytes, CompoundFile file, NativeTextOptions options)
    {
        var skip = SheetText.XlsDates(file);
        var locked = false;

        // No password first, then the default and the caller's list; the first that opens decides.
        foreach (var (attempt, remember) in Candidates(options).Prepend((null, false)))
        {
            try
            {
                using var stream = new MemoryStream(bytes, writable: false);
                return Done(SheetText.Read(stream, attempt, options.SheetNames),
                    remember ? attempt : null, attempt is null or ExcelDefault ? skip : null, "Excel");
            }
            catch (InvalidPasswordException)
            {
                locked = true;
            }
        }

        return Fail(NativeTextStatus.PasswordProtected,
            locked && options.Passwords.Count > 0
                ? "Password protected, and none of the passwords in the list opened it."
                : "Password protected. Add passwords to try and run it again.", "Excel");
    }

    /// <summary>
    /// The passwords to offer a protected format: the spreadsheets' own default first,
    /// then each distinct non-empty one from the caller's list. Only those from the list
    /// are reported back when they open the file.
    /// </summary>
    private static IEnumerable<(string? Password, bool Remember)> Candidates(NativeTextOptions options)
    {
        yield return (ExcelDefault, false);
        // Empty passwords and exact duplicates are dropped. The comparison is ordinal, so "Secret"
        // and "secret" are both tried.
        foreach (var password in options.Passwords.Where(p => p.Length > 0).Distinct(StringComparer.Ordinal))
        {
            yield return (password, true);
        }
    }

    private static NativeTextResult Pdf(string path, NativeTextOptions options)
    {
        PdfDocument? document;
        string? password = null;
        try
        {
            document = PdfDocument.Open(path);
        }
        catch (PdfDocumentEncryptedException)
        {
            // A locked PDF: the caller's passwords are tried, and the one that opens it is kept.
            document = null;
            // A PDF gets only the caller's passwords, not the spreadsheet default. Empty ones are
            // skipped, but duplicates aren't removed here.
            foreach (var candidate in options.Passwords.Where(p => p.Length > 0))
            {
                try
                {
                    document = PdfDocument.Open(path, new ParsingOptions { Password = candidate });
                    password = candidate;
                    break;
                }
                catch (PdfDocumentEncryptedException)
                {
                }
            }

            if (document is null)
            {
                return Fail(NativeTextStatus.PasswordProtected,
                    "Password protected, and no password in the list opened it.", "PDF");
            }
        }

        PdfDocument? lenient = null;
        try
        {
            // A page that can't be read is read again from a second, lenient opening of the
            // document that skips missing fonts. Pages with hardly any letters are counted:
            // when all of them are like that, the document is a scan that needs OCR.
            var captions = new StringBuilder();
            var noText = 0;
            var defaulted = 0;
            var skipped = 0;
            // Pages are numbered from 1 through NumberOfPages inclusive.
            for (var number = 1; number <= document.NumberOfPages; number++)
            {
                if (number > 1)
                {
                    // A form feed goes between pages, never after the last. Tidy keeps form feeds,
                    // so the page breaks survive into the result.
                    captions.Append('\f');
                }
                string words;
                try
                {
                    words = PageText(document, number);
                }
                catch (Exception error) when (error is not OperationCanceledException)
                {
                    skipped++;
                    try
                    {
                        // The lenient copy is opened once, on the first page that fails, and is
                        // reused for every later failure. It opens with the same password as the
                        // main document.
                        lenient ??= PdfDocument.Open(path, password is { } opened
                            ? new ParsingOptions { Password = opened, UseLenientParsing = true, SkipMissingFonts = true }
                            : new ParsingOptions { UseLenientParsing = true, SkipMissingFonts = true });
                        words = PageText(lenient, number);
                    }
                    catch (Exception)
                    {
                        words = "";
                        defaulted++;
                    }
                }
                // A page with fewer than 20 letters and digits counts as having no text. For
                // example, a page reading only "Page 3" has 5 and counts.
                if (words.Count(char.IsLetterOrDigit) < 20)
                {
                    noText++;
                }
                captions.Append(words.TrimEnd());
            }

            var extracted = captions.ToString();
            // When some pages failed to read, the Windows filter's text is used instead if
            // it has more letters and digits than what was extracted here.
            if (skipped > 0 && password is null && options.WindowsFilters && FilterText.Has(".pdf"))
            {
                try
                {
                    // This call takes the default token, so it isn't stopped by cancellation.
                    var filtered = FilterText.Read(path, default);
                    if (filtered.Count(char.IsLetterOrDigit) > extracted.Count(char.IsLetterOrDigit))
                    {
                        return Done(filtered, null, null, "PDF");
                    }
                }
                catch (Exception error) when (error is not OperationCanceledException)
                {
                }
            }

            // A PDF with no pages passes both checks and ends in Done, which reports NoText for
            // the empty text.
            if (defaulted == document.NumberOfPages && document.NumberOfPages > 0)
            {
                // Every page failed even when read leniently.
                return Fail(NativeTextStatus.Damaged, "None of the PDF's pages could be read; its fonts look damaged.", "PDF");
            }
            // defaulted == 0 keeps pages that failed to read from being taken for scanned
            // pictures.
            if (document.NumberOfPages > 0 && noText == document.NumberOfPages && defaulted == 0)
            {
                // Every page is a picture with no text on it: OCR has to supply the text.
                return new NativeTextResult(NativeTextStatus.NeedsOcr, null, password, null,
                    "The PDF's pages are pictures with no text in them; use OCR.", "PDF");
            }

            return Done(extracted, password, null, "PDF");
        }
        finally
        {
            // document is never null here: a failed open returned before the try.
            document.Dispose();
            lenient?.Dispose();
        }
    }

    /// <summary>
    /// One page, content in the reading order its layout takes.
    /// </summary>
    private static string PageText(PdfDocument document, int number)
    {
        return ContentOrderTextExtractor.GetText(document.GetPage(number), false);
    }

    private static NativeTextResult Filter(string path, string extension, string? password,
        NativeTextOptions options, CancellationToken cancel, string kind)
    {
        // A filter can't be asked for a password, so it reads only what opens without one.
        if (!options.WindowsFilters || !FilterText.Has(extension))
        {
            // With no Windows filter for mail (always so off Windows), an email is read by the viewer's own reader.
            if (extension.ToLowerInvariant() is ".eml" or ".msg")
            {
                var mail = extension.Equals(".msg", StringComparison.OrdinalIgnoreCase) ? EmailReader.ReadMsg(path) : EmailReader.ReadEml(path);
                return Done($"From: {mail.From}\nTo: {mail.To}\nCc: {mail.Cc}\nSubject: {mail.Subject}\nSent: {mail.Sent:u}\n\n"
                    + (mail.BodyText.Length > 0 ? mail.BodyText : EmailReader.HtmlToText(mail.BodyHtml)), password, null, kind);
            }
            return Fail(NativeTextStatus.NotSupported,
                "There's no reader for "
                + (extension.Length > 0 ? extension.ToUpperInvariant().TrimStart('.') : "files with no extension")
                + " on this computer.", kind);
        }
        try
        {
            return Done(FilterText.Read(path, cancel), password, null, kind);
        }
        catch (COMException error) when (error.HResult == unchecked((int)0x8004170B))
        {
            // This one COM result is reported as a locked file; every other COM error is reported
            // as damage.
            return Fail(NativeTextStatus.PasswordProtected,
                "Password protected. Older Office files locked with a password can't be opened here; "
                + "open it in Office to unlock it.", kind);
        }
        catch (COMException error)
        {
            return Fail(NativeTextStatus.Damaged,
                $"Windows couldn't read the file (error 0x{error.HResult:X8}); it may be damaged.", kind);
        }
    }

    /// <summary>A finished read: the text when there is one, otherwise the honest failure.</summary>
    private static NativeTextResult Done(string text, string? password,
        IReadOnlyCollection<string>? dates, string kind)
    {
        var clean = Tidy(text);
        // An empty result after tidying still carries the password and dates, with NoText as its
        // status.
        return clean.Length == 0
            ? new NativeTextResult(NativeTextStatus.NoText, null, password, dates,
                "The file has no words in it.", kind)
            : new NativeTextResult(NativeTextStatus.Read, clean, password, dates, null, kind);
    }

    private static NativeTextResult Fail(NativeTextStatus status, string detail, string kind)
    {
        // A failure never carries a password or dates, even when a password opened the file before
        // the failure.
        return new NativeTextResult(status, null, null, null, detail, kind);
    }

    /// <summary>
    /// The words as they are at rest: no control bytes but tabs and form feeds, no line of
    /// only spaces, no blank lines at the start, no more than two blank lines together, and
    /// every line ended with CR LF.
    /// </summary>
    internal static string Tidy(string text)
    {
        var output = new StringBuilder(text.Length);
        var blanks = 0;
        // CR LF and lone CR both become LF before splitting, so every line ending is treated the
        // same.
        foreach (var raw in text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n'))
        {
            // Control bytes not worth keeping (nulls, escapes, the stray ones no
            // reader is careful with); the blanks they leave are tidied below.
            var line = new string(raw.Where(c => c is '\t' or '\f' || !char.IsControl(c)).ToArray()).TrimEnd();
            if (line.Length == 0)
            {
                // blanks counts blank lines in a row. The third and later ones are dropped, so at
                // most two blank lines stand together.
                if (++blanks > 2)
                {
                    continue;
                }
                // Blank lines before the first kept line are dropped, but they still add to the
                // count.
                if (output.Length == 0)
                {
                    continue;
                }
            }
            else
            {
                blanks = 0;
            }
            output.Append(line).Append("\r\n");
        }

        var tidied = output.ToString().TrimEnd();
        // Text made only of form feeds and whitespace counts as empty. For example, "\f\f" from
        // three blank PDF pages gives "".
        return tidied.Trim('\f', ' ', '\t', '\r', '\n').Length == 0 ? "" : tidied + "\r\n";
    }

    /// <summary>Text decoded as it was written, or as ISO Latin-1 when it wasn't.</summary>
    private static string DecodeText(byte[] bytes)
    {
        if (bytes.AsSpan().StartsWith(Encoding.UTF8.Preamble))
        {
            // The UTF-8 preamble is three bytes, and they are left out of the decoded text.
            return Encoding.UTF8.GetString(bytes, 3, bytes.Length - 3);
        }
        if (bytes.Length >= 2 && bytes[0] == 0xFF && bytes[1] == 0xFE)
        {
            return Encoding.Unicode.GetString(bytes, 2, bytes.Length - 2); // UTF-16LE with a mark
        }
        if (bytes.Length >= 2 && bytes[0] == 0xFE && bytes[1] == 0xFF)
        {
            return Encoding.BigEndianUnicode.GetString(bytes, 2, bytes.Length - 2);
        }
        try
        {
            // The strict decoder throws on invalid bytes, and that is what sends non-UTF-8 text to
            // Latin-1.
            return new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true).GetString(bytes);
        }
        catch (DecoderFallbackException)
        {
            // Valid UTF-8 is taken as UTF-8; anything else is read as ISO Latin-1.
            return Encoding.Latin1.GetString(bytes);
        }
    }

    /// <summary>The format a file is, for the records and the failure messages.</summary>
    private static string Kind(string extension)
    {
        return extension.ToLowerInvariant() switch
        {
            ".doc" or ".dot" or ".rtf" or ".docx" or ".docm" or ".dotx" or ".dotm" => "Word",
            ".xlt" or ".xls" or ".xlsx" or ".xlsm" or ".xlsb" or ".xltx" or ".xltm" => "Excel",
            ".ppt" or ".pot" or ".pps" or ".pptx" or ".pptm" or ".ppsx" or ".potx" or ".potm" or ".thmx" => "PowerPoint",
            ".one" or ".onetoc2" or ".onebak" => "OneNote",
            ".mdb" or ".accdb" => "Access",
            ".msg" or ".eml" => "Email",
            ".pdf" => "PDF",
            ".xps" or ".oxps" => "XPS",
            "" => "Unknown",
            _ => extension.TrimStart('.').ToUpperInvariant(),
        };
    }

    /// <summary>The extensions this client reads as plain text itself.</summary>
    private static readonly HashSet<string> PlainText = new(StringComparer.OrdinalIgnoreCase)
    {
        ".txt", ".csv", ".tsv", ".log", ".text", ".asc",
    };
}
