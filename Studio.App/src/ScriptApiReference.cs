/*
 * Builds a text reference of the script object model by reflecting over a fixed list of types and
 * pairing each public member with its summary from the assembly's XML documentation file. TypeFor
 * guesses which model type an expression before a dot has, and Members then gives that type's
 * sorted member rows. Text strings a fixed authoring preamble and every listed type's members into
 * one page. Parsed documentation is cached per assembly behind a lock, so each XML file is read at
 * most once per process.
 */
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Studio.Core.Model;
using Studio.Scripting;

namespace Studio.App;

/// <summary>
/// The object model exposed to script, reflected from its types, so the
/// editor's own reference and the agent's help carry the real members and their
/// descriptions.
/// </summary>
public static class ScriptApiReference
{
    /// <summary>The types the reference covers, in the order it lists them.</summary>
    private static readonly Type[] Types =
       [typeof(ScriptContext), typeof(ScriptDocument), typeof(ScriptReport), typeof(ReportTable), typeof(Page), typeof(PageNumber), typeof(ScriptField)];

    /// <summary>One row of the API reference: the signature line shown monospaced and its XML summary.</summary>
    public sealed record Member(string Name, string Signature, string Summary);

    /// <summary>The type of the expression before the dot, or null when it is not known.</summary>
    public static Type? TypeFor(string textBeforeDot)
    {
        // Takes the dotted identifier chain at the very end of the text, allowing trailing
        // whitespace. For "x = context.Documents[0].Parent" the bracket breaks the chain, so only
        // "Parent" is captured.
        Match match = Regex.Match(textBeforeDot, @"([A-Za-z_][A-Za-z0-9_]*(?:\.[A-Za-z_][A-Za-z0-9_]*)*)\s*$");
        // Text ending in something other than an identifier, such as ")" or "]", matches nothing
        // and yields no type.
        if (!match.Success)
            return null;
        string[] parts = match.Groups[1].Value.Split('.');
        // Only the last segment decides the type. For "page.Number" the parts are ["page",
        // "Number"], so the head is "Number".
        string head = parts[^1];
        // .Report / .Number off a longer expression are the model's own objects, whatever comes before.
        if (parts.Length >= 2 && head == "Report")
            return typeof(ScriptReport);
        // A bare "Number" with no dot before it has length 1, so it skips this check, lowercases
        // to "number" in the switch below and gets no type.
        if (parts.Length >= 2 && head == "Number")
            return typeof(PageNumber);
        // Lowercasing lets names such as "Doc" or "CTX" match.
        return head.ToLowerInvariant() switch
        {
            "context" or "ctx" or "script" => typeof(ScriptContext),
            // The document hierarchy shares one member list.
            "doc" or "document" or "member" or "parent" or "child" or "root" or "item" or "attachment" or "d"
                => typeof(ScriptDocument),
            "report" => typeof(ScriptReport),
            "page" or "p" => typeof(Page),
            "table" or "t" => typeof(ReportTable),
            _ => null
        };
    }

    /// <summary>A type's public members, in the order completion and the reference both show them.</summary>
    public static IReadOnlyList<Member> Members(Type type)
    {
        Dictionary<string, string> docs = DocsFor(type.Assembly);
        // Indexers are left out. The "{ get; set; }" suffix appears only when the setter is
        // public, and each summary is looked up under the key "P:" plus the type's full name, a
        // dot and the property name.
        List<Member> members = [.. type.GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.GetIndexParameters().Length == 0).Select(p => new Member(p.Name,
               TypeName(p.PropertyType) + " " + p.Name + (p.CanWrite && p.SetMethod!.IsPublic ? " { get; set; }" : ""), docs.GetValueOrDefault("P:" + type.FullName + "." + p.Name, "")))];
        // DeclaredOnly leaves out inherited methods, and IsSpecialName drops property accessors
        // and operators. Overloads are grouped under one row whose signatures are joined with
        // newlines.
        members.AddRange(type.GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly).Where(m => !m.IsSpecialName && m.DeclaringType != typeof(object)).GroupBy(m => m.Name).Select(group =>
        {
            MethodInfo first = group.First();
            // Method keys carry their parameter list, as in "M:Ns.Type.Find(System.String)", so
            // the key is matched by prefix up to "(". A parameterless method's key has no
            // parentheses, so it needs the exact match. All overloads share the first summary
            // found.
            string? key = docs.Keys.FirstOrDefault(k => k.StartsWith($"M:{type.FullName}.{first.Name}(", StringComparison.Ordinal) || k == "M:" + type.FullName + "." + first.Name);
            return new Member(first.Name, string.Join(Environment.NewLine, group.Select(Signature)), key is null ? "" : docs[key]);
        }));
        // Drops object and record-generated members by name. Ordinal sorting puts uppercase names
        // before lowercase ones.
        return members.Where(m => m.Name is not ("Equals" or "GetHashCode" or "GetType" or "ToString" or "Deconstruct" or "<Clone>$")).OrderBy(m => m.Name, StringComparer.Ordinal).ToList();
    }

    /// <summary>The whole reference, plain text, for the agent's literate API page.</summary>
    public static string Text()
    {
        StringBuilder text = new();
        text.AppendLine("A script is a class with [Script(\"Name\")] that inherits Script (no settings) or Script<Options> (settings in a nested Options class).");
        text.AppendLine("Run(context) loops over context.Documents. Call context.Step() once per document so the progress bar moves.");
        text.AppendLine("Settings: public properties on Options, described with [Option(\"Label\", Help = \"…\", Required = true)].");
        text.AppendLine("  [FieldPicker] for a field name (string) or names (List<string>); MayCreate = true lets a new name be typed.");
        text.AppendLine("  [FolderPicker], [FilePicker(\"Text|*.txt\")], [MultiLine]; bool, numbers, dates and enums get their own controls.");
        text.AppendLine("Calculated fields: inherit FieldScript<Options> (Options inherits FieldScriptOptions) and return the value from Calculate.");
        text.AppendLine("Nothing is saved until the script finishes; an error or Stop saves nothing.");
        text.AppendLine();
        foreach (Type type in Types)
        {
            text.AppendLine("■ " + type.Name);
            string typeSummary = DocsFor(type.Assembly).GetValueOrDefault("T:" + type.FullName, "");
            if (typeSummary.Length > 0)
                text.AppendLine("  " + typeSummary);
            foreach (Member member in Members(type))
            {
                // Indents every overload line of a multi-line signature to match the first line.
                text.AppendLine("  " + member.Signature.Replace(Environment.NewLine, Environment.NewLine + "  "));
                if (member.Summary.Length > 0)
                    text.AppendLine("      " + member.Summary);
            }
            text.AppendLine();
        }
        // Field types are an enum, so their names are listed instead of members.
        text.AppendLine("■ FieldType values: " + string.Join(", ", Enum.GetNames<FieldType>()));
        return text.ToString();
    }

    // Reflection tooling.
    private static string Signature(MethodInfo m) => TypeName(m.ReturnType) + " " + m.Name + "(" + string.Join(", ", m.GetParameters().Select(p => TypeName(p.ParameterType) + " " + p.Name + (p.HasDefaultValue ? " = " + (p.DefaultValue is string s ? "\"" + s + "\"" : p.DefaultValue?.ToString() ?? "null") : ""))) + ")";

    /// <summary>
    /// Gives C# keyword names for the common primitives and the short type name otherwise, so a
    /// List&lt;string&gt; shows as "List&lt;string&gt;" rather than with its backtick arity.
    /// </summary>
    private static string TypeName(Type t)
    {
        Type? nullable = Nullable.GetUnderlyingType(t);
        // A Nullable<int> is printed as "int?".
        if (nullable is not null)
            return TypeName(nullable) + "?";
        if (t == typeof(void))
            return "void";
        if (t == typeof(string))
            return "string";
        if (t == typeof(bool))
            return "bool";
        if (t == typeof(int))
            return "int";
        if (t == typeof(long))
            return "long";
        if (t == typeof(object))
            return "object";
        if (t.IsArray)
            return TypeName(t.GetElementType()!) + "[]";
        if (t.IsGenericType)
            return t.Name[..t.Name.IndexOf('`')] + "<" + string.Join(", ", t.GetGenericArguments().Select(TypeName)) + ">";
        return t.Name;
    }

    /// <summary>
    /// Maps each assembly to its summaries, keyed by documentation ID; any thread reading it goes
    /// through the lock in DocsFor.
    /// </summary>
    private static readonly Dictionary<Assembly, Dictionary<string, string>> Docs = [];

    /// <summary>One assembly's XML documentation, keyed as the compiler keys it: "T:Namespace.Name", "P:", "M:".</summary>
    private static Dictionary<string, string> DocsFor(Assembly assembly)
    {
        // The lock covers the whole file load, so two threads asking for the same assembly parse
        // its XML only once.
        lock (Docs)
        {
            if (Docs.TryGetValue(assembly, out var existing))
                return existing;
            Dictionary<string, string> loaded = [];
            try
            {
                // Expects the documentation file beside the assembly, with the same base name and
                // an .xml extension.
                string xmlPath = Path.ChangeExtension(assembly.Location, ".xml");
                if (File.Exists(xmlPath))
                    foreach (XElement memberNode in XDocument.Load(xmlPath).Descendants("member"))
                    {
                        string? name = memberNode.Attribute("name")?.Value;
                        XElement? summary = memberNode.Element("summary");
                        if (name is not null && summary is not null)
                            loaded[name] = Regex.Replace(string.Concat(summary.Nodes().Select(n => n is XElement e ? e.Attribute("cref")?.Value.Split('.').Last() ?? e.Value : n.ToString())), @"\s+", " ").Trim();
                    }
            }
            catch (Exception ex) when (ex is IOException or System.Xml.XmlException or UnauthorizedAccessException)
            {
                // Missing or unreadable documentation leaves the summaries empty.
            }
            // An empty result is cached too, so a missing or unreadable file is not retried.
            Docs[assembly] = loaded;
            return loaded;
        }
    }
}
