using Studio.Core.Model;

namespace Studio.Relativity.Helpers;

/// <summary>Working out which Relativity field a source field corresponds to, and which of them to write.</summary>
/// <remarks>
/// Two uses, and both matter: reading a production's schema has to map every production field off its Bates
/// range, so a production named with the common spellings still picks up its ranges; and moving documents onward
/// has to map each source field to a field that exists in this workspace.
///
/// No network calls — it works on the field list, so it can run over the documents already loaded and draw a
/// preview before any writing happens.
/// </remarks>
public static class FieldMatcher
{
    /// <summary>Common names that mean the same thing. Matching is only done by these and by identical names.</summary>
    private static readonly Dictionary<string, string[]> Synonyms = new(StringComparer.Ordinal)
    {
        [Normalize("DocID")] = ["controlnumber", "docid", "documentid"],
        [Normalize("BegBates")] = ["begbates", "beginbates", "batesbegin", "batesbeg", "begdoc", "startbates", "begno", "beginningbates", "prodbegbates", "productionbegbates"],
        [Normalize("EndBates")] = ["endbates", "batesend", "enddoc", "endno", "endingbates", "prodendbates", "productionendbates"],
        [Normalize("BegAttach")] = ["begattach", "beginattach", "beginattachment", "begattachment", "attachbegin", "groupbegin", "familybegin", "begfamily", "begattachbates", "prodbegattach"],
        [Normalize("EndAttach")] = ["endattach", "endattachment", "attachend", "groupend", "familyend", "endfamily", "endattachbates", "prodendattach"],
        [Normalize("ParentDocID")] = ["parentdocid", "parentdocumentid", "parentid", "parentcontrolnumber"],
        [Normalize("PageCount")] = ["pagecount", "pages", "numberofpages", "numpages", "totalpages"],
    };

    /// <summary>Lowercases and drops anything that isn't a letter or digit.</summary>
    public static string Normalize(string? name) => new((name ?? "").Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());

    /// <summary>True when two names are the same once normalized, and not empty.</summary>
    public static bool SameName(string a, string b) => Normalize(a) == Normalize(b) && Normalize(a).Length > 0;

    /// <summary>The target field for a source field name, or null.</summary>
    public static RelativityField? Match(string source, IEnumerable<RelativityField> candidates)
    {
        // Copied once so the field list is walked many times below without running a lazy sequence
        // again.
        var list = candidates as IReadOnlyList<RelativityField> ?? [.. candidates];
        var key = Normalize(source);
        // A name made only of punctuation or spaces normalizes to empty and matches nothing,
        // rather than every other empty-normalized name.
        if (key.Length == 0) return null;

        // An identical name wins over any synonym, even one listed earlier.
        var exact = list.FirstOrDefault(f => Normalize(f.Name) == key);
        if (exact is not null) return exact;

        // Synonyms are looked up only by the source's canonical key, so "begdoc" as a source finds
        // nothing here; only "BegBates" reaches the alias list.
        if (!Synonyms.TryGetValue(key, out var aliases)) return null;
        foreach (var alias in aliases)
        {
            var match = list.FirstOrDefault(f => Normalize(f.Name) == alias);
            if (match is not null) return match;
        }
        return null;
    }

    /// <summary>The long-text field that carries a document's searchable text.</summary>
    /// <remarks>
    /// An OCR layer lives in a long-text field, not a separate file, so leaving it behind would mean the page images followed
    /// but nothing that could be searched.
    /// </remarks>
    public static RelativityField? FindExtractedText(IEnumerable<RelativityField> fields)
        => FindByNames(fields, ["Extracted Text", "ExtractedText", "Text", "OCR Text"], f => f.Type == RelativityFieldType.LongText);

    /// <summary>The parent link. Missing this would lose family structure across the move.</summary>
    public static RelativityField? FindParent(IEnumerable<RelativityField> fields)
        => FindByNames(fields, ["Parent Document ID", "ParentDocID", "Parent ID", "Parent Control Number"], f => f.Type is RelativityFieldType.FixedLengthText or RelativityFieldType.WholeNumber);

    /// <summary>The privilege designation — what a privilege log is built from, so worth carrying across.</summary>
    public static RelativityField? FindPrivilege(IEnumerable<RelativityField> fields)
        => FindByNames(fields, ["Privilege Designation", "Privilege", "Privileged", "Privilege Status", "Priv Designation"]);

    /// <summary>The first of these names that exists, optionally narrowed by type.</summary>
    public static RelativityField? FindByNames(IEnumerable<RelativityField> fields, IEnumerable<string> names, Func<RelativityField, bool>? where = null)
    {
        // The type filter runs before name matching, so a same-named field of the wrong type is
        // passed over for a later name.
        var list = fields.Where(f => where?.Invoke(f) ?? true).ToList();
        // Names are tried in the given order; a field matching an earlier name wins whatever its
        // place in the field list.
        foreach (var name in names.Select(Normalize))
        {
            var match = list.FirstOrDefault(f => Normalize(f.Name) == name);
            if (match is not null) return match;
        }
        return null;
    }

    /// <summary>Picks a target field for each source field name.</summary>
    /// <remarks>
    /// Exact matches first across the whole list, then synonyms — otherwise an early source field can claim a target
    /// that a later source field with the same name needed, and the write fails for a collision it caused itself.
    ///
    /// Only fields that can hold a value are returned. Identifier and read-only fields are skipped rather than failed on — writing one fails the whole call,
    /// and a moved document that only differs in a system field isn't lost by leaving those out.
    /// </remarks>
    public static Dictionary<string, RelativityField> MatchForWriting(IEnumerable<(string Name, FieldType Type)> sources, IEnumerable<RelativityField> targets)
    {
        var writable = targets.Where(t => RelativityFieldTypes.IsWritable(t.Type) && !t.IsIdentifier).ToList();
        // Each target field is used once at most, keyed by ArtifactId, so two source fields never
        // write to the same target.
        var used = new HashSet<int>();
        // Source names are compared ignoring case, so two source names differing only in case
        // share one entry and the later one is skipped.
        var result = new Dictionary<string, RelativityField>(StringComparer.OrdinalIgnoreCase);
        var sourceList = sources.ToList();

        foreach (var exactOnly in new[] { true, false })
        {
            foreach (var (name, type) in sourceList)
            {
                if (result.ContainsKey(name)) continue;
                // The pool is rebuilt for each source so targets claimed earlier in this pass are
                // out of reach.
                var pool = writable.Where(t => !used.Contains(t.ArtifactId)).ToList();
                var target = exactOnly ? pool.FirstOrDefault(t => SameName(t.Name, name)) : Match(name, pool.Where(t => RelativityFieldTypes.Incompatibility(name, type, t) is null));
                // A type mismatch leaves the source unmatched rather than falling back to another
                // target in the exact pass; the synonym pass only looks at compatible targets.
                if (target is null || RelativityFieldTypes.Incompatibility(name, type, target) is not null) continue;
                result[name] = target;
                used.Add(target.ArtifactId);
            }
        }
        return result;
    }
}
