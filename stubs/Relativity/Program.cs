// Starts the Relativity stand-in (stubs/Relativity) on 127.0.0.1 from a seed file, for tries by hand:
//   RelativityStandIn --port 5080 --seed seed.json
// The seed: {"clients":[{"id":"…","secret":"…"}],"workspaces":[{"name":"…","fields":[{"name":"…","type":"Fixed-Length Text",
// "identifier":true,"length":255,"choices":["…"]}],"documents":[{"values":{"Field":"text"},"native":"path","images":["path"]}],
// "searches":[{"name":"…","condition":"…","fields":["…"]}],"productions":[{"name":"…","documents":[{"identifier":"…","begin":"…","end":"…","redacted":false}]}]}]}
// GET /stub/state shows what the workspaces hold.
using System.Text.Json.Nodes;
using Stubs.Relativity;

// Reads the port and seed path from the arguments, loads each client and workspace from the seed
// into a RelativityServer, then starts it and waits forever. In each workspace, documents are
// added before productions, because a production finds its documents by the text of the identifier
// field.
var port = args.SkipWhile(a => a != "--port").Skip(1).Select(int.Parse).FirstOrDefault();
var seedPath = args.SkipWhile(a => a != "--seed").Skip(1).FirstOrDefault() ?? throw new ArgumentException("Give --seed <file>.");
var seed = JsonNode.Parse(File.ReadAllText(seedPath))!;
using var server = new RelativityServer();
foreach (var client in seed["clients"] as JsonArray ?? []) server.AddClient(client!["id"]!.GetValue<string>(), client["secret"]!.GetValue<string>());
foreach (var w in seed["workspaces"] as JsonArray ?? [])
{
    var workspace = server.AddWorkspace(w!["name"]!.GetValue<string>());
    foreach (var f in w["fields"] as JsonArray ?? [])
        workspace.AddField(f!["name"]!.GetValue<string>(), f["type"]!.GetValue<string>(), f["identifier"]?.GetValue<bool>() ?? false,
            f["length"]?.GetValue<int>(), [.. (f["choices"] as JsonArray ?? []).Select(c => c!.GetValue<string>())]);
    var identifier = workspace.Identifier?["Name"]?.GetValue<string>() ?? "Control Number";
    foreach (var d in w["documents"] as JsonArray ?? [])
    {
        var document = workspace.AddDocument(d!["values"]!.AsObject().ToDictionary(v => v.Key, v => v.Value!.ToString()));
        if (d["native"]?.GetValue<string>() is { } native) workspace.AddFile(document, "Native", Path.GetFileName(native), File.ReadAllBytes(native));
        foreach (var image in d["images"] as JsonArray ?? []) workspace.AddFile(document, "OriginalImage", Path.GetFileName(image!.GetValue<string>()), File.ReadAllBytes(image.GetValue<string>()));
    }
    foreach (var s in w["searches"] as JsonArray ?? [])
        workspace.AddSavedSearch(s!["name"]!.GetValue<string>(), s["condition"]?.GetValue<string>() ?? "", [.. (s["fields"] as JsonArray ?? []).Select(c => c!.GetValue<string>())]);
    foreach (var p in w["productions"] as JsonArray ?? [])
        workspace.AddProduction(p!["name"]!.GetValue<string>(), [.. (p["documents"] as JsonArray ?? []).Select(x =>
            (workspace.Documents.First(doc => doc.Texts(identifier).Contains(x!["identifier"]!.GetValue<string>())),
             x["begin"]!.GetValue<string>(), x["end"]!.GetValue<string>(), x["redacted"]?.GetValue<bool>() ?? false))]);
}
Console.WriteLine("Relativity stand-in answering at " + server.Start(port));
await Task.Delay(Timeout.Infinite);
