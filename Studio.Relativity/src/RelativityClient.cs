/*
 * Reaches one connection's Relativity REST API for Object Manager queries, exports, updates and
 * document files, with every call going through RelativityHttp. Queries share one body shape, a
 * "request" object holding objectType, fields and condition, built by Request. PageAsync adds
 * start and length to that body and posts it to queryslim. QueryAllAsync chains pages, and the
 * list methods map each QueryRow to a model record by value position, in the order the fields were
 * asked for. An export is opened by InitializeExportAsync and then read through
 * ExportRun.NextBlockAsync until it returns null.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using Studio.Relativity.Connections;
using Studio.Relativity.Http;
using Studio.Relativity.Json;

namespace Studio.Relativity;

/// <summary>
/// One connection's way into Relativity's REST API: the Object Manager's queries, exports and updates, the
/// document files, and the lists the app offers to choose from. Every call goes through <see cref="Http"/>, which
/// signs in and retries.
/// </summary>
public sealed class RelativityClient : IDisposable
{
    /// <summary>
    /// Both prefixes are followed by the workspace id from Ws and then the endpoint's own path.
    /// </summary>
    private const string ObjectManager = "/Relativity.Rest/api/Relativity.ObjectManager/v1/workspace/";
    private const string DocumentFiles = "/Relativity.Rest/api/relativity-document-file/v1/workspaces/";

    /// <summary>A client for the connection; a handler, options or clock given here replace the defaults.</summary>
    public RelativityClient(ConnectionProfile profile, RelativityClientOptions? options = null,
        HttpMessageHandler? handler = null, TimeProvider? time = null)
    {
        // Checked before anything is built, so a null profile never reaches RelativityHttp.
        ArgumentNullException.ThrowIfNull(profile);
        Profile = profile;
        Options = options ?? new RelativityClientOptions();
        Time = time ?? TimeProvider.System;
        // Built last because it takes the Options and Time already resolved from their defaults,
        // so the client and its HTTP layer share the same instances.
        Http = new RelativityHttp(profile, handler, Options, Time);
    }

    public ConnectionProfile Profile { get; }
    public RelativityPlatform Platform => Profile.Platform;
    public RelativityClientOptions Options { get; }
    public TimeProvider Time { get; }
    internal RelativityHttp Http { get; }

    /// <summary>
    /// The client owns only Http; disposing releases it and ends every later call.
    /// </summary>
    public void Dispose() => Http.Dispose();

    // --- the pieces of a request ------------------------------------------------------------------

    /// <summary>A workspace id as it goes into a path.</summary>
    public static string Ws(int workspaceId) => workspaceId.ToString(CultureInfo.InvariantCulture);
    /// <summary>
    /// Each helper returns a new node on every call, because a System.Text.Json node can belong to
    /// only one parent.
    /// </summary>
    public static JsonObject TypeById(int artifactTypeId) => new() { ["ArtifactTypeID"] = artifactTypeId };
    public static JsonObject TypeByName(string name) => new() { ["Name"] = name };
    public static JsonObject ById(int artifactId) => new() { ["ArtifactID"] = artifactId };
    public static JsonObject ByName(string name) => new() { ["Name"] = name };

    /// <summary>One object a query or an export gave back: its artifact id and the asked-for fields' values, in order.</summary>
    public sealed class QueryRow(int artifactId, JsonArray values)
    {
        public int ArtifactId { get; } = artifactId;
        /// <summary>
        /// An index past the values gives null rather than an exception, so a mapper's `?? ""`
        /// covers a short row.
        /// </summary>
        public JsonNode? Value(int index) => index >= 0 && index < values.Count ? values[index] : null;
    }

    /// <summary>An export Relativity holds open, read a block at a time.</summary>
    public sealed class ExportRun
    {
        private readonly RelativityClient _client;
        private readonly int _workspaceId;
        /// <summary>
        /// Kept so that every block request reports the same action in its error message.
        /// </summary>
        private readonly string _action;

        internal ExportRun(RelativityClient client, int workspaceId, string runId, long recordCount, string action)
        {
            _client = client;
            _workspaceId = workspaceId;
            RunId = runId;
            RecordCount = recordCount;
            _action = action;
        }

        public string RunId { get; }
        /// <summary>
        /// The count the export answer gave when it opened, or 0 when that answer had none.
        /// </summary>
        public long RecordCount { get; }

        /// <summary>The next block of rows, or null once the export has given them all.</summary>
        public async Task<List<QueryRow>?> NextBlockAsync(int batchSize, CancellationToken cancel)
        {
            // Asks for up to batchSize more rows of the same run; an answer that isn't a JSON
            // array yields no rows.
            var json = await _client.Http.PostJsonAsync(ObjectManager + Ws(_workspaceId) + "/object/retrieveNextResultsBlockFromExport",
                new JsonObject { ["runID"] = RunId, ["batchSize"] = batchSize }, _action, cancel).ConfigureAwait(false);
            var rows = Rows(json as JsonArray);
            // An empty block signals the end, so a caller keeps reading until it gets null.
            return rows.Count == 0 ? null : rows;
        }
    }

    // --- signing in -------------------------------------------------------------------------------

    /// <summary>Signs in and counts the workspaces the connection can see; never throws for a refusal.</summary>
    public async Task<ConnectionTestResult> TestConnectionAsync(CancellationToken cancel = default)
    {
        try
        {
            // Signs in first so that a sign-in refusal surfaces before the workspace query runs.
            await Http.Tokens.EnsureSignedInAsync(cancel).ConfigureAwait(false);
            var workspaces = await ListWorkspacesAsync(cancel).ConfigureAwait(false);
            return new ConnectionTestResult(true, $"Signed in to {Http.Host}. This connection can see {Plural.Of(workspaces.Count, "workspace")}.");
        }
        catch (RelativityException ex)
        {
            // Only RelativityException and HttpRequestException become a failed result;
            // cancellation and any other exception still propagate.
            return new ConnectionTestResult(false, ex.Message, ex.Detail);
        }
        catch (HttpRequestException ex)
        {
            return new ConnectionTestResult(false, $"Couldn't reach Relativity at {Profile.BaseUrl}. Check the address and your network.", ex.Message);
        }
    }

    // --- lists --------------------------------------------------------------------------------------

    public async Task<IReadOnlyList<RelativityWorkspace>> ListWorkspacesAsync(CancellationToken cancel = default)
        => (await QueryAllAsync(-1, TypeByName("Workspace"), [ByName("Name")], null, "list the workspaces", cancel).ConfigureAwait(false))
            .Select(r => new RelativityWorkspace(r.ArtifactId, ObjectValues.String(r.Value(0)) ?? ""))
            .OrderBy(w => w.Name, StringComparer.OrdinalIgnoreCase).ToList();

    /// <summary>The fields of the workspace's documents.</summary>
    public Task<IReadOnlyList<RelativityField>> ListDocumentFieldsAsync(int workspaceId, CancellationToken cancel = default)
        => ListFieldsAsync(workspaceId, Core.Ops.ArtifactType.Document, cancel);

    /// <summary>The fields of one object type of the workspace, sorted by name.</summary>
    public async Task<IReadOnlyList<RelativityField>> ListFieldsAsync(int workspaceId, int artifactTypeId, CancellationToken cancel = default)
        => (await QueryAllAsync(workspaceId, TypeById(14), [ByName("Name"), ByName("Field Type"), ByName("Is Identifier"), ByName("Length")],
                "'Object Type Artifact Type ID' == " + artifactTypeId.ToString(CultureInfo.InvariantCulture), "list the fields", cancel).ConfigureAwait(false))
            .Select(r => new RelativityField(r.ArtifactId, ObjectValues.String(r.Value(0)) ?? "", RelativityFieldTypes.Parse(ObjectValues.String(r.Value(1))),
                ObjectValues.Bool(r.Value(2)) == true, ObjectValues.Long(r.Value(3)) is { } length and > 0 and <= int.MaxValue ? (int)length : null))
            .OrderBy(f => f.Name, StringComparer.OrdinalIgnoreCase).ToList();

    /// <summary>A choice field's choices, or null when Relativity wouldn't list them.</summary>
    public async Task<IReadOnlyList<RelativityChoice>?> ListChoicesAsync(int workspaceId, RelativityField field, CancellationToken cancel = default)
    {
        try
        {
            // Filters the choices by the field's artifact id and keeps them in the order the
            // server gave.
            return (await QueryAllAsync(workspaceId, TypeById(7), [ByName("Name")],
                    "'Field' == OBJECT " + field.ArtifactId.ToString(CultureInfo.InvariantCulture), "list the choices of " + field.Name, cancel).ConfigureAwait(false))
                .Select(r => new RelativityChoice(r.ArtifactId, ObjectValues.String(r.Value(0)) ?? "")).ToList();
        }
        catch (RelativityException ex) when (ex.Status is not System.Net.HttpStatusCode.Unauthorized)
        {
            // Any refusal but 401 gives null, so a caller can tell "wouldn't list" apart from an
            // empty list; a 401 still throws, since SendAsync has already signed in again once.
            return null;
        }
    }

    /// <summary>
    /// Sorted by name ignoring case, as the productions and workspaces lists are.
    /// </summary>
    public async Task<IReadOnlyList<RelativitySavedSearch>> ListSavedSearchesAsync(int workspaceId, CancellationToken cancel = default)
        => (await QueryAllAsync(workspaceId, TypeById(15), [ByName("Name")], null, "list the saved searches", cancel).ConfigureAwait(false))
            .Select(r => new RelativitySavedSearch(r.ArtifactId, ObjectValues.String(r.Value(0)) ?? ""))
            .OrderBy(s => s.Name, StringComparer.OrdinalIgnoreCase).ToList();

    public async Task<IReadOnlyList<RelativityProduction>> ListProductionsAsync(int workspaceId, CancellationToken cancel = default)
        => (await QueryAllAsync(workspaceId, TypeByName("Production"), [ByName("Name")], null, "list the productions", cancel).ConfigureAwait(false))
            .Select(r => new RelativityProduction(r.ArtifactId, ObjectValues.String(r.Value(0)) ?? ""))
            .OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase).ToList();

    /// <summary>
    /// Rows whose second value isn't a positive number within int range are dropped; the rest keep
    /// the server's order, unsorted.
    /// </summary>
    public async Task<IReadOnlyList<RelativityObjectType>> ListObjectTypesAsync(int workspaceId, CancellationToken cancel = default)
        => (await QueryAllAsync(workspaceId, TypeById(25), [ByName("Name"), ByName("Artifact Type ID")], null, "list the object types", cancel).ConfigureAwait(false))
            .Where(r => ObjectValues.Long(r.Value(1)) is > 0 and <= int.MaxValue)
            .Select(r => new RelativityObjectType((int)ObjectValues.Long(r.Value(1))!.Value, ObjectValues.String(r.Value(0)) ?? ""))
            .ToList();

    /// <summary>The artifact ids of the fields a saved search shows, in its order.</summary>
    public async Task<IReadOnlyList<int>> ReadSavedSearchFieldIdsAsync(int workspaceId, int searchId, CancellationToken cancel = default)
    {
        // Filters on the search's own artifact id, so at most the first row matters.
        var rows = await QueryAllAsync(workspaceId, TypeById(15), [ByName("Fields")],
            "'ArtifactID' == " + searchId.ToString(CultureInfo.InvariantCulture), "read the saved search's columns", cancel).ConfigureAwait(false);
        // No row, or a Fields value that isn't an array, gives an empty list; entries with no
        // artifact id are dropped by OfType<int>.
        return rows.FirstOrDefault()?.Value(0) is JsonArray fields
            ? fields.Select(ObjectValues.ArtifactId).OfType<int>().ToList()
            : [];
    }

    // --- queries and exports ---------------------------------------------------------------------

    /// <summary>One page of a query.</summary>
    public async Task<IReadOnlyList<QueryRow>> QueryAsync(int workspaceId, QueryRequest request, string action = "read from Relativity", CancellationToken cancel = default)
    {
        // Type id and name may both be set; when neither is, the object type goes out empty.
        var objectType = new JsonObject();
        if (request.ObjectType.ArtifactId is { } typeId) objectType["ArtifactTypeID"] = typeId;
        if (request.ObjectType.Name is { } typeName) objectType["Name"] = typeName;
        // A column with an artifact id is asked for by id, otherwise by name, and a null name
        // becomes "".
        var body = Request(objectType,
            request.Fields.Select(f => f.ArtifactId is { } id ? ById(id) : ByName(f.Name ?? "")).ToList(), request.Condition);
        // Sorts are always named by field name, never by id.
        body["sorts"] = new JsonArray([.. request.Sorts.Select(s => (JsonNode)new JsonObject
        {
            ["FieldIdentifier"] = ByName(s.Field),
            ["Direction"] = s.Descending ? "Descending" : "Ascending",
        })]);
        // Fetches a single page only; the total count is discarded.
        var (rows, _) = await PageAsync(workspaceId, body, request.Start, request.Length, action, cancel).ConfigureAwait(false);
        return rows;
    }

    /// <summary>Every row a query finds, read <paramref name="pageSize"/> at a time.</summary>
    public async Task<List<QueryRow>> QueryAllAsync(int workspaceId, JsonObject objectType, IReadOnlyList<JsonObject> fields,
        string? condition, string action, CancellationToken cancel = default, int pageSize = 1000)
    {
        var all = new List<QueryRow>();
        while (true)
        {
            cancel.ThrowIfCancellationRequested();
            // Start is 1-based and follows the rows already read: with a page size of 1000 and a
            // total of 2500, the pages start at 1, 1001 and 2001. A page size below 1 is raised to
            // 1, and the body is rebuilt on every pass.
            var (rows, total) = await PageAsync(workspaceId, Request(objectType, fields, condition), all.Count + 1, Math.Max(1, pageSize), action, cancel).ConfigureAwait(false);
            all.AddRange(rows);
            // An empty page also ends the loop, so a total that overstates the rows cannot loop
            // forever; a missing total (0) ends it after the first page.
            if (rows.Count == 0 || all.Count >= total) return all;
        }
    }

    /// <summary>Opens an export of every object the condition finds.</summary>
    public async Task<ExportRun> InitializeExportAsync(int workspaceId, JsonObject objectType, IReadOnlyList<JsonObject> fields,
        string? condition, string action, CancellationToken cancel = default)
    {
        // Only the inner "request" object is sent, cloned because it already belongs to the
        // wrapper; the export always starts at the first record.
        var json = await Http.PostJsonAsync(ObjectManager + Ws(workspaceId) + "/object/export",
            new JsonObject { ["queryRequest"] = Request(objectType, fields, condition)["request"]!.DeepClone(), ["start"] = 1 }, action, cancel).ConfigureAwait(false);
        var runId = ObjectValues.String(json?["RunID"]);
        // A missing or empty RunID throws, because NextBlockAsync cannot ask for blocks without
        // it.
        if (string.IsNullOrEmpty(runId))
            throw new RelativityException($"Couldn't {action}: Relativity didn't start the export.", "The export answer had no RunID.");
        return new ExportRun(this, workspaceId, runId, ObjectValues.Long(json?["RecordCount"]) ?? 0, action);
    }

    /// <summary>
    /// The object type and fields are deep-cloned, so a caller's nodes can be passed to many calls;
    /// a null condition goes out as "".
    /// </summary>
    private static JsonObject Request(JsonObject objectType, IReadOnlyList<JsonObject> fields, string? condition) => new()
    {
        ["request"] = new JsonObject
        {
            ["objectType"] = objectType.DeepClone(),
            ["fields"] = new JsonArray([.. fields.Select(f => f.DeepClone())]),
            ["condition"] = condition ?? "",
        },
    };

    private async Task<(List<QueryRow> Rows, long Total)> PageAsync(int workspaceId, JsonObject body, int start, int length, string action, CancellationToken cancel)
    {
        // Start and length sit at the top level beside "request" and overwrite any earlier values,
        // so the same body can be posted again for another page.
        body["start"] = start;
        body["length"] = length;
        var json = await Http.PostJsonAsync(ObjectManager + Ws(workspaceId) + "/object/queryslim", body, action, cancel).ConfigureAwait(false);
        // Missing Objects gives no rows, and a missing TotalCount gives 0.
        return (Rows(json?["Objects"] as JsonArray), ObjectValues.Long(json?["TotalCount"]) ?? 0);
    }

    /// <summary>
    /// Entries that aren't objects are skipped; a missing artifact id becomes 0, and missing Values
    /// becomes an empty array, so every Value call on that row returns null.
    /// </summary>
    private static List<QueryRow> Rows(JsonArray? objects)
        => (objects ?? []).OfType<JsonObject>()
            .Select(o => new QueryRow(ObjectValues.ArtifactId(o) ?? 0, o["Values"] as JsonArray ?? []))
            .ToList();

    // --- long text and files ---------------------------------------------------------------------

    /// <summary>The whole of a long text value too long to come back inline.</summary>
    public async Task<string?> StreamLongTextAsync(int workspaceId, int artifactId, int fieldId, CancellationToken cancel = default)
    {
        var body = new JsonObject { ["exportObject"] = ById(artifactId), ["longTextField"] = ById(fieldId) };
        // The message is made inside the lambda because SendAsync builds and disposes a fresh
        // request on every try.
        using var response = await Http.SendAsync(() => new HttpRequestMessage(HttpMethod.Post, Http.Url(ObjectManager + Ws(workspaceId) + "/object/streamlongtext"))
        {
            Content = RelativityHttp.JsonContent(body),
        }, authenticate: true, "read a long text value", cancel).ConfigureAwait(false);
        // SendAsync has already read the whole body, since it uses ResponseContentRead, and an
        // error answer has already thrown there, so only a success reaches this line.
        return await response.Content.ReadAsStringAsync(cancel).ConfigureAwait(false);
    }

    /// <summary>The files behind a document: its native, its images and any produced images.</summary>
    public async Task<IReadOnlyList<RelativityDocumentFile>> FileInfoAsync(int workspaceId, int artifactId, CancellationToken cancel = default)
    {
        // An answer that isn't an array gives no files; a missing text field becomes "", a missing
        // number becomes 0, and a missing production id stays null.
        var json = await Http.GetJsonAsync(DocumentFiles + Ws(workspaceId) + "/documents/" + Ws(artifactId) + "/files", "list the document's files", cancel).ConfigureAwait(false);
        return (json as JsonArray ?? []).OfType<JsonObject>().Select(f => new RelativityDocumentFile(
            ObjectValues.String(f["Guid"]) ?? "", ObjectValues.String(f["FileName"]) ?? "", ObjectValues.String(f["FileType"]) ?? "",
            (int)(ObjectValues.Long(f["Order"]) ?? 0), ObjectValues.Long(f["Size"]) ?? 0, ObjectValues.ArtifactId(f["ProductionArtifactID"]))).ToList();
    }

    public Task DownloadNativeAsync(int workspaceId, int artifactId, string path, CancellationToken cancel = default)
        => DownloadAsync(DocumentFiles + Ws(workspaceId) + "/documents/" + Ws(artifactId) + "/native-file", path, "download the native", cancel);

    /// <summary>
    /// The GUID is escaped because it goes into the path as one segment.
    /// </summary>
    public Task DownloadFileAsync(int workspaceId, string fileGuid, string path, CancellationToken cancel = default)
        => DownloadAsync(DocumentFiles + Ws(workspaceId) + "/files/" + Uri.EscapeDataString(fileGuid), path, "download the file", cancel);

    private async Task DownloadAsync(string apiPath, string path, string action, CancellationToken cancel)
    {
        // With authenticate set, an error answer throws here, before any folder or file is made.
        using var response = await Http.SendAsync(() => new HttpRequestMessage(HttpMethod.Get, Http.Url(apiPath)), authenticate: true, action, cancel).ConfigureAwait(false);
        // Creates the target folder, and any missing parents, from the full path so that a
        // relative path also works.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        // File.Create replaces any existing file at the path.
        await using var file = File.Create(path);
        await response.Content.CopyToAsync(file, cancel).ConfigureAwait(false);
    }

    // --- writing ---------------------------------------------------------------------------------

    /// <summary>
    /// Sets the same fields on many objects, each with its own values; a multiple choice field's values are merged
    /// with what is there when <paramref name="merge"/> is set. A refused batch comes back as a failure, not an error.
    /// </summary>
    public async Task<MassUpdateResult> MassUpdateAsync(int workspaceId, IReadOnlyList<int> fieldIds,
        IReadOnlyList<(int ArtifactId, JsonArray Values)> updates, bool merge, CancellationToken cancel = default)
    {
        // The Fields list is shared by every object, and each update's Values array lines up with
        // fieldIds by position. Values are deep-cloned because the caller's arrays stay attached
        // to the caller's nodes.
        var body = new JsonObject
        {
            ["request"] = new JsonObject
            {
                ["Fields"] = new JsonArray([.. fieldIds.Select(id => (JsonNode)ById(id))]),
                ["ObjectValues"] = new JsonArray([.. updates.Select(u => (JsonNode)new JsonObject { ["ArtifactID"] = u.ArtifactId, ["Values"] = u.Values.DeepClone() })]),
            },
            ["updateOptions"] = new JsonObject { ["UpdateBehavior"] = merge ? "Merge" : "Replace" },
        };
        try
        {
            var json = await Http.PostJsonAsync(ObjectManager + Ws(workspaceId) + "/object/update", body, "update the documents", cancel).ConfigureAwait(false);
            // A missing Success reads as false, and a missing TotalObjectsUpdated reads as 0.
            return new MassUpdateResult(ObjectValues.Bool(json?["Success"]) ?? false, ObjectValues.String(json?["Message"]), ObjectValues.Long(json?["TotalObjectsUpdated"]) ?? 0);
        }
        catch (RelativityException ex) when (ex.Status is not System.Net.HttpStatusCode.Unauthorized)
        {
            // Only a refusal other than 401 becomes a failed result with 0 updated; a 401 still
            // throws.
            return new MassUpdateResult(false, ex.Message, 0);
        }
    }

    /// <summary>Calls one method of a Relativity service in a workspace.</summary>
    public async Task<JsonNode> CallAsync(int workspaceId, string service, string method, JsonObject body, CancellationToken cancel = default)
    {
        // Cloned so that adding workspaceArtifactID leaves the caller's object unchanged; any
        // workspaceArtifactID already in the body is overwritten.
        var request = (JsonObject)body.DeepClone();
        request["workspaceArtifactID"] = workspaceId;
        // A null answer throws rather than returning null, which is why the return type is not
        // nullable.
        return await Http.PostJsonAsync($"/Relativity.Rest/api/{service}/{method}", request, "ask Relativity's " + service, cancel).ConfigureAwait(false)
            ?? throw new RelativityException($"Couldn't ask Relativity's {service}: it sent back nothing.");
    }
}
