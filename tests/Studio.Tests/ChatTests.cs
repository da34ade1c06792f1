/*
 * Tests the chat workflow end to end. Each test writes its inputs as files under a temporary
 * folder: a CSV of messages, Slack, Google Takeout and Teams export trees, or an XML phone report.
 * Phone databases come from PhoneSample. The test then reads them, or imports them into a new
 * project, and checks what the readers, the importer, numbering, piece making and the exporters
 * give back. Imported is the common setup. It writes the CSV and imports it, so the
 * CHAT000001-style numbers the tests expect come from the plan it passes. Projects opened with
 * using declarations are disposed when each test method returns, before Dispose deletes the
 * folder.
 */
using Studio.Core.Chat;
using Studio.Core.Storage;
using Studio.Formats.Chat;
using Studio.Formats.Chat.Phone;

namespace Studio.Tests;

/// <summary>The chat jobs, through the calls `chat-import`, `chat-export` and the phone import make.</summary>
public sealed class ChatTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so every test gets its own empty folder, and all
    /// paths below are built under it.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("chat").FullName;

    /// <summary>
    /// Deletes recursively, so the inputs, exports and project files a test wrote all go with the
    /// folder.
    /// </summary>
    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// Takes a path relative to the folder, so a name such as "slack/general/2024-01-02.json" lays
    /// out a nested export tree in one call. An existing file is overwritten, and the full path is
    /// returned.
    /// </summary>
    private string Write(string name, string text)
    {
        var path = Path.Combine(_dir, name);
        // A path built under the folder always has a parent, hence the null-forgiving operator.
        // CreateDirectory does nothing when the folder already exists.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    /// <summary>
    /// Four rows in two conversations: Lunch has two messages on one day, and Deal has two on
    /// different days. The export tests count on those 1 + 2 = 3 days and 4 messages. The quotes
    /// keep the comma inside the second Lunch message as part of its text.
    /// </summary>
    private const string Csv = """
        Conversation,Sender,Time,Message
        Lunch,Ann,2024-03-01T10:00:00Z,Noon?
        Lunch,Bob,2024-03-01T10:05:00Z,"Sure, see you"
        Deal,Ann,2024-03-02T09:00:00Z,Send the draft
        Deal,Cal,2024-03-03T09:00:00Z,Sent
        """;

    /// <summary>
    /// Imports the CSV into a new project file and hands the caller a project it must dispose. With
    /// no plan given it uses ChatNumberPlan.Default, whose numbers the tests expect to start at
    /// CHAT000001.
    /// </summary>
    private (Project Project, ChatImportResult Result) Imported(ChatNumberPlan? numbers = null)
    {
        var project = Project.Create(Path.Combine(_dir, "case.begwb"));
        // The kind is named as Csv rather than left for the reader to detect.
        var result = ChatProject.Import(project, new ChatImportSettings
        {
            Source = Write("msgs.csv", Csv), Kind = ChatSourceKind.Csv, Numbers = numbers ?? ChatNumberPlan.Default,
        });
        return (project, result);
    }

    [Fact]
    public void CsvImport_MakesOneDocumentPerConversationWithItsText()
    {
        var (project, result) = Imported();
        // A using declaration with a discard-style name disposes the project when the method ends
        // without taking up a useful name.
        using var _ = project;

        // Two conversations give two documents numbered in sequence, and four CSV rows give four
        // messages.
        Assert.Equal(["CHAT000001", "CHAT000002"], result.DocIds);
        Assert.Equal(4, result.Messages);
        // Finds Lunch's document through the chat store's conversation-to-number mapping rather
        // than by assuming which number it got.
        var lunch = project.Documents.Find(project.Chat.DocIdOf("Lunch")!)!;
        Assert.Equal("Lunch", lunch.Values[ChatProject.ConversationField]);
        // Convert.ToInt64 lets the count compare as a long whatever integer type the field value
        // is stored as.
        Assert.Equal(2L, Convert.ToInt64(lunch.Values[ChatProject.MessagesField]));
        // Single also asserts that the document has exactly one text file.
        var text = File.ReadAllText(lunch.TextFiles.Single().Path);
        Assert.Contains("Ann: Noon?", text);
        Assert.Contains("Bob: Sure, see you", text);
        // The chat store answers for the document, and holds the messages in order.
        Assert.Equal("Lunch", project.Chat.ConversationOf(lunch.DocId));
        Assert.Equal(["Noon?", "Sure, see you"], project.Chat.EventsOf("Lunch").Select(e => e.Body));
        // --folder "Smith\Chat" --custodian-folders: no custodian here, so both land in Smith\Chat.
        Assert.Equal(2, ChatFolders.Place(project, result.DocIds, new("Smith\\Chat", true)));
        // Place reports two documents placed. The backslash path becomes a parent folder and a
        // child folder, listed parent first.
        Assert.Equal(["Smith", "Chat"], project.Folders.All().Select(f => f.Name));
    }

    [Fact]
    public void ReImport_KeepsEachConversationsDocument()
    {
        var (project, first) = Imported();
        using var _ = project;
        // The second import reads the CSV the first one wrote and passes no numbering plan. The
        // asserts require it to map each conversation back to its existing document instead of
        // adding new ones.
        var again = ChatProject.Import(project, new ChatImportSettings { Source = Path.Combine(_dir, "msgs.csv"), Kind = ChatSourceKind.Csv });

        Assert.Equal(first.DocIds, again.DocIds);
        Assert.Equal(2, project.Documents.Count);
        // Deal still holds two events, so re-importing the same messages doesn't store them twice.
        Assert.Equal(2, project.Chat.EventsOf("Deal").Count);
    }

    [Fact]
    public void ContinueNumbering_TakesTheWorkspacesScheme()
    {
        // One document numbered ABC0041 is written before any chat import, so it is the only
        // number the workspace holds.
        var project = Project.Create(Path.Combine(_dir, "numbered.begwb"));
        using var _ = project;
        using (var writer = project.Documents.BeginWrite("seed"))
        {
            writer.Add(new Studio.Core.Model.Document("ABC0041"));
            writer.Complete();
        }
        // CsvSet only reads the CSV into a chat set; nothing is imported, so the seeded document
        // alone decides the numbering.
        var set = CsvSet();

        // With Continue, the two conversations take the numbers after ABC0041, keeping its prefix
        // and four-digit width: ABC0042 and ABC0043.
        var ids = ChatProject.AssignDocIds(project, set, new ChatNumberPlan(ChatNumbering.Continue));

        Assert.Equal(["ABC0042", "ABC0043"], ids.Values);
    }

    [Fact]
    public void Piece_IsNumberedFromItsOriginalAndRecorded()
    {
        using var project = Imported().Project;

        // Picks are zero-based: [1] takes the second Lunch message into a piece numbered
        // CHAT000001_S001. The second piece is cut from that piece, yet it is numbered _S002 from
        // the original, and OriginalOf maps it back to CHAT000001.
        var piece = ChatPieces.Make(project, new PieceSettings { DocId = "CHAT000001", Picks = [1], Folder = Path.Combine(_dir, "pieces") }, "tester");
        var second = ChatPieces.Make(project, new PieceSettings { DocId = piece.DocId, Picks = [0], Folder = Path.Combine(_dir, "pieces") }, "tester");

        Assert.Equal(("CHAT000001_S001", "CHAT000001_S002"), (piece.DocId, second.DocId));
        Assert.Equal("CHAT000001", project.Chat.OriginalOf(second.DocId));
        Assert.Equal(["Sure, see you"], project.Chat.EventsOf(project.Chat.ConversationOf(piece.DocId)!).Select(e => e.Body));
        // Pieces don't decide the scheme new chat numbers continue.
        Assert.Equal("CHAT000003", ChatProject.NextInWorkspace(project)!.First);
    }

    /// <summary>
    /// Writes the CSV again and reads it into a chat set without touching any project.
    /// </summary>
    private ChatSet CsvSet() => ChatReaders.Read(Write("msgs.csv", Csv), null, ChatSourceKind.Csv);

    [Fact]
    public void RsmfExport_ReadsBackToTheSameMessages()
    {
        var (project, _) = Imported();
        using var __ = project;
        var folder = Path.Combine(_dir, "out");

        // Four outputs over two conversations give eight files, which matches one file per output
        // for each conversation.
        var result = ChatExport.Export(project, new ChatExportSettings { Folder = folder, Outputs = ChatOutput.Rsmf | ChatOutput.Html | ChatOutput.Text | ChatOutput.EmlBatched });

        Assert.Equal(8, result.Files);
        Assert.True(File.Exists(result.ReportPath));
        // The RSMF file is named after the document number. Comparing participant, time and body
        // message by message shows that the round trip keeps both the values and their order.
        var back = ChatReaders.Read(Path.Combine(folder, "CHAT000001.rsmf"), null, ChatSourceKind.Rsmf);
        var stored = project.Chat.EventsOf("Lunch");
        Assert.Equal(stored.Select(e => (e.Participant, e.Timestamp, e.Body)), back.Events.Select(e => (e.Participant, e.Timestamp, e.Body)));
        Assert.Equal("Lunch", back.Conversations.Single().Name);
    }

    [Fact]
    public void Export_SplitsByDayAndByCount()
    {
        var (project, _) = Imported();
        using var __ = project;

        var byDay = ChatExport.Export(project, new ChatExportSettings { Folder = Path.Combine(_dir, "day"), Split = ChatSplit.Day });
        var byCount = ChatExport.Export(project, new ChatExportSettings { Folder = Path.Combine(_dir, "max"), MaxMessages = 1 });

        // Lunch is one day, Deal two; with one message a file every message is a file.
        Assert.Equal(3, byDay.Files);
        Assert.Equal(4, byCount.Files);
        // Conversations counts the two source conversations, not the four files they were split
        // into.
        Assert.Equal(2, byCount.Conversations);
    }

    [Fact]
    public void RsmfRoundTrip_KeepsJoinsSystemNoticesRepliesAndReactions()
    {
        // Builds by hand one event of each kind the RSMF round trip must keep: a join, a message
        // with a reaction, a reply pointing at that message through Parent, and a system notice
        // with no participant. FillParticipants runs after every event has been added.
        var set = new ChatSet();
        set.AddPerson("u1", "Ann", "ann@example.com");
        set.Conversations.Add(new ChatConversation { Id = "c", Name = "Team", Platform = "Slack", Type = ChatConversationType.Channel });
        var t = new DateTimeOffset(2024, 1, 2, 3, 4, 5, TimeSpan.Zero);
        set.Events.Add(new ChatEvent { Id = "1", Conversation = "c", Participant = "u1", Timestamp = t, Type = ChatEventType.Join });
        set.Events.Add(new ChatEvent { Id = "2", Conversation = "c", Participant = "u1", Timestamp = t, Body = "Hi", Reactions = [new(":+1:", 1, ["u1"])] });
        set.Events.Add(new ChatEvent { Id = "3", Conversation = "c", Participant = "u1", Timestamp = t, Body = "Reply", Parent = "2" });
        set.Events.Add(new ChatEvent { Id = "4", Conversation = "c", Timestamp = t, Body = "Retention applies", Type = ChatEventType.System });
        set.FillParticipants();
        var path = Path.Combine(_dir, "one.rsmf");

        // The slice holds the single conversation and every event in the set.
        RsmfWriter.Write(set, new ChatSlice(set.Conversations[0], set.Events, 1, 1), path, new ChatWriteOptions());
        var back = RsmfReader.Read(path, null).Chat;

        // Events come back in the order they were written, and the two that set no Type read back
        // as Message. Index 1 is the message with the reaction and index 2 is the reply.
        Assert.Equal([ChatEventType.Join, ChatEventType.Message, ChatEventType.Message, ChatEventType.System], back.Events.Select(e => e.Type));
        Assert.Equal("2", back.Events[2].Parent);
        Assert.Equal(":+1:", back.Events[1].Reactions.Single().Value);
        Assert.Equal(ChatConversationType.Channel, back.Conversations[0].Type);
        Assert.Equal("Ann", back.Person("u1")!.Name);
    }

    [Fact]
    public void SlackExport_ReadsChannelsMentionsThreadsAndReactions()
    {
        // The two users give their names in different shapes: one as a top-level real_name, the
        // other under profile together with an email. The asserts expect the profile name and
        // email to be read.
        Write("slack/users.json", """[{"id":"U1","name":"ann","real_name":"Ann Lee"},{"id":"U2","name":"bob","profile":{"real_name":"Bob Ray","email":"bob@example.com"}}]""");
        Write("slack/channels.json", """[{"id":"C1","name":"general","members":["U1","U2"]}]""");
        // The reply's thread_ts equals the first message's ts, which the reader keeps as its
        // Parent. The channel_join subtype becomes a Join event.
        Write("slack/general/2024-01-02.json", """
            [{"type":"message","user":"U1","text":"Hi <@U2>, see <https://example.com|the doc>","ts":"1704186000.000100",
              "reactions":[{"name":"thumbsup","users":["U2"],"count":1}]},
             {"type":"message","user":"U2","text":"Got it","ts":"1704186060.000200","thread_ts":"1704186000.000100"},
             {"type":"message","subtype":"channel_join","user":"U2","text":"joined","ts":"1704186100.000300"}]
            """);

        // No kind is passed, so the reader has to recognise the Slack layout from the folder
        // itself.
        var set = ChatReaders.Read(Path.Combine(_dir, "slack"), null);

        var general = set.Conversations.Single();
        Assert.Equal("#general", general.Name);
        // A <@U2> mention becomes "@" plus that user's display name, and a <url|label> link
        // becomes its label. The channel name gains a "#" and the reaction name is wrapped in
        // colons.
        Assert.Equal("Hi @Bob Ray, see the doc", set.Events[0].Body);
        Assert.Equal("1704186000.000100", set.Events[1].Parent);
        Assert.Equal(ChatEventType.Join, set.Events[2].Type);
        Assert.Equal(":thumbsup:", set.Events[0].Reactions.Single().Value);
        Assert.Equal("bob@example.com", set.Person("U2")!.Email);
    }

    [Fact]
    public void SlackChannel_StaysAChannelInTheFieldAndTheRsmf_AndADirectMessageDirect()
    {
        Write("slack/users.json", """[{"id":"U1","name":"ann"},{"id":"U2","name":"bob"}]""");
        Write("slack/channels.json", """[{"id":"C1","name":"general","members":["U1","U2"]}]""");
        // The channel's daily files sit in a folder named after the channel, and the direct
        // message's files sit in a folder named after its id D1.
        Write("slack/dms.json", """[{"id":"D1","members":["U1","U2"]}]""");
        Write("slack/general/2024-01-02.json", """[{"type":"message","user":"U1","text":"All","ts":"1704186000.000100"}]""");
        Write("slack/D1/2024-01-02.json", """[{"type":"message","user":"U2","text":"You","ts":"1704186060.000100"}]""");
        using var project = Project.Create(Path.Combine(_dir, "slack.begwb"));
        // Only a source is given, so the kind is detected. The asserts expect the channel's
        // document before the direct message's.
        var ids = ChatProject.Import(project, new ChatImportSettings { Source = Path.Combine(_dir, "slack") }).DocIds;
        ChatExport.Export(project, new ChatExportSettings { Folder = Path.Combine(_dir, "out"), Outputs = ChatOutput.Rsmf });

        // The type field reads Channel then Direct, and the RSMF written for each document carries
        // the same type back.
        Assert.Equal(["Channel", "Direct"], ids.Select(d => project.Documents.Find(d)!.Values[ChatProject.TypeField]));
        Assert.Equal([ChatConversationType.Channel, ChatConversationType.Direct],
            ids.Select(d => ChatReaders.Read(Path.Combine(_dir, "out", d + ".rsmf"), null, ChatSourceKind.Rsmf).Conversations.Single().Type));
    }

    [Fact]
    public void GoogleTakeout_KeepsTimesWithAShortMonthName()
    {
        // A Google Chat group folder holds group_info.json with the name and members, and
        // messages.json with the messages.
        Write("takeout/Google Chat/Groups/Space A/group_info.json", """{"name":"Launch","members":[{"name":"Ann","email":"ann@example.com"}]}""");
        Write("takeout/Google Chat/Groups/Space A/messages.json",
            """{"messages":[{"creator":{"email":"ann@example.com"},"created_date":"Nov 14, 2024 at 5:10:09 PM UTC","text":"Hi"}]}""");

        var set = ChatReaders.Read(Path.Combine(_dir, "takeout"), null);

        // The created date has a short month name, "at" before a 12-hour time and a UTC suffix.
        // 5:10:09 PM must come back as 17:10:09 at offset zero.
        Assert.Equal(new DateTimeOffset(2024, 11, 14, 17, 10, 9, TimeSpan.Zero), set.Events.Single().Timestamp);
    }

    [Fact]
    public void TeamsJson_ReadsOneConversationPerChat()
    {
        // The conversation id comes from chatId and the name from topic. The HTML body must lose
        // its tags and decode &amp;, and Trim allows for whitespace around it. "high" importance
        // sets HighImportance, and replyToId becomes Parent.
        Write("teams/chat.json", """
            {"topic":"Budget","value":[
              {"id":"1","chatId":"19:abc","createdDateTime":"2024-05-01T09:00:00Z","messageType":"message",
               "from":{"user":{"id":"a1","displayName":"Ann Lee"}},"body":{"contentType":"html","content":"<p>Numbers &amp; totals</p>"},"importance":"high"},
              {"id":"2","chatId":"19:abc","createdDateTime":"2024-05-01T09:01:00Z","messageType":"message","replyToId":"1",
               "from":{"user":{"id":"b2","displayName":"Bob Ray"}},"body":{"contentType":"text","content":"Looks right"},
               "reactions":[{"reactionType":"like","user":{"user":{"id":"a1"}}}]}]}
            """);

        // Detection is checked on its own before reading, so a wrong detection fails with its own
        // assert.
        Assert.Equal(ChatSourceKind.Teams, ChatReaders.Detect(Path.Combine(_dir, "teams")));
        var set = ChatReaders.Read(Path.Combine(_dir, "teams"), null);

        var chat = set.Conversations.Single();
        Assert.Equal(("19:abc", "Budget"), (chat.Id, chat.Name));
        Assert.Equal(["a1", "b2"], chat.Participants);
        Assert.Equal("Numbers & totals", set.Events[0].Body.Trim());
        Assert.True(set.Events[0].HighImportance);
        Assert.Equal("1", set.Events[1].Parent);
        Assert.Equal("Bob Ray", set.Person("b2")!.Name);
    }

    [Fact]
    public void TeamsJson_ABareArrayOfMessagesIsNamedAfterItsFile()
    {
        // A bare array has no topic, so the conversation is named after the file without its
        // extension.
        Write("teams/standup.json", """
            [{"id":"1","chatId":"19:def","createdDateTime":"2024-05-02T09:00:00Z","from":{"user":{"id":"a1","displayName":"Ann Lee"}},"body":{"content":"Ready"}}]
            """);

        var set = ChatReaders.Read(Path.Combine(_dir, "teams"), null);

        Assert.Equal(("19:def", "standup"), (set.Conversations.Single().Id, set.Conversations.Single().Name));
    }

    [Fact]
    public void AFolderWithNothingChatLike_IsRefused()
    {
        // A folder holding only a Markdown note: Detect answers Unknown, and Read throws instead
        // of returning an empty set.
        Write("plain/notes.md", "nothing here");

        Assert.Equal(ChatSourceKind.Unknown, ChatReaders.Detect(Path.Combine(_dir, "plain")));
        Assert.Throws<InvalidDataException>(() => ChatReaders.Read(Path.Combine(_dir, "plain"), null));
    }

    [Fact]
    public void IosDatabases_ReadMessagesWhatsAppAndCalls()
    {
        // PhoneSample writes the sample databases under the given folder and returns their root,
        // which Looks must recognise before the read.
        var root = PhoneSample.Databases(Path.Combine(_dir, "phone"));

        Assert.True(PhoneReaders.Looks(root));
        var x = PhoneReaders.Read(root, Path.Combine(_dir, "files"));

        // The suggested custodian is given surname first. The sample holds two Messages
        // conversations and then one WhatsApp conversation.
        Assert.Equal("Roe, Sam", x.SuggestedCustodian);
        Assert.Contains("+12025550133", x.OwnerIds);
        Assert.Equal(["Messages", "Messages", "WhatsApp"], x.Chat.Conversations.Select(c => c.Platform));
        var shared = x.Chat.Events.Single(e => e.Body == PhoneSample.SharedText);
        Assert.Equal((PhoneSample.SharedTime, "2025550100", "incoming"), (shared.Timestamp!.Value, shared.Participant!, shared.Direction));
        // The reply's Parent is the id the sample gives its earlier message, and an attachment
        // whose file is absent is listed in Missing by name.
        Assert.Equal("S-1", x.Chat.Events.Single(e => e.Body == "No problem.").Parent);
        var photo = x.Chat.Events.Single(e => e.Body == "Look at this");
        Assert.True(File.Exists(photo.Attachments.Single().Path));
        Assert.Equal("gone.jpg", x.Missing.Single().Name);
        // The owner's own messages carry PhoneExtraction.OwnerId as participant, and the single
        // call is outgoing and lasts 95 seconds.
        Assert.Equal(PhoneExtraction.OwnerId, x.Chat.Events.Single(e => e.Body == "Yes").Participant);
        var call = x.Calls.Single();
        Assert.Equal(("Outgoing", TimeSpan.FromSeconds(95), "2025550100"), (call.Direction, call.Duration, call.Person));
    }

    [Fact]
    public void PhoneReport_ReadsDurationsInSecondsAndFilesAMissingAttachmentUnderItsChat()
    {
        // The call's Duration of 88 must be read as seconds. The message's attachment points at an
        // extracted file that was never written, so it must be listed in Missing under the same
        // conversation as the message.
        Write("report/report.xml", """
            <project xmlns="http://pa.cellebrite.com/report/2.0" id="t" name="t"><decodedData>
            <modelType type="Call"><model type="Call" id="c1"><field name="Duration"><value>88</value></field></model></modelType>
            <modelType type="InstantMessage"><model type="InstantMessage" id="m1">
            <field name="Source"><value>WhatsApp</value></field><field name="Body"><value>See this</value></field>
            <modelField name="From"><model type="Party" id="p1"><field name="Identifier"><value>+12025550111</value></field></model></modelField>
            <multiModelField name="Attachments"><model type="Attachment" id="a1"><field name="Filename"><value>gone.jpg</value></field>
            <field name="attachment_extracted_path"><value>files/gone.jpg</value></field></model></multiModelField>
            </model></modelType></decodedData></project>
            """);

        var x = PhoneReaders.Read(Path.Combine(_dir, "report"), Path.Combine(_dir, "files"));

        Assert.Equal(TimeSpan.FromSeconds(88), x.Calls.Single().Duration);
        Assert.Equal(x.Chat.Events.Single().Conversation, x.Missing.Single().Conversation);
    }

    [Fact]
    public void PhoneReportAndDatabases_ImportIntoAProject()
    {
        // The report sample and the database sample are read into a shared files folder. Both hold
        // the message with PhoneSample.SharedText.
        var phones = new[] { PhoneSample.Report(Path.Combine(_dir, "report")), PhoneSample.Databases(Path.Combine(_dir, "dbs")) }
            .Select(p => PhoneReaders.Read(p, Path.Combine(_dir, "files"))).ToList();
        using var project = Project.Create(Path.Combine(_dir, "phones.begwb"));

        // Plan removes duplicates before Run writes anything: kept = read − duplicates within a
        // phone − 1 across phones. For example, 10 read with 2 duplicates within a phone keeps 7.
        var plan = PhoneImport.Plan(phones, new PhoneImportOptions());
        var result = PhoneImport.Run(project, plan, ChatNumberPlan.Default, Path.Combine(_dir, "work"));

        // The message both phones hold comes in once.
        Assert.Equal(1, plan.DuplicatesAcrossPhones);
        Assert.Equal(plan.MessagesRead - plan.DuplicatesWithinPhone - 1, plan.MessagesKept);
        // Every document the run reports is in the project, some of them chat documents, and the
        // shared message is stored only once across all conversations.
        Assert.Equal(result.Documents, project.Documents.Count);
        Assert.True(result.ChatDocuments > 0);
        var stored = project.Chat.Conversations().SelectMany(c => project.Chat.EventsOf(c.Id)).ToList();
        Assert.Single(stored, e => e.Body == PhoneSample.SharedText);
        Assert.Contains(stored, e => e.Body == "Are we still on for the call?");
        Assert.All(result.DocIds, id => Assert.True(project.Documents.Contains(id)));
    }
}
