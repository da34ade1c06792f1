// Part of the Relativity stand-in (stubs/Relativity): Import Service jobs. A job takes its settings and its load file,
// and when it is ended reads the load file where it lies — a delimited data file (þ quotes, ASCII 20 columns) or an
// Opticon image file — and adds or overlays the workspace's documents, keeping each turned-down row as an item error.
using System.Collections.Specialized;
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

namespace Stubs.Relativity;

public sealed partial class RelativityServer
{
    private sealed class ImportJob
    {
        public JsonNode? Settings;
        public Dictionary<string, (JsonNode Source, string State, List<JsonObject> Errors, List<JsonObject> JobErrors)> Sources = new(StringComparer.OrdinalIgnoreCase);
        public bool Begun;
    }

    private readonly Dictionary<string, ImportJob> _jobs = new(StringComparer.OrdinalIgnoreCase);

    private static Reply Success(JsonNode? value = null) => Reply.Json(new JsonObject { ["IsSuccess"] = true, ["Value"] = value });
    private static Reply Failure(string message, string code) => Reply.Json(new JsonObject { ["IsSuccess"] = false, ["ErrorMessage"] = message, ["ErrorCode"] = code });

    private Reply Import(StubWorkspace workspace, string method, string[] rest, NameValueCollection query, JsonNode? body)
    {
        if (rest.Length < 2 || rest[0] != "import-jobs") return Reply.Error(HttpStatusCode.NotFound, "The Import Service has no such address.");
        var jobId = rest[1];
        if (rest.Length == 2)
        {
            if (_jobs.ContainsKey(jobId)) return Failure($"There's already an import job {jobId}.", "J.CR.0001");
            _jobs[jobId] = new ImportJob();
            return Success();
        }
        if (!_jobs.TryGetValue(jobId, out var job)) return Failure($"There's no import job {jobId}.", "J.GET.0001");
        switch (rest[2])
        {
            case "documents-configurations":
                job.Settings = body?["importSettings"]?.DeepClone();
                return Success();
            case "sources" when rest.Length == 4 && method == "POST":
                job.Sources[rest[3]] = (body?["dataSourceSettings"]?.DeepClone() ?? new JsonObject(), "New", [], []);
                return Success();
            case "begin":
                if (job.Settings is null || job.Sources.Count == 0) return Failure("The job has no settings or no data source.", "J.BEG.0001");
                job.Begun = true;
                return Success();
            case "end":
                if (!job.Begun) return Failure("The job hasn't begun.", "J.END.0001");
                // Each source is loaded at once, inside the end call, so its details show a final
                // state as soon as end returns; the real Import Service loads sources in the
                // background, and their state has to be polled.
                foreach (var id in job.Sources.Keys.ToList()) job.Sources[id] = Run(workspace, job.Settings!, job.Sources[id].Source);
                return Success();
            case "cancel":
                foreach (var id in job.Sources.Keys.ToList()) if (job.Sources[id].State == "New") job.Sources[id] = job.Sources[id] with { State = "Canceled" };
                return Success();
            case "sources" when rest.Length == 5:
                if (!job.Sources.TryGetValue(rest[3], out var source)) return Failure($"There's no data source {rest[3]}.", "S.GET.0001");
                if (rest[4] == "details")
                    return Success(new JsonObject { ["State"] = source.State, ["JobLevelErrors"] = new JsonArray([.. source.JobErrors.Select(e => e.DeepClone())]) });
                var start = int.Parse(query["start"] ?? "0", CultureInfo.InvariantCulture);
                var length = int.Parse(query["length"] ?? "200", CultureInfo.InvariantCulture);
                return Success(new JsonObject
                {
                    ["Errors"] = new JsonArray([.. source.Errors.Skip(start).Take(length).Select(e => e.DeepClone())]),
                    ["TotalCount"] = source.Errors.Count,
                });
        }
        return Reply.Error(HttpStatusCode.NotFound, "The Import Service has no such address.");
    }

    private static JsonObject ItemError(long line, string message)
        => new() { ["LineNumber"] = line, ["ErrorDetails"] = new JsonArray(new JsonObject { ["ErrorMessage"] = message }) };

    /// <summary>Loads one data source into the workspace.</summary>
    private (JsonNode, string, List<JsonObject>, List<JsonObject>) Run(StubWorkspace workspace, JsonNode settings, JsonNode source)
    {
        var errors = new List<JsonObject>();
        var path = Local(source["Path"]?.GetValue<string>() ?? "", null);
        if (!File.Exists(path))
            return (source, "Failed", errors, [new JsonObject { ["ErrorMessage"] = $"The load file {path} can't be found." }]);
        var folder = Path.GetDirectoryName(path)!;
        var overlay = settings["Overlay"];
        var mode = overlay?["Mode"]?.GetValue<string>() ?? "Append";
        var keyField = overlay?["KeyField"]?.GetValue<string>() ?? workspace.Identifier?["Name"]?.GetValue<string>() ?? "Control Number";
        StubObject? Find(string key) => workspace.Documents.FirstOrDefault(d => d.Texts(keyField).Any(t => t.Equals(key, StringComparison.OrdinalIgnoreCase)));

        if (source["Type"]?.GetValue<int>() == 1)
        {
            // Opticon: page id, volume, image path, document break, box, folder, page count.
            var image = settings["Image"];
            var productionId = image?["ProductionID"]?.GetValue<int?>();
            var lines = File.ReadAllLines(path, Encoding.UTF8);
            for (var i = 0; i < lines.Length; i++)
            {
                var cells = lines[i].Split(',');
                if (cells.Length < 4 || cells[3].Trim() != "Y") continue;
                var pages = new List<(string Path, int Line)> { (cells[2], i + 1) };
                for (var j = i + 1; j < lines.Length && lines[j].Split(',') is { Length: >= 4 } next && next[3].Trim() != "Y"; j++) pages.Add((next[2], j + 1));
                var document = Find(cells[0].Trim());
                if (document is null) { errors.Add(ItemError(i + 1, $"No document has “{cells[0].Trim()}” as its {keyField}, so its images have nowhere to go.")); continue; }
                var missing = pages.FirstOrDefault(p => !File.Exists(Local(p.Path, folder)));
                if (missing.Path is not null) { errors.Add(ItemError(missing.Line, $"The image {missing.Path} can't be found.")); continue; }
                var kind = productionId is null ? "OriginalImage" : "ProducedImage";
                document.Files.RemoveAll(f => f.FileType == kind && f.ProductionId == productionId);
                for (var p = 0; p < pages.Count; p++)
                    workspace.AddFile(document, kind, Path.GetFileName(Local(pages[p].Path, folder)), File.ReadAllBytes(Local(pages[p].Path, folder)), p, productionId);
            }
            return (source, errors.Count > 0 ? "CompletedWithItemErrors" : "Completed", errors, []);
        }

        var encoding = Encoding.GetEncoding(source["Encoding"]?.GetValue<string>() ?? "utf-8");
        var rows = Delimited(File.ReadAllText(path, encoding), source["ColumnDelimiter"]?.GetValue<string>()?[0] ?? '\u0014',
            source["QuoteDelimiter"]?.GetValue<string>()?[0] ?? 'þ', source["NewLineDelimiter"]?.GetValue<string>()?[0] ?? '®');
        var first = source["FirstLineContainsColumnNames"]?.GetValue<bool>() == true ? 1 : 0;
        var mappings = (settings["Fields"]?["FieldMappings"] as JsonArray ?? []).Select(m => (Column: m!["ColumnIndex"]!.GetValue<int>(),
            Field: workspace.FieldNamed(m["Field"]!.GetValue<string>()), Name: m["Field"]!.GetValue<string>(), IsPath: m["ContainsFilePath"]?.GetValue<bool>() == true,
            Encoding: m["Encoding"]?.GetValue<string>())).ToList();
        if (mappings.FirstOrDefault(m => m.Field is null) is { Name: not null } unknown && unknown.Field is null)
            return (source, "InvalidConfiguration", errors, [new JsonObject { ["ErrorMessage"] = $"The workspace has no field “{unknown.Name}”." }]);
        var keyColumn = mappings.FirstOrDefault(m => m.Name.Equals(keyField, StringComparison.OrdinalIgnoreCase)).Field is null ? -1
            : mappings.First(m => m.Name.Equals(keyField, StringComparison.OrdinalIgnoreCase)).Column;
        if (keyColumn < 0)
            return (source, "InvalidConfiguration", errors, [new JsonObject { ["ErrorMessage"] = $"No column goes into “{keyField}”, which the documents are matched on." }]);
        var nativeColumn = settings["Native"]?["FilePathColumnIndex"]?.GetValue<int?>();
        var folderColumn = settings["Folder"]?["FolderPathColumnIndex"]?.GetValue<int?>();
        var rootFolder = settings["Folder"]?["RootFolderID"]?.GetValue<int?>() ?? workspace.Root.Id;

        for (var r = first; r < rows.Count; r++)
        {
            var cells = rows[r];
            var line = r + 1;
            string Cell(int column) => column < cells.Count ? cells[column] : "";
            var key = Cell(keyColumn).Trim();
            if (key.Length == 0) { errors.Add(ItemError(line, $"The row has no {keyField}.")); continue; }
            var document = Find(key);
            if (document is not null && mode == "Append") { errors.Add(ItemError(line, $"A document with {keyField} “{key}” is already in the workspace.")); continue; }
            if (document is null && mode == "Overlay") { errors.Add(ItemError(line, $"No document with {keyField} “{key}” is in the workspace to overlay.")); continue; }

            var values = new List<(string Field, JsonNode? Value)>();
            string? problem = null;
            foreach (var m in mappings)
            {
                var text = Cell(m.Column);
                if (m.IsPath && text.Length > 0)
                {
                    var textPath = Local(text, folder);
                    if (!File.Exists(textPath)) { problem = $"The text file {text} can't be found."; break; }
                    text = File.ReadAllText(textPath, m.Encoding is { Length: > 0 } name ? Encoding.GetEncoding(name) : Encoding.UTF8);
                }
                values.Add((m.Name, workspace.FromText(m.Field!, text, out var refused)));
                if (refused is not null) { problem = $"{m.Name}: {refused}"; break; }
            }
            string? nativePath = nativeColumn is { } n && Cell(n).Length > 0 ? Local(Cell(n), folder) : null;
            if (problem is null && nativePath is not null && !File.Exists(nativePath)) problem = $"The native file {Cell(nativeColumn!.Value)} can't be found.";
            if (problem is not null) { errors.Add(ItemError(line, problem)); continue; }

            document ??= workspace.AddDocument(new Dictionary<string, string>());
            foreach (var (field, value) in values) document[field] = value;
            if (folderColumn is { } f && Cell(f).Trim() is { Length: > 0 } folderPath)
            {
                var at = rootFolder;
                foreach (var part in folderPath.Split('\\', '/').Where(p => p.Trim().Length > 0)) at = workspace.Subfolder(at, part).Id;
                document["Folder"] = new JsonObject { ["ArtifactID"] = at };
            }
            if (nativePath is not null)
            {
                document.Files.RemoveAll(x => x.FileType == "Native");
                workspace.AddFile(document, "Native", Path.GetFileName(nativePath), File.ReadAllBytes(nativePath), 0);
            }
        }
        return (source, errors.Count > 0 ? "CompletedWithItemErrors" : "Completed", errors, []);
    }

    /// <summary>A path from a load file, here: a relative one is under the load file's folder, and \ separates.</summary>
    private static string Local(string path, string? folder)
    {
        var local = Path.DirectorySeparatorChar == '/' ? path.Replace('\\', '/') : path;
        return folder is null || Path.IsPathRooted(local) ? local : Path.Combine(folder, local);
    }

    /// <summary>The rows of a delimited file: columns split on the delimiter outside quotes, the newline stand-in turned back.</summary>
    private static List<List<string>> Delimited(string text, char column, char quote, char newline)
    {
        var rows = new List<List<string>>();
        var row = new List<string>();
        var cell = new StringBuilder();
        var quoted = false;
        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            if (c == quote) { quoted = !quoted; continue; }
            if (!quoted && c == column) { row.Add(cell.ToString()); cell.Clear(); continue; }
            if (!quoted && c is '\r' or '\n')
            {
                if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
                row.Add(cell.ToString()); cell.Clear();
                rows.Add(row); row = [];
                continue;
            }
            cell.Append(c == newline ? '\n' : c);
        }
        if (cell.Length > 0 || row.Count > 0) { row.Add(cell.ToString()); rows.Add(row); }
        return rows;
    }
}
