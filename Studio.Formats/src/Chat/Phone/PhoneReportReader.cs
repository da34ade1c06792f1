using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Xml;
using System.Xml.Linq;
using Studio.Core.Chat;

namespace Studio.Formats.Chat.Phone;

/// <summary>
/// The reader for the XML report itself — a <c>.xml</c> the extraction saved or exported, or
/// the report that travels inside a UFDR. Every record is a typed element (an SMS, a call, a
/// tagged file, an account) with its values inside it.
///
/// Every message becomes one <see cref="ChatEvent"/>, tagged with the chat it belongs to — the
/// report's chat when there is one, or the people involved when there isn't — and a message
/// filed by its people alone is moved into a chat with the same people where there is one.
///
/// Rules about the shape of the file:
///
///  - The file is read as it comes, in document order, and each <c>model</c> is taken out on the
///    spot.
///  - Accounts' phone numbers are taken as the phone holder's the moment they are read; contacts'
///    numbers name the people, resolved once the whole file has been read.
///  - Attachments are resolved by their own path first, and by the Files section's index when the
///    report names them only by their file id.
///  - Timestamps follow a fixed rule: <c>DateTimeOffset.TryParse</c> of the value, and when that
///    is not a date, of <c>formattedTimestamp</c>. It is used as it is written. Never resolve a
///    timestamp yourself.
///  - Only the <c>file</c> elements inside <c>taggedFiles</c> are indexed.
/// </summary>
public static class PhoneReportReader
{
  /// <summary>
  /// The root element's namespace read in Run replaces this one, so a report in another revision of
  /// the namespace still has its fields found.
  /// </summary>
  public const string ReportNamespace = "http://pa.cellebrite.com/report/2.0";
  private static readonly string[] TableKinds = ["Contact", "CalendarEntry", "Location"];
  private static readonly HashSet<string> MessageFields = new(StringComparer.OrdinalIgnoreCase)
  {
    "Body", "TimeStamp", "From", "To", "Attachments", "Attachment", "Identifier", "Source",
    "SourceApplication", "Type", "Folder", "Status", "MessageExtraData", "Platform", "Label",
    "Priority", "IsLocationSharing", "SelfDestructDuration", "SharedContacts", "UserMapping",
    "Subject", "ChatId", "Position"
  };

  /// <summary>
  /// Where in the source the report sits, nearest first. <c>index.xml</c> is not it — it lists the
  /// files and is empty in reports that have none at all.
  /// </summary>
  internal static string? FindReport(ChatSource s)
  {
    // The true report is never more than two folders down (`UFED_Extraction/UFED.xml`, or
    // `UFED_Extraction/UFED_Extraction/UFED.xml`), so any `project` deeper — a saved copy
    // somewhere — is left alone.
    string[] candidates = [.. s.Entries
      .Where(e => e.EndsWith(".xml", StringComparison.OrdinalIgnoreCase)
                  && e.Count(c => c == '/') <= 2)
      .OrderBy(e => Path.GetFileName(e).Equals("report.xml", StringComparison.OrdinalIgnoreCase) ? 0
                  : Path.GetFileName(e).Contains("report", StringComparison.OrdinalIgnoreCase) ? 1 : 2)
      .ThenByDescending(s.Size)
      .Take(6)];
    foreach (string entry in candidates)
    {
      try
      {
        using Stream stream = s.OpenRead(entry);
        using XmlReader x = XmlReader.Create(stream,
          new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore });
        x.MoveToContent();
        if (x.LocalName == "project" && x.NamespaceURI.Contains("pa.cellebrite.com/report", StringComparison.OrdinalIgnoreCase))
          return entry;
      }
      catch (XmlException) { /* not this one */ }
      catch (IOException) { /* nor that */ }
    }
    return null;
  }

  /// <summary>Whether the file is one of these reports, cheaply.</summary>
  public static bool Looks(string path)
  {
    try
    {
      if (!File.Exists(path) && !Directory.Exists(path)) return false;
      // Only .zip and .ufdr files go on to be opened; any other file is turned away here, while a
      // folder passes this check untouched.
      if (File.Exists(path))
      {
        string ext = Path.GetExtension(path).ToLowerInvariant();
        if (ext is not (".zip" or ".ufdr")) return false; // a lone .xml report is dispatched from `Read`
      }
      using ChatSource s = ChatSource.Open(path);
      return FindReport(s) != null;
    }
    // A ZIP that is not one (a Word document, a jar) must read as "not a phone report" — not throw
    // and take the register scan down with it.
    catch (InvalidDataException) { return false; }
    catch (IOException) { return false; }
  }

  /// <summary>Read the report and everything it names.</summary>
  public static PhoneExtraction Read(string path, string? attachmentFolder, CancellationToken cancel = default)
  {
    PhoneExtraction extraction = new()
    {
      Source = Path.GetFullPath(path),
      Format = Path.GetExtension(path).Equals(".ufdr", StringComparison.OrdinalIgnoreCase)
        ? "a phone report file (.ufdr)" : "an XML phone report",
      Sha256 = File.Exists(path) ? Hash(path, cancel) : ""
    };
    extraction.SuggestedCustodian = PhoneText.CustodianFromName(path);

    using ChatSource source = ChatSource.Open(path);
    string report = FindReport(source)
      ?? throw new InvalidDataException("No phone report was found in it (an XML file whose top is “project”).");
    new Reading(extraction, source, report, attachmentFolder, cancel).Run();
    return extraction;
  }

  internal static string Hash(string path, CancellationToken cancel)
  {
    using SHA256 sha = SHA256.Create();
    using FileStream stream = File.OpenRead(path);
    byte[] buffer = new byte[1 << 20];
    int n;
    while ((n = stream.Read(buffer)) > 0)
    {
      cancel.ThrowIfCancellationRequested();
      sha.TransformBlock(buffer, 0, n, null, 0);
    }
    sha.TransformFinalBlock([], 0, 0);
    return Convert.ToHexString(sha.Hash!).ToLowerInvariant();
  }

  private sealed class Reading
  {
    private const string OwnerId = "phone-owner";

    private readonly PhoneExtraction _extraction;

    /// <summary>The containing folder of the report's own file, with its slash ("" when it is at the root).</summary>
    private readonly string _base;
    private readonly ChatSource _source;

    private readonly string _reportName;

    private readonly string _reportPath;

    private readonly string? _attachments;

    private readonly CancellationToken _cancel;
    private XNamespace _ns;

    // Everything a message can name itself by, plus whatever its owner was called — resolved once
    // at the end, once the phone's own numbers are all known.
    private readonly Dictionary<string, string> _contactNames;
    private readonly Dictionary<string, string> _partyNames;

    /// <summary>Identifiers (normalised) that turn out to be the phone holder's own.</summary>
    private readonly HashSet<string> _ownerKeys;

    /// <summary>The local path of every tagged file, by its id.</summary>
    private readonly Dictionary<string, string> _fileIdPaths;
    // Attachments whose file is only named by its `file_id`, resolved once the index is complete.
    private readonly List<(ChatAttachment Attachment, string FileId, string Kind, string Conversation, ChatEvent Event)> _byFileId;

    // A reply points at the message it answers by the id its own source uses, which may not be
    // the `Identifier` the report gives it. Both are collected and the index is built once every
    // event is there.
    private readonly List<(ChatEvent Reply, string TarId)> _replies;
    private readonly Dictionary<string, ChatConversation> _loose;
    // Standalone tables — contacts, calendar entries, GPS fixes — kept as rows: there is no chat
    // to read them into, but they are evidence all the same.
    private readonly Dictionary<string, List<List<string>>> _tableRows;
    private readonly Dictionary<string, List<string>> _tableColumns;

    // Message ids that are already taken: some reports give two messages of one chat the same
    // `Identifier`, which would merge them when their events are deduped by it.
    private readonly HashSet<string> _eventIds = [];
    private const string RecentsTable = "Recent contacts";
    private const string EmptyMessagesTable = "Messages with no sender or text";
    private static readonly string[] EmptyRecordColumns = ["Time", "Contact", "Number or address",
      "App", "Deleted", "Source location"];

    public Reading(PhoneExtraction x, ChatSource s, string report, string? attachmentFolder, CancellationToken cancel)
    {
      _extraction = x;
      _source = s;
      _reportPath = report;
      _attachments = attachmentFolder;
      _cancel = cancel;
      // For "a/b/UFED.xml" this gives "a/b/"; for "UFED.xml" it gives "". Resolve puts it in front
      // of an attachment's path so that paths the report writes relative to itself can be found.
      _base = _reportPath.Contains('/') ? _reportPath[..(_reportPath.LastIndexOf('/') + 1)] : "";
      _reportName = Path.GetFileName(_reportPath);

      _ns = ReportNamespace;
      _contactNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
      _partyNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
      _ownerKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
      _fileIdPaths = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
      _byFileId = [];
      _replies = [];
      _loose = new Dictionary<string, ChatConversation>(StringComparer.OrdinalIgnoreCase);
      _tableRows = new Dictionary<string, List<List<string>>>(StringComparer.OrdinalIgnoreCase);
      _tableColumns = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
    }

    public void Run()
    {
      using Stream stream = _source.OpenRead(_reportPath);
      using XmlReader reader = XmlReader.Create(stream,
        new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, IgnoreWhitespace = true });
      reader.MoveToContent();
      _ns = reader.NamespaceURI;

      // Streamed rather than read into memory as a whole: a report of this size is around a gigabyte
      // of XML, and LINQ to XML copies all of that into a second gigabyte; streaming costs a
      // fraction of it.
      bool inTaggedFiles = false;
      bool positioned = false; // ReadFrom leaves the reader on the next node already.
      // XNode.ReadFrom consumes the element and leaves the reader on the node after it; calling
      // Read again would step over that node, so a loop round that follows a ReadFrom skips the
      // Read.
      while (positioned || reader.Read())
      {
        positioned = false;
        if (reader.NodeType == XmlNodeType.EndElement && reader.LocalName == "taggedFiles")
          inTaggedFiles = false;
        else if (reader.NodeType == XmlNodeType.Element)
        {
          if (reader.LocalName == "taggedFiles") inTaggedFiles = true;
          else if (reader.LocalName == "metadata" && reader.Depth == 1)
          {
            ProjectMetadata((XElement)XNode.ReadFrom(reader));
            positioned = true;
          }
          else if (reader.LocalName == "model" && reader.Depth == 3)
          {
            _cancel.ThrowIfCancellationRequested();
            Model((XElement)XNode.ReadFrom(reader));
            positioned = true;
          }
          else if (inTaggedFiles && reader.LocalName == "file")
          {
            XElement file = (XElement)XNode.ReadFrom(reader);
            string? id = Attr(file, "id");
            // A later file with the same id replaces the earlier path. A file with no local path
            // is left out of the index, so an attachment that points at it is counted missing in
            // Finish.
            if (id != null && LocalPath(file) is { } local) _fileIdPaths[id] = local;
            positioned = true;
          }
        }
      }

      Finish();
    }

    private static string? Attr(XElement e, string name) => e.Attribute(name)?.Value;
    private string? F(XElement m, string name) =>
      m.Elements(_ns + "field").FirstOrDefault(f => Attr(f, "name") == name)?.Element(_ns + "value")?.Value;

    /// <summary>A single object (a person, an attachment) filling a named slot.</summary>
    private XElement? MF(XElement m, string name) =>
      m.Elements(_ns + "modelField").FirstOrDefault(f => Attr(f, "name") == name)?.Element(_ns + "model");

    /// <summary>The objects filling a named list.</summary>
    private IEnumerable<XElement> MMF(XElement m, string name) =>
      m.Elements(_ns + "multiModelField").Where(f => Attr(f, "name") == name).Elements(_ns + "model");

    private static bool Deleted(XElement m) => string.Equals(Attr(m, "deleted_state"), "Deleted", StringComparison.OrdinalIgnoreCase);
    private string Trace(XElement m) => $"{_reportName}, {Attr(m, "type")} record {Attr(m, "id")}";

    /// <summary>
    /// A date from a field, the fixed way: the value itself first, then the printed timestamp. A
    /// report date is never shifted — it is used exactly as it is written.
    /// </summary>
    private DateTimeOffset? Time(XElement m, string name)
    {
      XElement? value = m.Elements(_ns + "field").FirstOrDefault(f => Attr(f, "name") == name)?.Element(_ns + "value");
      if (value is null) return null;
      if (DateTimeOffset.TryParse(value.Value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out DateTimeOffset t))
        return t;
      return DateTimeOffset.TryParse(Attr(value, "formattedTimestamp"),
        CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out t) ? t : null;
    }

    /// <summary>
    /// A duration written either way: a clock ("00:01:28") or the seconds behind
    /// it (88).
    /// </summary>
    private static TimeSpan Span(string? text)
    {
      if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double sec))
        return TimeSpan.FromSeconds(sec);
      return TimeSpan.TryParse(text, CultureInfo.InvariantCulture, out TimeSpan value) ? value : TimeSpan.Zero;
    }

    /// <summary>The file's path inside the extraction, as the report names it.</summary>
    private string? LocalPath(XElement file) =>
      file.Elements(_ns + "metadata").Where(md => Attr(md, "section") == "File")
        .Elements(_ns + "item").FirstOrDefault(i => Attr(i, "name") == "Local Path")?.Value;

    /// <summary>
    /// The phone behind the report: the model and the location time zone, set once near the top.
    /// </summary>
    private void ProjectMetadata(XElement md)
    {
      foreach (XElement item in md.Elements(_ns + "item"))
      {
        string value = item.Value.Trim();
        switch (Attr(item, "name"))
        {
          case "DeviceInfoSelectedDeviceName" when value.Length > 0 && _extraction.Device.Length == 0:
            _extraction.Device = value; break;
          case "DeviceInfoSelectedManufacturer" when value.Length > 0 && !_extraction.Device.StartsWith(value, StringComparison.OrdinalIgnoreCase):
            _extraction.Device = (value + " " + _extraction.Device).Trim(); break;
          case "Time zone settings (ID)" when value.Length > 0:
            _extraction.ReportTimeZone = value; break;
        }
      }
    }

    private void Model(XElement m)
    {
      string type = Attr(m, "type") ?? "";
      switch (type)
      {
        case "Chat": Chat(m); break;
        case "InstantMessage": LooseMessage(m); break;
        case "Call": Call(m); break;
        case "Voicemail": Voicemail(m); break;
        case "Email": Email(m); break;
        case "DeviceInfoEntry": DeviceInfo(m); break;
        case "UserAccount": Account(m); break;
        case "Contact": ContactNames(m); TableRow(type, m); break;
        default:
          if (TableKinds.Contains(type)) { TableRow(type, m); break; }
          _extraction.NotUsed[type] = _extraction.NotUsed.GetValueOrDefault(type) + 1;
          break;
      }
    }

    /// <summary>A row of facts about the phone — its model and who it belongs to.</summary>
    private void DeviceInfo(XElement m)
    {
      string name = F(m, "EntryName") ?? "", value = (F(m, "EntryValue") ?? "").Trim();
      if (value.Length == 0) return;
      switch (name)
      {
        case "Detected Phone Model":
        case "Detected model":
          if (_extraction.Device.Length == 0) _extraction.Device = value;
          break;
        case "Owner Name": _extraction.OwnerName = value; break;
        case "MSISDN":
        case "Last used MSISDN":
        case "Apple ID":
        case "Phone Number":
          AddOwner(value);
          break;
      }
    }

    /// <summary>An account may be the phone's holder's; its phone numbers count as his.</summary>
    private void Account(XElement m)
    {
      string? username = F(m, "Username");
      if (!string.IsNullOrEmpty(username)) AddOwner(username);
      foreach (XElement entry in MMF(m, "Entries"))
      {
        string? value = F(entry, "Value");
        if (!string.IsNullOrEmpty(value) && Attr(entry, "type") is "PhoneNumber" or "EmailAddress")
          AddOwner(value);
      }
    }

    private void AddOwner(string id)
    {
      if (!_extraction.OwnerIds.Contains(id)) _extraction.OwnerIds.Add(id);  // bounded: field values identifying the phone holder — a handful
      string key = PhoneText.Key(id);
      if (key.Length > 0) _ownerKeys.Add(key);
    }

    /// <summary>Every number a contact has, to name the person who owns it — resolved once at the end.</summary>
    private void ContactNames(XElement m)
    {
      string? name = F(m, "Name");
      if (string.IsNullOrEmpty(name)) return;
      foreach (XElement entry in MMF(m, "Entries"))
      {
        string key = PhoneText.Key(F(entry, "Value"));
        if (key.Length > 0) _contactNames.TryAdd(key, name!.Trim());
      }
    }

    private string? Person(XElement? party)
    {
      if (party is null) return null;
      string? identifier = F(party, "Identifier")?.Trim();
      string? name = F(party, "Name")?.Trim();
      string key = PhoneText.Key(identifier);

      if (string.Equals(F(party, "IsPhoneOwner"), "True", StringComparison.OrdinalIgnoreCase))
      {
        if (key.Length > 0 && identifier != null) AddOwner(identifier);
        _extraction.Chat.AddPerson(OwnerId);
        return OwnerId;
      }

      // A party whose number or account is already known to be the phone holder's is the phone
      // holder, whatever the record itself says.
      if (key.Length > 0 && _ownerKeys.Contains(key))
      {
        _extraction.Chat.AddPerson(OwnerId);
        return OwnerId;
      }

      // A party with no usable identifier is keyed by its lower-cased name ("name:jo smith"). A
      // party with neither an identifier nor a name gives null and is not added to the chat's
      // people.
      if (key.Length == 0)
      {
        if (string.IsNullOrEmpty(name)) return null;
        key = "name:" + name!.ToLowerInvariant();
      }
      ChatParticipant p = _extraction.Chat.AddPerson(key);
      p.AccountId ??= identifier;
      if (!string.IsNullOrEmpty(name)) _partyNames.TryAdd(key, name);
      // An identifier containing "@" is taken as an email address, except WhatsApp-style
      // identifiers, which contain "@" but are not mail.
      if (identifier != null && identifier.Contains('@')
        && !identifier.Contains("whatsapp", StringComparison.OrdinalIgnoreCase))
        p.Email ??= identifier;
      return key;
    }

    private static string AppName(string source) => (source ?? "").Trim() switch
    {
      "" or "Native Messages" => "Messages",
      var s => s
    };

    /// <summary>One message becomes one event, filed under a given conversation id.</summary>
    private ChatEvent Message(XElement m, string conversation, string chatSource)
    {
      string type = F(m, "Type") ?? "";
      // An SMS, MMS or iMessage is named by its own type; anything else after the app it came from.
      string app = type switch { "IMessage" => "iMessage", "Sms" => "SMS", "Mms" => "MMS", _ => AppName(F(m, "SourceApplication") is { Length: > 0 } sa ? sa : F(m, "Source") is { Length: > 0 } s2 ? s2 : chatSource) };
      string? from = Person(MF(m, "From"));
      string? folder = F(m, "Folder") ?? "", status = F(m, "Status") ?? "";
      // A sent or unsent message that names no sender can only have been sent by the phone holder,
      // so it is credited to the owner and counts as outgoing.
      if (from is null && (folder == "Sent" || status is "Sent" or "Unsent")) { _extraction.Chat.AddPerson(OwnerId); from = OwnerId; }

      // The identifier a reply points at (`TarId`) is built from THIS one, so it has to be
      // made unique before the events are written down.
      string? ident = F(m, "Identifier");
      string idKey = ident is { Length: > 0 } ? ident : "m" + Attr(m, "id");
      // A second message with the same Identifier gets "~" and its element id added, so "42"
      // becomes, say, "42~17". A reply that targets the plain "42" still finds the first one.
      if (!_eventIds.Add(idKey)) { idKey += "~" + Attr(m, "id"); _eventIds.Add(idKey); }
      ChatEvent e = new()
      {
        Id = idKey,
        Conversation = conversation,
        Participant = from,
        Timestamp = Time(m, "TimeStamp"),
        Body = F(m, "Body") ?? "",
        Deleted = Deleted(m),
        Direction = from == OwnerId ? "outgoing" : from == null ? "" : "incoming",
      };
      e.Custom.Add(new ChatCustom("Sent with", app));
      e.Custom.Add(new ChatCustom("Source location", Trace(m)));
      if (status.Length > 0) e.Custom.Add(new ChatCustom("Status", status));
      // A recovered (deleted) message is flagged, or it reads like the conversation it misses.
      if (e.Deleted) e.Custom.Add(new ChatCustom("Deleted state", "Deleted (recovered by the extraction)"));

      foreach (XElement to in MMF(m, "To"))
      {
        string? person = Person(to);
        if (person is null || person == from) continue;
        // Read takes precedence over delivered, so each recipient gets at most one receipt: the
        // later of the two states.
        if (Time(to, "DateRead") is { } read) e.ReadReceipts.Add(new ChatReceipt(person, read, "read"));
        else if (Time(to, "DateDelivered") is { } delivered)
          e.ReadReceipts.Add(new ChatReceipt(person, delivered, "delivered"));
      }

      // Attachments come as a list, or as a single one.
      foreach (XElement a in MMF(m, "Attachments").Concat(MF(m, "Attachment") is {} att ? [att] : []))
        Attach(e, a, conversation);

      // A reply points at the message it answers by one of its ids, though which one varies by
      // app. Matched by the field's name rather than its position.
      foreach (XElement extra in MMF(m, "MessageExtraData"))
        foreach (XElement f in extra.Elements(_ns + "field"))
        {
          string? fieldName = Attr(f, "name");
          if (fieldName is not null && IsReplyRef(fieldName) && f.Element(_ns + "value")?.Value is { Length: > 0 } tar)
            _replies.Add((e, tar));
        }

      // Any other field the message carries is tallied, because a name no app has a use for is
      // the tell that the reader is missing a property.
      foreach (XElement f in m.Elements().Where(f => f.Name.LocalName is "field" or "modelField" or "multiModelField" or "multiField"))
      {
        string? fn = Attr(f, "name");
        if (fn is null || MessageFields.Contains(fn)) continue;
        _extraction.UnknownFields["Message: " + fn] = _extraction.UnknownFields.GetValueOrDefault("Message: " + fn) + 1;
      }

      _extraction.Chat.Events.Add(e);
      return e;
    }

    /// <summary>The property behind a reply's chip or quote, by any app that writes one.</summary>
    private static bool IsReplyRef(string fieldName) =>
      fieldName.Contains("Id", StringComparison.Ordinal) &&
      (fieldName.Contains("Original", StringComparison.OrdinalIgnoreCase) ||
       fieldName.Contains("Reply", StringComparison.OrdinalIgnoreCase) ||
       fieldName.Contains("Quoted", StringComparison.OrdinalIgnoreCase) ||
       fieldName.Contains("Parent", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// An attachment resolves by its own path first, so a file arrives with its true size and the
    /// bytes the extraction really took. A file the report names only by its `file_id` is linked
    /// once the Files section has been read.
    /// </summary>
    private void Attach(ChatEvent e, XElement a, string conversation)
    {
      string name = F(a, "Filename") is { Length: > 0 } fileName ? fileName
        : F(a, "Title") is { Length: > 0 } title ? title : "attachment";
      string kind = KindOf(F(a, "ContentType"), name);
      ChatAttachment? file = Resolve(F(a, "attachment_extracted_path"), name, Attr(a, "id") ?? name);
      // A file found by its extracted path is used as it is; a file_id is only tried when that
      // path is absent or does not resolve.
      if (file != null) { e.Attachments.Add(file); return; }

      string? fileId = Attr(a, "file_id");
      if (fileId is { Length: > 0 })
      {
        // The size is 0 here, but this placeholder is only used to carry the id and the display
        // name. Finish builds the real attachment from the file once it is found.
        _byFileId.Add((new ChatAttachment(Attr(a, "id") ?? name, PhoneText.FileName(name), 0), fileId, kind, conversation, e));
        return;
      }

      // A web link has no file behind it and is not something to go looking for.
      if (F(a, "URL") is { Length: > 0 } && F(a, "attachment_extracted_path") is null) { _extraction.Links++; return; }

      // What went to the cloud, was deleted, or was not pulled — named here and listed in
      // the report and the coverage, rather than left to be guessed at from what is missing.
      _extraction.Missing.Add(new PhoneMissing(kind, PhoneText.FileName(name), conversation));
    }

    private ChatAttachment? Resolve(string? relative, string display, string id)
    {
      if (string.IsNullOrWhiteSpace(relative)) return null;
      string clean = relative!.Replace('\\', '/').TrimStart('/');
      // The path relative to the report's folder is tried first and then the path from the root of
      // the source; backslashes are turned into slashes and leading slashes are removed so both
      // spellings match.
      string? entry = _source.Find(_base + clean) ?? _source.Find(clean);
      if (entry is null) return null;
      string? saved = _source.Extract(entry, _attachments);
      if (saved is null) return null;
      return new ChatAttachment(id, PhoneText.FileName(display), _source.Size(entry)) { Path = saved };
    }

    /// <summary>The kind a file is, by its own type first and its name after.</summary>
    internal static string KindOf(string? contentType, string name)
    {
      string type = (contentType ?? "").ToLowerInvariant();
      string ext = Path.GetExtension(name).ToLowerInvariant();
      // The content type and the extension are each enough on their own. The checks run in order,
      // so an audio/ type with a .mp4 name is still read as a Video.
      if (type.StartsWith("image/") || ext is ".jpg" or ".png" or ".gif" or ".bmp" or ".jpeg" or ".heic" or ".webp") return "Picture";
      if (type.StartsWith("video/") || ext is ".mov" or ".mp4" or ".m4v" or ".3gp") return "Video";
      if (type.StartsWith("audio/") || ext is ".amr" or ".m4a" or ".caf" or ".mp3" or ".aac" or ".wav" or ".opus") return "Audio";
      if (type.Contains("vcard") || ext == ".vcf") return "Contact card";
      // With no type and no extension at all the kind is "Other"; anything with at least one of
      // them that is not recognised is a "Document".
      return type.Length > 0 || ext.Length > 0 ? "Document" : "Other";
    }

    private void Chat(XElement m)
    {
      // A chat with no id is given a random one, so the conversation id differs from one read to
      // the next.
      string id = Attr(m, "id") ?? Guid.NewGuid().ToString("N");
      string source = F(m, "Source") ?? "";
      string? account = F(m, "Account");
      if (!string.IsNullOrEmpty(account)) AddOwner(account!);
      ChatConversation convo = new()
      {
        Id = "chat-" + id,
        Name = F(m, "Name")?.Trim() ?? "",
        Platform = AppName(source),
        Custodian = OwnerId,
      };
      foreach (XElement p in MMF(m, "Participants"))
      {
        string? who = Person(p);
        if (who is not null && !convo.Participants.Contains(who)) convo.Participants.Add(who);
      }
      string? type = F(m, "ChatType");
      if (!string.IsNullOrEmpty(type) && type != "Unknown") convo.Custom.Add(new ChatCustom("Chat type", type!));
      convo.Custom.Add(new ChatCustom("Source location", Trace(m)));
      _extraction.Chat.Conversations.Add(convo);
      foreach (XElement message in MMF(m, "Messages")) Message(message, "chat-" + id, source);
    }

    /// <summary>A message filed with no chat of its own, kept together by who was part of it.</summary>
    private void LooseMessage(XElement m)
    {
      // An InstantMessage with NO sender is not a message from nobody: it is a communication
      // a tool could not place — a WhatsApp group's leave notice, a Facebook Messenger entry,
      // a "Recents" record. These bear a `Type`, a `Source` and sometimes a `Body`, so they
      // read as messages, but there is no conversation to put them in and no sender to credit;
      // giving them one fabricated a one-to-one chat out of whatever could be found in the
      // record. They belong loose, one row each, in a sheet the review can read whole.
      if (IsEmptyRecord(m)) { EmptyRecordRow(m); return; }
      // The message is first written down with an empty conversation, and the right conversation
      // is set further down once the people are known.
      int missingFrom = _extraction.Missing.Count;
      ChatEvent e = Message(m, "", F(m, "Source") ?? "");
      SortedSet<string> people = new(StringComparer.Ordinal);
      if (e.Participant is { } from && from != OwnerId) people.Add(from);
      foreach (XElement to in MMF(m, "To"))
        if (Person(to) is { } p && p != OwnerId) people.Add(p);
      string app = PhoneText.AppOf(e);  // one chat per app and the same people
      // The key joins the app with the other people sorted in ordinal order, so the same people in
      // a different order still share one conversation. For example "WhatsApp|+1555,+1666".
      string key = app + "|" + string.Join(",", people);
      if (!_loose.TryGetValue(key, out ChatConversation? convo))
      {
        convo = new ChatConversation
        {
          Id = "im-" + _loose.Count.ToString("D4", CultureInfo.InvariantCulture),
          Platform = app,
          Custodian = OwnerId
        };
        convo.Participants.AddRange(people);
        convo.Participants.Add(OwnerId);
        _loose[key] = convo;
        _extraction.Chat.Conversations.Add(convo);
      }
      e.Conversation = convo.Id;
      for (int i = missingFrom; i < _extraction.Missing.Count; i++)
        if (_extraction.Missing[i].Conversation == "") _extraction.Missing[i] = _extraction.Missing[i] with { Conversation = convo.Id };
    }

    /// <summary>
    /// An InstantMessage with no sender, no recipient and no content — the shape of the
    /// record a tool could not place (a WhatsApp group's leave notice, a Messenger entry,
    /// a "Recents" row). There is nothing here to read as a conversation, so these belong
    /// loose in a list of their own, one row each.
    /// </summary>
    private bool IsEmptyRecord(XElement m)
    {
      if (!string.IsNullOrWhiteSpace(F(m, "Body"))) return false;
      if (MMF(m, "Attachments").Any() || MF(m, "Attachment") != null) return false;
      // A record marked as sent is never treated as empty, because Message credits it to the phone
      // holder.
      if (F(m, "Folder") == "Sent" || F(m, "Status") is "Sent" or "Unsent") return false;
      XElement? from = MF(m, "From");
      return from == null || (string.IsNullOrWhiteSpace(F(from, "Identifier")) && string.IsNullOrWhiteSpace(F(from, "Name")));
    }

    /// <summary>The record's facts, one column each, in the order a reviewer reads a sheet.</summary>
    private void EmptyRecordRow(XElement m)
    {
      string source = (F(m, "SourceApplication") is { Length: > 0 } sa ? sa : F(m, "Source") ?? "").Trim();
      string table = string.Equals(source, "Recents", StringComparison.OrdinalIgnoreCase)
        ? RecentsTable : EmptyMessagesTable;
      if (!_tableColumns.ContainsKey(table)) { _tableColumns[table] = [.. EmptyRecordColumns]; _tableRows[table] = []; }
      List<XElement> others = MMF(m, "To").Where(to => !string.Equals(F(to, "IsPhoneOwner"), "True", StringComparison.OrdinalIgnoreCase)).ToList();
      string Parts(Func<XElement, string?> part) => string.Join("; ", others.Select(part)
        .Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s!.Trim()).Distinct());
      _tableRows[table].Add([F(m, "TimeStamp") ?? "", Parts(to => F(to, "Name")),
        Parts(to => F(to, "Identifier")), AppName(source), Deleted(m) ? "Yes" : "", Trace(m)]);
    }

    private void Call(XElement m)
    {
      // The first party that is not the owner is the other person on the call; a call with only
      // the owner in it has no person.
      string? who = MMF(m, "Parties").Select(Person).FirstOrDefault(p => p != null && p != OwnerId);
      string service = F(m, "ServiceIdentifier") switch
      {
        "com.apple.Telephony" => "Phone",
        "com.apple.FaceTime" => "FaceTime",
        { Length: > 0 } id => id,
        _ => "Phone"
      };
      _extraction.Calls.Add(new PhoneCall("call-" + Attr(m, "id"), Time(m, "TimeStamp"), F(m, "Direction") ?? "",
        Span(F(m, "Duration")), F(m, "Status") ?? "",
        string.Equals(F(m, "VideoCall"), "True", StringComparison.OrdinalIgnoreCase),
        F(m, "Source") is { Length: > 0 } s && s != "Unspecified App Call" ? s : service,
        who, Deleted(m), Trace(m)));
    }

    /// <summary>A voicemail, by who it was taken from and where in the file the phone held it.</summary>
    private void Voicemail(XElement m)
    {
      string? who = Person(MF(m, "From"));
      string? path = F(m, "voicemail_extracted_path");
      string name = path == null ? "voicemail" : Path.GetFileName(path.Replace('\\', '/'));
      ChatAttachment? audio = Resolve(path, name, "vm-" + Attr(m, "id"));
      if (audio is null && m.Element(_ns + "nodeField")?.Element(_ns + "file") is { } f)
        audio = Resolve(LocalPath(f), name, "vm-" + Attr(m, "id"));
      if (audio is null && path != null)
        _extraction.Missing.Add(new PhoneMissing("Audio", name, "Voicemail"));
      _extraction.Voicemails.Add(new PhoneVoicemail("vm-" + Attr(m, "id"),
        Time(m, "Timestamp") ?? Time(m, "TimeStamp"),
        Span(F(m, "Duration")), who, audio, Deleted(m), Trace(m)));
    }

    private void Email(XElement m)
    {
      List<ChatAttachment> files = [];
      foreach (XElement a in MMF(m, "Attachments"))
      {
        // Unlike Attach, an empty Filename is not passed over here; only a field that is absent
        // falls back to the next.
        string name = F(a, "Filename") ?? F(a, "Title") ?? "attachment";
        ChatAttachment? file = Resolve(F(a, "attachment_extracted_path"), name, Attr(a, "id") ?? name);
        if (file != null) files.Add(file);
        else _extraction.Missing.Add(new PhoneMissing(KindOf(F(a, "ContentType"), name), name, "Email"));
      }
      _extraction.Emails.Add(new PhoneEmail("email-" + Attr(m, "id"), Time(m, "TimeStamp"),
        PartyText(MF(m, "From")),
        [.. MMF(m, "To").Select(PartyText).Where(a => a.Length > 0)],
        F(m, "Subject") ?? "", F(m, "Body") ?? "", F(m, "Folder") ?? "",
        files, Deleted(m), Trace(m)));
    }

    /// <summary>One person, as they appear written — their address, or their name when there is none.</summary>
    private string PartyText(XElement? party)
    {
      if (party is null) return "";
      return (F(party, "Identifier") ?? F(party, "Name") ?? "").Trim();
    }

    /// <summary>
    /// A contact, location or calendar entry, as a row of its own — the data is there,
    /// and burying it in a folder would lose most of it.
    /// </summary>
    private void TableRow(string type, XElement m)
    {
      if (!_tableColumns.TryGetValue(type, out List<string>? columns))
      {
        _tableColumns[type] = columns = [];
        _tableRows[type] = [];
      }
      Dictionary<string, string> row = new(StringComparer.OrdinalIgnoreCase);
      void Put(string column, string? value)
      {
        if (string.IsNullOrWhiteSpace(value)) return;
        if (!columns!.Contains(column)) columns.Add(column);
        // A column that appears more than once in a record is kept as one cell, its values joined
        // with "; ".
        row[column] = row.TryGetValue(column, out string? have) ? have + "; " + value!.Trim() : value!.Trim();
      }
      foreach (XElement f in m.Elements())
      {
        string column = Attr(f, "name") ?? "";
        // The tool's own mapping, and an element with no name, are not columns.
        if (column is "UserMapping" or "") continue;
        switch (f.Name.LocalName)
        {
          case "field": Put(column, f.Element(_ns + "value")?.Value); break;
          case "multiField": foreach (XElement v in f.Elements(_ns + "value")) Put(column, v.Value); break;
          case "modelField": case "multiModelField":
            // A group's members and an email's sender are people written the way a contact
            // is — one readable value where there is one, the pieces otherwise.
            foreach (XElement part in f.Elements(_ns + "model"))
            {
              List<XElement> pieces = [.. part.Elements(_ns + "field")
                .Where(x => Attr(x, "name") is not ("UserMapping" or "Domain"))];  // the tool's mapping and the account's domain
              if (pieces.Count == 1 || pieces.Any(x => Attr(x, "name") == "Value"))
                Put(column, (pieces.FirstOrDefault(x => Attr(x, "name") == "Value") ?? pieces[0]).Element(_ns + "value")?.Value);
              else foreach (XElement p in pieces)
                Put(column + " " + Attr(p, "name"), p.Element(_ns + "value")?.Value);
            }
            break;
        }
      }
      // Whether the record was deleted, and where it sits in the report.
      Put("Deleted", Deleted(m) ? "Yes" : null);
      Put("Source location", Trace(m));
      // Rows are written against the columns known so far, so an earlier row can be shorter than
      // the final header; Finish pads each row out.
      _tableRows[type].Add([.. _tableColumns[type].Select(c => row.GetValueOrDefault(c) ?? "")]);
    }

    private void Finish()
    {
      // Anyone whose id turns out to be one of the phone holder's own is the phone holder.
      HashSet<string> owner = new(_extraction.Chat.Participants
        .Where(p => p.Id != OwnerId && _ownerKeys.Contains(p.Id))
        .Select(p => p.Id), StringComparer.Ordinal);
      string Who(string id) => owner.Contains(id) ? OwnerId : id;
      string PeopleKey(ChatConversation c) =>
        string.Join(",", c.Participants.Where(p => p != OwnerId).Order(StringComparer.Ordinal));
      if (owner.Count > 0)
      {
        _extraction.Chat.AddPerson(OwnerId);
        foreach (ChatEvent e in _extraction.Chat.Events)
        {
          // An event sent by an id that turns out to be the owner's becomes outgoing; other
          // events' direction is left as it is.
          if (e.Participant is { } from && owner.Contains(from)) { e.Participant = OwnerId; e.Direction = "outgoing"; }
          for (int i = 0; i < e.ReadReceipts.Count; i++)
            e.ReadReceipts[i] = e.ReadReceipts[i] with { Participant = Who(e.ReadReceipts[i].Participant)! };
        }
        foreach (ChatConversation c in _extraction.Chat.Conversations)
        {
          // Distinct is needed because the owner may now be listed twice: once as the owner and
          // once under the id that has been mapped to the owner.
          List<string> parts = [.. c.Participants.Select(Who).Distinct()];
          c.Participants.Clear();
          c.Participants.AddRange(parts);
        }
        for (int i = 0; i < _extraction.Calls.Count; i++)
          if (_extraction.Calls[i].Person is { } who && owner.Contains(who)) _extraction.Calls[i] = _extraction.Calls[i] with { Person = null };
        _extraction.Chat.Participants.RemoveAll(p => owner.Contains(p.Id));
      }

      // Loose messages carry no chat in their record, so they are filed here by their people
      // alone: when a chat with the same people exists, the messages belong in IT — the same
      // app's chat first, then Messages — where they read as one conversation instead of a
      // chat beside them.
      ILookup<string, ChatConversation> folderByPeople = _extraction.Chat.Conversations.Where(c => !_loose.ContainsValue(c))
        .ToLookup(PeopleKey);
      foreach (ChatConversation loose in _loose.Values.ToList())
      {
        string key = PeopleKey(loose);
        // A loose chat with no one but the owner has an empty key and is left where it is rather
        // than being merged with every other chat that names no one.
        if (key.Length == 0) continue;
        ChatConversation? folder = folderByPeople[key]
          .OrderBy(c => c.Platform == loose.Platform ? 0 : c.Platform == "Messages" ? 1 : 2).FirstOrDefault();
        if (folder is null) continue;
        foreach (ChatEvent e in _extraction.Chat.Events.Where(e => e.Conversation == loose.Id)) e.Conversation = folder.Id;
        for (int i = 0; i < _extraction.Missing.Count; i++)
          if (_extraction.Missing[i].Conversation == loose.Id) _extraction.Missing[i] = _extraction.Missing[i] with { Conversation = folder.Id };
        _extraction.Chat.Conversations.Remove(loose);
      }

      // An attachment named only by its `file_id` points at a file in the report's own Files
      // section, which is only complete once the whole report has been read.
      foreach (var (attachment, fileId, kind, conversation, host) in _byFileId)
      {
        if (_fileIdPaths.TryGetValue(fileId, out string? localPath)
          && Resolve(localPath, attachment.Display, attachment.Id) is { } file)
        {
          host.Attachments.Add(file);
          continue;
        }
        _extraction.Missing.Add(new PhoneMissing(kind, attachment.Display, host.Conversation));
      }

      // A reply points at the message it answers by whichever of its ids the source uses, which
      // is not always its `Identifier` — added once every message, including one that arrived
      // later in the file than the reply itself, has been read.
      Dictionary<string, ChatEvent> byTarId = _extraction.Chat.Events.Where(e => e.Id is not null)
        .GroupBy(e => e.Id!).ToDictionary(g => g.Key, g => g.First());
      foreach (var (reply, tar) in _replies)
        if (byTarId.TryGetValue(tar, out ChatEvent? parent) && !ReferenceEquals(parent, reply) && parent.Conversation == reply.Conversation)
          reply.Parent = parent.Id;

      // Participants: their names from the report, the owner from its account.
      foreach (ChatParticipant p in _extraction.Chat.Participants)
      {
        if (p.Id == OwnerId)
        {
          p.Name = _extraction.OwnerName.Length > 0 ? _extraction.OwnerName : _extraction.SuggestedCustodian.Length > 0 ? _extraction.SuggestedCustodian : "Phone owner";
          p.AccountId = _extraction.OwnerIds.FirstOrDefault();
        }
        else
          p.Name = _contactNames.GetValueOrDefault(p.Id) ?? _partyNames.GetValueOrDefault(p.Id) ?? p.AccountId ?? p.Id;
      }
      // The owner is always listed as a person, even in a report where no message comes from the
      // phone holder.
      if (_extraction.Chat.Person(OwnerId) is null)
        _extraction.Chat.Participants.Add(new ChatParticipant { Id = OwnerId, Name = _extraction.OwnerName.Length > 0 ? _extraction.OwnerName : _extraction.SuggestedCustodian.Length > 0 ? _extraction.SuggestedCustodian : "Phone owner", AccountId = _extraction.OwnerIds.FirstOrDefault() });

      // People in the conversations — a handful of apps do not say who the others in a chat
      // are, and the conversation column reads "1:1" forever without this.
      foreach (ChatConversation c in _extraction.Chat.Conversations)
      {
        foreach (string p in _extraction.Chat.Events.Where(e => e.Conversation == c.Id && e.Participant is not null).Select(e => e.Participant!).Distinct())
          if (!c.Participants.Contains(p)) c.Participants.Add(p);
        if (!c.Participants.Contains(OwnerId)) c.Participants.Add(OwnerId);
        // AutoNamed.Add is false for an id that has already been named, so a conversation is never
        // named twice.
        if (c.Name.Length == 0 && _extraction.AutoNamed.Add(c.Id))
          // A conversation the extraction could not name is named after who was in it, and the
          // count of people is said so the list says what it is.
          {
            var ids = c.Participants.Where(p => p != OwnerId).Select(p =>
              _extraction.Chat.Person(p)?.Name ?? p).ToList();
            // The app is left out when there are people to name: it already shows in its own column.
            c.Name = ids.Count == 0
              ? c.Platform + " (no one else named)"
              : string.Join(", ", ids.Take(4)) + (ids.Count > 4 ? $" and {ids.Count - 4} more" : "");
          }
        c.Custom.Add(new ChatCustom("Source SHA-256", _extraction.Sha256));
        c.Custom.Add(new ChatCustom("Source file", Path.GetFileName(_extraction.Source)));
        if (c.Participants.Count > 2) c.Custom.Add(new ChatCustom("Group chat", "Yes"));  // the phone holder is in every chat, so more than two people is a group
      }

      // The tables, one for each kind of record.
      foreach (var (type, rows) in _tableRows)
      {
        string label = type switch { "Contact" => "Contacts", "CalendarEntry" => "Calendar", "Location" => "Locations", _ => type };
        // Each row padded out to the table's final column set — a column can be found partway through
        // the records, and the header is written from the list afterwards.
        _extraction.Tables.Add(new PhoneTable(label, _tableColumns[type],
          [.. rows.Select(r => (IReadOnlyList<string>)[.. r, .. Enumerable.Repeat("", _tableColumns[type].Count - r.Count)])]));
      }

      if (_extraction.Device.Length == 0) _extraction.Device = "Phone";
    }
  }
}
