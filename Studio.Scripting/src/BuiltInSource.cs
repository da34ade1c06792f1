using System.Reflection;
using System.Text;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace Studio.Scripting;

/// <summary>
/// Makes an editable copy of a script that ships with the program. The sources of these
/// scripts are embedded in their assembly as resources.
///
/// The copy gets a class name, a name and an id of its own, takes along the non-public
/// top-level types it uses from any of the shipped files, and has its [GeneratedRegex]
/// methods written out as plain regexes.
/// </summary>
public static class BuiltInSource
{
    /// <summary>
    /// The source of a copy of the script, with the helper types it needs and the usings of
    /// the files they come from, in a namespace of its own. Null when no source for the
    /// script's type ships with its assembly.
    /// </summary>
    /// <summary>Whether the script's source comes with the program, so it can be copied.</summary>
    public static bool Has(ScriptEntry entry) => FindClass(entry.Type) is not null;

    public static string CopyOf(ScriptEntry entry)
    {
        (CompilationUnitSyntax Root, ClassDeclarationSyntax Type, IReadOnlyList<SourceFile> Files)? found = FindClass(entry.Type);
        if (found is null) { return null; }

        (CompilationUnitSyntax Root, ClassDeclarationSyntax Type, IReadOnlyList<SourceFile> Files) = found.Value;

        string original = Type.Identifier.Text;
        string copyName = original + "Copy";
        // Renamer swaps every identifier token whose text equals the class name, so constructors
        // and self-references follow the rename as well, for example Foo becomes FooCopy. Text in
        // strings and comments keeps the old name.
        ClassDeclarationSyntax copy = (ClassDeclarationSyntax)new Renamer(original, copyName).Visit(Type);
        copy = RewriteAttribute(copy, entry.Name + " (copy)", entry.Id + ".copy");
        copy = (ClassDeclarationSyntax)PlainRegexes(copy);

        // The non-public types the files declare at the top level; the copy may lean on them.
        var others = Files
            .SelectMany(f => f.Root.DescendantNodes().OfType<BaseTypeDeclarationSyntax>()
                .Where(t => t.Parent is BaseNamespaceDeclarationSyntax or CompilationUnitSyntax
                         && !t.Modifiers.Any(SyntaxKind.PublicKeyword))
                .Select(t => (f.Root, Type: t)))
            .ToList();

        var helpers = new List<(CompilationUnitSyntax Root, BaseTypeDeclarationSyntax Type)>();
        // Identifiers are case-sensitive, so they are compared with Ordinal.
        var used = new HashSet<string>(Identifiers(copy), StringComparer.Ordinal);

        // A using static in the script's file makes the named type count as used, so a helper
        // reached only through that directive still joins the copy.
        foreach (UsingDirectiveSyntax u in Root.Usings.Where(u => u.StaticKeyword != default && u.Name != null))
        {
            // LastName gives System.Math as Math, and global::X as X.
            used.Add(LastName(u.Name));
        }

        // A helper pulls its own helpers in with it, so keep going until nothing new joins.
        bool grew;
        do
        {
            grew = false;
            foreach ((CompilationUnitSyntax Root, BaseTypeDeclarationSyntax Type) candidate in others)
            {
                // The tuples compare by value, so each candidate joins at most once. The loop ends
                // because others is finite and every pass that goes on must add one.
                if (!helpers.Contains(candidate) && used.Contains(candidate.Type.Identifier.Text))
                {
                    helpers.Add(candidate);
                    // A helper's own identifiers widen the set, so types it uses in turn are
                    // picked up on the next pass.
                    used.UnionWith(Identifiers(candidate.Type));
                    used.UnionWith(candidate.Root.Usings.Where(u => u.StaticKeyword != default && u.Name != null).Select(u => LastName(u.Name)));
                    grew = true;
                }
            }
        }
        while (grew);

        // A script in the global namespace has a null Namespace, and its copy goes under
        // MyScripts.Copies.
        string nameSpace = entry.Type.Namespace ?? "MyScripts";
        string copies = nameSpace + ".Copies";
        // These are the helper names whose using static directives must be redirected to the
        // copies' namespace.
        HashSet<string> taken = helpers.Select(i => i.Type.Identifier.Text).ToHashSet(StringComparer.Ordinal);

        var usings = new SortedSet<string>(StringComparer.Ordinal);
        foreach (UsingDirectiveSyntax u in new[] { Root }
                  .Concat(helpers.Select(i => i.Root))
                  .SelectMany(r => r.Usings))
        {
            // A using static of a helper now points at that helper in the copies' namespace.
            if (u.StaticKeyword != default && u.Name != null && taken.Contains(LastName(u.Name)))
            {
                // The helper now lives in the copies' namespace, so its old qualified name would
                // no longer resolve.
                usings.Add($"using static {copies}.{LastName(u.Name)};");
            }
            else
            {
                // Trivia is removed and whitespace normalized so that the same using from several
                // files is kept only once by the set.
                usings.Add(u.WithoutTrivia().NormalizeWhitespace("    ").ToFullString());
            }
        }

        foreach (BaseNamespaceDeclarationSyntax n in new[] { Root }
                  .Concat(helpers.Select(i => i.Root))
                  .SelectMany(r => r.DescendantNodes().OfType<BaseNamespaceDeclarationSyntax>()))
        {
            // The copies' namespace sits inside the script's own namespace, so that namespace
            // resolves without a using. Any other namespace the files declare needs one for its
            // public types.
            if (n.Name.ToString() != nameSpace) { usings.Add($"using {n.Name};"); }
        }

        var sb = new StringBuilder();
        foreach (string u in usings) { sb.AppendLine(u); }
        sb.AppendLine();
        sb.AppendLine($"namespace {copies};");
        sb.AppendLine();
        // This header line sits between the namespace and the class in every copy.
        sb.AppendLine("// A copy of a script that comes with Valvarex. Change it as you like; the original stays as it was.");
        sb.AppendLine(copy.ToFullString().Trim());

        foreach ((CompilationUnitSyntax Root, BaseTypeDeclarationSyntax Type) item in helpers)
        {
            sb.AppendLine();
            sb.AppendLine(PlainRegexes(item.Type).ToFullString().Trim());
        }

        return sb.ToString();
    }

    private static string LastName(NameSyntax name) => name switch
    {
        QualifiedNameSyntax q => q.Right.Identifier.Text,
        AliasQualifiedNameSyntax a => a.Name.Identifier.Text,
        SimpleNameSyntax s => s.Identifier.Text,
        _ => name.ToString(),
    };

    /// <summary>
    /// Turns every partial [GeneratedRegex] method into a method that builds a plain Regex
    /// the first time it is called and keeps it in a field.
    /// </summary>
    private static BaseTypeDeclarationSyntax PlainRegexes(BaseTypeDeclarationSyntax type)
    {
        var methods = type.DescendantNodes().OfType<MethodDeclarationSyntax>()
            .Where(m => m.Body == null && m.ExpressionBody == null
                     && m.Modifiers.Any(SyntaxKind.PartialKeyword)
                     && m.AttributeLists.SelectMany(l => l.Attributes)
                                        .Any(a => a.Name is var n && (n.ToString() == "GeneratedRegex" || n.ToString() == "GeneratedRegexAttribute")))
            .ToList();
        // With no generated regexes the node comes back as the very same instance.
        if (methods.Count == 0) { return type; }

        var fields = new List<MemberDeclarationSyntax>();
        BaseTypeDeclarationSyntax result = type.ReplaceNodes(methods, (original, _) =>
        {
            // The attribute's first two arguments: the pattern, then the options.
            AttributeArgumentListSyntax arguments = original.AttributeLists.SelectMany(l => l.Attributes)
                .First(a => a.Name is var n && (n.ToString() == "GeneratedRegex" || n.ToString() == "GeneratedRegexAttribute"))
                .ArgumentList;
            // At most the pattern and the options are carried over. Any further argument is left
            // behind.
            IEnumerable<string> recipe = arguments?.Arguments.Take(2).Select(a => a.Expression.ToFullString()) ?? [];

            string cache = "_" + original.Identifier.Text + "Regex";
            // The field name comes from the method name, for example Word gives _WordRegex. Its
            // Regex stays null until the first call.
            fields.Add(SyntaxFactory.ParseMemberDeclaration($"private static System.Text.RegularExpressions.Regex? {cache};\n"));

            // The method keeps its modifiers, minus partial, and fills the field on first use.
            var body = SyntaxFactory.ParseMemberDeclaration(
                $"{string.Join(" ", original.Modifiers.Where(m => !m.IsKind(SyntaxKind.PartialKeyword)).Select(m => m.Text))} " +
                $"System.Text.RegularExpressions.Regex {original.Identifier.Text}() => {cache} ??= " +
                $"new System.Text.RegularExpressions.Regex({string.Join(", ", recipe)});\n")!
                .WithLeadingTrivia(original.GetLeadingTrivia());
            return body;
        });

        // Only a type with members can take the cache fields. Any other type comes back with the
        // methods replaced and no fields added.
        return result is TypeDeclarationSyntax t ? t.AddMembers(fields.ToArray()) : result;
    }

    private static IEnumerable<string> Identifiers(SyntaxNode node) =>
        node.DescendantTokens().Where(t => t.IsKind(SyntaxKind.IdentifierToken)).Select(t => t.Text);

    /// <summary>
    /// Points [Script(Name, Id)] at the copy: the first positional argument becomes the new
    /// name and the Id the new id. Without an Id one is added.
    /// </summary>
    private static ClassDeclarationSyntax RewriteAttribute(ClassDeclarationSyntax cls, string name, string id)
    {
        foreach (AttributeListSyntax list in cls.AttributeLists)
        {
            foreach (AttributeSyntax attribute in list.Attributes)
            {
                string attributeName = attribute.Name.ToString();
                bool isScriptAttribute = attributeName is "Script" or "ScriptAttribute" or "Studio.Scripting.Script";
                if (!isScriptAttribute) { continue; }

                SeparatedSyntaxList<AttributeArgumentSyntax> arguments = attribute.ArgumentList?.Arguments ?? default;
                var rewritten = new List<AttributeArgumentSyntax>();
                var hasId = false;

                for (var i = 0; i < arguments.Count; i++)
                {
                    AttributeArgumentSyntax argument = arguments[i];

                    // Only an unnamed first argument is taken as the name. Named arguments keep
                    // their values, except Id.
                    if (i == 0 && argument.NameEquals == null)
                    {
                        argument = argument.WithExpression(Literal(name));
                    }
                    else if (argument.NameEquals?.Name.Identifier.Text == "Id")
                    {
                        argument = argument.WithExpression(Literal(id));
                        hasId = true;
                    }

                    rewritten.Add(argument);
                }

                if (!hasId)
                {
                    // With no Id to rewrite, a named Id is appended after the existing arguments.
                    rewritten.Add(SyntaxFactory.AttributeArgument(Literal(id))
                        .WithNameEquals(SyntaxFactory.NameEquals(SyntaxFactory.IdentifierName("Id"))));
                }

                AttributeSyntax replacement = attribute.WithArgumentList(
                    SyntaxFactory.AttributeArgumentList(SyntaxFactory.SeparatedList(rewritten)));

                // Only the first Script attribute found is rewritten. The method returns straight
                // away, and any later ones stay as they are.
                return cls.ReplaceNode(attribute, replacement.NormalizeWhitespace("    "));
            }
        }

        return cls;
    }

    private static LiteralExpressionSyntax Literal(string s) =>
        SyntaxFactory.LiteralExpression(SyntaxKind.StringLiteralExpression, SyntaxFactory.Literal(s));

    /// <summary>
    /// The parsed source files each assembly ships as resources, read once per assembly.
    /// </summary>
    private static readonly Dictionary<Assembly, IReadOnlyList<SourceFile>> Cache = [];

    private sealed record SourceFile(string Name, CompilationUnitSyntax Root);

    /// <summary>
    /// Renames every identifier token with the given text.
    /// </summary>
    private sealed class Renamer : CSharpSyntaxRewriter
    {
        private string from, to;

        /// <summary>
        /// With structured trivia skipped, names inside documentation comments are left as written.
        /// </summary>
        public Renamer(string from, string to) : base(visitIntoStructuredTrivia: false) { this.from = from; this.to = to; }

        public override SyntaxToken VisitToken(SyntaxToken token) =>
            token.IsKind(SyntaxKind.IdentifierToken) && token.Text == from
                ? SyntaxFactory.Identifier(token.LeadingTrivia, to, token.TrailingTrivia)
                : base.VisitToken(token);
    }

    private static IReadOnlyList<SourceFile> Files(Assembly assembly)
    {
        // Cache is a plain Dictionary, so reads and writes are locked. Because parsing also runs
        // under the lock, each assembly is read at most once.
        lock (Cache)
        {
            if (Cache.TryGetValue(assembly, out IReadOnlyList<SourceFile> found)) { return found; }

            var files = new List<SourceFile>();
            foreach (var resource in assembly.GetManifestResourceNames().Where(n => n.StartsWith(Prefix, StringComparison.Ordinal)))
            {
                using var stream = assembly.GetManifestResourceStream(resource);
                // A resource without a stream is skipped, not failed.
                if (stream is null) { continue; }
                using var reader = new StreamReader(stream);
                // Preview parsing accepts the newest syntax the shipped sources might use.
                SyntaxTree tree = CSharpSyntaxTree.ParseText(reader.ReadToEnd(), new CSharpParseOptions(LanguageVersion.Preview));
                // The stored name drops the prefix, so ScriptSource/Foo.cs becomes Foo.cs.
                files.Add(new SourceFile(resource[Prefix.Length..], tree.GetCompilationUnitRoot()));
            }

            Cache[assembly] = files;
            return files;
        }
    }

    private const string Prefix = "ScriptSource/";

    /// <summary>The top-level class for the type among the shipped sources, the file that holds it, and all the files.</summary>
    private static (CompilationUnitSyntax Root, ClassDeclarationSyntax Type, IReadOnlyList<SourceFile> Files)? FindClass(Type type)
    {
        // Only top-level classes are looked up.
        if (type.IsNested) { return null; }

        IReadOnlyList<SourceFile> files = Files(type.Assembly);
        foreach (SourceFile file in files)
        {
            ClassDeclarationSyntax found = file.Root.DescendantNodes()
                .OfType<ClassDeclarationSyntax>()
                .FirstOrDefault(c => c.Identifier.Text == type.Name
                                  && c.Parent is BaseNamespaceDeclarationSyntax or CompilationUnitSyntax
                                  && NamespaceOf(c) == type.Namespace);
            if (found != null) { return (file.Root, found, files); }
        }
        return null;
    }

    /// <summary>
    /// The innermost namespace declaration wins. Null means the global namespace.
    /// </summary>
    private static string NamespaceOf(SyntaxNode node) =>
        node.Ancestors().OfType<BaseNamespaceDeclarationSyntax>().FirstOrDefault()?.Name.ToString();
}
