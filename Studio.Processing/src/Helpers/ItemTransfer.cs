/*
 * Turns a processed item tree into a SavedItem tree that JSON can hold, and rebuilds it. Save
 * walks the tree depth first, copying each field and asking the caller's stage callback to copy
 * any staged file so that only its file name is kept. Load walks the saved tree the same way,
 * linking each item to its parent before loading its children, which lets a document parent be
 * found again by counting levels up. E-mail data and extracted property values have their own save
 * and load pairs. The property pair tags each value with a one-letter kind so its number type
 * survives. IncludeFields is set because the tuple elements in SavedEmail's lists are fields, not
 * properties.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using Studio.Processing.Unpack;

namespace Studio.Processing.Helpers;

/// <summary>
/// Copies a processed item, with all of its children, into a self-contained saved form and puts it back
/// together again.
/// </summary>
internal static class ItemTransfer
{
    /// <summary>JSON serializer options for saved items.</summary>
    public static readonly JsonSerializerOptions Json = new() { IncludeFields = true };

    // ---------------------------------------------------------------- save

    /// <summary>
    /// Saves an item and, recursively, all of its children.
    /// </summary>
    /// <param name="item"></param>
    /// <param name="stage">
    /// Copies the item's staged file into the files folder and
    /// returns its file name.
    /// </param>
    public static SavedItem Save(Item item, Func<Item, string> stage)
    {
        // When StagedIsSource is set, no copy is made and File stays empty, because Load points
        // Staged back at SourcePath. The text failure is split into its kind and its message.
        var saved = new SavedItem
        {
            FileName = item.FileName, VirtualPath = item.VirtualPath, SourcePath = item.SourcePath,
            Custodian = item.Custodian, StagedIsSource = item.StagedIsSource,
            // Only a staged file that is not the source itself is copied.
            File = item.StagedIsSource || string.IsNullOrEmpty(item.Staged) ? "" : stage(item),
            Size = item.Size, Md5 = item.Md5, Sha1 = item.Sha1, Sha256 = item.Sha256,
            TypeName = item.Type.Name, TypeExtension = item.Type.Extension, TypeRole = item.Type.Role,
            Email = item.Email is { } m ? SaveEmail(m) : null,
            CreatedUtc = item.CreatedUtc, ModifiedUtc = item.ModifiedUtc, AccessedUtc = item.AccessedUtc,
            Attributes = item.Attributes, ArchiveDate = item.ArchiveDate, ContainerName = item.ContainerName,
            Outcome = item.Outcome, Reason = item.Reason, DedupeHash = item.DedupeHash, PasswordNumber = item.PasswordNumber,
            Text = item.Text, TextMethod = item.TextMethod, Issues = item.Issues.ToList(),
            Properties = item.Properties.Select(p => SaveValue(p.Key, p.Value)).ToList(),
            Read = item.Read,
            TextFailureKind = item.TextFailure?.Kind,
            TextFailureDetail = item.TextFailure?.Message ?? ""
        };

        // The document parent is saved as the number of levels up the parent chain.
        if (item.DocParent is { } docParent)
        {
            // Counting starts at 1 for the direct parent. For example, if the document parent is
            // the grandparent, the parent is checked and up becomes 2, and the loop then stops at
            // the grandparent.
            var up = 1;
            for (var ancestor = item.Parent; ancestor is not null && !ReferenceEquals(ancestor, docParent); ancestor = ancestor.Parent)
                up++;
            // Zero, the default, means there is no document parent, which is why Load only walks
            // when the value is above 0.
            saved.DocParentUp = up;
        }

        // Each child is saved with the same stage callback, in order, so every staged file
        // anywhere in the subtree passes through it.
        foreach (var child in item.Children)
            saved.Children.Add(Save(child, stage));
        return saved;
    }

    /// <summary>Puts a saved item and its children back together.</summary>
    public static Item Load(SavedItem s, string filesFolder, Item? parent = null)
    {
        // Staged is rebuilt as the source path, as the files folder joined with the saved name, or
        // as empty when neither applies.
        var item = new Item
        {
            Parent = parent, FileName = s.FileName, VirtualPath = s.VirtualPath, SourcePath = s.SourcePath,
            Custodian = s.Custodian, StagedIsSource = s.StagedIsSource,
            Staged = s.StagedIsSource ? s.SourcePath : s.File.Length > 0 ? Path.Combine(filesFolder, s.File) : "",
            Size = s.Size, Md5 = s.Md5, Sha1 = s.Sha1, Sha256 = s.Sha256,
            Type = new FileType(s.TypeName, s.TypeExtension, s.TypeRole),
            Email = s.Email is { } m ? LoadEmail(m) : null,
            CreatedUtc = s.CreatedUtc, ModifiedUtc = s.ModifiedUtc, AccessedUtc = s.AccessedUtc,
            Attributes = s.Attributes, ArchiveDate = s.ArchiveDate, ContainerName = s.ContainerName,
            Outcome = s.Outcome, Reason = s.Reason, DedupeHash = s.DedupeHash, PasswordNumber = s.PasswordNumber,
            Text = s.Text, TextMethod = s.TextMethod, Read = s.Read,
            TextFailure = s.TextFailureKind is { } tfk ? new Unpack.ProcessingFailure(tfk, s.TextFailureDetail) : null
        };

        // Issues and properties are added to the new item's own collections. A repeated property
        // name keeps the last value.
        item.Issues.AddRange(s.Issues);
        foreach (var p in s.Properties)
            item.Properties[p.Name] = LoadValue(p);

        // Climbs DocParentUp minus one steps above the parent. For example, with a value of 2 the
        // loop runs once and lands on the grandparent. This depends on ancestors being loaded
        // first.
        if (s.DocParentUp > 0)
        {
            var anc = parent;
            for (var i = 1; i < s.DocParentUp && anc is not null; i++)
                anc = anc.Parent;
            item.DocParent = anc;
        }
        // Passing this item as the parent gives each child a parent chain that is already complete
        // for its own document-parent walk.
        foreach (var child in s.Children)
            item.Children.Add(Load(child, filesFolder, item));
        return item;
    }

    // ---------------------------------------------------------------- e-mail

    private static SavedEmail SaveEmail(EmailData m)
    {
        // Attachments keep only their name and inline flag. Field objects are reduced to their
        // names.
        return new SavedEmail
        {
            From = m.From, To = m.To, Cc = m.Cc, Bcc = m.Bcc, Subject = m.Subject,
            Sent = m.Sent, Received = m.Received, MessageId = m.MessageId,
            ConversationIndex = m.ConversationIndex, Conversation = m.Conversation,
            Body = m.Body, Html = m.Html, Kind = m.Kind, MessageClass = m.MessageClass,
            Attachments = m.Attachments.Select(a => (a.Name, a.Inline)).ToList(),
            Problems = m.Problems.Select(p => (p.Field, p.Value.Kind, p.Value.Message)).ToList(),
            Extra = m.Extra.Select(e => (e.Field.Name, e.Value)).ToList(),
            Times = m.Times.Select(t => (t.Field.Name, t.At, t.Local)).ToList()
        };
    }

    /// <summary>
    /// Attachments come back without content, and extra fields and times are matched by name
    /// against the known Outlook fields.
    /// </summary>
    private static EmailData LoadEmail(SavedEmail s)
    {
        var email = new EmailData
        {
            From = s.From, To = s.To, Cc = s.Cc, Bcc = s.Bcc, Subject = s.Subject,
            Sent = s.Sent, Received = s.Received, MessageId = s.MessageId,
            ConversationIndex = s.ConversationIndex, Conversation = s.Conversation,
            Body = s.Body, Html = s.Html, Kind = s.Kind, MessageClass = s.MessageClass
        };
        // Attachments are represented only by name here, without their bytes.
        email.Attachments.AddRange(s.Attachments.Select(a => new Unpack.Unpacked(a.Name, [], "", null, a.Inline)));
        // Each problem is rebuilt from its field name, kind and message.
        email.Problems.AddRange(s.Problems.Select(p => (p.Name, new ProcessingFailure(p.Kind, p.Message))));

        // A name that does not match a known field is skipped.
        var fields = OutlookItem.Fields.ToDictionary(f => f.Name, StringComparer.OrdinalIgnoreCase);
        // Names are matched case-insensitively, and any saved entry whose name is not found is
        // dropped.
        foreach (var (name, value) in s.Extra)
            if (fields.TryGetValue(name, out var field))
                email.Extra.Add((field, value));
        foreach (var (name, at, local) in s.Times)
            if (fields.TryGetValue(name, out var field))
                email.Times.Add((field, at, local));
        return email;
    }

    // ---------------------------------------------------------------- properties

    /// <summary>
    /// Keeping the type matters (a saved <c>long</c> read back as <c>string</c> would turn every arithmetic
    /// expression on it into string concatenation), so the JSON "kind" is written explicitly.
    /// </summary>
    private static SavedValue SaveValue(string name, object? value) => value switch
    {
        string v     => new SavedValue(name, "s", v),
        long v       => new SavedValue(name, "l", v.ToString(CultureInfo.InvariantCulture)),
        int v        => new SavedValue(name, "i", v.ToString(CultureInfo.InvariantCulture)),
        double v     => new SavedValue(name, "d", v.ToString("R", CultureInfo.InvariantCulture)),
        decimal v    => new SavedValue(name, "m", v.ToString(CultureInfo.InvariantCulture)),
        bool v       => new SavedValue(name, "b", v ? "1" : "0"),
        DateTime v   => new SavedValue(name, "t", v.ToString("O", CultureInfo.InvariantCulture)),
        DateTimeOffset v => new SavedValue(name, "o", v.ToString("O", CultureInfo.InvariantCulture)),
        _            => new SavedValue(name, "s", Convert.ToString(value, CultureInfo.InvariantCulture) ?? "")
    };

    /// <summary>
    /// Any kind not listed here, including "s", returns the text unchanged, so a value that
    /// SaveValue wrote through its default branch comes back as a string. A "b" value is true only
    /// for "1". RoundtripKind keeps the DateTimeKind that the "O" format wrote.
    /// </summary>
    private static object? LoadValue(SavedValue v) => v.Kind switch
    {
        "l" => long.Parse(v.Text, CultureInfo.InvariantCulture),
        "i" => int.Parse(v.Text, CultureInfo.InvariantCulture),
        "d" => double.Parse(v.Text, CultureInfo.InvariantCulture),
        "m" => decimal.Parse(v.Text, CultureInfo.InvariantCulture),
        "b" => v.Text == "1",
        "t" => DateTime.Parse(v.Text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
        "o" => DateTimeOffset.Parse(v.Text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
        _   => v.Text
    };
}
