/*
 * Implements the command-line commands for search: a synthetic benchmark, index status, drop and
 * update, running one query, and a report over a file of terms. Search and TermReport first call
 * BringUpToDate, which updates the index kept in the project file, then open the SearchIndex and
 * the Project to do the work. ProjectPath turns the first positional argument into a full path,
 * and Problem prints a query syntax error with a caret under the failing span and returns exit
 * code 1.
 */
using System.Diagnostics;
using Studio.Core;
using Studio.Core.Reporting;
using Studio.Core.Storage;
using Studio.Search;

namespace Studio.Cli;

// Search and the search index (CLI.md). Reading commands bring the index up to date first - building
// it if there isn't one yet, adding what's new if the project has changed - and say so on a line of
// their own, so a script sees them coming. `search-index` says explicitly, and `--rebuild` forces.
internal static class SearchCommands
{
    /// <summary>Builds a project of synthetic documents and measures the index against it (CLI.md).</summary>
    public static int Benchmark(Options o)
    {
        // Defaults to 50,000 documents of about 400 words each, unless --docs or --words say
        // otherwise.
        int documents = o.Int("docs", 50_000);
        int words = o.Int("words", 400);
        string folder = Path.GetFullPath(o.Value("folder")
            ?? Path.Combine(Path.GetTempPath(), "idwb-search-benchmark"));
        string path = Path.Combine(folder, "benchmark.begwb");

        var started = Stopwatch.StartNew();
        // The synthetic project is reused between runs. It is made only when it is missing or
        // --fresh is given, and an existing folder first has its index and project files deleted.
        if (!File.Exists(path) || o.Flag("fresh"))
        {
            if (Directory.Exists(folder))
            {
                SearchIndex.Delete(path);
                Project.DeleteFiles(path);
            }
            Console.WriteLine($"Making {documents:N0} documents of about {words:N0} words...");
            SearchBenchmark.MakeProject(folder, path, documents, words);
            Console.WriteLine($"  made in {started.Elapsed.TotalSeconds:N1} s");
        }
        // The index is deleted even when the project is reused, so the timed Update below always
        // builds from nothing.
        SearchIndex.Delete(path);                                   // measure a from-scratch build from an empty index
        // The size of every .txt file under TEXT gives the MB/s figure.
        long textBytes = Directory.EnumerateFiles(Path.Combine(folder, "TEXT"), "*.txt",
                         SearchOption.AllDirectories).Sum(f => new FileInfo(f).Length);

        // Shows Performance.MaxThreads when it is positive, otherwise the processor count.
        Console.WriteLine($"Indexing ({(Performance.MaxThreads > 0 ? Performance.MaxThreads : Environment.ProcessorCount)} threads)...");
        IndexUpdateResult fresh = SearchIndex.Update(path);
        // Both rates divide by the build time. For example, 50,000 documents in 25 s prints 2,000
        // documents/s.
        Console.WriteLine($"  {fresh.Indexed:N0} documents in {fresh.Took.TotalSeconds:N1} s "
                          + $"({fresh.Indexed / fresh.Took.TotalSeconds:N0} documents/s, "
                          + $"{textBytes / 1_048_576.0 / fresh.Took.TotalSeconds:N1} MB/s)");

        // Runs straight after the build, so it times the path where there is nothing to add.
        IndexUpdateResult unchanged = SearchIndex.Update(path);     //   and the easy case: nothing new
        Console.WriteLine($"  update with nothing changed: {unchanged.Took.TotalSeconds:N1} s");

        long indexBytes = SearchIndex.SizeInBytes(path);
        using SearchIndex index = SearchIndex.Open(path);
        var results = new List<(string label, string query, int hits, double medianMs)>();
        foreach ((string label, string query) in SearchBenchmark.Queries)
        {
            // This warm-up run is not timed.
            index.Search(query);                                    //   first run reads; the rest hit memory
            var timings = new List<double>();
            int hits = 0;
            for (int run = 0; run < 5; run++)
            {
                var watch = Stopwatch.StartNew();
                hits = index.Search(query).Count;
                timings.Add(watch.Elapsed.TotalMilliseconds);
            }
            timings.Sort();
            // The five timings are sorted, so timings[2] is the median. For example, 4, 5, 6, 9
            // and 30 ms record 6 ms.
            results.Add((label, query, hits, timings[2]));
            Console.WriteLine($"  {label,-22} {query,-38} {hits,8:N0} hits {timings[2],9:N1} ms");
        }

        string report = SearchBenchmark.Report(documents, words, textBytes, indexBytes, fresh, unchanged, results);
        // The report file is written only when --report names one.
        string? reportPath = o.Value("report");
        if (reportPath is not null)
        {
            File.WriteAllText(reportPath, report);
            Console.WriteLine("Report saved to " + Path.GetFullPath(reportPath));
        }
        return 0;
    }

    public static int Index(Options o)
    {
        string path = ProjectPath(o);
        if (!File.Exists(path))
        {
            Console.Error.WriteLine("There's no project at " + path + ".");
            return 1;
        }

        try
        {
            // --drop deletes the index and returns before any update, even when --rebuild is also
            // given.
            if (o.Flag("drop"))
            {
                SearchIndex.Delete(path);
                Console.WriteLine("The search index was taken out of the project file. Nothing else in the project changed.");
                return 0;
            }
            // Without --rebuild or --update, nothing is indexed and the command only reports
            // status. An InvalidOperationException from either path becomes exit code 1.
            if (o.Flag("rebuild") || o.Flag("update"))
                BringUpToDate(path, o);
        }
        catch (InvalidOperationException ex)
        {
            Console.Error.WriteLine(ex.Message);
            return 1;
        }

        // Having no index is not an error: this prints a hint and exits 0.
        if (!SearchIndex.Exists(path))
        {
            Console.WriteLine("This project has no search index yet. valvarex-cli search-index <project> --update builds it.");
            return 0;
        }

        using SearchIndex index = SearchIndex.Open(path);
        using Project project = Project.Open(path);
        long bytes = SearchIndex.SizeInBytes(path);
        Console.WriteLine($"{index.DocumentCount:N0} documents indexed, using {bytes / 1_048_576.0:N0} MB of the project file.");
        Console.WriteLine(index.IsBehind(project)
            ? "The project has changed since the index was last updated."
            : "The index is up to date.");
        return 0;
    }

    public static int Search(Options o)
    {
        string path = ProjectPath(o);
        // The query is the second positional argument.
        string query = o.Positional(1, "search (in quotes)");

        // Exit 1 with a message and a caret if the search doesn't parse.
        try { QueryParser.Parse(query); }
        catch (SearchSyntaxException ex) { return Problem(query, ex); }

        // Parsing happens first, so a malformed query fails before any indexing work starts.
        BringUpToDate(path, o);
        using SearchIndex index = SearchIndex.Open(path);

        SearchHits hits;
        // Search can still reject a query that parsed, so it is caught the same way.
        try { hits = index.Search(query); }
        catch (SearchSyntaxException ex) { return Problem(query, ex); }

        Console.WriteLine($"{hits.Count:N0} of {hits.Searched:N0} documents match.");
        using Project project = Project.Open(path);
        int limit = o.Int("limit", 100);
        // --limit 0 lists nothing. Otherwise the first limit hits are looked up in the grid and
        // printed by DocId.
        if (limit > 0 && hits.Count > 0)
        {
            foreach (GridRow row in project.Grid.Rows(hits.RowIds.Take(limit).ToList()))
                Console.WriteLine("  " + row.DocId);
            // For example, 250 hits with the default limit of 100 prints "... and 150 more".
            if (hits.Count > limit)
                Console.WriteLine($"  ... and {hits.Count - limit:N0} more (--limit 0 lists none, --limit {hits.Count} lists all)");
        }

        string? saveAs = o.Value("save-to");
        if (saveAs is not null)
        {
            // Marks every hit, not only the listed ones, using --value and the query. The returned
            // count is the number of documents changed.
            long changed = SearchResults.SaveToField(project, hits.RowIds, saveAs, o.Value("value"), query);
            Console.WriteLine($"Marked {changed:N0} document{(changed == 1 ? "" : "s")} in {saveAs}.");
        }
        return 0;
    }

    public static int TermReport(Options o)
    {
        string path = ProjectPath(o);
        string termsPath = o.Positional(1, "terms file (one search per line)");
        if (!File.Exists(termsPath))
            throw new UsageException($"There's no terms file at {termsPath}.");
        IReadOnlyList<string> terms = Studio.Search.TermReport.ReadTerms(termsPath);
        // An empty terms file is a usage error, raised before any indexing.
        if (terms.Count == 0)
            throw new UsageException($"{Path.GetFileName(termsPath)} has no search terms in it (one per line).");

        BringUpToDate(path, o);
        IReadOnlyDictionary<long, long> roots;
        ReportBranding branding;
        ReportContext context;
        // The project is opened only long enough to capture roots, branding and context, and it is
        // closed before the index is opened.
        using (Project project = Project.Open(path))
        {
            roots = project.Grid.FamilyRoots();                 //   only to count a family once (reporting.md)
            branding = WorkspaceBranding.Resolve(project);
            context = ReportContext.For("Search term report", project);
        }

        using SearchIndex index = SearchIndex.Open(path);
        TermReportResult result = Studio.Search.TermReport.Run(index, terms, roots);

        // The table: a name, what it found - counted once (the search dialog's count), and by document
        // id (the report's). An id found more than once is counted once.
        int width = Math.Clamp(result.Lines.Max(l => l.Term.Length), 10, 60);
        string header = $"{"Term".PadRight(width)}  {"Documents",10}  {"Unique",8}";
        if (result.HasFamilies) header += $"  {"With family",11}";
        Console.WriteLine(header);
        foreach (TermReportLine line in result.Lines)
        {
            // A longer name keeps width - 1 characters followed by "...".
            string name = line.Term.Length > width ? line.Term[..(width - 1)] + "..." : line.Term.PadRight(width);
            // A term that couldn't be run prints its problem instead of counts.
            if (line.Problem is not null) { Console.WriteLine($"{name}  {line.Problem}"); continue; }
            string row = $"{name}  {line.Documents,10:N0}  {line.Unique,8:N0}";
            if (result.HasFamilies) row += $"  {line.WithFamily,11:N0}";
            Console.WriteLine(row);
        }
        // The "Any term" row leaves the Unique column blank.
        string all = $"{"Any term".PadRight(width)}  {result.AnyTerm,10:N0}  {"",8}";
        if (result.HasFamilies) all += $"  {result.AnyTermWithFamily,11:N0}";
        Console.WriteLine(all);
        Console.WriteLine($"{result.Searched:N0} documents searched.");

        // A report file only when --out names one.
        string? report = o.Value("out");
        if (report is not null)
        {
            TermReportWriter.Write(result, report, branding, context);
            Console.WriteLine("Report saved to " + Path.GetFullPath(report));
        }
        // Exit code is 1 if any term had a problem, after the table and any report file have still
        // been produced.
        return result.Lines.Any(l => l.Problem is not null) ? 1 : 0;
    }

    private static string ProjectPath(Options o)
    {
        string path = o.Positional(0, "project file");
        // For example, "case" becomes "case.begwb" before it is made absolute.
        if (!Path.HasExtension(path)) path += ".begwb";
        return Path.GetFullPath(path);
    }

    /// <summary>Adds the project's documents to its index - building it first time (CLI.md, search.md).</summary>
    private static void BringUpToDate(string projectPath, Options o)
    {
        // --no-update skips updating only when an index exists. Without one, the index is still
        // built.
        if (o.Flag("no-update") && SearchIndex.Exists(projectPath)) return;

        bool rebuild = o.Flag("rebuild");
        // "first" means a full build, either forced or because there is no index yet. Only then
        // are the heading and the running count shown.
        bool first = rebuild || !SearchIndex.Exists(projectPath);
        if (first) Console.WriteLine("Indexing the documents' text...");

        var progress = new ConsoleProgress(p =>
        {
            // The count rewrites one line with \r. It is suppressed when output is redirected, so
            // scripts see no carriage-return updates.
            if (first && !Console.IsOutputRedirected)
                Console.Write($"\r  {p.Done:N0} of {p.Total:N0} documents");
        });
        IndexUpdateResult result = SearchIndex.Update(projectPath, progress, rebuild: rebuild);
        // Ends the progress line so the next output starts on a fresh line.
        if (first && !Console.IsOutputRedirected) Console.WriteLine();
        // A summary is printed only when something was indexed, removed or found missing text.
        if (result.Indexed > 0 || result.Removed > 0 || result.MissingText > 0)
            Console.WriteLine($"Index: {result.Describe()} ({result.Took.TotalSeconds:N1} s)");
    }

    /// <summary>A search that can't be run: the reason, and where - aligned under the query (search.md).</summary>
    private static int Problem(string query, SearchSyntaxException ex)
    {
        Console.Error.WriteLine("The search can't be run: " + ex.Message);
        Console.Error.WriteLine("  " + query);
        // Spaces run to Position but never past the query's end, and there is always at least one
        // caret. With a query of length 10, Position 7 and Length 5, this prints 7 spaces and 3
        // carets. A Position of 12 prints 10 spaces and 1 caret.
        Console.Error.WriteLine("  " + new string(' ', Math.Min(ex.Position, query.Length))
                                       + new string('^', Math.Max(1, Math.Min(ex.Length, Math.Max(1, query.Length - ex.Position)))));
        return 1;
    }

    private sealed class ConsoleProgress(Action<IndexProgress> show) : IProgress<IndexProgress>
    {
        /// <summary>
        /// Locking the instance serialises calls to show, so reports from more than one thread
        /// don't interleave their console writes.
        /// </summary>
        public void Report(IndexProgress value) { lock (this) show(value); }
    }
}
