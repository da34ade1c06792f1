using Studio.Core.Reporting;
using Studio.Core.Sets;
using Studio.Core.Storage;
using Studio.Imaging.Binders;
using Studio.Natives.Imaging;

namespace Studio.Cli;

/// <summary>
/// Making a trial binder: a folder of the documents in tabs, with an index that links to each one.
/// </summary>
internal static class BinderCommands
{
    private const int Ok = 0, Problems = 3;

    /// <summary>
    /// Builds (or, with --check, only lists) the binder whose tabs are given by --tab "name=documents".
    /// Serious findings stop it with exit 3 before anything is written.
    /// </summary>
    public static int Run(Options o)
    {
        string path = o.Positional(0, "project file");
        // A path with no extension gets ".begwb", as for the other commands.
        if (!Path.HasExtension(path)) path += ".begwb";
        string folder = Path.GetFullPath(o.Value("out") ?? throw new UsageException("Give the binder's folder with --out."));
        if (!o.Values("tab").Any()) throw new UsageException("Give at least one --tab \"<name>=<documents>\".");
        string form = o.Value("form")?.ToLowerInvariant() switch
        {
            null or "pdf" => "PDF",
            "native" => "Native",
            "both" => "PDF and native",
            var other => throw new UsageException($"--form is pdf, native or both (not “{other}”)."),
        };
        if (o.Value("password") is not null && !o.Flag("zip")) throw new UsageException("--password goes with --zip.");

        using Project project = Project.Open(path);
        var tabs = o.Values("tab").Select(t => Tab(t, project)).ToList();

        using var imager = o.Flag("image-natives") ? new NativeImager(new NativeImagingOptions()) : null;
        var plan = new BinderPlan
        {
            Name = o.Value("name") ?? Path.GetFileName(folder.TrimEnd(Path.DirectorySeparatorChar)),
            Folder = folder,
            Tabs = tabs,
            Form = form,
            RedactionLayer = o.Value("layer") ?? "Every layer",
            Exhibits = !o.Flag("no-exhibits"),
            NumberExhibits = o.Flag("number"),
            ExhibitPrefix = o.Value("prefix") ?? "PX-",
            CombinedPdf = o.Flag("combined"),
            PdfIndex = !o.Flag("no-pdf-index"),
            HtmlIndex = !o.Flag("no-html-index"),
            Searchable = !o.Flag("no-ocr"),
            Zip = o.Flag("zip"),
            ZipPassword = o.Value("password"),
            Branding = o.Flag("no-branding") ? ReportBranding.None : WorkspaceBranding.Resolve(project),
            Context = ReportContext.For(o.Value("name") ?? "Trial binder", project),
            ImageNative = imager == null ? null : (native, into, cancel) => imager.Image(native,
                n => Path.Combine(into, n.ToString("D4", System.Globalization.CultureInfo.InvariantCulture)), cancel).Pages.Select(p => p.Path).ToList(),
        };

        if (o.Flag("check"))
        {
            BinderCheck check = TrialBinder.Check(project, plan);
            foreach (BinderEntry e in check.Entries)
                Console.WriteLine($"  {e.Tab}: {(e.Exhibit.Length > 0 ? e.Exhibit + " " : "")}{e.DocId}  {e.Form}{(e.FormNote.Length > 0 ? " (" + e.FormNote + ")" : "")}");
            Console.WriteLine($"  {check.Entries.Count:N0} document{(check.Entries.Count == 1 ? "" : "s")} would go in.");
            if (BinderManifest.Read(folder) is not null)
            {
                BinderChanges changes = TrialBinder.Changes(project, plan);
                Console.WriteLine($"  Since the last build: {changes.Added.Count:N0} added, {changes.Changed.Count:N0} changed, {changes.Removed.Count:N0} taken out, {changes.Unchanged:N0} the same.");
            }
            return Findings(check.Findings) ? Problems : Ok;
        }

        BinderCheck before = TrialBinder.Check(project, plan);
        if (Findings(before.Findings)) return Problems;

        var progress = Console.IsOutputRedirected ? null : new Progress<(int Done, int Total, string Note)>(p =>
            Console.Write($"\r  Binder: {(p.Total > 0 ? $"{p.Note} ({Math.Min(p.Done + 1, p.Total):N0} of {p.Total:N0})" : p.Note),-70}"));
        using var stop = new CancellationTokenSource();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Cancel(); };
        BinderResult result;
        try { result = TrialBinder.Run(project, plan, progress, stop.Token); }
        catch (OperationCanceledException) { Console.WriteLine(); Console.Error.WriteLine("Stopped. The binder is part made; run it again to finish it."); return 1; }
        if (!Console.IsOutputRedirected) Console.Write("\r" + new string(' ', 90) + "\r");

        Console.WriteLine($"  Trial binder in {result.Folder}: {result.Documents:N0} documents, {result.Pdfs:N0} PDFs, {result.Natives:N0} natives, {result.Redacted:N0} redacted.");
        Console.WriteLine($"  {result.Made:N0} made, {result.Kept:N0} already up to date, {result.Removed:N0} taken out.");
        if (result.Numbered > 0) Console.WriteLine($"  {result.Numbered:N0} documents got new exhibit numbers.");
        if (result.HtmlIndex.Length > 0) Console.WriteLine("  Index: " + result.HtmlIndex);
        if (result.Zip.Length > 0) Console.WriteLine("  Zip: " + result.Zip);
        foreach (string line in result.Errors.Concat(result.Notes)) Console.WriteLine("    " + line);
        return result.Errors.Count > 0 ? Problems : Ok;
    }

    /// <summary>Prints the findings; true when one of them stops the binder.</summary>
    private static bool Findings(List<BinderFinding> findings)
    {
        foreach (BinderFinding f in findings)
            Console.WriteLine($"  {(f.Serious ? "Problem" : "Note")}: {f.Problem} {f.Fix}");
        return findings.Any(f => f.Serious);
    }

    /// <summary>
    /// One --tab: "name=search:&lt;saved search&gt;", "folder:&lt;A\B&gt;", "field:&lt;Field&gt;=&lt;value&gt;" or
    /// "docs:&lt;ID1,ID2&gt;", whose DocIDs must each be in the project.
    /// </summary>
    private static BinderTab Tab(string text, Project project)
    {
        int at = text.IndexOf('=');
        string name = at > 0 ? text[..at].Trim() : throw new UsageException($"--tab takes \"<name>=<documents>\" (not “{text}”).");
        string documents = text[(at + 1)..].Trim();
        int colon = documents.IndexOf(':');
        string kind = colon > 0 ? documents[..colon].Trim().ToLowerInvariant() : "";
        string rest = colon > 0 ? documents[(colon + 1)..].Trim() : "";
        return kind switch
        {
            "search" => new BinderTab { Name = name, Documents = BinderTab.SearchDocuments(rest) },
            "folder" => new BinderTab { Name = name, Documents = BinderTab.FolderDocuments(rest) },
            "field" when rest.IndexOf('=') is > 0 and var eq => new BinderTab { Name = name, Documents = BinderTab.FieldDocuments(rest[..eq].Trim(), rest[(eq + 1)..].Trim()) },
            "docs" => new BinderTab
            {
                Name = name, Documents = BinderTab.Checked,
                RowIds = [.. rest.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                    .Select(id => (project.Documents.Find(id) ?? throw new UsageException($"There's no document {id} in the project.")).RowId)],
            },
            _ => throw new UsageException($"A tab's documents are search:<saved search>, folder:<A\\B>, field:<Field>=<value> or docs:<ID1,ID2> (not “{documents}”)."),
        };
    }
}
