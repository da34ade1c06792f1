/*
 * Gathers a file's metadata into a case-insensitive name-to-value dictionary for the groups asked
 * for. Extract first adds file-system facts and content hashes. It then reads the file's first
 * bytes once and picks one reader: email by extension, otherwise Open XML, compound file, PDF or
 * EXIF by the header. Readers write straight into the shared dictionary, and errors in the
 * property step become the result's message. PDF dates go through PdfUtc or PdfDate depending on
 * utcDates, and fields whose dates are left as written are listed under DatesAsWrittenKey
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Studio.Core;
using Studio.Formats.Natives;
using UglyToad.PdfPig;

namespace Studio.Formats.Metadata;

public static partial class MetadataExtractor
{
	/// <summary>
	/// Key under which AsWritten keeps a semicolon-separated list of the fields whose dates stayed
	/// in the writer's own zone instead of being converted to UTC
	/// </summary>
	public const string DatesAsWrittenKey = "_DatesAsWritten";

	public static int Threads => Performance.WorkThreads;

	/// <summary>
	/// A bad path or an absent file gives an empty result with a message; otherwise values come
	/// from each requested group, with the first problem met, if any, kept as the message
	/// </summary>
	public static MetadataResult Extract(string path, MetadataGroups groups, System.Threading.CancellationToken cancel = default, bool utcDates = false)
	{
		var values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

		string? problem = null;

		FileInfo info;
		try
		{
			info = new FileInfo(path);
			if (!info.Exists)
			{
				return new MetadataResult(values, "The file isn't there.");
			}
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
		{
			return new MetadataResult(values, ex.Message);
		}

		if ((groups & MetadataGroups.File) != 0)
		{
			values["FileName"] = info.Name;

			var ext = info.Extension.TrimStart('.').ToLowerInvariant();
			if (ext.Length > 0)
			{
				values["FileExtension"] = ext;
			}

			var folder = info.DirectoryName;
			if (folder != null)
			{
				values["OriginalFolderPath"] = folder;
			}

			values["FileSize"] = info.Length;
			values["DateCreated"] = MetadataFields.FormatDate(info.CreationTimeUtc);
			values["DateLastModified"] = MetadataFields.FormatDate(info.LastWriteTimeUtc);
			values["DateLastAccessed"] = MetadataFields.FormatDate(info.LastAccessTimeUtc);

			// A failure to read the hashes is only recorded, so the other file fields and the
			// property step still go ahead
			try
			{
				(string md5, string sha1, string sha256) = AllHashes(path, cancel);
				values["MD5Hash"] = md5;
				values["SHA1Hash"] = sha1;
				values["SHA256Hash"] = sha256;
			}
			catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
			{
				problem = $"The file couldn't be read for its hashes: {ex.Message}";
			}
		}

		// With neither Document nor Email asked for, the file is not opened again
		if ((groups & (MetadataGroups.Document | MetadataGroups.Email)) == 0)
		{
			return new MetadataResult(values, problem);
		}

		cancel.ThrowIfCancellationRequested();

		try
		{
			// Read once up front so every format check looks at the same head of at most 1024
			// bytes
			byte[] head = Head(path);

			// Email extensions never reach the document readers, so an .eml or .msg with only
			// Document asked for yields no properties
			if (EmailTypes.Contains(info.Extension))
			{
				if ((groups & MetadataGroups.Email) != 0)
				{
					ReadEmail(path, info.Extension, values);
				}
			}
			else if ((groups & MetadataGroups.Document) != 0)
			{
				// The first matching check wins, so a file whose first four bytes match this
				// signature goes to the Open XML reader even if a later check would also pass
				if (head.Length >= 4 && head[0] == 0x50 && head[1] == 0x4B && head[2] == 0x03 && head[3] == 0x04)
				{
					OfficeProperties.ReadOpenXml(path, values, utcDates);
				}
				else if (CompoundFile.Looks(head))
				{
					// The compound reader gets the whole file as a byte array, not a stream
					OfficeProperties.ReadCompound(new CompoundFile(File.ReadAllBytes(path)), values);
				}
				else if (IsPdf(head))
				{
					ReadPdf(path, values, utcDates);
				}
				else if (ExifReader.Looks(head))
				{
					ExifReader.Read(path, values, utcDates);
				}
			}
		}
		catch (OperationCanceledException)
		{
			// Cancellation and out-of-memory are rethrown as they are, not turned into a message
			throw;
		}
		catch (OutOfMemoryException)
		{
			throw;
		}
		catch (Exception ex)
		{
			// ??= keeps an earlier hash problem, so the result carries only the first failure
			problem ??= $"Its properties couldn't be read: {ex.Message}";
		}

		return new MetadataResult(values, problem);
	}

	/// <summary>
	/// Returns up to 1024 bytes from the start: a shorter file gives all of its bytes and an empty
	/// file an empty array. The share flags let others keep writing to or deleting the file while
	/// it is read
	/// </summary>
	private static byte[] Head(string path)
	{
		using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
		byte[] head = new byte[(int)Math.Min(1024, stream.Length)];
		stream.ReadExactly(head);
		return head;
	}

	/// <summary>
	/// Reads the file once and feeds each chunk to all three digests, returning each as upper-case
	/// hex; an empty file gives the digests of empty input. Cancellation is checked after each
	/// chunk is read
	/// </summary>
	public static (string Md5, string Sha1, string Sha256) AllHashes(string path, System.Threading.CancellationToken cancel = default)
	{
		using var md5 = IncrementalHash.CreateHash(HashAlgorithmName.MD5);
		using var sha1 = IncrementalHash.CreateHash(HashAlgorithmName.SHA1);
		using var sha256 = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);

		// Rent may hand back a larger array; the loop reads into its full length, and only the
		// bytes actually read are hashed
		byte[] buffer = ArrayPool<byte>.Shared.Rent(1 << 20);

		try
		{
			// A buffer size of 1 turns off the stream's own buffering, since the rented array
			// already does that job
			using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 1, FileOptions.SequentialScan);

			int read;
			while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
			{
				cancel.ThrowIfCancellationRequested();

				md5.AppendData(buffer, 0, read);
				sha1.AppendData(buffer, 0, read);
				sha256.AppendData(buffer, 0, read);
			}
		}
		finally
		{
			// Returned in finally so that a cancel or read error still gives the array back to the
			// pool
			ArrayPool<byte>.Shared.Return(buffer);
		}

		return (Convert.ToHexString(md5.GetHashAndReset()),
				Convert.ToHexString(sha1.GetHashAndReset()),
				Convert.ToHexString(sha256.GetHashAndReset()));
	}

	/// <summary>
	/// Appends field with a semicolon, or starts the list when the key is missing, empty or not a
	/// string. Calling it twice for one field lists it twice; DocDateCreated then DocDateLastSaved
	/// gives DocDateCreated;DocDateLastSaved
	/// </summary>
	internal static void AsWritten(IDictionary<string, object> values, string field)
	{
		values[DatesAsWrittenKey] = values.TryGetValue(DatesAsWrittenKey, out var existing) && existing is string text && text.Length > 0
			? $"{text};{field}"
			: field;
	}

	/// <summary>
	/// The same single pass as AllHashes, limited to MD5 and SHA-1
	/// </summary>
	public static (string Md5, string Sha1) Hashes(string path, System.Threading.CancellationToken cancel = default)
	{
		using var md5 = IncrementalHash.CreateHash(HashAlgorithmName.MD5);
		using var sha1 = IncrementalHash.CreateHash(HashAlgorithmName.SHA1);

		byte[] buffer = ArrayPool<byte>.Shared.Rent(1 << 20);

		try
		{
			using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 1, FileOptions.SequentialScan);

			int read;
			while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
			{
				cancel.ThrowIfCancellationRequested();

				md5.AppendData(buffer, 0, read);
				sha1.AppendData(buffer, 0, read);
			}
		}
		finally
		{
			ArrayPool<byte>.Shared.Return(buffer);
		}

		return (Convert.ToHexString(md5.GetHashAndReset()), Convert.ToHexString(sha1.GetHashAndReset()));
	}

	/// <summary>
	/// Compared case-insensitively, so .EML and .Msg also count as email
	/// </summary>
	private static readonly HashSet<string> EmailTypes = new(StringComparer.OrdinalIgnoreCase) { ".eml", ".msg" };

	/// <summary>
	/// A .msg that passes the compound file check goes to MsgMetadata; every other email file,
	/// including a .msg that fails it, is parsed as .eml. AttachmentCount is always written, zero
	/// included, while AttachmentNames only appears when there is at least one
	/// </summary>
	private static void ReadEmail(string path, string extension, Dictionary<string, object> values)
	{
		byte[] bytes = File.ReadAllBytes(path);

		var message = extension.Equals(".msg", StringComparison.OrdinalIgnoreCase) && CompoundFile.Looks(bytes)
			? EmailReader.MsgMetadata(bytes)
			: EmailReader.EmlMetadata(bytes);

		OfficeProperties.Put(values, "EmailFrom", message.From);
		OfficeProperties.Put(values, "EmailTo", message.To);
		OfficeProperties.Put(values, "EmailCC", message.Cc);
		OfficeProperties.Put(values, "EmailBCC", message.Bcc);
		OfficeProperties.Put(values, "EmailSubject", message.Subject);

		if (message.Sent is { } sent)
		{
			values["DateSent"] = MetadataFields.FormatDate(sent);
		}

		if (message.Received is { } received)
		{
			values["DateReceived"] = MetadataFields.FormatDate(received);
		}

		OfficeProperties.Put(values, "MessageID", message.MessageId);
		OfficeProperties.Put(values, "ConversationIndex", message.ConversationIndex);
		OfficeProperties.Put(values, "Conversation", message.Conversation);

		values["AttachmentCount"] = (long)message.Attachments.Count;

		if (message.Attachments.Count > 0)
		{
			values["AttachmentNames"] = string.Join("; ", message.Attachments);
		}
	}

	/// <summary>
	/// Latin1 maps each byte to one char, so this is a byte search; the marker counts anywhere in
	/// the head, not only at its start
	/// </summary>
	private static bool IsPdf(byte[] head) =>
		System.Text.Encoding.Latin1.GetString(head).Contains("%PDF-", StringComparison.Ordinal);

	/// <summary>
	/// utcDates picks between PutPdfDate, which converts to UTC and marks the dates it couldn't
	/// convert, and PdfDate, which keeps the written clock time and drops any zone. Encrypted and
	/// DocPageCount are only set when true or above zero
	/// </summary>
	private static void ReadPdf(string path, Dictionary<string, object> values, bool utcDates)
	{
		using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);

		using var document = PdfDocument.Open(stream);
		var info = document.Information;

		OfficeProperties.Put(values, "Title", info.Title);
		OfficeProperties.Put(values, "Subject", info.Subject);
		OfficeProperties.Put(values, "Author", info.Author);
		OfficeProperties.Put(values, "Creator", info.Creator);
		OfficeProperties.Put(values, "Producer", info.Producer);
		OfficeProperties.Put(values, "Keywords", info.Keywords);

		// The invariant culture keeps the dot, so version 1.7 gives 1.7 in every locale
		values["PdfVersion"] = document.Version.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture);

		if (document.IsEncrypted)
		{
			values["Encrypted"] = "Yes";
		}

		if (utcDates)
		{
			PutPdfDate(values, "DocDateCreated", info.CreationDate);
			PutPdfDate(values, "DocDateLastSaved", info.ModifiedDate);
		}
		else
		{
			if (PdfDate(info.CreationDate) is { } created)
			{
				values["DocDateCreated"] = created;
			}

			if (PdfDate(info.ModifiedDate) is { } modified)
			{
				values["DocDateLastSaved"] = modified;
			}
		}

		if (document.NumberOfPages > 0)
		{
			values["DocPageCount"] = (long)document.NumberOfPages;
		}
	}

	// A date that says where it is taken to be
	private static void PutPdfDate(Dictionary<string, object> values, string field, string? value)
	{
		if (PdfUtc(value) is not var (utc, converted))
		{
			return;
		}

		values[field] = MetadataFields.FormatDate(utc);

		if (!converted)
		{
			AsWritten(values, field);
		}
	}

	// The date as a date, split the same way PdfDate splits it, with the
	// zone the PDF specification writes: D:YYYYMMDDHHmmSSOHH'mm'
	// 'Z' is UTC; '-' and '+' say which way the writer's zone was of UTC
	internal static (DateTime Utc, bool Converted)? PdfUtc(string? value)
	{
		if (value is null)
		{
			return null;
		}

		// Part reads a named group, or the fallback when that part is absent
		var match = PdfDatePattern().Match(value);

		int Part(string name, int fallback) =>
			match.Groups[name].Success ? int.Parse(match.Groups[name].Value, System.Globalization.CultureInfo.InvariantCulture) : fallback;

		if (!match.Success)
		{
			return null;
		}

		DateTime stated;
		try
		{
			// Missing parts default to month 1, day 1 and midnight, month or day 00 becomes 1, and
			// time parts are capped at 23 and 59; a month over 12 or a day past the month's end
			// throws and gives null
			stated = new DateTime(Part("y", 1), Math.Max(1, Part("mo", 1)), Math.Max(1, Part("d", 1)), Math.Min(23, Part("h", 0)), Math.Min(59, Part("mi", 0)), Math.Min(59, Part("s", 0)));
		}
		catch (ArgumentOutOfRangeException)
		{
			return null;
		}

		// The zone is looked for right after the matched digits, with surrounding spaces trimmed
		var zone = PdfZonePattern().Match(value[(match.Index + match.Length)..].Trim());

		if (!zone.Success)
		{
			return (stated, false);
		}

		string sign = zone.Groups["z"].Value;

		if (sign is "Z" or "z")
		{
			return (stated, true);
		}

		// A sign without hours counts as no known zone, so the date stays as written
		if (!zone.Groups["h"].Success)
		{
			return (stated, false);
		}

		int hours = int.Parse(zone.Groups["h"].Value, System.Globalization.CultureInfo.InvariantCulture);
		int minutes = zone.Groups["m"].Success ? int.Parse(zone.Groups["m"].Value, System.Globalization.CultureInfo.InvariantCulture) : 0;

		// Offsets past 14 hours or 59 minutes leave the stated time unconverted
		if (hours > 14 || minutes > 59)
		{
			return (stated, false);
		}

		// A stated 12:00 with +05'30' gives 06:30 UTC, and with -02'00' gives 14:00 UTC
		var offset = new TimeSpan(hours, minutes, 0);

		try
		{
			// The zone is the writer's distance from UTC, so UTC is
			// the date minus it
			return (sign == "-" ? stated + offset : stated - offset, true);
		}
		catch (ArgumentOutOfRangeException)
		{
			// A shift past the DateTime range keeps the stated time, marked as unconverted
			return (stated, false);
		}
	}

	/// <summary>
	/// A sign, then optional two-digit hours and optional two-digit minutes, each of which may be
	/// followed by an apostrophe
	/// </summary>
	[GeneratedRegex(@"^(?<z>[Zz+-])(?:(?<h>\d{2})'?(?:(?<m>\d{2})'?)?)?")]
	private static partial Regex PdfZonePattern();

	/// <summary>
	/// Builds the date the same way PdfUtc does but ignores any zone, then formats it; null when
	/// the text is null, doesn't match or names an impossible date
	/// </summary>
	internal static string? PdfDate(string? value)
	{
		if (value is null)
		{
			return null;
		}

		var match = PdfDatePattern().Match(value);

		int Part(string name, int fallback) =>
			match.Groups[name].Success ? int.Parse(match.Groups[name].Value, System.Globalization.CultureInfo.InvariantCulture) : fallback;

		if (!match.Success)
		{
			return null;
		}

		try
		{
			return MetadataFields.FormatDate(new DateTime(Part("y", 1), Math.Max(1, Part("mo", 1)), Math.Max(1, Part("d", 1)), Math.Min(23, Part("h", 0)), Math.Min(59, Part("mi", 0)), Math.Min(59, Part("s", 0))));
		}
		catch (ArgumentOutOfRangeException)
		{
			return null;
		}
	}

	/// <summary>
	/// Optional spaces and D:, four year digits, then up to five optional two-digit parts; each
	/// part only matches when the parts before it did
	/// </summary>
	[GeneratedRegex(@"^\s*(?:D:)?(?<y>\d{4})(?<mo>\d{2})?(?<d>\d{2})?(?<h>\d{2})?(?<mi>\d{2})?(?<s>\d{2})?")]
	private static partial Regex PdfDatePattern();
}
