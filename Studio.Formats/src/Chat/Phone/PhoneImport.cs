/*
 * Imports phone extractions into a project in two stages: People and Plan work out identities,
 * conversations, filters, duplicate removal and time splitting without touching disk, and Run
 * writes what that plan holds. Plan fills one chat set shared by all phones. It prefixes each
 * phone's conversation and event ids with p1:, p2: and so on, while people are keyed by their
 * merged identity so that phones can share them. Each kept conversation is cut into time pieces,
 * and each piece becomes one message document; attachment, call, voicemail, e-mail and
 * record-table documents can follow. Run takes the plan Plan returned. It writes a file per
 * message document, imports the chat set, stamps the phone fields on those documents, numbers and
 * writes the remaining documents, and finally adds attachments as children of their conversation
 * documents.
 */
using System.Globalization;
using System.Text;
using Studio.Core.Chat;
using Studio.Core.Model;
using Studio.Core.Storage;

namespace Studio.Formats.Chat.Phone;

/// <summary>
/// Turns what the phone said into the project: people, conversations, and the documents a reviewer gets back.
///
/// Planning and writing are kept apart, so the person can look at what is about to happen before anything
/// is written, and the count a screen shows and the count that lands are the same number because the same
/// plan produced both.
/// </summary>
public static class PhoneImport
{
    /// <summary>
    /// Names of the project fields Run creates with GetOrAdd and fills on every document it brings
    /// in, so each document can be traced to the phone and source file it came from.
    /// </summary>
    public const string RecordTypeField = "Record Type";
    public const string DeletedField = "Deleted Messages";
    public const string DeviceField = "Device";
    public const string HashField = "Source SHA-256";
    public const string SourceFileField = "Source File";

    /// <summary>
    /// Fields used only by call, voicemail, e-mail and attachment documents; Run registers them
    /// only when such documents exist.
    /// </summary>
    public const string DirectionField = "Call Direction";
    public const string DurationField = "Call Duration";
    public const string StatusField = "Call Status";
    public const string SubjectField = "Email Subject";
    public const string FromField = "Email From";
    public const string ToField = "Email To";
    public const string SentByField = "Sent By";
    public const string FileNameField = "File Name";

    // ----------------------------------------------------------------- people
    // The phones can name the person differently — a contact on one, the bare number on another — and the
    // owner carries a different marker on every extraction. Merging follows the merges chosen, never a
    // fuzzy notion of the same name. A person's display name is a real name where one is given; the number
    // or account takes over only when nothing better exists.
    static string OwnerKey(PhoneExtraction x, int index) =>
        x.OwnerIds.Select(PhoneText.Key).FirstOrDefault(k => k.Length > 0) ?? $"phone-owner-{index + 1}";

    /// <summary>
    /// Follows merge links from id to id until an id has no further target or points at itself. For
    /// example, with merges a→b and b→c, a resolves to c. The 50-hop cap makes a cycle such as a→b,
    /// b→a end instead of looping forever.
    /// </summary>
    static string Resolve(string id, IReadOnlyDictionary<string, string> merges)
    {
        for (var i = 0; i < 50; i++)
        {
            if (!merges.TryGetValue(id, out var next) || next == id)
                break;
            id = next;
        }
        return id;
    }

    /// <summary>A name that is empty or only the person's id, account or number is no real name.</summary>
    static bool Alike(string name, ChatParticipant p, string id) =>
        name.Length == 0 || name == p.Id || name == p.AccountId || PhoneText.Key(name) == id;

    /// <summary>
    /// Builds one entry per resolved identity across all phones, keyed after merges, with a display
    /// name, one contact handle, message and call counts, whether it owns a phone, and the raw keys
    /// merged into it. Plan calls this to get the display names it gives to people.
    /// </summary>
    public static IReadOnlyList<PhonePerson> People(IReadOnlyList<PhoneExtraction> phones, PhoneImportOptions options)
    {
        // Accumulators keyed by resolved id. bestOwned marks ids whose real name came from their
        // own key and is locked; ownHandles marks ids whose handle came from their own key.
        var names = new Dictionary<string, string>();
        var handles = new Dictionary<string, string>();
        var owners = new HashSet<string>();
        var bestOwned = new HashSet<string>();
        var ownHandles = new HashSet<string>();
        var messages = new Dictionary<string, int>();
        var calls = new Dictionary<string, int>();
        var members = new Dictionary<string, SortedSet<string>>();

        for (var i = 0; i < phones.Count; i++)
        {
            var x = phones[i];
            var ownerKey = OwnerKey(x, i);
            // Every extraction uses the same placeholder id for its owner, so it is swapped for
            // this phone's owner key before merging; otherwise the owners of all phones would
            // collapse into one person.
            string Raw(string id) => id == "phone-owner" ? ownerKey : id;

            foreach (var p in x.Chat.Participants)
            {
                var raw = Raw(p.Id);
                var id = Resolve(raw, options.Merges);
                // members gathers every raw key that resolved to this id; the raw keys other than
                // the id itself become the person's merged-in aliases.
                if (!members.TryGetValue(id, out var set)) members[id] = set = [];
                set.Add(raw);

                // A custodian chosen for this phone's source overrides the owner's name only when
                // it is not empty.
                var name = (p.Id == "phone-owner" && options.Custodians.TryGetValue(x.Source, out var custodian) && custodian.Length > 0)
                    ? custodian : p.Name;
                // The owner's name, or the custodian chosen for that phone, comes first. Then the first real
                // name given to an identity under its own key holds; a name that is only a number or an
                // account is replaced whenever a real one turns up.
                if ((p.Id == "phone-owner" && !owners.Contains(id))
                    || raw == id && !Alike(name, p, id) && bestOwned.Add(id)
                    || !names.TryGetValue(id, out var previous) || Alike(previous, p, id) && !Alike(name, p, id) && !bestOwned.Contains(id))
                    names[id] = name;

                // The handle is the account, else the e-mail, else for the owner the first owner
                // id of the extraction. One found under the identity's own key replaces a handle
                // from a merged-in key, but only the first time; merged-in keys only fill a gap.
                var contact = p.AccountId ?? p.Email ?? (p.Id == "phone-owner" ? x.OwnerIds.FirstOrDefault() : null) ?? "";
                if (contact.Length > 0 && (raw == id ? ownHandles.Add(id) : !handles.ContainsKey(id)))
                    handles[id] = contact;
                if (p.Id == "phone-owner") owners.Add(id);
            }
            // Messages count the events sent by each identity, and calls count both call records
            // and voicemails, all after mapping the owner placeholder and merges.
            foreach (var e in x.Chat.Events)
                if (e.Participant is { } pp)
                    Bump(messages, Resolve(Raw(pp), options.Merges));
            foreach (var c in x.Calls)
                if (c.Person is { } pc)
                    Bump(calls, Resolve(Raw(pc), options.Merges));
            foreach (var vm in x.Voicemails)
                if (vm.Person is { } pvm)
                    Bump(calls, Resolve(Raw(pvm), options.Merges));
        }

        // Phone owners come first, then the busiest people by messages plus calls, then names in
        // case-insensitive order. A missing name falls back to the id and a missing handle to the
        // empty string.
        return [.. members.Keys
            .Select(id => new PhonePerson(id, names.GetValueOrDefault(id) ?? id, handles.GetValueOrDefault(id) ?? "",
                messages.GetValueOrDefault(id), calls.GetValueOrDefault(id), owners.Contains(id),
                [.. members[id].Where(m => m != id)]))
            .OrderByDescending(p => p.Owner).ThenByDescending(p => p.Messages + p.Calls)
            .ThenBy(p => p.Name, StringComparer.OrdinalIgnoreCase)];
    }

    /// <summary>
    /// Increments a counter, starting at zero for a key not yet present.
    /// </summary>
    static void Bump(Dictionary<string, int> d, string k) => d[k] = d.GetValueOrDefault(k) + 1;

    // ------------------------------------------------------------------ plan
    public static PhonePlan Plan(IReadOnlyList<PhoneExtraction> phones, PhoneImportOptions o)
    {
        var plan = new PhonePlan { Options = o };
        var set = plan.Chat;
        var written = new HashSet<string>(); // duplicate keys of the phones before, for removing duplicates across phones

        // Display names come from People so that every phone shows a person under the same merged
        // name.
        var names = People(phones, o).ToDictionary(p => p.Id, p => p.Name);

        for (var i = 0; i < phones.Count; i++)
        {
            var x = phones[i];
            // Resolved after merges, so an owner merged with a contact on another phone is the
            // same participant in both phones' conversations.
            var ownerKey = Resolve(OwnerKey(x, i), o.Merges);

            // The custodian is whose phone this is: the one chosen for it, else the one the extraction
            // suggests, else its owner's name.
            var custodian = o.Custodians.TryGetValue(x.Source, out var chosen) && chosen.Length > 0 ? chosen
                : x.SuggestedCustodian.Length > 0 ? x.SuggestedCustodian : x.OwnerName;

            // Two phones can use the same conversation and message ids for different things, so the
            // conversations and events of one carry a prefix of their own and only the person whose
            // identity the two phones agree on is shared.
            var prefix = $"p{i + 1}:";

            // Maps a raw participant id to its project key: null becomes the empty string, the
            // owner placeholder becomes this phone's owner key, and the result is resolved through
            // merges.
            string Key(string? id) => id is null ? "" : Resolve(id == "phone-owner" ? OwnerKey(x, i) : id, o.Merges);

            foreach (var p in x.Chat.Participants)
            {
                var id = Key(p.Id);
                // The first phone that names a person creates them. Later phones reuse that entry
                // and do not change its name or handles.
                if (set.Person(id) is not null) continue;
                var person = set.AddPerson(id, names.GetValueOrDefault(id) ?? p.Name);
                person.AccountId = p.AccountId;
                person.Email = p.Email;
            }
            // The owner's project name becomes the custodian chosen or suggested for this phone,
            // so conversations list the phone's owner by that name.
            if (set.Person(ownerKey) is { } owner && custodian.Length > 0)
                owner.Name = custodian;

            // -------------------------------------------------- conversations
            var convs = new Dictionary<string, (ChatConversation Conversation, List<ChatEvent> Events)>();
            var seen = new HashSet<string>(); // duplicate keys seen on this phone

            foreach (var conv in x.Chat.Conversations)
            {
                // A copy with prefixed id and merged participants. Distinct matters because two
                // raw participants merged into one would otherwise be listed twice. The
                // event-collection entry is dropped here and re-added later with the original
                // conversation id so that all pieces of one conversation can be linked.
                var c = new ChatConversation
                {
                    Id = prefix + conv.Id,
                    Name = conv.Name,
                    Platform = conv.Platform,
                    Type = conv.Type,
                    Participants = [.. conv.Participants.Select(Key).Distinct()],
                    Custodian = ownerKey,
                    Custom = [.. conv.Custom.Where(k => k.Name != "eventcollectionid")],
                };
                // Every conversation includes the owner even when the extraction left them out of
                // the participant list.
                if (!c.Participants.Contains(ownerKey)) c.Participants.Add(ownerKey);

                // A name the extraction made up, for want of a better one, is replaced by the people in it.
                if (x.AutoNamed.Contains(conv.Id))
                {
                    // Example: with six other people the name becomes "A, B, C, D and 2 more".
                    // With only the owner present the name made up by the extraction stays.
                    var others = c.Participants.Where(p => p != ownerKey).Select(p => Name(set, p)).ToList();
                    if (others.Count > 0)
                        c.Name = string.Join(", ", others.Take(4)) + (others.Count > 4 ? $" and {others.Count - 4} more" : "");
                }

                // The people filter ignores the owner, since the owner is in every conversation. A
                // conversation passes when at least one other participant was chosen, or when no
                // people were chosen at all.
                var inRange = InRange(c.Participants.Where(p => p != ownerKey), o);
                var events = new List<ChatEvent>();
                foreach (var e in x.Chat.EventsOf(conv.Id))
                {
                    // Read counts every event of the conversation, so that read equals left out by
                    // choice, plus duplicates, plus kept.
                    plan.MessagesRead++;
                    // A null Apps list means every app is kept. An event is dropped when its
                    // conversation failed the people filter, its app wasn't chosen, or its time is
                    // outside the dates.
                    if (!inRange || o.Apps is not null && !o.Apps.Contains(PhoneText.AppOf(e)) || !InRange(e.Timestamp, o))
                    { plan.LeftOutByChoice++; continue; }

                    var sender = Key(e.Participant);
                    // The within-phone check runs first, so a message repeated on this phone and
                    // also present on an earlier phone is counted once, as within. written holds
                    // only keys from earlier phones, because this phone's keys are merged in after
                    // the loop.
                    if (o.RemoveDuplicates)
                    {
                        var key = DuplicateKey(e, sender);
                        if (!seen.Add(key)) { plan.DuplicatesWithinPhone++; continue; }
                        if (written.Contains(key)) { plan.DuplicatesAcrossPhones++; continue; }
                    }
                    // The copy gets the prefixed id and parent and the resolved sender, and has
                    // its own lists, so notes added to it later leave the extraction's event
                    // unchanged.
                    events.Add(Copy(e, c.Id, sender, prefix));
                }
                // A conversation whose events were all dropped is still kept here; calls may still
                // land in it, and the pass below skips it if it stays empty.
                convs[c.Id] = (c, events);
            }

            written.UnionWith(seen);
            // Missing attachments are reported only for conversations that kept at least one
            // event, so those in filtered-out conversations don't show up in the notes.
            plan.Missing.AddRange(x.Missing.Where(m => convs.TryGetValue(prefix + m.Conversation, out var c) && c.Events.Count > 0));

            // Calls and voicemails pass the same date and people filters as messages. A record
            // with no person tests the empty key against the chosen people.
            var calls = o.Calls ? x.Calls.Where(c => InRange(c.Time, o) && InRange([Key(c.Person)], o)).ToList() : [];
            var mails = o.Voicemail ? x.Voicemails.Where(v => InRange(v.Time, o) && InRange([Key(v.Person)], o)).ToList() : [];

            // In-chat mode turns each call and voicemail into an event of the owner's conversation
            // with that person. Those events sort into the timeline with the messages and are
            // split into pieces along with them.
            if (o.CallMode == PhoneCallMode.InChat)
            {
                foreach (var c in calls)
                {
                    var person = Key(c.Person);
                    // The found or newly created conversation's event list is what the call is
                    // added to; Conversation is left empty because the id is set when the events
                    // are placed into pieces.
                    var conv = ConversationWith(convs, set, prefix, ownerKey, person, c.App).Events;
                    conv.Add(new ChatEvent
                    {
                        Id = prefix + c.Id,
                        Conversation = "",
                        Participant = c.Direction.StartsWith("Out", StringComparison.OrdinalIgnoreCase) ? ownerKey : person,
                        Timestamp = c.Time,
                        Body = CallText(c),
                        Direction = c.Direction.StartsWith("Out", StringComparison.OrdinalIgnoreCase) ? "outgoing" : "incoming",
                        Deleted = c.Deleted,
                        Custom = { new ChatCustom("Sent with", c.App), new ChatCustom("Source location", c.Trace) },
                    });
                }
                // A voicemail is always incoming, and one with no known person has no participant.
                // Its audio, when present, becomes the event's attachment so that it travels into
                // the conversation document.
                foreach (var v in mails)
                {
                    var person = Key(v.Person);
                    var conv = ConversationWith(convs, set, prefix, ownerKey, person, "Phone").Events;
                    var e = new ChatEvent
                    {
                        Id = prefix + v.Id,
                        Conversation = "",
                        Participant = person.Length > 0 ? person : null,
                        Timestamp = v.Time,
                        Body = $"Voicemail, {PhoneText.Duration(v.Duration)}",
                        Direction = "incoming",
                        Deleted = v.Deleted,
                    };
                    if (v.Audio is { } a) e.Attachments.Add(a);
                    e.Custom.Add(new ChatCustom("Sent with", "Voicemail"));
                    e.Custom.Add(new ChatCustom("Source location", v.Trace));
                    conv.Add(e);
                }
            }

            foreach (var (conv, events) in convs.Values)
            {
                if (events.Count == 0) continue;
                // Events with no time go last, the rest go in time order, and ties keep their
                // original order through the index n. Calls appended after the messages sort into
                // place this way.
                var pieces = Pieces([.. events.Select((e, n) => (e, n)).OrderBy(t => t.e.Timestamp is null)
                    .ThenBy(t => t.e.Timestamp).ThenBy(t => t.n).Select(t => t.e)], o);
                var ids = new Dictionary<string, ChatConversation>();
                var placed = new List<(ChatConversation Conversation, List<ChatEvent> Events)>();
                for (var n = 0; n < pieces.Count; n++)
                {
                    var (part, group) = pieces[n];
                    var split = new ChatConversation
                    {
                        Id = pieces.Count == 1 ? conv.Id : $"{conv.Id}@{n + 1:D3}",
                        Name = pieces.Count == 1 || part.Length == 0 ? conv.Name : $"{conv.Name} ({part})",
                        Platform = conv.Platform,
                        Type = conv.Participants.Count > 2 ? ChatConversationType.Group : conv.Type,
                        Participants = [.. conv.Participants],
                        Custodian = conv.Custodian,
                        Custom = [.. conv.Custom, new ChatCustom("eventcollectionid", conv.Id)],
                    };
                    foreach (var e in group)
                    {
                        e.Conversation = split.Id;
                        // Maps each event id to the piece it landed in. TryAdd keeps the first
                        // piece if an id repeats. This map is finished for every piece before any
                        // reply is checked, because a reply may point to a later piece.
                        if (e.Id is { } eid) ids.TryAdd(eid, split);
                    }
                    placed.Add((split, group));
                }

                // Second pass: pieces are added to the set only after every event's piece is
                // known, so a reply can be linked across pieces in either direction.
                foreach (var (split, group) in placed)
                {
                    // A reply to a message that landed in another piece says where that message is.
                    foreach (var e in group)
                        if (e.Parent is { } parent && ids.TryGetValue(parent, out var into) && into != split)
                            e.Custom.Add(new ChatCustom("Reply to another document", $"Answers a message in “{into.Name}”"));

                    set.Conversations.Add(split);
                    set.Events.AddRange(group);

                    // First and last come from the events that carry a time; a piece of events
                    // with no times leaves both null.
                    var times = group.Select(e => e.Timestamp).OfType<DateTimeOffset>().ToList();
                    var doc = new PhoneDocument
                    {
                        Kind = PhoneDocKind.Messages, Phone = x, Conversation = split, Custodian = custodian,
                        Title = split.Name,
                        App = string.Join(", ", group.Select(PhoneText.AppOf).Distinct()),
                        People = string.Join("; ", split.Participants.Select(p => set.Person(p)?.Name ?? p)),
                        First = times.Count > 0 ? times.Min() : null,
                        Last = times.Count > 0 ? times.Max() : null,
                        Messages = group.Count,
                        Attachments = group.Sum(e => e.Attachments.Count),
                        Bytes = group.Sum(e => e.Attachments.Sum(a => a.Size)),
                        Deleted = group.Count(e => e.Deleted),
                        Collection = conv.Id,
                    };
                    plan.Documents.Add(doc);

                    // Attachment documents are planned only for files that have a path, and each
                    // points at its message document as parent. Whether the file exists on disk is
                    // checked only when Run writes it.
                    if (o.AttachmentsAsDocuments)
                        foreach (var e in group)
                            foreach (var a in e.Attachments.Where(a => a.Path is not null))
                                plan.Documents.Add(new PhoneDocument
                                {
                                    Kind = PhoneDocKind.Attachment, Phone = x, ParentDocument = doc, File = a, Custodian = custodian,
                                    Title = a.Display, App = PhoneText.AppOf(e),
                                    People = Name(set, e.Participant ?? ""),
                                    First = e.Timestamp, Last = e.Timestamp, Attachments = 1, Bytes = a.Size,
                                    Deleted = e.Deleted ? 1 : 0, Collection = conv.Id,
                                });

                    // Events whose id starts with this phone's prefix followed by call- or vm- are
                    // not counted as kept messages, so calls and voicemails placed in chat with
                    // such ids don't raise the message count.
                    plan.MessagesKept += group.Count(e => e.Id is null ||
                        !e.Id.StartsWith(prefix + "call-", StringComparison.Ordinal) &&
                        !e.Id.StartsWith(prefix + "vm-", StringComparison.Ordinal));
                }
            }

            // In own-documents mode each call and voicemail is its own document. In any other mode
            // except in-chat, the filtered calls and voicemails produce nothing.
            if (o.CallMode == PhoneCallMode.OwnDocuments)
            {
                foreach (var c in calls)
                    plan.Documents.Add(new PhoneDocument
                    {
                        Kind = PhoneDocKind.Call, Phone = x, Call = c, Custodian = custodian, App = c.App,
                        Title = $"{CallText(c)} with {Name(set, Key(c.Person))}",
                        People = string.Join("; ", new[] { custodian, Name(set, Key(c.Person)) }.Where(s => s.Length > 0)),
                        First = c.Time, Last = c.Time, Deleted = c.Deleted ? 1 : 0,
                    });

                foreach (var v in mails)
                    plan.Documents.Add(new PhoneDocument
                    {
                        Kind = PhoneDocKind.Voicemail, Phone = x, VoicemailRecord = v, Custodian = custodian, App = "Voicemail",
                        Title = $"Voicemail from {Name(set, Key(v.Person))}, {PhoneText.Duration(v.Duration)}",
                        People = string.Join("; ", new[] { Name(set, Key(v.Person)), custodian }.Where(s => s.Length > 0)),
                        First = v.Time, Last = v.Time,
                        Attachments = v.Audio is null ? 0 : 1, Bytes = v.Audio?.Size ?? 0,
                        Deleted = v.Deleted ? 1 : 0,
                    });
            }

            // E-mails pass only the date filter; the people and app choices don't apply to them.
            if (o.Emails)
            {
                foreach (var m in x.Emails.Where(m => InRange(m.Time, o)))
                    plan.Documents.Add(new PhoneDocument
                    {
                        Kind = PhoneDocKind.Email, Phone = x, Email = m, Custodian = custodian, App = "Email",
                        Title = m.Subject.Length > 0 ? m.Subject : "(no subject)",
                        People = string.Join("; ", new[] { m.From }.Concat(m.To).Where(s => s.Length > 0)),
                        First = m.Time, Last = m.Time,
                        Attachments = m.Attachments.Count, Bytes = m.Attachments.Sum(a => a.Size),
                        Deleted = m.Deleted ? 1 : 0,
                    });
            }

            if (o.Records)
            {
                // Each table with at least one row becomes a single records document; empty tables
                // are skipped.
                foreach (var t in x.Tables.Where(t => t.Rows.Count > 0))
                    plan.Documents.Add(new PhoneDocument
                    {
                        Kind = PhoneDocKind.Records, Phone = x, Table = t, Custodian = custodian, App = t.Name,
                        Title = $"{t.Name} ({t.Rows.Count:N0} records)",
                        Messages = 0,
                    });
            }
        }

        return plan;
    }

    /// <summary>Whether a time falls within the chosen dates; without a time, only when no dates were chosen.</summary>
    static bool InRange(DateTimeOffset? t, PhoneImportOptions o)
    {
        // The day is taken in the chosen time zone and both ends are inclusive. A time of 02:00
        // UTC falls on the previous local day in a zone five hours behind UTC, and it is compared
        // by that day.
        if (t is not { } v) return o.From is null && o.To is null;
        var day = TimeZoneInfo.ConvertTime(v, o.TimeZone).Date;
        return (o.From is not { } from || day >= from.Date) && (o.To is not { } to || day <= to.Date);
    }

    /// <summary>Whether any of the people is among those chosen, when any were chosen.</summary>
    static bool InRange(IEnumerable<string> people, PhoneImportOptions o) =>
        o.People is null || people.Any(p => o.People.Contains(p));

    /// <summary>
    /// The empty key reads as Unknown; an id with no person in the set is shown as it is.
    /// </summary>
    static string Name(ChatSet set, string id) => id.Length == 0 ? "Unknown" : set.Person(id)?.Name ?? id;

    /// <summary>
    /// Produces phrases such as "Missed video call" or "Incoming call, &lt;duration&gt;". A status
    /// containing Miss or Reject, or zero length on a call that isn't outgoing, is treated as
    /// missed. Otherwise the direction is recased, so INCOMING reads Incoming, and an empty
    /// direction reads Phone.
    /// </summary>
    static string CallText(PhoneCall c)
    {
        var video = c.Video ? "video " : "";
        if (c.Status.Contains("Miss", StringComparison.OrdinalIgnoreCase)
            || c.Status.Contains("Reject", StringComparison.OrdinalIgnoreCase)
            || c.Duration == TimeSpan.Zero && !c.Direction.StartsWith("Out", StringComparison.OrdinalIgnoreCase))
            return "Missed " + video + "call";
        var way = c.Direction.Length > 0 ? c.Direction : "Phone";
        return $"{char.ToUpperInvariant(way[0])}{way[1..].ToLowerInvariant()} {video}call, {PhoneText.Duration(c.Duration)}";
    }

    static (ChatConversation Conversation, List<ChatEvent> Events) ConversationWith(Dictionary<string, (ChatConversation Conversation, List<ChatEvent> Events)> convs,
        ChatSet set, string prefix, string owner, string who, string app)
    {
        // A conversation between the owner and the same other person is the same conversation, whichever
        // app the message went through, so messages from several apps read as one timeline. Matching on
        // exactly two people is what keeps a group chat from adopting it.
        var found = convs.Values.Where(c => c.Conversation.Participants.Count == 2
            && c.Conversation.Participants.Contains(who) && c.Conversation.Participants.Contains(owner)).ToList();
        // Prefers the conversation on the call's own app, then one on Messages, then any
        // one-to-one conversation. Checking Conversation for null is how a missing match is
        // detected, because FirstOrDefault on this tuple returns a default tuple rather than null.
        var match = found.FirstOrDefault(c => c.Conversation.Platform.Equals(app, StringComparison.OrdinalIgnoreCase));
        if (match.Conversation is null)
            match = found.FirstOrDefault(c => c.Conversation.Platform.Equals("Messages", StringComparison.OrdinalIgnoreCase));
        if (match.Conversation is null && found.Count > 0) match = found[0];
        if (match.Conversation is not null) return match;

        // With no conversation to join, a per-person calls conversation is created and stored in
        // convs under a fixed id, so later calls with the same person join it; calls with no known
        // person share one calls-unknown conversation that lists only the owner.
        var id = prefix + "calls-" + (who.Length > 0 ? who : "unknown");
        if (convs.TryGetValue(id, out var existing)) return existing;

        var c = new ChatConversation
        {
            Id = id, Name = "Calls with " + Name(set, who), Platform = "Phone",
            Participants = [owner], Custodian = owner,
        };
        if (who.Length > 0) c.Participants.Add(who);
        convs[id] = (c, []);
        return convs[id];
    }

    /// <summary>
    /// The same message carried by two phones has to read the same in both, or removing it twice finds
    /// nothing. The sender is the identity after merging, so a person the two phones know by the number
    /// and by the contact's name count as one.
    /// </summary>
    internal static string DuplicateKey(ChatEvent e, string sender) =>
        string.Join('\x1F', e.Timestamp is { } t ? (t.UtcTicks / TimeSpan.TicksPerSecond).ToString(CultureInfo.InvariantCulture) : "-",
            sender, e.Body.Trim(),
            string.Join('|', e.Attachments.Select(a => a.Display.ToLowerInvariant() + ":" + a.Size.ToString(CultureInfo.InvariantCulture)).Order(StringComparer.Ordinal)));

    /// <summary>
    /// Prefixing both Id and Parent with the phone's prefix keeps reply links working inside a
    /// phone while ids from two phones can't collide.
    /// </summary>
    static ChatEvent Copy(ChatEvent e, string conversation, string sender, string prefix) => new()
    {
        Id = e.Id is null ? null : prefix + e.Id,
        Type = e.Type,
        Conversation = conversation,
        Participant = sender.Length > 0 ? sender : null,
        Timestamp = e.Timestamp,
        Body = e.Body,
        Parent = e.Parent is null ? null : prefix + e.Parent,
        Deleted = e.Deleted,
        HighImportance = e.HighImportance,
        Direction = e.Direction,
        Attachments = [.. e.Attachments],
        Reactions = [.. e.Reactions],
        Edits = [.. e.Edits],
        ReadReceipts = [.. e.ReadReceipts],
        Custom = [.. e.Custom],
    };

    /// <summary>
    /// Splits a conversation's messages into time blocks by hour, day or week as chosen. A message within
    /// the quiet gap of the one before stays with it across a block's edge, and each block also breaks
    /// once it reaches the size caps.
    /// </summary>
    internal static List<(string Part, List<ChatEvent> Events)> Pieces(List<ChatEvent> events, PhoneImportOptions o)
    {
        // Each block carries the key it was opened for, its label, its events and its running
        // attachment bytes.
        var blocks = new List<(object Key, string Label, List<ChatEvent> Events, long Bytes)>();

        // A placeholder until the first event opens the first block; the first event always opens
        // a block, whatever its time.
        object key = null!;
        DateTimeOffset? last = null;
        foreach (var e in events)
        {
            var t = e.Timestamp;
            // An event without a time reuses the current key and never opens a block by itself, so
            // after sorting, untimed events join the last block.
            var label = t is { } v ? BlockKey(v, o) : key;
            var bytes = e.Attachments.Sum(a => a.Size);

            // Within the quiet gap, an event stays in the open block even when it falls into a new
            // hour, day or week. The key is not advanced in that case, so the next event that is
            // outside the gap and in a new period still opens a block.
            var close = o.QuietGap > TimeSpan.Zero && last is { } prev && t is { } now && now - prev < o.QuietGap;
            var fresh = blocks.Count == 0 || t is not null && !Equals(label, key) && !close;
            // A cap opens a new block only after the last one has at least one event, so a single
            // event larger than the byte cap still gets a block of its own.
            var full = blocks.Count > 0 && blocks[^1].Events.Count > 0
                && (o.MaxMessages > 0 && blocks[^1].Events.Count >= o.MaxMessages
                    || o.MaxBytes > 0 && blocks[^1].Bytes + bytes > o.MaxBytes);
            if (fresh || full)
            {
                if (fresh) key = label;
                // A block opened because of a cap keeps the previous block's key and label, which
                // is what lets the pass below recognise it as a continuation.
                blocks.Add((key, fresh ? BlockLabel(t, o) : blocks[^1].Label, [], 0));
            }

            var cur = blocks[^1];
            cur.Events.Add(e);
            // Tuples are values, so the updated byte total must be written back into the list; the
            // event list itself is shared by reference, so the Add above already stuck.
            blocks[^1] = cur with { Bytes = cur.Bytes + bytes };
            if (t is { } v2) last = v2;
        }

        // Blocks of the same time — split only because of the caps — are noted as parts of it.
        var list = new List<(string, List<ChatEvent>)>();
        // Runs of consecutive blocks with the same label and key are numbered. Example: a day
        // holding 2,500 messages with a 1,000-message cap becomes three blocks labelled with that
        // day plus part 1 of 3, part 2 of 3 and part 3 of 3. With no split the label is empty and
        // just the part text remains.
        for (var i = 0; i < blocks.Count;)
        {
            var j = i;
            while (j + 1 < blocks.Count && blocks[j + 1].Label == blocks[i].Label && Equals(blocks[j + 1].Key, blocks[i].Key)) j++;
            var extra = j - i + 1;
            for (var k = i; k <= j; k++)
            {
                var part = blocks[k].Label;
                if (extra > 1) part = $"{(part.Length == 0 ? "" : part + ", ")}part {k - i + 1} of {extra}";
                list.Add((part, blocks[k].Events));
            }
            i = j + 1;
        }
        return list;
    }

    static DateTimeOffset Local(DateTimeOffset t, PhoneImportOptions o) => TimeZoneInfo.ConvertTime(t, o.TimeZone);

    /// <summary>
    /// Whole gives every event the same key, so only caps split it. The hour case truncates local
    /// time to the hour and keeps the local offset, and because DateTimeOffset equality compares
    /// instants, a repeated hour at a clock change yields two different keys.
    /// </summary>
    static object BlockKey(DateTimeOffset t, PhoneImportOptions o) => o.Split switch
    {
        PhoneSplit.Whole => "",
        PhoneSplit.Week => (object)ChatTimeSplitter.BlockStart(t, ChatTimeSplit.Week, o.TimeZone),
        PhoneSplit.Day => ChatTimeSplitter.BlockStart(t, ChatTimeSplit.Hours24, o.TimeZone),
        _ => new DateTimeOffset(Local(t, o).Year, Local(t, o).Month, Local(t, o).Day, Local(t, o).Hour, 0, 0, Local(t, o).Offset),
    };

    static string BlockLabel(DateTimeOffset? t, PhoneImportOptions o)
    {
        if (o.Split == PhoneSplit.Whole) return "";
        // Events without a time only head a block when the whole conversation is untimed, since
        // they sort last.
        if (t is not { } v) return "no time given";
        var local = Local(v, o);
        var day = local.ToString("MMM d, yyyy", CultureInfo.InvariantCulture);
        var hour = () =>
        {
            var a = local.DateTime.Date.AddHours(local.Hour);
            var text = $"{day} {a.ToString("h:mm tt", CultureInfo.InvariantCulture)} to {a.AddHours(1).ToString("h:mm tt", CultureInfo.InvariantCulture)}";
            // In a repeated local hour the same wording would appear twice, so the offset is
            // appended to tell the two apart, as in (UTC-05:00).
            return o.TimeZone.IsAmbiguousTime(local.DateTime)
                ? text + $" (UTC{(local.Offset < TimeSpan.Zero ? "-" : "+")}{local.Offset.Duration():hh\\:mm})" : text;
        };
        return o.Split switch
        {
            PhoneSplit.Day => day,
            PhoneSplit.Week => "week of " + ChatTimeSplitter.BlockStart(v, ChatTimeSplit.Week, o.TimeZone)
                .ToString("MMM d, yyyy", CultureInfo.InvariantCulture),
            _ => hour(),
        };
    }

    // ---------------------------------------------------------------- write
    public static PhoneImportResult Run(Project project, PhonePlan plan, ChatNumberPlan numbers, string folder,
        IProgress<string>? progress = null, CancellationToken cancel = default)
    {
        var result = new PhoneImportResult();
        var o = plan.Options;
        // Each run writes into its own subfolder named by the local start time, with the message
        // files and the text files in separate folders.
        var sub = Path.Combine(folder, "Phone " + DateTime.Now.ToString("yyyy-MM-dd HHmmss", CultureInfo.InvariantCulture));
        var rsmf = Path.Combine(sub, "RSMF");
        var text = Path.Combine(sub, "Text");
        Directory.CreateDirectory(rsmf);
        Directory.CreateDirectory(text);

        // Each conversation gets a new number rather than one taken from a file name.
        if (numbers.Mode == ChatNumbering.FileNames) numbers = numbers with { Mode = ChatNumbering.New };

        var messageDocs = plan.Documents.Where(d => d.Kind == PhoneDocKind.Messages).ToList();
        foreach (var doc in messageDocs)
        {
            cancel.ThrowIfCancellationRequested();
            progress?.Report("Writing “" + doc.Title + "”");
            var conv = doc.Conversation!;
            // The ':' of the phone prefix and the '@' of the piece suffix are replaced before the
            // name goes through SafeName, and the path is stored on the conversation object that
            // is then handed to the import below through messageSet.
            var path = Path.Combine(rsmf, ChatText.SafeName(conv.Id.Replace(':', '_').Replace('@', '_')) + ".rsmf");
            RsmfWriter.Write(plan.Chat,
                new ChatSlice(conv, [.. plan.Chat.EventsOf(conv.Id)], 1, 1),
                path, new ChatWriteOptions { TimeZone = o.TimeZone, Custodian = doc.Custodian });
            conv.SourceFile = path;
        }

        // -------------------------------------------------- conversation documents
        var persons = plan.Chat.Participants
            .Where(p => plan.Chat.Conversations.Any(c => c.Participants.Contains(p.Id)) ||
                        plan.Chat.Events.Any(e => e.Participant == p.Id)).ToList();
        string Device(PhoneExtraction x) => x.Device;

        var messageSet = new ChatSet { Participants = persons, Conversations = plan.Chat.Conversations, Events = plan.Chat.Events };
        if (messageDocs.Count > 0)
        {
            progress?.Report("Adding the conversations");
            var chatResult = ChatProject.Import(project, messageSet, numbers, text);
            result.DocIds.AddRange(chatResult.DocIds);
            result.ChatDocuments = chatResult.Conversations;
            result.Messages = chatResult.Messages;
        }

        foreach (var (name, type) in new[] { (RecordTypeField, FieldType.Text), (DeletedField, FieldType.Number),
            (DeviceField, FieldType.Text), (HashField, FieldType.Text), (SourceFileField, FieldType.Text) })
            project.Fields.GetOrAdd(name, type);

        // The chat documents take their marker from the extraction each came from, so one import holding
        // two phones keeps them apart and searches can tell them apart.
        using (var w = project.Documents.BeginWrite("Phone details"))
        {
            foreach (var doc in messageDocs)
            {
                var id = project.Chat.DocIdOf(doc.Conversation!.Id);
                if (id is null || !w.Contains(id)) continue;
                w.SetValues(id, new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase)
                {
                    [RecordTypeField] = "Messages",
                    [DeletedField] = (long)doc.Deleted,
                    [DeviceField] = Device(doc.Phone),
                    [HashField] = doc.Phone.Sha256,
                    [SourceFileField] = Path.GetFileName(doc.Phone.Source),
                });
            }
            w.Complete();
        }

        // ---------------------------------------------------- the rest
        // Calls, voicemail, e-mail and records; attachments follow separately, as children of the
        // conversations' documents.
        var rest = plan.Documents.Where(d => d.Kind is not (PhoneDocKind.Messages or PhoneDocKind.Attachment)).ToList();
        if (rest.Count > 0)
        {
            foreach (var (name, type) in new[]
            {
                (DirectionField, FieldType.Text), (DurationField, FieldType.Text), (StatusField, FieldType.Text),
                (SubjectField, FieldType.Text), (FromField, FieldType.Text), (ToField, FieldType.Multi),
            }) project.Fields.GetOrAdd(name, type);

            // The numbers are taken up front, so each text file and its document share a name.
            var ids = NextIds(project, numbers, rest.Count);
            var files = Path.Combine(sub, "Files");
            Directory.CreateDirectory(files);

            using var w = project.Documents.BeginWrite("Brought in phone records");
            for (var i = 0; i < rest.Count; i++)
            {
                cancel.ThrowIfCancellationRequested();
                var d = rest[i];
                var id = ids[i];
                progress?.Report("Writing “" + d.Title + "”");

                var doc = new Document(id);
                // The first and last times are stored as UTC text through Flat, not in the chosen
                // zone, while the text bodies below show times in the chosen zone.
                doc.Values[RecordTypeField] = d.KindName;
                doc.Values["Chat Platform"] = d.App;
                doc.Values["Conversation"] = d.Title;
                doc.Values["Participants"] = d.People;
                doc.Values["Custodian"] = d.Custodian;
                doc.Values["First Message"] = d.First is { } f1 ? Flat(f1) : "";
                doc.Values["Last Message"] = d.Last is { } l1 ? Flat(l1) : "";
                doc.Values["Attachment Count"] = (long)d.Attachments;
                doc.Values[DeletedField] = (long)d.Deleted;
                doc.Values[DeviceField] = Device(d.Phone);
                doc.Values[HashField] = d.Phone.Sha256;
                doc.Values[SourceFileField] = Path.GetFileName(d.Phone.Source);

                var body = new StringBuilder();
                string? extra = null;

                switch (d.Kind)
                {
                    case PhoneDocKind.Call:
                        var c = d.Call!;
                        doc.Values[DirectionField] = c.Direction;
                        doc.Values[DurationField] = PhoneText.Duration(c.Duration);
                        doc.Values[StatusField] = c.Status;
                        body.AppendLine(d.Title).AppendLine($"When: {ChatText.Show(c.Time, o.TimeZone)}")
                            .AppendLine($"Direction: {c.Direction}").AppendLine($"Length: {PhoneText.Duration(c.Duration)}")
                            .AppendLine($"Status: {c.Status}")
                            .AppendLine($"App: {c.App}")
                            .AppendLine($"Video: {(c.Video ? "Yes" : "No")}")
                            .AppendLine($"Deleted: {(c.Deleted ? "Yes" : "No")}")
                            .AppendLine($"Source location: {c.Trace}");
                        break;
                    case PhoneDocKind.Voicemail:
                        var v = d.VoicemailRecord!;
                        doc.Values[DurationField] = PhoneText.Duration(v.Duration);
                        var audio = v.Audio?.Path;
                        // The audio is linked as the native file only when its path exists on
                        // disk; otherwise the text says so and a note is added to the result.
                        extra = audio is not null && File.Exists(audio) ? audio : null;
                        body.AppendLine(d.Title).AppendLine($"When: {ChatText.Show(v.Time, o.TimeZone)}")
                            .AppendLine($"Length: {PhoneText.Duration(v.Duration)}")
                            .AppendLine(extra is null ? "The recording isn't in the extraction." : "Recording: " + Path.GetFileName(extra))
                            .AppendLine($"Deleted: {(v.Deleted ? "Yes" : "No")}")
                            .AppendLine($"Source location: {v.Trace}");
                        if (extra is null)
                            result.Notes.Add($"The voicemail “{d.Title}” has no recording in the extraction.");
                        break;
                    case PhoneDocKind.Email:
                        var e = d.Email!;
                        doc.Values[SubjectField] = e.Subject;
                        doc.Values[FromField] = e.From;
                        doc.Values[ToField] = string.Join("; ", e.To);
                        // The .eml file is written to the Files folder and becomes the document's
                        // native file, while the text file holds a plain header and body.
                        extra = Path.Combine(files, ChatText.SafeName(id) + ".eml");
                        WriteEml(extra, e);
                        body.AppendLine($"From: {e.From}").AppendLine($"To: {string.Join("; ", e.To)}")
                            .AppendLine($"Date: {ChatText.Show(e.Time, o.TimeZone)}").AppendLine($"Subject: {e.Subject}")
                            .AppendLine().AppendLine(e.Body);
                        break;
                    case PhoneDocKind.Records:
                        var t = d.Table!;
                        // The table is written twice: as a workbook for the native file, and as
                        // tab-separated rows with a header line for the text.
                        extra = Path.Combine(files, ChatText.SafeName(id) + ".xlsx");
                        SimpleXlsx.Write(extra, [new SimpleXlsx.Sheet(t.Name, t.Columns, t.Rows)]);
                        body.AppendLine(string.Join("\t", t.Columns));
                        foreach (var row in t.Rows)
                            body.AppendLine(string.Join("\t", row));
                        break;
                }

                var txt = Path.Combine(text, ChatText.SafeName(id) + ".txt");
                // The text is written as UTF-8 with a byte-order mark. The native file, when there
                // is one, is added before the text file.
                File.WriteAllText(txt, body.ToString(), new UTF8Encoding(true));
                if (extra is not null)
                    doc.Files.Add(new LinkedFile(FileKind.Native, extra));
                doc.Files.Add(new LinkedFile(FileKind.Text, txt));
                w.Add(doc);
                result.DocIds.Add(id);
            }
            w.Complete();
        }

        // ---------------------------------------------------- attachments, as documents
        AddAttachments(project, plan, text, result, Device);

        // Documents counts every id added: message documents from the chat import, the rest, and
        // the attachment children.
        result.Documents = result.DocIds.Count;
        if (plan.DuplicatesWithinPhone > 0)
            result.Notes.Add($"{plan.DuplicatesWithinPhone:N0} duplicate message{(plan.DuplicatesWithinPhone == 1 ? " was" : "s were")} left out within a phone.");
        if (plan.DuplicatesAcrossPhones > 0)
            result.Notes.Add($"{plan.DuplicatesAcrossPhones:N0} message{(plan.DuplicatesAcrossPhones == 1 ? " was" : "s were")} already on an earlier phone and left out.");
        if (plan.Missing.Count > 0)
            result.Notes.Add($"{plan.Missing.Count:N0} attachment{(plan.Missing.Count == 1 ? " is" : "s are")} named in the extraction but not in it: " +
                string.Join(", ", plan.Missing.GroupBy(m => m.Kind).OrderByDescending(g => g.Count()).Select(g => $"{g.Count():N0} {g.Key.ToLowerInvariant()}")) + ".");
        return result;
    }

    /// <summary>
    /// Attachments as documents of their own, each a child of its conversation's document and marked with
    /// the phone it came from. One that isn't on disk stays inside the conversation only.
    /// </summary>
    static void AddAttachments(Project project, PhonePlan plan, string textFolder, PhoneImportResult result, Func<PhoneExtraction, string> device)
    {
        // Called after the message documents have been imported, since each attachment document's
        // id and parent come from its conversation's document id.
        var attachments = plan.Documents.Where(d => d.Kind == PhoneDocKind.Attachment).ToList();
        if (attachments.Count == 0) return;

        project.Fields.GetOrAdd(SentByField, FieldType.Text);
        project.Fields.GetOrAdd(FileNameField, FieldType.Text);

        var options = plan.Options;
        var parts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var missing = 0;
        using var w = project.Documents.BeginWrite("Brought in attachments");
        foreach (var d in attachments)
        {
            // Skipped without counting when the parent conversation got no document; only files
            // absent on disk are counted as missing.
            if (d.ParentDocument?.Conversation is null) continue;
            var parent = project.Chat.DocIdOf(d.ParentDocument.Conversation.Id);
            if (parent is null) continue;
            var a = d.File!;
            if (a.Path is null || !File.Exists(a.Path)) { missing++; continue; }

            string id;
            // Child ids are the parent id plus a four-digit counter kept per parent,
            // case-insensitive, for example ABC000012.0001, then .0002. Ids the writer already
            // holds are stepped over so a second import doesn't collide.
            do { id = $"{parent}.{parts[parent] = parts.GetValueOrDefault(parent) + 1:D4}"; }
            while (w.Contains(id));

            var doc = new Document(id) { ParentDocId = parent };
            doc.Values[RecordTypeField] = d.KindName;
            doc.Values["Chat Platform"] = d.App;
            doc.Values["Conversation"] = d.ParentDocument.Title;
            doc.Values["Participants"] = d.ParentDocument.People;
            doc.Values["Custodian"] = d.Custodian;
            doc.Values["First Message"] = d.First is { } f ? Flat(f) : "";
            doc.Values["Last Message"] = d.Last is { } l ? Flat(l) : "";
            // For an attachment, People holds the sender's display name, so it fills Sent By; the
            // conversation's participant list comes from the parent document instead.
            doc.Values[SentByField] = d.People;
            doc.Values[FileNameField] = a.Display;
            doc.Values[DeletedField] = (long)d.Deleted;
            doc.Values[DeviceField] = device(d.Phone);
            doc.Values[HashField] = d.Phone.Sha256;
            doc.Values[SourceFileField] = Path.GetFileName(d.Phone.Source);

            var txt = Path.Combine(textFolder, ChatText.SafeName(id) + ".txt");
            File.WriteAllText(txt, new StringBuilder().AppendLine(a.Display).AppendLine($"Sent by: {d.People}")
                .AppendLine($"When: {(d.First is { } when ? ChatText.Show(when, options.TimeZone) : "")}")
                .AppendLine($"In: {d.ParentDocument.Title}").ToString(), new UTF8Encoding(true));
            doc.Files.Add(new LinkedFile(FileKind.Native, a.Path));
            doc.Files.Add(new LinkedFile(FileKind.Text, txt));
            w.Add(doc);
            result.DocIds.Add(id);
            result.Attachments++;
        }
        w.Complete();

        if (result.Attachments > 0)
            result.Notes.Add($"{result.Attachments:N0} attachment{(result.Attachments == 1 ? " was" : "s were")} also brought in as documents of their own, each attached to its conversation.");
        if (missing > 0)
            result.Notes.Add($"{missing:N0} attachment{(missing == 1 ? " wasn't" : "s weren't")} found on disk, so stayed inside the conversation only.");
    }

    /// <summary>
    /// Numbers that don't collide with the project's, or with each other.
    /// </summary>
    static List<string> NextIds(Project project, ChatNumberPlan plan, int count)
    {
        // Compared case-insensitively, so an id differing only in case counts as taken.
        var taken = new HashSet<string>(project.Documents.DocIds(), StringComparer.OrdinalIgnoreCase);
        var prefix = plan.Prefix;
        var digits = plan.Digits;
        var next = 1L;
        // In continue mode, the prefix, width and next number are taken from a sibling in the
        // workspace when there is one; otherwise the plan's own prefix and digits are used.
        if (plan.Mode == ChatNumbering.Continue)
        {
            if (ChatProject.NextInWorkspace(project) is { } sibling)
            {
                prefix = sibling.Prefix;
                digits = sibling.Digits;
                next = sibling.Next;
            }
        }
        // The start is raised past the highest number already used with this prefix. With prefix
        // PH, six digits and PH000041 present, the first new id is PH000042.
        foreach (var id in taken)
            if (ChatProject.SplitNumber(id) is { } n && string.Equals(n.Prefix, prefix, StringComparison.OrdinalIgnoreCase))
                next = Math.Max(next, n.Number + 1);

        var list = new List<string>(count);
        while (list.Count < count)
        {
            // An id produced here is added to taken at once, so two ids in one call never repeat
            // and any id already present is stepped over.
            var id = prefix + (next++).ToString("D" + digits, CultureInfo.InvariantCulture);
            if (taken.Add(id)) list.Add(id);
        }
        return list;
    }

    /// <summary>
    /// A fixed UTC text form, for example 2:05:09 PM at offset +02:00 becomes 12:05:09 UTC.
    /// </summary>
    static string Flat(DateTimeOffset t) => t.UtcDateTime.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + " UTC";

    /// <summary>
    /// Not a full MIME writer — just a message that opens in a mail client with the extraction's
    /// attachments intact, for the places that want one rather than a row.
    /// </summary>
    internal static void WriteEml(string path, PhoneEmail e)
    {
        var boundary = "----=_valvarex_" + Guid.NewGuid().ToString("N");
        var b = new StringBuilder();
        b.Append("From: ").Append(Header(e.From)).Append("\r\n");
        if (e.To.Count > 0) b.Append("To: ").Append(Header(string.Join(", ", e.To))).Append("\r\n");
        // The numeric offset loses its colon, so +02:00 is written as +0200.
        if (e.Time is { } t) b.Append("Date: ").Append(t.ToString("ddd, dd MMM yyyy HH:mm:ss ", CultureInfo.InvariantCulture))
            .Append(t.ToString("zzz", CultureInfo.InvariantCulture).Replace(":", "")).Append("\r\n");
        b.Append("Subject: ").Append(Header(e.Subject)).Append("\r\n");
        b.Append("MIME-Version: 1.0\r\n");
        b.Append("X-Phone-Folder: ").Append(Header(e.Folder)).Append("\r\n");
        b.Append("Content-Type: multipart/mixed; boundary=\"").Append(boundary).Append("\"\r\n\r\n");
        // The body is sent base64 encoded with line breaks, so any text, including long lines and
        // non-ASCII characters, passes through as UTF-8.
        b.Append("--").Append(boundary).Append("\r\nContent-Type: text/plain; charset=utf-8\r\nContent-Transfer-Encoding: base64\r\n\r\n");
        b.Append(Convert.ToBase64String(Encoding.UTF8.GetBytes(e.Body), Base64FormattingOptions.InsertLineBreaks)).Append("\r\n");
        foreach (var a in e.Attachments)
        {
            // Attachments that aren't on disk are left out of the message without notice, and the
            // remaining ones are read whole into memory and base64 encoded.
            if (a.Path is null || !File.Exists(a.Path)) continue;
            b.Append("--").Append(boundary).Append("\r\nContent-Type: application/octet-stream; name=\"").Append(Header(a.Display)).Append("\"\r\n");
            b.Append("Content-Disposition: attachment; filename=\"").Append(Header(a.Display)).Append("\"\r\nContent-Transfer-Encoding: base64\r\n\r\n");
            b.Append(Convert.ToBase64String(File.ReadAllBytes(a.Path), Base64FormattingOptions.InsertLineBreaks)).Append("\r\n");
        }
        b.Append("--").Append(boundary).Append("--\r\n");
        // Written without a byte-order mark, so the file starts directly with the From header.
        File.WriteAllText(path, b.ToString(), new UTF8Encoding(false));
    }

    /// <summary>
    /// ASCII text only has its line breaks turned into spaces, so a value can't start a new header
    /// line. Anything with a non-ASCII character is sent whole as a base64 MIME encoded-word in
    /// UTF-8.
    /// </summary>
    static string Header(string s) => s.All(ch => ch < 128) ? s.Replace("\r", " ").Replace("\n", " ")
        : "=?utf-8?B?" + Convert.ToBase64String(Encoding.UTF8.GetBytes(s)) + "?=";
}
