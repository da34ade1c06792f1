using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Studio.Core.Chat;
using Studio.Formats.Chat.Phone;

namespace Studio.Formats.Chat;

/// <summary>
/// Reads a chat export whichever kind it is. RSMF output comes back in unchanged,
/// which is the point of the format; a platform export, a CSV or a Purview PST is
/// read into the app's conversation model first.
/// </summary>
public static class ChatReaders
{
    public static string Label(ChatSourceKind kind) => kind switch
    {
        ChatSourceKind.Rsmf => "RSMF",
        ChatSourceKind.Slack => "Slack export",
        ChatSourceKind.Teams => "Microsoft Teams messages",
        ChatSourceKind.GoogleChat => "Google Chat (Takeout)",
        ChatSourceKind.Csv => "CSV of messages",
        ChatSourceKind.TeamsPst => "Teams chats in a PST (Purview)",
        ChatSourceKind.IMazing => "Phone messages saved to Excel by iMazing",
        ChatSourceKind.Phone => "Phone extraction",
        _ => "Not a chat export the app knows",
    };

    private static bool IsRsmfFile(string path)
    {
        string e = Path.GetExtension(path).ToLowerInvariant();
        // A .eml is treated as RSMF, since an RSMF file is itself an email message.
        return e == ".rsmf" || e == ".eml";
    }

    public static ChatSourceKind Detect(string path)
    {
        if (Directory.Exists(path))
        {
            // A folder counts as RSMF as soon as any .rsmf file is found anywhere beneath it,
            // before the other exports are tried.
            if (Directory.EnumerateFiles(path, "*.rsmf", SearchOption.AllDirectories).Any())
                return ChatSourceKind.Rsmf;
        }
        else if (File.Exists(path))
        {
            string e = Path.GetExtension(path).ToLowerInvariant();
            if (e is ".rsmf" or ".eml") return ChatSourceKind.Rsmf;
            if (e == ".csv" || e == ".txt") return ChatSourceKind.Csv;
            if (e == ".pst") return ChatSourceKind.TeamsPst;

            // An iMazing export lands in the register as an .xlsx.
            if (IMazingReader.IsWorkbook(path))
                return IMazingReader.Looks(path) ? ChatSourceKind.IMazing : ChatSourceKind.Unknown;

            // A .ufdr is always a phone extraction. Any other unknown extension except .zip is
            // only tested as an iOS database.
            if (e != ".ufdr")
            {
                // A .zip goes on to be opened as an archive below.
                if (e != ".zip") return IosDatabaseReader.Looks(path) ? ChatSourceKind.Phone : ChatSourceKind.Unknown;
            }
            else return ChatSourceKind.Phone;
        }
        else return ChatSourceKind.Unknown;

        // Reaching here means a folder or a .zip. The order of the tests matters: a manifest or a
        // phone report decides before the platform checks run.
        try
        {
            using var src = ChatSource.Open(path);
            if (src.Find("rsmf_manifest.json") != null) return ChatSourceKind.Rsmf;
            // A phone extraction names itself by its report, which makes it the same
            // test on a folder and a zip: both come open as one.
            if (PhoneReportReader.FindReport(src) != null) return ChatSourceKind.Phone;
            if (SlackReader.Looks(src)) return ChatSourceKind.Slack;
            if (GoogleChatReader.Looks(src)) return ChatSourceKind.GoogleChat;
            if (TeamsReader.Looks(src)) return ChatSourceKind.Teams;
        }
        catch (InvalidDataException) { }
        catch (IOException) { }

        // Left to the phone readers where nothing else has taken it, or where it
        // would not open as a folder or a zip.
        if (Phone.PhoneReaders.Looks(path)) return ChatSourceKind.Phone;
        return ChatSourceKind.Unknown;
    }

    public static ChatSet Read(string path, string? attachmentFolder,
        ChatSourceKind kind = ChatSourceKind.Unknown, CancellationToken cancel = default)
    {
        // Unknown is taken to mean "detect"; it never reaches a reader.
        if (kind == ChatSourceKind.Unknown) kind = Detect(path);

        // A CSV, a PST, an xlsx and a phone extraction are not read through
        // ChatSource; each goes straight to its own reader.
        if (kind == ChatSourceKind.Csv) return CsvChatReader.Read(path);
        if (kind == ChatSourceKind.TeamsPst) return TeamsPstReader.Read(path, attachmentFolder, cancel);
        if (kind == ChatSourceKind.IMazing) return IMazingReader.Read(path);
        if (kind == ChatSourceKind.Phone) return PhoneReaders.Read(path, attachmentFolder, cancel).Chat;

        // An RSMF file: a report being carried, not converted. A folder of them all
        // comes back as one set.
        if (kind == ChatSourceKind.Rsmf)
        {
            if (File.Exists(path))
                return Sourced(RsmfReader.Read(path, attachmentFolder).Chat, path);

            var set = new ChatSet();
            int found = 0;
            // The files are sorted ignoring case so the merged set, and the renamed ids given to
            // clashes, come out the same on every run.
            foreach (string f in Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories)
                                          .Where(IsRsmfFile).OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList())
            {
                cancel.ThrowIfCancellationRequested();
                found++;
                // An unreadable file is recorded in Notes and the rest of the folder is still
                // read.
                try { Merge(set, Sourced(RsmfReader.Read(f, attachmentFolder).Chat, f)); }
                catch (System.IO.InvalidDataException ex) { set.Notes.Add(ex.Message); }
            }
            if (found == 0)
                set.Notes.Add("No .rsmf or .eml file was found in this folder, so no conversations were read.");
            return set;
        }
        // Only Slack, Teams and Google Chat are left to read through ChatSource, so anything else
        // is refused here.
        if (kind is not (ChatSourceKind.Slack or ChatSourceKind.Teams or ChatSourceKind.GoogleChat))
            throw new InvalidDataException("This isn't a chat export the app can read. It reads RSMF, Slack and Google Takeout exports, " +
                "Teams messages saved as JSON or kept in a Purview PST, phone messages saved to Excel by iMazing, " +
                "phone extractions, and CSVs with one message per line.");

        using var src = ChatSource.Open(path);
        return kind switch
        {
            ChatSourceKind.Slack => SlackReader.Read(src, attachmentFolder),
            ChatSourceKind.Teams => TeamsReader.Read(src, attachmentFolder),
            _ => GoogleChatReader.Read(src, attachmentFolder)
        };
    }

    // A conversation remembers the file it came from, so that what happens to
    // it afterwards happens to that file and nothing else's.
    private static ChatSet Sourced(ChatSet set, string file)
    {
        // ??= keeps a source file that is already set, such as one recorded by the reader itself.
        foreach (ChatConversation c in set.Conversations) c.SourceFile ??= Path.GetFullPath(file);
        return set;
    }

    /// <summary>Copies one set's conversations, participants and notes into another.</summary>
    public static void Merge(ChatSet into, ChatSet more)
    {
        foreach (ChatParticipant p in more.Participants)
        {
            // AddPerson is relied on to return the existing participant for an id; missing account
            // and avatar details are then filled in, never replaced.
            ChatParticipant q = into.AddPerson(p.Id, p.Name, p.Email);
            q.AccountId ??= p.AccountId;
            q.AvatarPath ??= p.AvatarPath;
        }

        // The same conversation id can recur across sets, so two different
        // conversations and their events are told apart by taking a new id.
        var renamed = new Dictionary<string, string>();
        foreach (ChatConversation c in more.Conversations)
        {
            ChatConversation? same = into.Conversations.FirstOrDefault(x => x.Id == c.Id);
            if (same == null)
            {
                into.Conversations.Add(c);
                continue;
            }
            // The same id with a matching platform and name is the same conversation, so its
            // events go in under the id it already has.
            if (same.Platform == c.Platform && same.Name == c.Name)
            {
                // The same conversation seen by two parts of an export: take the union
                // of the people seen in each.
                foreach (string p in c.Participants.Where(p => !same.Participants.Contains(p)))
                    same.Participants.Add(p);
                continue;
            }
            // With c_2 already taken, a clashing c becomes c_3.
            int n = 2;
            while (into.Conversations.Any(x => x.Id == c.Id + "_" + n)) n++;
            renamed[c.Id] = c.Id + "_" + n;
            // The copy shares c's Participants list rather than cloning it.
            into.Conversations.Add(new ChatConversation
            {
                Id = c.Id + "_" + n,
                Name = c.Name,
                Platform = c.Platform,
                Type = c.Type,
                Participants = c.Participants,
                Custodian = c.Custodian,
                Custom = c.Custom,
                SourceFile = c.SourceFile,
            });
        }

        foreach (ChatEvent e in more.Events)
        {
            // Events are re-pointed only for renamed conversations, and the mapping is looked up
            // after all the conversations have been handled.
            if (renamed.TryGetValue(e.Conversation, out string? id))
                e.Conversation = id;
            into.Events.Add(e);
        }
        into.Notes.AddRange(more.Notes);
    }
}
