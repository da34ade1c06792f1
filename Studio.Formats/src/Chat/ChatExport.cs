using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Studio.Core.Chat;
using Studio.Core.Storage;

namespace Studio.Formats.Chat;

/// <summary>
/// Writes conversations to the app's open formats, as many files as the split settings say.
/// </summary>
public static class ChatExport
{
    public static ChatExportResult Export(Project project, ChatExportSettings s,
        IProgress<string>? progress = null, CancellationToken cancel = default)
    {
        // The conversations the chosen documents came from, or everything when no
        // document was chosen.
        List<string>? ids = s.DocIds == null ? null
            : [.. s.DocIds.Select(project.Chat.ConversationOf).OfType<string>()];

        // Conversation ids come from the project, so the files are named after the project's
        // document ids rather than the conversation names.
        return Export(project.Chat.Load(ids), s, id => project.Chat.DocIdOf(id), progress, cancel);
    }

    /// <summary>
    /// Writes a conversation set. <paramref name="docIdOf"/> turns a conversation
    /// into the id of the document it was read from, which names the files written;
    /// without it the conversation's own name is used.
    /// </summary>
    public static ChatExportResult Export(ChatSet set, ChatExportSettings s,
        Func<string, string?>? docIdOf = null, IProgress<string>? progress = null,
        CancellationToken cancel = default)
    {
        var result = new ChatExportResult();
        var write = new ChatWriteOptions { TimeZone = s.TimeZone, Custodian = s.Custodian };
        // Every slice becomes its own set of files; a conversation split into three parts gives
        // three base names, suffixed _001, _002 and _003.
        var slices = ChatSlicer.Slice(set, s.Split, s.MaxMessages, s.TimeZone);

        Directory.CreateDirectory(s.Folder);

        var catalogue = new StringBuilder(
            "File,Conversation,Platform,Part,First Message,Last Message,Messages,Attachments,Participants\r\n");
        // File names are compared ignoring case, because "Chat" and "chat" would land on the same
        // file on Windows.
        var written = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (ChatSlice slice in slices)
        {
            cancel.ThrowIfCancellationRequested();
            progress?.Report($"Writing “{slice.Conversation.Name}”");

            // The conversation's own file name where there is one, so the
            // register's Text column agrees with the folder; a pasted
            // conversation has none and falls back to its name.
            string? docId = docIdOf?.Invoke(slice.Conversation.Id);
            // SafeName never returns an empty string, so a conversation with a blank name still
            // gets a file.
            string baseName = ChatText.SafeName(docId ?? slice.Conversation.Name);
            // The part number only appears when there is more than one part, so a conversation
            // that fits in one file keeps its plain name.
            string file = slice.Parts > 1 ? $"{baseName}_{slice.Part:D3}" : baseName;

            // Two conversations can share a safe name ("a:b" and "a?b"); give
            // the later one a suffix rather than overwrite it.
            for (int n = 2; !written.Add(file); n++)
                file = $"{baseName}_{n}";

            var made = new List<string>();

            if (s.Outputs.HasFlag(ChatOutput.Rsmf))
            {
                string path = Path.Combine(s.Folder, file + ".rsmf");
                RsmfWriter.Write(set, slice, path, write);
                made.Add(path);
            }

            if (s.Outputs.HasFlag(ChatOutput.Html))
            {
                string path = Path.Combine(s.Folder, file + ".html");
                File.WriteAllText(path, ChatHtml.Page(set, slice, s.TimeZone,
                    link: a => a.Path == null ? null : new Uri(a.Path).AbsoluteUri),
                    new UTF8Encoding(false));
                made.Add(path);
            }

            if (s.Outputs.HasFlag(ChatOutput.Text))
            {
                string path = Path.Combine(s.Folder, file + ".txt");
                File.WriteAllText(path, ChatTranscript.Text(set, slice, s.TimeZone),
                    new UTF8Encoding(true));
                made.Add(path);
            }

            if (s.Outputs.HasFlag(ChatOutput.EmlBatched))
            {
                string path = Path.Combine(s.Folder, file + ".eml");
                ChatEml.WriteBatch(set, slice, path, write);
                made.Add(path);
            }

            if (s.Outputs.HasFlag(ChatOutput.EmlEach))
                made.AddRange(ChatEml.WriteEach(set, slice, Path.Combine(s.Folder, file), file, write));

            result.Files += made.Count;
            // Only message events count toward the total; the Messages column below counts every
            // event in the slice.
            result.Messages += slice.Events.Count(e => e.Type == ChatEventType.Message);

            // There is one summary row for each file written, so a slice written in three formats
            // appears three times.
            foreach (string path in made)
            {
                catalogue.Append(Csv(Path.GetRelativePath(s.Folder, path))).Append(',')
                    .Append(Csv(slice.Conversation.Name)).Append(',')
                    .Append(Csv(slice.Conversation.Platform)).Append(',')
                    .Append(slice.Part).Append(',')
                    .Append(ChatText.Show(slice.Begin, s.TimeZone)).Append(',')
                    .Append(ChatText.Show(slice.End, s.TimeZone)).Append(',')
                    .Append(slice.Events.Count).Append(',')
                    .Append(slice.AttachmentCount).Append(',')
                    .Append(Csv(string.Join("; ", slice.Conversation.Participants
                        .Select(p => set.Person(p)?.Name ?? p)))).Append("\r\n");
            }
        }

        // Conversations are counted once however many parts they were split into.
        result.Conversations = slices.Select(x => x.Conversation.Id).Distinct().Count();
        result.ReportPath = Path.Combine(s.Folder, "chat summary.csv");
        // The summary is written last and overwrites any earlier one in the folder; the BOM lets
        // spreadsheet programs read it as UTF-8.
        File.WriteAllText(result.ReportPath, catalogue.ToString(), new UTF8Encoding(true));

        return result;
    }

    /// <summary>
    /// Quotes a field only when it has a comma, a quote or a line break, doubling any quotes inside
    /// it, so a"b becomes "a""b".
    /// </summary>
    private static string Csv(string v) =>
        v.IndexOfAny([',', '"', '\r', '\n']) < 0 ? v : "\"" + v.Replace("\"", "\"\"") + "\"";
}
