/*
 * Marks each e-mail in a project with a conversation id, indent, inclusive flag and thread size,
 * and gives other documents the conversation of their nearest e-mail ancestor. Run reads the
 * documents in scope and indexes them by DocId. It builds one EmailHeader per e-mail, falling back
 * to the .eml file when ids are missing, groups the headers with EmailThreader.Group, then decides
 * per multi-message thread which e-mails are inclusive. Arrays indexed by e (headers, inclusive,
 * layout.Thread, layout.Indent) follow e-mail position, while docs, children and held follow
 * document position; emailDocs maps the first to the second. Every value goes out in one SetCells
 * edit, recorded in the project history.
 */
using System.Collections.Concurrent;
using System.Text;
using Studio.Core.Model;
using Studio.Core.Storage;

namespace Studio.Search.Analytics;

/// <summary>
/// Threads the e-mails.
/// No internet connection, no service account, and no server.
/// </summary>
public static class EmailThreading
{
    /// <summary>Threads the e-mails in the project.</summary>
    public static ThreadingSummary Run(
        string             projectPath,
        IReadOnlyCollection<long>? rows,
        IProgress<AnalyticsProgress>? progress  = null,
        CancellationToken  cancel               = default)
    {
        // Started before the project opens, so the elapsed time in the summary covers opening,
        // reading, grouping and saving.
        System.Diagnostics.Stopwatch watch = System.Diagnostics.Stopwatch.StartNew();

        using Project project = Project.Open(projectPath);

        // WHICH ROWS TO THREAD.

        IReadOnlySet<long>? scope = rows is null ? null
                                     : rows as IReadOnlySet<long> ?? rows.ToHashSet();
        // Progress total: the number of requested rows when scoped, otherwise the project's
        // document count.
        long of = scope?.Count ?? project.Documents.Count;

        List<Document> docs = [];
        foreach (Document document in project.Documents.All(DocumentParts.Fields | DocumentParts.TextFiles))
        {
            cancel.ThrowIfCancellationRequested();
            if (scope is null || scope.Contains(document.RowId)) docs.Add(document);
            // Counts kept documents, not scanned ones, so with a narrow scope the reported number
            // grows slowly.
            if (docs.Count % 5_000 ==0) progress?.Report(new AnalyticsProgress("Reading the documents", docs.Count, of));
        }

        // Case-insensitive, and TryAdd keeps the first document of a repeated DocId, so a later
        // duplicate can never be found as a parent.
        Dictionary<string, int> index =
            new (StringComparer.OrdinalIgnoreCase);

        for (int i = 0; i < docs.Count; i++)
            index.TryAdd(docs[i].DocId, i);

        // WHICH ROWS ARE THE E-MAILS, AND THE CHILDREN OF EACH OF THEM.
        // Only now can a child be found, because now every document read is in the index.

        bool[] isEmail = new bool[docs.Count];
        // Each iteration writes only its own slot of isEmail.
        Parallel.For(0, docs.Count, new ParallelOptions { CancellationToken = cancel }, i => { isEmail[i] = EmailFieldNames.IsEmail(docs[i]); });

        Dictionary<int, List<int>> children = [];
        for (int i = 0; i < docs.Count; i++)
        {
            // Keys are parent positions; a parent outside the scope is not in the index, and a
            // document naming itself is skipped.
            if (docs[i].ParentDocId is { } parent && index.TryGetValue(parent, out int p) && p != i)
            {
                if (!children.TryGetValue(p, out List<int>? list)) children[p] = list = [];
                list.Add(i);
            }
        }
        // READ THE HEADER OF EACH E-MAIL.

        int[] emailDocs = Enumerable.Range(0, docs.Count).Where(i => isEmail[i]).ToArray();
        // headers[e] describes docs[emailDocs[e]].
        EmailHeader[] headers = new EmailHeader[emailDocs.Length];
        long read = 0;

        Parallel.For(0, emailDocs.Length, new ParallelOptions { CancellationToken = cancel }, e =>
        {
            int d = emailDocs[e];
            // The children are passed along as the source of attachment names when the e-mail has
            // no attachment-name field.
            headers[e] = Header(docs[d], children.TryGetValue(d, out List<int>? c) ? c.Select(k => docs[k]) : Array.Empty<Document>());
            // Interlocked because iterations run in parallel; a report goes out every 2,000
            // headers.
            long done = Interlocked.Increment(ref read);
            if (done % 2_000 == 0) progress?.Report(new AnalyticsProgress("Reading the emails", done, emailDocs.Length));
        });

        progress?.Report(new AnalyticsProgress("Grouping the conversations", 0, 0));
        ThreadLayout layout = EmailThreader.Group(headers);
        cancel.ThrowIfCancellationRequested();

        // WHICH E-MAILS CONTAIN NO NEW INFORMATION.
        // ...done per thread.

        bool[] inclusive = Enumerable.Repeat(true, headers.Length).ToArray();
        // Single-message threads are skipped, so their e-mails keep the true set by
        // Enumerable.Repeat.
        List<List<int>> multi = layout.Threads.Where(t => t.Count > 1).ToList();
        long threadsDone = 0;
        Parallel.ForEach(multi, new ParallelOptions { CancellationToken = cancel }, thread =>
        {
            // The words of each e-mail are read once per thread.
            ConcurrentDictionary<int, uint[]> words = new ();
            // The word cache is created per thread and keyed by e-mail position, so each text is
            // read at most once per thread; keep[m] answers for thread[m].
            bool[] keep = EmailThreader.Inclusive(headers, thread, layout.Parent,
                e => words.GetOrAdd(e, x => EmailThreader.Words(AnalyticsText.Read(docs[emailDocs[x]]))), 0.9);
            for (int m = 0; m < thread.Count; m++) inclusive[thread[m]] = keep[m];

            long done = Interlocked.Increment(ref threadsDone);
            if (done % 200 == 0) progress?.Report(new AnalyticsProgress("Finding the inclusive emails", done, multi.Count));
        });

        progress?.Report(new AnalyticsProgress("Saving", 0, 0));

        // SAVE.
        ThreadFieldNames                                             fields = AnalyticsFields.EnsureThread(project);
        // A thread's id is the DocId of its first listed e-mail, t[0].
        string[] threads = layout.Threads.Select(t => headers[t[0]].DocId).ToArray();

        // Capacity for four cells per document.
        List<(long Row, string Field, object? Value)> cells = new (docs.Count * 4);
        HashSet<int> held = [];     // e-mails put in the thread
        for (int e = 0; e < emailDocs.Length; e++)
        {
            int d = emailDocs[e]; int t = layout.Thread[e];
            held.Add(d);
            cells.Add((docs[d].RowId, fields.ThreadId, threads[t]));
            cells.Add((docs[d].RowId, fields.Indent, (long)layout.Indent[e]));
            cells.Add((docs[d].RowId, fields.Inclusive, inclusive[e]));
            cells.Add((docs[d].RowId, fields.Count, (long)layout.Threads[t].Count));
        }

        // ATTACHMENTS, AND EVERY OTHER DOCUMENT.
        // Each is given the conversation of the nearest e-mail above it; one with no e-mail
        // above it has its thread fields cleared.
        long reparented = 0;
        // Maps a document position to its thread, for the ancestor walk below.
        Dictionary<int, int> threadOf = [];
        for (int e = 0; e < emailDocs.Length; e++) threadOf[emailDocs[e]] = layout.Thread[e];

        for (int d = 0; d < docs.Count; d++)
        {
            if (held.Contains(d)) continue;

            int a = d; int hops = 0; int? into = null;
            // Walks up parent links until an ancestor is an e-mail, at most 64 hops. For example,
            // an attachment whose parent is e-mail E stops after one hop with E's thread. A parent
            // missing from the index ends the walk with no thread.
            while (docs[a].ParentDocId is { } up && index.TryGetValue(up, out int u) && hops++ < 64)
            {
                a = u;
                if (threadOf.TryGetValue(a, out int t)) { into = t; break; }
            }

            if (into is { } t2)
            {
                reparented++;
                cells.Add((docs[d].RowId, fields.ThreadId, threads[t2]));
                // Non-e-mail members get no indent or inclusive value, but they do get the
                // thread's e-mail count.
                cells.Add((docs[d].RowId, fields.Indent, null));
                cells.Add((docs[d].RowId, fields.Inclusive, null));
                cells.Add((docs[d].RowId, fields.Count, (long)layout.Threads[t2].Count));
            }
            else foreach (string field in fields.All) cells.Add((docs[d].RowId, field, null));
        }
        cancel.ThrowIfCancellationRequested();

        // No edit when there is nothing to write; the summary's value count then becomes 0.
        EditResult? edit = cells.Count == 0 ? null
            : project.Edits.SetCells(cells,
                "Threaded the emails", derived: true);

        // THE REPORT.
        ThreadingSummary result = new (docs.Count,
                                       headers.Length,
                                       layout.Threads.Count,
                                       inclusive.LongCount(x => x),
                                       reparented,
                                       edit?.Values ?? 0,
                                       false,
                                       watch.Elapsed);

        // The summary's own description is what goes into the history.
        project.History.Add("Threaded the emails", result.Describe());
        return result;
    }

    /// <summary>Reads the settings of an e-mail.</summary>
    private static EmailHeader Header(
        Document doc, IEnumerable<Document> attached)
    {
        // Each Field call gives null when the document lacks all of the named fields.
        string mid  = Field(doc, EmailFieldNames.MessageId);
        string irt  = Field(doc, EmailFieldNames.InReplyTo);
        string refs = Field(doc, EmailFieldNames.References);
        string conv = Field(doc, EmailFieldNames.ConversationIndex);
        string sub  = Field(doc, EmailFieldNames.Subject);
        string from = Field(doc, EmailFieldNames.From);
        string to   = Field(doc, EmailFieldNames.To);
        string cc   = Field(doc, EmailFieldNames.Cc);

        // Let the log have left an email out of Lucene, or have dropped a field.
        if (mid is null || irt is null || refs is null)
        {
            // The file fallback applies only to native .eml files. It is reached when any of the
            // three ids is missing, yet it fills every missing header.
            string? path = doc.Native?.Path;
            if (path is not null && path.EndsWith(".eml", StringComparison.OrdinalIgnoreCase))
            {
                var read = EmlHeaders.Read(path);
                if (read is not null)
                {
                    // ??= keeps the indexed value and only fills gaps; the file's thread-index
                    // header feeds the conversation index.
                    mid   ??= read.GetValueOrDefault("message-id");
                    irt   ??= read.GetValueOrDefault("in-reply-to");
                    refs  ??= read.GetValueOrDefault("references");
                    conv  ??= read.GetValueOrDefault("thread-index");
                    sub   ??= read.GetValueOrDefault("subject");
                    from  ??= read.GetValueOrDefault("from");
                    to    ??= read.GetValueOrDefault("to");
                    cc    ??= read.GetValueOrDefault("cc");
                }
            }
        }

        // This e-mail's own attachments, by its own name for them.
        string? names = Field(doc, EmailFieldNames.AttachmentNames);
        // Names are split on ';', newline and '|', trimmed, with empties dropped: "a.pdf; b.doc|"
        // gives ["a.pdf", "b.doc"]. Without the field, the child documents' file names are used.
        var attachments = names is not null
            ? names.Split(new char[] { ';', '\n', '|' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList()
            : attached.Select(a => AnalyticsText.Value(a, EmailFieldNames.FileName)).OfType<string>().ToList();

        // References is kept as one unsplit string in a one-element list.
        return new EmailHeader
        {
            RowId             = doc.RowId,
            DocId             = doc.DocId,
            Sent              = AnalyticsText.Sent(doc),
            MessageId         = mid,
            InReplyTo         = irt,
            References        = refs is not null ? [refs] : [],
            ConversationIndex = EmailThreader.ConversationBytes(conv),
            Subject           = sub,
            From              = from,
            To                = to,
            Cc                = cc,
            Attachments       = attachments,
        };

        // Local shorthand for AnalyticsText.Value.
        string? Field(Document d, string[] names) => AnalyticsText.Value(d, names);
    }
}

/// <summary>
/// The headers of an .eml ...because the log may have left one out of Lucene.
/// </summary>
internal static class EmlHeaders
{
    /// <summary>The headers of a message, fields lowered.</summary>
    public static Dictionary<string, string>? Read(string? path)
    {
        // Any IO or access failure while reading gives null, the same as a missing file.
        try
        {
            // File.Exists is false for a null path, so path is non-null past here.
            if (!File.Exists(path)) return null;
            // Sharing read-write and delete lets the file be read while another process holds it
            // open.
            using var stream = new FileStream(path!, FileMode.Open, FileAccess.Read,
                                              FileShare.ReadWrite | FileShare.Delete, 4096);
            // UTF-8 unless a byte-order mark says otherwise.
            using var reader = new StreamReader(stream, Encoding.UTF8, true);

            // Case-insensitive, so the lower-case lookups in Header match "Message-ID" and the
            // like.
            var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            string? name = null; var value = new StringBuilder();
            int seen = 0;
            string? line;
            while ((line = reader.ReadLine()) is not null)
            {
                // Reading stops at the blank line ending the headers, or after 4,000 lines.
                if (seen++ >= 4_000 || line.Length == 0) break;   // the headers end at the first blank line

                // A folded line continues the current header, joined by one space; with no current
                // header it is handled as an ordinary line.
                if (line[0] is ' ' or '\t')
                {
                    if (name is not null) { value.Append(' ').Append(line.Trim()); continue; }
                }
                // The previous header is stored before a new one starts; TryAdd keeps the first of
                // repeated headers.
                if (name is not null) headers.TryAdd(name, value.ToString().Trim());

                int colon = line.IndexOf(':');
                // A line without a colon, or starting with one, ends the current header, and its
                // continuation lines are dropped.
                if (colon <= 0) { name = null; continue; }
                name  = line[..colon].Trim();
                value.Clear().Append(line[(colon + 1)..]);
            }
            // Flushes the last header, which has no following line to store it.
            if (name is not null) headers.TryAdd(name, value.ToString().Trim());

            return headers;
        }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
    }
}
