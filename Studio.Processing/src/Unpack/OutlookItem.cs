/*
 * Turns the raw properties of a mailbox item into named, human-readable fields on an EmailData.
 * The message class picks a friendly kind through KindOf, and that kind decides which groups of
 * fields Read fills: the common flags for every item, times and attendees for the four calendar
 * kinds, and their own fields for contacts and tasks. Read only sees properties through a
 * caller-supplied lookup. Its typed helpers turn missing or unexpected value types into null.
 * DayOf separately maps a UTC stamp to a filing day with a midday rollover.
 */
using System.Globalization;

namespace Studio.Processing.Unpack;

/// <summary>
/// Reading a non-mail (or structured mail) item: what the message is, who it's for, where it is
/// when, and so on. Calendar items, contacts and tasks get their own fields instead of only the
/// body text.
/// </summary>
public static class OutlookItem
{
    /// <summary>
    /// Each field is built from a key, a display label and, for a few, a MultiValued flag; the
    /// multi-valued ones receive several values already joined with "; " by Gz or Join.
    /// </summary>
    public static readonly ItemField ItemKind = new("ItemKind", "Item type");
    public static readonly ItemField MessageClass = new("MessageClass", "Message class");
    public static readonly ItemField Importance = new("EmailImportance", "Importance");
    public static readonly ItemField Sensitivity = new("EmailSensitivity", "Sensitivity");
    public static readonly ItemField Categories = new("EmailCategories", "Categories");
    public static readonly ItemField ReadStatus = new("ReadStatus", "Read");
    public static readonly ItemField FlagStatus = new("FlagStatus", "Flag");
    public static readonly ItemField OnBehalfOf = new("SentOnBehalfOf", "Sent on behalf of");
    public static readonly ItemField InReplyTo = new("InReplyTo", "In reply to");
    public static readonly ItemField References = new("EmailReferences", "References", MultiValued: true);
    public static readonly ItemField Folder = new("EmailFolder", "Mailbox folder");
    public static readonly ItemField Start = new("MeetingStart", "Start");
    public static readonly ItemField End = new("MeetingEnd", "End");
    public static readonly ItemField Location = new("MeetingLocation", "Location");
    public static readonly ItemField Required = new("MeetingRequired", "Required attendees", MultiValued: true);
    public static readonly ItemField Optional = new("MeetingOptional", "Optional attendees", MultiValued: true);
    public static readonly ItemField AllDay = new("MeetingAllDay", "All day");
    public static readonly ItemField Recurring = new("MeetingRecurring", "Recurring");
    public static readonly ItemField ShowAs = new("MeetingShowAs", "Show as");
    public static readonly ItemField ChangedOccurrences = new("MeetingChangedOccurrences",
        "Changed occurrences (kept with the series)");
    public static readonly ItemField ContactName = new("ContactName", "Name");
    public static readonly ItemField ContactCompany = new("ContactCompany", "Company");
    public static readonly ItemField ContactTitle = new("ContactJobTitle", "Job title");
    public static readonly ItemField ContactDepartment = new("ContactDepartment", "Department");
    public static readonly ItemField ContactEmails = new("ContactEmails", "Email addresses", MultiValued: true);
    public static readonly ItemField ContactPhones = new("ContactPhones", "Phone numbers", MultiValued: true);
    public static readonly ItemField ContactAddress = new("ContactAddress", "Address", MultiValued: true);
    public static readonly ItemField TaskStart = new("TaskStart", "Start date");
    public static readonly ItemField TaskDue = new("TaskDue", "Due date");
    public static readonly ItemField TaskCompleted = new("TaskCompleted", "Date completed");
    public static readonly ItemField TaskStatus = new("TaskStatus", "Status");
    public static readonly ItemField TaskPercent = new("TaskPercentComplete", "Percent complete");
    public static readonly ItemField TaskOwner = new("TaskOwner", "Owner");

    /// <summary>
    /// Holds every field declared above, but in its own order: Folder comes third and the calendar
    /// fields are regrouped. Read sets neither Folder nor ChangedOccurrences.
    /// </summary>
    public static readonly IReadOnlyList<ItemField> Fields =
        [ItemKind, MessageClass, Folder, OnBehalfOf, Importance, Sensitivity, Categories, ReadStatus,
            FlagStatus, InReplyTo, References, Start, End, AllDay, Recurring, ChangedOccurrences,
            Location, Required, Optional, ShowAs, ContactName, ContactCompany, ContactTitle,
            ContactDepartment, ContactEmails, ContactPhones, ContactAddress, TaskStart, TaskDue,
            TaskCompleted, TaskStatus, TaskPercent, TaskOwner];

    /// <summary>
    /// Names of the five timestamp fields (calendar start and end, and the three task dates),
    /// matched without regard to case.
    /// </summary>
    public static readonly IReadOnlySet<string> DateFields = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        Start.Name, End.Name, TaskStart.Name, TaskDue.Name, TaskCompleted.Name,
    };

    // The message classes PST items use (MS-OXOCNTC, MS-OXOCAL, MS-OXOTASK), mapped to a
    // friendly item type.
    public static string KindOf(string? messageClass)
    {
        // A null or blank class counts as mail. The prefix test is case-insensitive, so
        // "ipm.note.smime" also gives "Email".
        string c = (messageClass ?? "").Trim();
        bool Is(string prefix) => c.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
        // "IPM.Note.Rules" skips this early return, but no later prefix matches it, so it still
        // ends at the final "Email".
        if (c.Length == 0 || (Is("IPM.Note") && !Is("IPM.Note.Rules")))
            return "Email";
        if (Is("IPM.Appointment")) return "Calendar item";
        if (Is("IPM.Schedule.Meeting.Request")) return "Meeting request";
        if (Is("IPM.Schedule.Meeting.Canceled")) return "Meeting cancellation";
        // A prefix test, so any class that begins "IPM.Schedule.Meeting.Resp" lands here as a
        // meeting response.
        if (Is("IPM.Schedule.Meeting.Resp")) return "Meeting response";
        if (Is("IPM.Contact")) return "Contact";
        if (Is("IPM.DistList")) return "Contact group";
        if (Is("IPM.Task")) return "Task";
        if (Is("IPM.StickyNote")) return "Note";
        if (Is("IPM.Activity")) return "Journal entry";
        if (Is("IPM.Post")) return "Post";
        if (Is("REPORT.")) return "Delivery report";
        return "Email";
    }

    /// <summary>
    /// Must stay in step with the strings KindOf returns, since Read uses it to decide whether to
    /// fill the calendar fields.
    /// </summary>
    public static bool IsCalendar(string? kind) =>
        kind is "Calendar item" or "Meeting request" or "Meeting cancellation" or "Meeting response";

    /// <summary>
    /// Fills the fields from a PST/MSG item's properties. A message class already present is
    /// not overwritten.
    /// </summary>
    public static void Read(Func<string, object?> prop, EmailData mail)
    {
        // A string is trimmed and a blank one becomes null. For an array, the non-blank items are
        // trimmed and joined with "; ", so an array whose items are all blank gives an empty
        // string, not null.
        string? Gz(string name)
        {
            switch (prop(name))
            {
                case string s when s.Trim().Length > 0: return s.Trim();
                case string[] arr when arr.Length > 0:
                    return string.Join("; ", arr.Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x.Trim()));
                default: return null;
            }
        }
        // Accepts several numeric types. A double is cast, dropping the fraction (2.7 gives 2),
        // and a bool maps to 1 or 0. Any other type, or a missing property, gives null.
        int? Gi(string name) => prop(name) switch
        {
            int i => i,
            long l => (int)l,
            short s => s,
            bool b => b ? 1 : 0,
            double d => (int)d,
            _ => null,
        };
        // Only a bool or an int is read; an int is true when non-zero, and a short or long gives
        // null.
        bool? Gb(string name) => prop(name) switch
        {
            bool b => b,
            int i => i != 0,
            _ => null,
        };
        DateTimeOffset? Gd(string name)
        {
            switch (prop(name))
            {
                // Years must lie strictly between 1601 and 4500, so a stamp in either of those
                // years, or outside them, is dropped as null.
                case DateTime d when d.Year > 1601 && d.Year < 4500:
                    // A local DateTime is converted to UTC; an Unspecified or Utc stamp is taken as UTC.
                    return new DateTimeOffset(d.Kind == DateTimeKind.Local ? d.ToUniversalTime() : DateTime.SpecifyKind(d, DateTimeKind.Utc));
                case DateTimeOffset d when d.Year > 1601 && d.Year < 4500:
                    return d;
                default: return null;
            }
        }

        // A class filled in before this call wins over the item's property, and the kind is always
        // recomputed from whichever class results.
        mail.MessageClass ??= Gz("PidTagMessageClass");
        mail.Kind = KindOf(mail.MessageClass);
        mail.Set(ItemKind, mail.Kind);
        mail.Set(MessageClass, mail.MessageClass);

        // Only 2 and 0 are named. Any other value, 1 included, passes null, as does a missing
        // property.
        mail.Set(Importance, Gi("PidTagImportance") is { } imp ? imp switch
        {
            2 => "High", 0 => "Low", _ => null,
        } : null);
        mail.Set(Sensitivity, Gi("PidTagSensitivity") is { } sens ? sens switch
        {
            1 => "Personal", 2 => "Private", 3 => "Confidential", _ => null,
        } : null);
        mail.Set(Categories, Gz("PidLidCategories"));
        // Read status is written only when the flags property exists; bit 0 decides it, so flags 3
        // give "Read" and flags 2 give "Unread".
        if (Gi("PidTagMessageFlags") is { } flags)
            mail.Set(ReadStatus, (flags & 1) != 0 ? "Read" : "Unread");
        mail.Set(FlagStatus, Gi("PidTagFlagStatus") is { } fl ? fl switch { 2 => "Flagged", 1 => "Completed", _ => null } : null);
        mail.Set(InReplyTo, Gz("PidTagInReplyToId"));
        mail.Set(References, Gz("PidTagInternetReferences"));

        // On-behalf-of is recorded only when both names exist and differ ignoring case; "Ann"
        // against "ANN" records nothing.
        string? rep = Gz("PidTagSentRepresentingName"), send = Gz("PidTagSenderName");
        if (rep != null && send != null && !rep.Equals(send, StringComparison.OrdinalIgnoreCase))
            mail.Set(OnBehalfOf, rep);

        if (IsCalendar(mail.Kind))
        {
            // The all-day flag is worked out first because it is passed to both SetTime calls; a
            // missing sub-type counts as not all-day.
            bool allDay = Gb("PidLidAppointmentSubType") ?? false;
            mail.SetTime(Start, Gd("PidLidAppointmentStartWhole"), allDay);
            mail.SetTime(End, Gd("PidLidAppointmentEndWhole"), allDay);
            mail.Set(AllDay, allDay ? "Yes" : null);
            // Only an explicit true gives "Yes". False, an int 0 or a missing property passes
            // null.
            mail.Set(Recurring, Gb("PidLidRecurring") is true ? "Yes" : null);
            mail.Set(Location, Gz("PidLidLocation"));
            mail.Set(Required, Gz("PidLidToAttendeesString"));
            mail.Set(Optional, Gz("PidLidCcAttendeesString"));
            mail.Set(ShowAs, Gi("PidLidBusyStatus") is { } b ? b switch
            {
                0 => "Free", 1 => "Tentative", 2 => "Busy", 3 => "Out of office", 4 => "Working elsewhere", _ => null,
            } : null);
        }
        switch (mail.Kind)
        {
            case "Contact":
            case "Contact group":
                // The display name comes first. Otherwise the given name and surname are joined
                // with a space, and missing parts are skipped, so with both absent this yields an
                // empty string.
                string? name = Gz("PidTagDisplayName") ?? string.Join(" ",
                    new[] { Gz("PidTagGivenName"), Gz("PidTagSurname") }.OfType<string>());
                mail.Set(ContactName, name);
                mail.Set(ContactCompany, Gz("PidTagCompanyName"));
                mail.Set(ContactTitle, Gz("PidTagTitle"));
                mail.Set(ContactDepartment, Gz("PidTagDepartmentName"));
                mail.Set(ContactEmails, Join(Gz("PidLidEmail1EmailAddress"), Gz("PidLidEmail2EmailAddress"), Gz("PidLidEmail3EmailAddress")));
                // Each number keeps its label before Join removes blanks and duplicates. Work
                // "555" and Home "555" stay separate as "Work: 555; Home: 555" because their
                // labels differ.
                mail.Set(ContactPhones, Join(
                    Labeled("Work", Gz("PidTagBusinessTelephoneNumber")),
                    Labeled("Mobile", Gz("PidTagMobileTelephoneNumber")),
                    Labeled("Home", Gz("PidTagHomeTelephoneNumber"))));
                // Uses the work address and falls back to the home street only when the work
                // address is absent.
                mail.Set(ContactAddress, Gz("PidLidWorkAddress") ?? Gz("PidTagHomeAddressStreet"));
                break;
            case "Task":
                // Task dates are always written as all-day values.
                mail.SetTime(TaskStart, Gd("PidLidTaskStartDate"), allDay: true);
                mail.SetTime(TaskDue, Gd("PidLidTaskDueDate"), allDay: true);
                mail.SetTime(TaskCompleted, Gd("PidLidTaskDateCompleted"), allDay: true);
                mail.Set(TaskStatus, Gi("PidLidTaskStatus") is { } st ? st switch
                {
                    0 => "Not started", 1 => "In progress", 2 => "Completed",
                    3 => "Waiting on someone else", 4 => "Deferred", _ => null,
                } : null);
                // Only a double is read, as a fraction: 0.75 becomes "75%". An int or any other
                // type is skipped.
                if (prop("PidLidPercentComplete") is double pc)
                    mail.Set(TaskPercent, (pc * 100).ToString("0", CultureInfo.InvariantCulture) + "%");
                mail.Set(TaskOwner, Gz("PidLidTaskOwner"));
                break;
        }
    }

    private static string? Labeled(string label, string? value) => value is null ? null : $"{label}: {value}";
    /// <summary>
    /// Drops nulls and empty strings, then removes duplicates ignoring case, keeping the first
    /// spelling. Nothing left gives null, so Set receives null rather than "".
    /// </summary>
    private static string? Join(params string?[] parts) =>
        parts.OfType<string>().Where(p => p.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList() is { Count: > 0 } list
            ? string.Join("; ", list) : null;

    /// <summary>
    /// Which day (yyyy-MM-dd, in UTC) an item is filed under: anything at or after midday
    /// counts toward the next day.
    /// </summary>
    public static string DayOf(DateTimeOffset utc)
    {
        // Despite the name, this is the UTC clock time. A stamp at 13:30 on the 5th files under
        // the 6th, while 11:59 stays on the 5th.
        DateTime local = utc.UtcDateTime;
        return (local.Hour >= 12 ? local.Date.AddDays(1) : local.Date).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    }
}
