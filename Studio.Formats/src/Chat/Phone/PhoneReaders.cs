namespace Studio.Formats.Chat.Phone;

/// <summary>Picks the right phone reader for a path, so the rest of the desktop calls one thing. It recognises two kinds: an XML phone report and an iPhone's own Messages and WhatsApp databases. Anything else is refused with a clear message rather than a crash.</summary>
public static class PhoneReaders
{
    /// <summary>Whether the path looks like a phone extraction the desktop can read.</summary>
    public static bool Looks(string path) => PhoneReportReader.Looks(path) || IosDatabaseReader.Looks(path);

    /// <summary>Reads a phone extraction from a folder, a .zip or a .ufdr, or from a loose phone database file. Attachments are copied under <paramref name="attachmentFolder"/>.</summary>
    /// <remarks>Throws <see cref="System.IO.InvalidDataException"/> when the path isn't a phone extraction we read.</remarks>
    public static PhoneExtraction Read(string path, string attachmentFolder, System.Threading.CancellationToken cancel = default)
    {
        // The report check runs first, so a path both readers would accept is read as an XML
        // report; swapping the order changes which reader wins.
        if (PhoneReportReader.Looks(path))
            return PhoneReportReader.Read(path, attachmentFolder, cancel);
        // Reached only when the path isn't a report, and Read gives no other fallback beyond this
        // reader.
        if (IosDatabaseReader.Looks(path))
            return IosDatabaseReader.Read(path, attachmentFolder, cancel);
        // Thrown whenever Looks would return false, so callers can check Looks first to avoid the
        // exception.
        throw new System.IO.InvalidDataException(
            "This isn't a phone extraction the app can read. It reads XML phone reports (a .zip, a .ufdr file or a folder) and an iPhone's own Messages and WhatsApp databases.");
    }
}
