using System.Globalization;
using System.Linq;
using System.Text;
using Studio.Core.Model;
using Studio.Core.Storage;
using Studio.Formats.Natives.Sheets;

namespace Studio.Formats;

public static partial class Exporter
{
    /// <summary>
    /// Holds the state for one export run: what has been copied, the names already used, and how
    /// full each subfolder is. In a dry run it only names targets; nothing is written and files
    /// aren't checked for.
    /// </summary>
    private sealed class FileCopier(ExportSettings settings, ExportResult result, Project project, bool dryRun = false)
    {
        private readonly IReadOnlySet<long> _marked = settings.RedactSpreadsheets ? project.NativeRedactions.Documents() : new HashSet<long>();
        /// <summary>
        /// Maps each source to the path written in its row, so a file shared by several pages or
        /// documents is copied only once.
        /// </summary>
        private readonly Dictionary<string, string> _copied = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, (int, int)> _slots = new();
        private readonly HashSet<string> _targets = new(StringComparer.OrdinalIgnoreCase);
        private long _nativeCounter;
        private long _textCounter;
        private readonly Dictionary<string, string> _copiedTarget = new(StringComparer.OrdinalIgnoreCase);

        private VolumeOptions V => settings.Volume;

        /// <summary>
        /// The files that make one document's row to the load file.
        /// </summary>
        public RowFiles Row(Document doc)
        {
            string? firstImage = null;
            var frameAt = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

            // A page the image processor wants as a JPEG, written as one in place of its own image.
            string? colourJpeg(Page p, int frame, Document doc, int pageIndex)
            {
                // The JPEG path is taken only for a real copy of images with an image processor
                // set, and only when the processor asks for this page as a JPEG.
                if (dryRun || !settings.CopyFiles || !settings.CopyImages ||
                    settings.ImageProcessor is not { } processor) return null;
                if (string.IsNullOrWhiteSpace(p.ImagePath) || !File.Exists(p.ImagePath) ||
                    !processor.PageAsJpeg(p.ImagePath, frame, doc, pageIndex)) return null;
                var name = string.IsNullOrWhiteSpace(p.Identifier)
                    ? Path.GetFileNameWithoutExtension(p.ImagePath) : p.Identifier;
                var target = Unique(Path.Combine(NextFolder("IMAGES", V.ImagesFolder), Safe(name) + ".jpg"));
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                processor.WritePageJpeg(p.ImagePath, frame, target, doc, pageIndex);
                result.FilesCopied++;
                return target;
            }

            var pages = settings.ImageWriter is { } writer && settings.CopyFiles && settings.CopyImages
                ? Converted(doc, writer, ref firstImage)
                : doc.Pages.Select((p, pageIndex) =>
            {
                // Which frame of its file this page is, so that a TIFF of several pages yields a
                // different picture for each page rather than the first page's over and over.
                var frame = 0;
                if (!string.IsNullOrWhiteSpace(p.ImagePath))
                {
                    // The frame is counted per source file. For example, three pages pointing at
                    // the same TIFF get frames 0, 1 and 2.
                    frame = frameAt.GetValueOrDefault(p.ImagePath);
                    frameAt[p.ImagePath] = frame + 1;
                }
                if (colourJpeg(p, frame, doc, pageIndex) is { } converted)
                {
                    firstImage ??= converted;
                    return p with { ImagePath = Written(converted), Volume = settings.VolumeName };
                }
                // Which of the document's pages come out of the same file.
                Action<string, string>? processing = null;
                if (settings.ImageProcessor is { } processor)
                {
                    // The processor is given the indexes of every page in the same file, so it can
                    // treat a multi-page file as one.
                    var inFile = doc.Pages.Select((q, i) => (Q: q, I: i))
                        .Where(x => string.Equals(x.Q.ImagePath, p.ImagePath, StringComparison.OrdinalIgnoreCase)).Select(x => x.I).ToList();
                    processing = (s, t) => processor.Process(s, t, doc, inFile);
                }
                var path = Handle(p.ImagePath, "IMAGES", V.ImagesFolder, settings.CopyImages,
                    V.ImageNaming == FileNaming.PageId ? p.Identifier : null, null, out var written, processing);
                firstImage ??= written;
                return p with { ImagePath = path, Volume = settings.CopyFiles ? settings.VolumeName : p.Volume };
            }).ToList();

            // A native the spreadsheet's redactions apply to is written out redacted rather
            // than copied across, and its text with it.
            var native = doc.Native?.Path;
            // A native the volume doesn't keep is dropped here, so its row, its redaction and the
            // native columns all treat it as absent.
            if (native is not null && !V.KeepsNative(native, doc.Pages.Count > 0))
                native = null;
            string? nativeTarget = null;
            string? nativeExtension = null;
            string? redactedCopy = null;
            // This flag is worked out from the native's path before the volume's rule is applied.
            // That way a marked spreadsheet's text is still made from the redacted copy even when
            // the native itself is left out.
            var marked = doc.Native?.Path is { } nativePath && _marked.Contains(doc.RowId) && SpreadsheetRedactor.CanRedact(nativePath);
            if (native is not null && _marked.Contains(doc.RowId) && SpreadsheetRedactor.CanRedact(native))
            {
                nativeTarget = Redacted(native, doc, Stem(V.NativeNaming, doc, ref _nativeCounter), out redactedCopy);
                var wroteExt = SpreadsheetRedactor.RedactedExtension(native);
                if (!string.Equals(wroteExt, Path.GetExtension(native), StringComparison.OrdinalIgnoreCase))
                    nativeExtension = wroteExt;
                // When redaction fails, the native is dropped as well, so the native columns don't
                // describe a file that was never written.
                if (nativeTarget is null) native = null;
            }
            else
            {
                nativeTarget = Handle(native, "NATIVES", V.NativesFolder, settings.CopyNatives, Stem(V.NativeNaming, doc, ref _nativeCounter), null, out _);
            }
            var text = doc.TextFiles.FirstOrDefault()?.Path;
            if (string.IsNullOrWhiteSpace(text)) text = null;
            // When text is kept with the images, it goes into the folder of the document's first
            // image.
            var textFolder = V.TextWithImages && firstImage is not null ? Path.GetDirectoryName(firstImage) : null;
            var textStem = Stem(V.TextNaming, doc, ref _textCounter);
            string? textTarget;
            if (marked)
            {
                textTarget = RedactedText(doc, redactedCopy, textStem ?? doc.DocId, textFolder, out text);
            }
            else if (text is null)
                textTarget = settings.CopyFiles && settings.CopyText && V.BlankTextFiles
                    ? Blank(textStem ?? doc.DocId, textFolder) : null;
            else
            {
                // Several text files, joined into one when the volume says to.
                var all = doc.TextFiles.Select(f => f.Path).Where(p => !string.IsNullOrWhiteSpace(p)).ToList();
                textTarget = V.JoinTextFiles && all.Count > 1
                    ? Handle(text, "TEXT", V.TextFolder, settings.CopyText, textStem ?? doc.DocId, textFolder, out _, (_, t) => WriteText(all, t))
                    : Handle(text, "TEXT", V.TextFolder, settings.CopyText, textStem, textFolder, out _, CopyText);
            }
            // The list records the path as written in the row, not the path on disk.
            if (textTarget is not null && V.TextList) TextList.Add((doc.DocId, textTarget));

            // MD5 and size of what a document was redacted to rather than of the file it came
            // from, so they agree with the redacted copy they name.
            var redactedNative = redactedCopy
                ?? (dryRun && marked && nativeTarget is not null && native is not null ? nativeTarget : null);

            // A custom extension is kept only when there is a native, so a dropped native reports
            // none.
            return new(pages, nativeTarget, textTarget, native, text, native is null ? null : nativeExtension, redactedNative);
        }

        /// <summary>
        /// The text of a redacted spreadsheet, taken from a redacted copy of it so that nothing
        /// the redaction hides turns up in the text file. Nothing is written when the export
        /// doesn't copy text files.
        /// </summary>
        private string? RedactedText(Document doc, string? redactedCopy, string stem, string? intoFolder, out string? written)
        {
            written = null;
            // When text isn't being copied, a marked spreadsheet gets no text at all, rather than
            // its unredacted text.
            if (!settings.CopyFiles || !settings.CopyText)
            {
                if (!dryRun && doc.TextFiles.Any())
                    result.Warnings.Add(doc.DocId + ": its text was left out of the load file, since the spreadsheet has redactions and text files aren't being copied.");
                return null;
            }
            var target = Unique(Path.Combine(intoFolder ?? NextFolder("TEXT", V.TextFolder), Safe(stem) + ".txt"));
            // A dry run only reserves and names the target.
            if (dryRun) return Written(target);
            string? folder = null;
            try
            {
                // The redacted copy the native was written out as, rather than redacting the
                // spreadsheet again.
                var copy = redactedCopy;
                if (copy is null)
                {
                    if (doc.Native?.Path is not { } source || !File.Exists(source)) return null;
                    // A fresh folder under the temp path for each document, so runs that happen at
                    // once don't collide; it is removed in the finally block.
                    folder = Path.Combine(Path.GetTempPath(), "Valvarex redacting", Guid.NewGuid().ToString("N"));
                    Directory.CreateDirectory(folder);
                    copy = SpreadsheetRedactor.Redact(source,
                        Path.Combine(folder, "copy" + SpreadsheetRedactor.RedactedExtension(source)),
                        project.NativeRedactions.For(doc.RowId), "REDACTED").OutputPath;
                }
                SpreadsheetText.Write(copy, target);
                result.FilesCopied++;
                written = target;
                return Written(target);
            }
            catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException
                or NotSupportedException or InvalidOperationException or System.Xml.XmlException or FormatException or ArgumentException)
            {
                // Nothing half-written is left behind.
                try { File.Delete(target); } catch (IOException) { } catch (UnauthorizedAccessException) { }
                // On failure the text column is left empty and a warning is added. The export
                // itself doesn't stop.
                result.Warnings.Add(doc.DocId + ": the text of its redacted spreadsheet couldn't be made (" + ex.Message + "), so its text was left out.");
                return null;
            }
            finally
            {
                if (folder is not null)
                    try { Directory.Delete(folder, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
        }

        /// <summary>
        /// Writes a redacted copy of a spreadsheet into the natives folder.
        /// </summary>
        private string? Redacted(string source, Document doc, string? renameTo, out string? written)
        {
            written = null;
            // A missing source is recorded and its own path is returned, the same way Handle
            // treats missing files.
            if (!dryRun && !File.Exists(source))
            {
                result.MissingFiles.Add(source);
                return Written(source);
            }
            var ext = SpreadsheetRedactor.RedactedExtension(source);
            var name = (renameTo is null ? Path.GetFileNameWithoutExtension(source) : Safe(renameTo)) + ext;
            var target = Unique(Path.Combine(NextFolder("NATIVES", V.NativesFolder), name));
            if (!dryRun)
            {
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    SpreadsheetRedactor.Redact(source, target, project.NativeRedactions.For(doc.RowId), "REDACTED");
                }
                catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException
                    or NotSupportedException or InvalidOperationException or System.Xml.XmlException or
                    ExcelDataReader.Exceptions.ExcelReaderException)
                {
                    // Nothing half-written is left behind.
                    try { File.Delete(target); } catch (IOException) { } catch (UnauthorizedAccessException) { }
                    result.Warnings.Add(doc.DocId + ": the spreadsheet's redactions couldn't be applied (" + ex.Message +
                        "), so its native was left out.");
                    // Null drops the native from the row.
                    return null;
                }
                result.FilesCopied++;
                result.RedactedSpreadsheets++;
                written = target;
            }
            return Written(target);
        }

        /// <summary>
        /// The document's pages written out by the export's image writer, one file per page or
        /// one for the whole document.
        /// </summary>
        private List<Page> Converted(Document doc, IExportImageWriter writer, ref string? firstImage)
        {
            // Which frame of its file each page is.
            var frames = new int[doc.Pages.Count];
            // Frames are numbered per source path, the same way the unconverted route numbers
            // them.
            var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            for (var i = 0; i < doc.Pages.Count; i++)
            {
                var path = doc.Pages[i].ImagePath;
                if (!string.IsNullOrEmpty(path))
                {
                    frames[i] = counts.GetValueOrDefault(path);
                    counts[path] = frames[i] + 1;
                }
            }
            var volume = settings.VolumeName;
            // Every page starts out with its source path rewritten. Pages whose files are
            // converted have this replaced below; pages whose files are missing keep it.
            var pages = doc.Pages.Select(p => p with
            {
                ImagePath = string.IsNullOrWhiteSpace(p.ImagePath) ? p.ImagePath : Written(p.ImagePath),
                Volume = volume
            }).ToList();
            var withImages = Enumerable.Range(0, doc.Pages.Count).Where(i => !string.IsNullOrWhiteSpace(doc.Pages[i].ImagePath)).ToList();
            var groups = writer.OnePerDocument
                ? new List<List<int>> { withImages }
                : withImages.Select(i => new List<int> { i }).ToList();
            foreach (var group in groups)
            {
                var present = new List<int>();
                foreach (var index in group)
                {
                    var path = doc.Pages[index].ImagePath!;
                    // A missing file is recorded only once, even if several pages point at it.
                    if (dryRun || File.Exists(path)) present.Add(index);
                    else if (!result.MissingFiles.Contains(path)) result.MissingFiles.Add(path);
                }
                if (present.Count == 0) continue;
                var first = doc.Pages[present[0]];
                // A file that holds several pages gives one output per page, each named for its page.
                var shared = !writer.OnePerDocument && counts.GetValueOrDefault(first.ImagePath!) > 1;
                var name = V.ImageNaming == FileNaming.PageId || shared ? first.Identifier : Path.GetFileNameWithoutExtension(first.ImagePath!);
                var target = Unique(Path.Combine(NextFolder("IMAGES", V.ImagesFolder), Safe(name) + writer.Extension));
                if (!dryRun)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    var processor = settings.ImageProcessor;
                    Action<string, string>? processing = processor is null ? null : (s, t) => processor.Process(s, t, doc, present);
                    writer.Write(present.Select(i => (doc.Pages[i].ImagePath!, frames[i])).ToList(), target, doc, present, processing);
                    result.FilesCopied++;
                }
                firstImage ??= target;
                var written = Written(target);
                // All the pages of a one-per-document group point at the same output file.
                foreach (var index in present) pages[index] = pages[index] with { ImagePath = written };
            }
            return pages;
        }

        /// <summary>
        /// The name a file is given under the volume's naming, or null to keep its own.
        /// </summary>
        private string? Stem(FileNaming naming, Document doc, ref long counter) => naming switch
        {
            FileNaming.DocId => doc.DocId,
            FileNaming.Pattern => V.Expand(doc, ++counter, o => Format(o, settings)),
            _ => null,
        };

        /// <summary>
        /// Takes a file alongside an export.
        /// </summary>
        /// <param name="kind">What the file is, for counting the subfolders it goes into.</param>
        /// <param name="renameTo">The stem to give the file, without its extension, or null to keep its own name.</param>
        /// <param name="intoFolder">A folder to put it in instead of the next one for <paramref name="kind" />; a text file kept with its document's images.</param>
        /// <param name="copy">What to write instead of copying the file, given its source and its target.</param>
        /// <returns>
        /// The path written into the row, or null when there's no file.
        /// </returns>
        private string? Handle(string? source, string kind, string folderName, bool copyThisKind, string? renameTo, string? intoFolder, out string? target, Action<string, string>? copy = null)
        {
            target = null;
            if (string.IsNullOrWhiteSpace(source)) return null;
            // When a kind isn't copied, the row names the source file, in the path style of the
            // export.
            if (!settings.CopyFiles || !copyThisKind) return Written(source);
            // The same file fills several pages' rows; it's copied once.
            if (_copied.TryGetValue(source, out var done))
            {
                target = _copiedTarget.GetValueOrDefault(source);
                return done;
            }
            // A missing file is remembered too, so it is reported once and not on every page that
            // uses it.
            if (!dryRun && !File.Exists(source))
            {
                result.MissingFiles.Add(source);
                return _copied[source] = Written(source);
            }
            var name = renameTo is null ? Path.GetFileName(source) : Safe(renameTo) + Path.GetExtension(source);
            target = Unique(Path.Combine(intoFolder ?? NextFolder(kind, folderName), name));
            // The target is recorded before copying, so a second request for the same source gets
            // the same target.
            _copiedTarget[source] = target;
            if (!dryRun)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                if (copy is not null) copy(source, target);
                else File.Copy(source, target, true);
                result.FilesCopied++;
            }
            return _copied[source] = Written(target);
        }

        /// <summary>
        /// Each document and the text file its row names, for the text list.
        /// </summary>
        public List<(string Doc, string File)> TextList { get; } = [];

        /// <summary>
        /// An empty text file for a document that had none, when <see cref=
        /// "VolumeOptions.BlankTextFiles" /> says to write one for the text column to point at.
        /// </summary>
        /// <returns>The path to write into the column, relative as a file is when the volume says to.</returns>
        private string? Blank(string stem, string? intoFolder)
        {
            // A text file holds one document's text, and a load file with none in it is saying the same
            // as one with an empty file, so an empty one is what's written.
            var path = Unique(Path.Combine(intoFolder ?? NextFolder("TEXT", V.TextFolder), Safe(stem) + ".txt"));
            if (!dryRun)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                File.WriteAllBytes(path, []);
                result.BlankTextFiles++;
            }
            return Written(path);
        }

        /// <summary>
        /// A text file copied across as it was, unless the volume sets a code page to write it in
        /// or a width to wrap it at.
        /// </summary>
        private void CopyText(string source, string target) => WriteText([source], target);

        private void WriteText(IReadOnlyList<string> sources, string target)
        {
            // One copy of the text stays as it was: the same bytes, with whatever BOM and
            // line breaks it had.
            if (sources.Count == 1 && (V.TextCodePage is null && V.WrapTextAt <= 0))
            {
                File.Copy(sources[0], target, true);
                return;
            }
            // Each file read in the encoding it seems to be in.
            var parts = new List<string>();
            System.Text.Encoding? charsetSeen = null;
            foreach (var s in sources)
            {
                if (!File.Exists(s)) { result.MissingFiles.Add(s); continue; }
                var read = TextEncodings.Detect(s);
                // Joined output takes the encoding of the first file that could be read, unless a
                // code page is set.
                charsetSeen ??= read;
                parts.Add(File.ReadAllText(s, read));
            }
            // The files joined with a line break and a form feed between them.
            var all = string.Join("\r\n\f", parts);
            if (V.WrapTextAt > 0) all = Wrap(all, V.WrapTextAt);
            var encoding = V.TextCodePage is { } page
                ? TextEncodings.ForWriting(LoadFileProfiles.EncodingFor(page, false)) : (charsetSeen ?? TextEncodings.Utf8);
            File.WriteAllText(target, all, encoding);
        }

        /// <summary>
        /// <paramref name="text" /> with every line no longer than <paramref name="width" />,
        /// breaking at the last space that fits. A line with no space in it is cut off as it is,
        /// since there is nothing else to cut at.
        /// </summary>
        internal static string Wrap(string text, int width)
        {
            // Expects a width greater than zero; the only caller checks this first.
            var sb = new StringBuilder(text.Length + text.Length / width * 2);
            // Split at each \n; a \r that stood before it is put back after the line.
            var lines = text.Split('\n');
            for (var k = 0; k < lines.Length; k++)
            {
                if (k > 0) sb.Append('\n');
                var line = lines[k];
                var crlf = line.EndsWith('\r');
                if (crlf) line = line[..^1];
                while (line.Length > width)
                {
                    // A space at position zero, or no space at all, cuts hard at the width, so the
                    // loop always moves forward.
                    var cut = line.LastIndexOf(' ', width);
                    if (cut <= 0) cut = width;
                    sb.Append(line, 0, cut).Append("\r\n");
                    // Spaces at the start of the next line are dropped, so a wrapped line doesn't
                    // begin with a space.
                    line = line[cut..].TrimStart(' ');
                }
                sb.Append(line);
                if (crlf) sb.Append('\r');
            }
            return sb.ToString();
        }

        private string NextFolder(string kind, string folderName)
        {
            var baseFolder = folderName.Trim().Length == 0 ? settings.LoadFileFolder
                : Path.Combine(settings.LoadFileFolder, folderName.Trim());
            if (!V.Subfolders) return baseFolder;
            // Each kind has its own counter. For example, with a start of 1 and 500 files per
            // folder, the 501st file goes into folder 2.
            var (n, in_) = _slots.GetValueOrDefault(kind, (V.SubfolderStart, 0));
            if (in_ >= settings.FilesPerFolder) { n++; in_ = 0; }
            _slots[kind] = (n, in_ + 1);
            // Digits are held between 1 and 9 so that the zero-padding format stays valid.
            return Path.Combine(baseFolder, V.SubfolderPrefix + n.ToString(new string('0', Math.Clamp(V.SubfolderDigits, 1, 9)), CultureInfo.InvariantCulture));
        }

        private string Unique(string target)
        {
            // Names are made unique only against this run's own targets; files already on disk are
            // overwritten. For example, a second report.pdf becomes report_2.pdf.
            if (_targets.Add(target)) return target;
            var dir = Path.GetDirectoryName(target)!;
            var stem = Path.GetFileNameWithoutExtension(target);
            var ext = Path.GetExtension(target);
            for (var i = 2; ; i++)
            {
                var candidate = Path.Combine(dir, $"{stem}_{i}{ext}");
                if (_targets.Add(candidate)) return candidate;
            }
        }

        private string Written(string path)
        {
            if (settings.PathStyle == PathStyle.Full || !Path.IsPathFullyQualified(path)) return path;
            // Files inside the load-file folder can be written relative to the output folder, so
            // the path begins with the volume name.
            if (settings.CopyFiles && path.StartsWith(settings.LoadFileFolder, StringComparison.OrdinalIgnoreCase)
                && V.PathsStartWithVolume)
                return Path.GetRelativePath(settings.OutputFolder, path);
            var relative = Path.GetRelativePath(settings.LoadFileFolder, path);
            // GetRelativePath returns an absolute path when the two are on different drives, and
            // that is kept as it is.
            return Path.IsPathFullyQualified(relative) ? relative
                // Relative to the load file, so the volume name isn't repeated in the path.
                : ".\\" + relative.Replace('/', '\\');
        }

        private static string Safe(string name)
        {
            var bad = Path.GetInvalidFileNameChars();
            return new string(name.Select(c => bad.Contains(c) ? '_' : c).ToArray());
        }
    }
}
