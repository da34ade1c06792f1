// Stand-in for a Relativity instance's REST API, which can't be had here: a small HTTP server on 127.0.0.1 that keeps
// its own workspaces (fields, choices, documents and their files, saved searches, productions, folders) and answers the
// calls the app's client makes — the sign-in token, Object Manager query/export/update/long text, the Folder Manager,
// the document file service and Import Service jobs. An import job reads the load files it is pointed at and adds or
// overlays the documents and their images.
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;

namespace Stubs.Relativity;

public sealed partial class RelativityServer : IDisposable
{
    private const string LongTextToken = "#KCURA99DF2F0FEB88420388879F1282A55760#";
    private static readonly Dictionary<int, string> TypeNames = new() { [7] = "Choice", [10] = "Document", [14] = "Field", [15] = "Search", [25] = "ObjectType" };

    private readonly object _gate = new();
    private readonly Dictionary<string, string> _clients = new(StringComparer.Ordinal);
    /// <summary>
    /// Tokens stay valid for the whole life of the server. The expires_in of 3600 that Token hands
    /// out is never enforced here, whereas a Relativity bearer token stops working once that time
    /// has passed.
    /// </summary>
    private readonly HashSet<string> _tokens = new(StringComparer.Ordinal);
    private readonly Dictionary<string, (StubWorkspace Workspace, List<StubObject> Rows, List<string> Fields, int Next)> _exports = new();
    private HttpListener? _listener;
    private int _nextId = 1_000_001;

    public List<StubWorkspace> Workspaces { get; } = [];

    /// <summary>Long text longer than this comes back from an export as Relativity's placeholder, to be streamed.</summary>
    public int LongTextLimit { get; set; } = 100_000;

    /// <summary>The address the server answers on, once started.</summary>
    public Uri? Address { get; private set; }

    internal int NewId() => _nextId++;

    public void AddClient(string clientId, string secret) { lock (_gate) _clients[clientId] = secret; }

    public StubWorkspace AddWorkspace(string name)
    {
        lock (_gate)
        {
            var workspace = new StubWorkspace(this, NewId(), name);
            Workspaces.Add(workspace);
            return workspace;
        }
    }

    /// <summary>Starts answering on 127.0.0.1, on the given port or a free one.</summary>
    public Uri Start(int port = 0)
    {
        if (port == 0)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }
        Address = new Uri($"http://127.0.0.1:{port}/");
        _listener = new HttpListener();
        _listener.Prefixes.Add(Address.ToString());
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); }
                catch (Exception) when (!_listener.IsListening) { return; }
                catch (HttpListenerException) { return; }
                catch (ObjectDisposedException) { return; }
                _ = Task.Run(() => Answer(context));
            }
        });
        return Address;
    }

    public void Dispose()
    {
        if (_listener is { IsListening: true }) _listener.Stop();
        _listener?.Close();
    }

    private sealed class Reply(HttpStatusCode status, byte[] body, string type)
    {
        public HttpStatusCode Status { get; } = status;
        public byte[] Body { get; } = body;
        public string Type { get; } = type;
        public static Reply Json(JsonNode? node, HttpStatusCode status = HttpStatusCode.OK)
            => new(status, Encoding.UTF8.GetBytes(node?.ToJsonString() ?? "null"), "application/json; charset=utf-8");
        public static Reply Text(string text) => new(HttpStatusCode.OK, Encoding.UTF8.GetBytes(text), "text/plain; charset=utf-8");
        public static Reply Error(HttpStatusCode status, string message) => Json(new JsonObject { ["Message"] = message }, status);
    }

    private void Answer(HttpListenerContext context)
    {
        Reply reply;
        try
        {
            var request = context.Request;
            using var reader = new StreamReader(request.InputStream, Encoding.UTF8);
            var body = reader.ReadToEnd();
            lock (_gate) reply = Route(request, request.Url!.AbsolutePath, body);
        }
        catch (FormatException ex) { reply = Reply.Error(HttpStatusCode.BadRequest, ex.Message); }
        catch (KeyNotFoundException ex) { reply = Reply.Error(HttpStatusCode.NotFound, ex.Message); }
        catch (Exception ex) { reply = Reply.Error(HttpStatusCode.InternalServerError, ex.GetType().Name + ": " + ex.Message); }
        try
        {
            context.Response.StatusCode = (int)reply.Status;
            context.Response.ContentType = reply.Type;
            context.Response.ContentLength64 = reply.Body.Length;
            context.Response.OutputStream.Write(reply.Body);
            context.Response.Close();
        }
        catch (HttpListenerException) { }
    }

    private Reply Route(HttpListenerRequest request, string path, string body)
    {
        if (path.Equals("/Relativity/Identity/connect/token", StringComparison.OrdinalIgnoreCase)) return Token(body);
        if (path.Equals("/stub/state", StringComparison.OrdinalIgnoreCase)) return Reply.Json(State());

        if (request.Headers["X-CSRF-Header"] is null)
            return Reply.Error(HttpStatusCode.BadRequest, "The request has no X-CSRF-Header.");
        var authorization = request.Headers["Authorization"] ?? "";
        if (!authorization.StartsWith("Bearer ", StringComparison.Ordinal) || !_tokens.Contains(authorization[7..]))
            return Reply.Error(HttpStatusCode.Unauthorized, "The request isn't signed in, or its token has expired.");

        var json = body.Length == 0 ? null : JsonNode.Parse(body);
        var parts = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
        const string om = "/Relativity.Rest/api/Relativity.ObjectManager/v1/workspace/";
        if (path.StartsWith(om, StringComparison.OrdinalIgnoreCase) && parts.Length == 8)
        {
            var workspaceId = int.Parse(parts[5], CultureInfo.InvariantCulture);
            return parts[7].ToLowerInvariant() switch
            {
                "queryslim" or "query" => Query(workspaceId, json!),
                "export" => Export(workspaceId, json!),
                "retrievenextresultsblockfromexport" => NextBlock(json!),
                "streamlongtext" => StreamLongText(Find(workspaceId), json!),
                "update" => Update(Find(workspaceId), json!),
                _ => Reply.Error(HttpStatusCode.NotFound, $"The Object Manager has no “{parts[7]}”."),
            };
        }
        if (path.StartsWith("/Relativity.Rest/api/Relativity.Services.Folder.IFolderModule/Folder%20Manager/", StringComparison.OrdinalIgnoreCase)
            || path.StartsWith("/Relativity.Rest/api/Relativity.Services.Folder.IFolderModule/Folder Manager/", StringComparison.OrdinalIgnoreCase))
            return Folders(parts[^1], json!);
        if (path.StartsWith("/Relativity.Rest/api/relativity-document-file/v1/workspaces/", StringComparison.OrdinalIgnoreCase))
            return DocumentFiles(Find(int.Parse(parts[5], CultureInfo.InvariantCulture)), parts[6..]);
        if (path.StartsWith("/Relativity.REST/api/import-service/v1/workspaces/", StringComparison.OrdinalIgnoreCase))
            return Import(Find(int.Parse(parts[5], CultureInfo.InvariantCulture)), request.HttpMethod, parts[6..], request.QueryString, json);
        return Reply.Error(HttpStatusCode.NotFound, $"The stand-in has no service at {path}.");
    }

    private Reply Token(string body)
    {
        var form = body.Split('&', StringSplitOptions.RemoveEmptyEntries).Select(p => p.Split('=', 2))
            .ToDictionary(p => Uri.UnescapeDataString(p[0]), p => p.Length > 1 ? Uri.UnescapeDataString(p[1].Replace('+', ' ')) : "");
        var id = form.GetValueOrDefault("client_id") ?? "";
        if (form.GetValueOrDefault("grant_type") != "client_credentials")
            return Reply.Json(new JsonObject { ["error"] = "unsupported_grant_type" }, HttpStatusCode.BadRequest);
        if (!_clients.TryGetValue(id, out var secret) || secret != form.GetValueOrDefault("client_secret"))
            return Reply.Json(new JsonObject
            {
                ["error"] = "invalid_client",
                ["error_description"] = _clients.ContainsKey(id) ? $"The secret given for the client “{id}” is wrong." : $"There's no OAuth2 client “{id}”.",
            }, HttpStatusCode.BadRequest);
        var token = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(24));
        _tokens.Add(token);
        return Reply.Json(new JsonObject { ["access_token"] = token, ["token_type"] = "Bearer", ["expires_in"] = 3600 });
    }

    internal StubWorkspace Find(int workspaceId)
        => Workspaces.FirstOrDefault(w => w.Id == workspaceId) ?? throw new KeyNotFoundException($"Workspace {workspaceId} doesn't exist.");

    // --- Object Manager ------------------------------------------------------------------------------

    /// <summary>The objects a request's objectType and condition pick, in artifact id order.</summary>
    private List<StubObject> Select(int workspaceId, JsonNode request)
    {
        // An ArtifactTypeID missing from TypeNames, such as the Custodian type's 1000050, falls
        // back to its number as text. No object carries that as its type, so such a query returns
        // nothing here, where Relativity would return that type's objects.
        var type = request["objectType"]?["ArtifactTypeID"] is { } typeId ? TypeNames.GetValueOrDefault(typeId.GetValue<int>(), typeId.ToString())
            : request["objectType"]?["Name"]?.GetValue<string>() ?? throw new FormatException("The request names no object type.");
        if (type.Equals("Saved Search", StringComparison.OrdinalIgnoreCase)) type = "Search";
        IEnumerable<StubObject> pool = workspaceId == -1
            ? type.Equals("Workspace", StringComparison.OrdinalIgnoreCase) ? Workspaces.Select(w => w.AsObject()) : []
            : Find(workspaceId).Objects.Where(o => o.Type.Equals(type, StringComparison.OrdinalIgnoreCase));
        var test = workspaceId == -1 ? Condition.Parse(request["condition"]?.GetValue<string>(), _ => _ => false)
            : Find(workspaceId).Test(request["condition"]?.GetValue<string>());
        var rows = pool.Where(test).OrderBy(o => o.Id).ToList();
        // Only the first sort is applied, and it compares the field's text ignoring case, even for
        // numbers and dates. The Object Manager applies every sort in the list, each by its
        // field's own type.
        if (request["sorts"] is JsonArray { Count: > 0 } sorts && sorts[0]?["FieldIdentifier"]?["Name"]?.GetValue<string>() is { } sortField)
        {
            rows = rows.OrderBy(o => o.Texts(sortField).FirstOrDefault() ?? "", StringComparer.OrdinalIgnoreCase).ToList();
            if (sorts[0]?["Direction"]?.GetValue<string>() == "Descending") rows.Reverse();
        }
        return rows;
    }

    private List<string> FieldNames(int workspaceId, JsonNode request)
        => (request["fields"] as JsonArray ?? []).Select(f => f?["Name"]?.GetValue<string>()
            ?? (f?["ArtifactID"] is { } id ? Find(workspaceId).FieldName(id.GetValue<int>()) : throw new FormatException("A field has neither a name nor an artifact id."))).ToList();

    private static JsonObject Row(StubObject o, List<string> fields, Func<JsonNode?, JsonNode?>? shape = null)
        => new() { ["ArtifactID"] = o.Id, ["Values"] = new JsonArray([.. fields.Select(f => (shape ?? (n => n))(o[f]?.DeepClone()))]) };

    private Reply Query(int workspaceId, JsonNode body)
    {
        var request = body["request"] ?? throw new FormatException("The query has no request.");
        var rows = Select(workspaceId, request);
        var fields = FieldNames(workspaceId, request);
        var start = Math.Max(1, body["start"]?.GetValue<int>() ?? 1);
        var length = body["length"]?.GetValue<int>() ?? 1000;
        var page = rows.Skip(start - 1).Take(length).ToList();
        return Reply.Json(new JsonObject
        {
            ["TotalCount"] = rows.Count,
            ["ResultCount"] = page.Count,
            ["CurrentStartIndex"] = start,
            ["Objects"] = new JsonArray([.. page.Select(o => (JsonNode)Row(o, fields))]),
        });
    }

    private Reply Export(int workspaceId, JsonNode body)
    {
        var request = body["queryRequest"] ?? throw new FormatException("The export has no queryRequest.");
        var rows = Select(workspaceId, request);
        var runId = Guid.NewGuid().ToString("D");
        _exports[runId] = (Find(workspaceId), rows, FieldNames(workspaceId, request), 0);
        return Reply.Json(new JsonObject { ["RunID"] = runId, ["RecordCount"] = rows.Count });
    }

    private Reply NextBlock(JsonNode body)
    {
        var runId = body["runID"]?.GetValue<string>() ?? "";
        if (!_exports.TryGetValue(runId, out var run)) throw new KeyNotFoundException($"There's no export {runId}.");
        var size = Math.Max(1, body["batchSize"]?.GetValue<int>() ?? 1000);
        var block = run.Rows.Skip(run.Next).Take(size).ToList();
        _exports[runId] = run with { Next = run.Next + block.Count };
        return Reply.Json(new JsonArray([.. block.Select(o => (JsonNode)Row(o, run.Fields,
            n => n is JsonValue v && v.TryGetValue<string>(out var s) && s.Length > LongTextLimit ? LongTextToken : n))]));
    }

    private static Reply StreamLongText(StubWorkspace workspace, JsonNode body)
    {
        var document = workspace.Get(body["exportObject"]!["ArtifactID"]!.GetValue<int>());
        var field = workspace.FieldName(body["longTextField"]!["ArtifactID"]!.GetValue<int>());
        return Reply.Text(document[field]?.GetValue<string>() ?? "");
    }

    private static Reply Update(StubWorkspace workspace, JsonNode body)
    {
        var request = body["request"] ?? throw new FormatException("The update has no request.");
        var merge = body["updateOptions"]?["UpdateBehavior"]?.GetValue<string>() == "Merge";
        var fields = (request["Fields"] as JsonArray ?? []).Select(f => workspace.Field(f!["ArtifactID"]!.GetValue<int>())).ToList();
        var updates = (request["ObjectValues"] as JsonArray ?? []).Select(u => (Document: workspace.Get(u!["ArtifactID"]!.GetValue<int>()), Values: (JsonArray)u["Values"]!)).ToList();
        // Every value is checked before any is written, so a refused batch changes nothing.
        var planned = new List<(StubObject Document, string Field, JsonNode? Value)>();
        foreach (var (document, values) in updates)
            for (var i = 0; i < fields.Count; i++)
            {
                if (workspace.Refusal(fields[i], values[i]) is { } refusal)
                    return Reply.Json(new JsonObject { ["Success"] = false, ["Message"] = refusal, ["TotalObjectsUpdated"] = 0 });
                planned.Add((document, fields[i]["Name"]!.GetValue<string>(), workspace.Stored(fields[i], values[i], merge ? document : null)));
            }
        foreach (var (document, field, value) in planned) document[field] = value;
        return Reply.Json(new JsonObject { ["Success"] = true, ["Message"] = "", ["TotalObjectsUpdated"] = updates.Count });
    }

    // --- Folder Manager -------------------------------------------------------------------------------

    private Reply Folders(string method, JsonNode body)
    {
        var workspace = Find(body["workspaceArtifactID"]!.GetValue<int>());
        JsonObject Folder(StubObject f) => new()
        {
            ["ArtifactID"] = f.Id, ["Name"] = f["Name"]?.DeepClone(),
            ["HasChildren"] = workspace.Objects.Any(o => o.Type == "Folder" && o["Parent"]?.GetValue<int>() == f.Id),
        };
        switch (method)
        {
            case "GetWorkspaceRootAsync":
                return Reply.Json(Folder(workspace.Root));
            case "GetSubfoldersAsync":
                var parent = body["artifactID"]!.GetValue<int>();
                return Reply.Json(new JsonArray([.. workspace.Objects.Where(o => o.Type == "Folder" && o["Parent"]?.GetValue<int>() == parent).Select(f => (JsonNode)Folder(f))]));
            case "CreateSingleAsync":
                var folder = body["folder"]!;
                return Reply.Json(workspace.Subfolder(folder["ParentFolder"]!["ArtifactID"]!.GetValue<int>(), folder["Name"]!.GetValue<string>()).Id);
            default:
                return Reply.Error(HttpStatusCode.NotFound, $"The Folder Manager has no “{method}”.");
        }
    }

    // --- document files -------------------------------------------------------------------------------

    private static Reply DocumentFiles(StubWorkspace workspace, string[] rest)
    {
        if (rest is ["files", var guid])
        {
            var file = workspace.Objects.SelectMany(o => o.Files).FirstOrDefault(f => f.Guid.Equals(guid, StringComparison.OrdinalIgnoreCase))
                ?? throw new KeyNotFoundException($"There's no file {guid}.");
            return new Reply(HttpStatusCode.OK, file.Content, "application/octet-stream");
        }
        if (rest is ["documents", var id, var what])
        {
            var document = workspace.Get(int.Parse(id, CultureInfo.InvariantCulture));
            if (what == "files")
                return Reply.Json(new JsonArray([.. document.Files.Select(f => (JsonNode)new JsonObject
                {
                    ["Guid"] = f.Guid, ["FileName"] = f.FileName, ["FileType"] = f.FileType, ["Order"] = f.Order,
                    ["Size"] = f.Content.Length, ["ProductionArtifactID"] = f.ProductionId,
                })]));
            if (what == "native-file")
            {
                var native = document.Files.FirstOrDefault(f => f.FileType == "Native") ?? throw new KeyNotFoundException($"Document {id} has no native file.");
                return new Reply(HttpStatusCode.OK, native.Content, "application/octet-stream");
            }
        }
        return Reply.Error(HttpStatusCode.NotFound, "The document file service has no such address.");
    }

    /// <summary>Everything the stand-in holds, for a person checking what a run did.</summary>
    public JsonObject State()
    {
        lock (_gate)
            return new JsonObject
            {
                ["Workspaces"] = new JsonArray([.. Workspaces.Select(w => (JsonNode)new JsonObject
                {
                    ["ArtifactID"] = w.Id, ["Name"] = w.Name,
                    ["Documents"] = new JsonArray([.. w.Documents.Select(d => (JsonNode)new JsonObject
                    {
                        ["ArtifactID"] = d.Id,
                        ["Values"] = new JsonObject(d.Values.Select(v => KeyValuePair.Create(v.Key, v.Value?.DeepClone()))),
                        ["Files"] = new JsonArray([.. d.Files.Select(f => (JsonNode)(f.FileType + ": " + f.FileName))]),
                    })]),
                })]),
            };
    }
}
