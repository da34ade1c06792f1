// Part of the Relativity stand-in (stubs/Relativity): one workspace's objects — fields and their choices, documents,
// saved searches, productions and folders — and how a value sent for a field is checked and kept.
using System.Globalization;
using System.Text.Json.Nodes;

namespace Stubs.Relativity;

public sealed class StubWorkspace
{
    private readonly RelativityServer _server;

    internal StubWorkspace(RelativityServer server, int id, string name)
    {
        _server = server;
        Id = id;
        Name = name;
        Root = Add("Folder", ("Name", name));
        // A new workspace here holds only a root folder and two object types, Document and
        // Custodian. A Relativity workspace also holds many system object types that this stub
        // leaves out.
        foreach (var (typeId, typeName) in new[] { (10, "Document"), (1_000_050, "Custodian") })
            Add("ObjectType", ("Name", typeName), ("Artifact Type ID", typeId));
    }

    public int Id { get; }
    public string Name { get; }
    public List<StubObject> Objects { get; } = [];
    public StubObject Root { get; }
    public IEnumerable<StubObject> Documents => Objects.Where(o => o.Type == "Document");

    internal StubObject AsObject() => new(Id, "Workspace") { ["Name"] = Name };

    private StubObject Add(string type, params (string Field, JsonNode? Value)[] values)
    {
        var o = new StubObject(_server.NewId(), type);
        foreach (var (field, value) in values) o[field] = value;
        Objects.Add(o);
        return o;
    }

    internal StubObject Get(int artifactId) => Objects.FirstOrDefault(o => o.Id == artifactId) ?? throw new KeyNotFoundException($"There's no object {artifactId} in workspace {Id}.");
    internal StubObject Field(int artifactId) => Get(artifactId) is { Type: "Field" } f ? f : throw new KeyNotFoundException($"Object {artifactId} isn't a field.");
    internal string FieldName(int artifactId) => Field(artifactId)["Name"]!.GetValue<string>();
    internal StubObject? FieldNamed(string name) => Objects.FirstOrDefault(o => o.Type == "Field" && string.Equals(o["Name"]?.GetValue<string>(), name, StringComparison.OrdinalIgnoreCase));
    internal StubObject? Identifier => Objects.FirstOrDefault(o => o.Type == "Field" && o["Is Identifier"]?.GetValue<bool>() == true);
    private static string TypeOf(StubObject field) => field["Field Type"]!.GetValue<string>();

    /// <summary>The test for a condition, saved searches included.</summary>
    internal Func<StubObject, bool> Test(string? condition)
        => Condition.Parse(condition, searchId => Get(searchId) is { Type: "Search" } search ? Test(search["Condition"]?.GetValue<string>()) : _ => false);

    // --- seeding ---------------------------------------------------------------------------------

    /// <summary>A document field; type is Relativity's name for it ("Fixed-Length Text", "Single Choice" …).</summary>
    public int AddField(string name, string type, bool identifier = false, int? length = null, params string[] choices)
    {
        var field = Add("Field", ("Name", name), ("Field Type", type), ("Is Identifier", identifier), ("Length", length), ("Object Type Artifact Type ID", 10));
        foreach (var choice in choices) Choice(field, choice);
        return field.Id;
    }

    /// <summary>A document with its values by field name, given as text (choices by name, several split by ';').</summary>
    public StubObject AddDocument(IReadOnlyDictionary<string, string> values, int? folderId = null)
    {
        var document = Add("Document");
        foreach (var (name, text) in values)
        {
            var field = FieldNamed(name) ?? throw new KeyNotFoundException($"There's no field “{name}”.");
            document[name] = FromText(field, text, out _);
        }
        document["Folder"] = new JsonObject { ["ArtifactID"] = folderId ?? Root.Id };
        return document;
    }

    public StubFile AddFile(StubObject document, string fileType, string fileName, byte[] content, int? order = null, int? productionId = null)
    {
        var file = new StubFile(Guid.NewGuid().ToString("D"), fileName, fileType, order ?? document.Files.Count(f => f.FileType == fileType), content, productionId);
        document.Files.Add(file);
        return file;
    }

    /// <summary>A saved search: a condition over the documents and the fields it shows.</summary>
    public int AddSavedSearch(string name, string condition, params string[] fields)
        => Add("Search", ("Name", name), ("Condition", condition),
            ("Fields", new JsonArray([.. fields.Select(f => (JsonNode)new JsonObject { ["ArtifactID"] = FieldNamed(f)!.Id, ["Name"] = f })]))).Id;

    /// <summary>A production and what it produced: each document with its Bates range.</summary>
    public int AddProduction(string name, params (StubObject Document, string Begin, string End, bool Redacted)[] produced)
    {
        var production = Add("Production", ("Name", name));
        var identifier = Identifier?["Name"]?.GetValue<string>() ?? "Control Number";
        foreach (var (document, begin, end, redacted) in produced)
            Add("Production Information",
                ("ProductionSet", new JsonObject { ["ArtifactID"] = production.Id, ["Name"] = name }),
                ("Document", new JsonObject { ["ArtifactID"] = document.Id, ["Name"] = document[identifier]?.DeepClone() }),
                ("Begin Bates", begin), ("End Bates", end), ("Has Redactions", redacted));
        return production.Id;
    }

    internal StubObject Subfolder(int parentId, string name)
        => Objects.FirstOrDefault(o => o.Type == "Folder" && o["Parent"]?.GetValue<int>() == parentId && string.Equals(o["Name"]?.GetValue<string>(), name, StringComparison.OrdinalIgnoreCase))
           ?? Add("Folder", ("Name", name.Trim()), ("Parent", parentId));

    private StubObject Choice(StubObject field, string name)
        => Objects.FirstOrDefault(o => o.Type == "Choice" && o["Field"]?["ArtifactID"]?.GetValue<int>() == field.Id && string.Equals(o["Name"]?.GetValue<string>(), name, StringComparison.OrdinalIgnoreCase))
           ?? Add("Choice", ("Name", name), ("Field", new JsonObject { ["ArtifactID"] = field.Id }));

    private static JsonObject Ref(StubObject choice) => new() { ["ArtifactID"] = choice.Id, ["Name"] = choice["Name"]!.DeepClone() };

    // --- values ----------------------------------------------------------------------------------

    /// <summary>
    /// A value from a load file, as the field keeps it; new choices are added as a load adds them. Null with a reason
    /// when the text doesn't fit the field.
    /// </summary>
    internal JsonNode? FromText(StubObject field, string text, out string? problem)
    {
        problem = null;
        if (text.Length == 0) return null;
        switch (TypeOf(field))
        {
            case "Single Choice": return Ref(Choice(field, text.Trim()));
            case "Multiple Choice": return new JsonArray([.. text.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(n => (JsonNode)Ref(Choice(field, n)))]);
            case "Yes/No":
                if (text.Equals("Yes", StringComparison.OrdinalIgnoreCase) || text.Equals("True", StringComparison.OrdinalIgnoreCase)) return true;
                if (text.Equals("No", StringComparison.OrdinalIgnoreCase) || text.Equals("False", StringComparison.OrdinalIgnoreCase)) return false;
                problem = $"“{text}” isn't Yes or No.";
                return null;
            case "Whole Number":
                if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var whole)) return whole;
                problem = $"“{text}” isn't a whole number.";
                return null;
            case "Decimal" or "Currency":
                if (decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out var number)) return number;
                problem = $"“{text}” isn't a number.";
                return null;
            case "Date":
                if (DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)) return date.ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture);
                problem = $"“{text}” isn't a date.";
                return null;
            case "Fixed-Length Text" when field["Length"]?.GetValue<int>() is { } length && text.Length > length:
                problem = $"The value is longer than the {length} characters “{field["Name"]}” holds.";
                return null;
            default: return text;
        }
    }

    /// <summary>Why Relativity turns a value sent to a field down, or null when it takes it.</summary>
    internal string? Refusal(StubObject field, JsonNode? value)
    {
        var name = field["Name"]!.GetValue<string>();
        if (field["Is Identifier"]?.GetValue<bool>() == true) return $"“{name}” is the identifier and can't be updated.";
        if (value is null) return null;
        // Only identifier fields, choices, Yes/No, Whole Number and Fixed-Length Text length are
        // checked here. Decimal, Currency, Date and other text values are kept as sent, whereas
        // Relativity turns down a value of the wrong type for its field.
        switch (TypeOf(field))
        {
            case "Single Choice" or "Multiple Choice":
                foreach (var item in value is JsonArray items ? [.. items] : new List<JsonNode?> { value })
                    if (ChoiceOf(field, item) is null) return $"“{item?.ToJsonString()}” isn't a choice of “{name}”.";
                if (TypeOf(field) == "Single Choice" && value is JsonArray) return $"“{name}” takes one choice.";
                return null;
            case "Yes/No": return value is JsonValue v && v.TryGetValue<bool>(out _) ? null : $"“{name}” takes true or false.";
            case "Whole Number": return value is JsonValue w && w.TryGetValue<long>(out _) ? null : $"“{name}” takes a whole number.";
            case "Fixed-Length Text" when field["Length"]?.GetValue<int>() is { } length && value.GetValue<string>().Length > length:
                return $"A value is longer than the {length} characters “{name}” holds.";
            default: return null;
        }
    }

    private StubObject? ChoiceOf(StubObject field, JsonNode? item)
        => item?["ArtifactID"] is { } id ? Objects.FirstOrDefault(o => o.Id == id.GetValue<int>() && o.Type == "Choice" && o["Field"]?["ArtifactID"]?.GetValue<int>() == field.Id)
           : item?["Name"] is { } n ? Objects.FirstOrDefault(o => o.Type == "Choice" && o["Field"]?["ArtifactID"]?.GetValue<int>() == field.Id && string.Equals(o["Name"]?.GetValue<string>(), n.GetValue<string>(), StringComparison.OrdinalIgnoreCase))
           : null;

    /// <summary>An accepted value as it is kept; a multiple choice merged with the document's own when one is given.</summary>
    internal JsonNode? Stored(StubObject field, JsonNode? value, StubObject? mergeInto)
    {
        if (value is null) return null;
        switch (TypeOf(field))
        {
            case "Single Choice": return Ref(ChoiceOf(field, value)!);
            case "Multiple Choice":
                var choices = (value is JsonArray items ? [.. items] : new List<JsonNode?> { value }).Select(i => ChoiceOf(field, i)!).ToList();
                if (mergeInto?[field["Name"]!.GetValue<string>()] is JsonArray held)
                    choices.InsertRange(0, held.Select(h => Get(h!["ArtifactID"]!.GetValue<int>())));
                return new JsonArray([.. choices.DistinctBy(c => c.Id).Select(c => (JsonNode)Ref(c))]);
            default: return value.DeepClone();
        }
    }
}
