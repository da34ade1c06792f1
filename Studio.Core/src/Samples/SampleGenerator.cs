using System.Globalization;
using Studio.Core.Model;

namespace Studio.Core.Samples;

/// <summary>What to make: how many documents, numbered how, and whether to plant problems.</summary>
public sealed class SampleOptions
{
    public int DocumentCount { get; set; } = 1000;
    /// <summary>The same seed gives the same set again.</summary>
    public int Seed { get; set; } = 1;
    public string Prefix { get; set; } = "SAMPLE";
    public string Volume { get; set; } = "VOL001";
    /// <summary>Plant the problems a QC run should find (gaps, duplicate pages, missing images, bad dates, orphans).</summary>
    public bool Defects { get; set; }
}

/// <summary>A problem planted in a sample set on purpose.</summary>
public sealed record SampleDefect(string Kind, string DocId, string Detail);

/// <summary>What one sample page shows.</summary>
public sealed record SamplePageContent(string PageId, int PageNumber, int PageCount, string? Heading, IReadOnlyList<string> Lines);

/// <summary>Draws a sample page as a TIFF image; the imaging part registers one.</summary>
public static class SamplePage
{
    public static Func<SamplePageContent, byte[]>? Renderer { get; set; }
}

/// <summary>A made-up production: documents with values, families and pages.</summary>
public sealed class SampleSet
{
    public required SampleOptions Options { get; init; }
    public List<Document> Documents { get; } = [];
    public List<SampleDefect> Defects { get; } = [];
    /// <summary>Page ids whose image the volume leaves out on purpose.</summary>
    public HashSet<string> MissingImages { get; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>What each page says, by page id.</summary>
    public Dictionary<string, SamplePageContent> Content { get; } = new(StringComparer.OrdinalIgnoreCase);
    public long PageCount => Documents.Sum(d => (long)d.Pages.Count);
    /// <summary>The volume folder once written.</summary>
    public string? VolumeFolder { get; internal set; }
    /// <summary>The folder the volume and its load files went in: the set's file paths are relative to it.</summary>
    internal string? Root { get; set; }
    /// <summary>Whether the volume was written with its images and text files.</summary>
    internal bool FilesWritten { get; set; }
}

/// <summary>Makes sample productions for trying out loading, QC and export.</summary>
public static class SampleGenerator
{
    public const string Custodian = "Custodian", DateSent = "DateSent", Author = "Author", Subject = "Subject",
        FileName = "FileName", DocType = "DocType", Confidentiality = "Confidentiality";

    /// <summary>The fields a sample set has, in column order.</summary>
    public static IReadOnlyList<(string Name, FieldType Type)> Fields { get; } =
    [
        (Custodian, FieldType.Text), (DateSent, FieldType.Text), (Author, FieldType.Text), (Subject, FieldType.Text),
        (FileName, FieldType.Text), (DocType, FieldType.Choice), (Confidentiality, FieldType.Choice),
    ];

    private static readonly string[] People = ["Alice Moreno", "Ben Carter", "Chloe Nguyen", "David Okafor", "Erin Walsh", "Farid Haddad"];
    private static readonly string[] Topics = ["quarterly forecast", "supply agreement", "site inspection", "pricing memo",
        "board minutes", "vendor dispute", "shipping delays", "audit follow-up", "draft contract", "travel expenses"];
    private static readonly string[] Words = ["please", "review", "the", "attached", "figures", "before", "Friday", "we",
        "agreed", "to", "revise", "terms", "shipment", "invoice", "meeting", "notes", "budget", "approval", "team", "update"];

    public static SampleSet Generate(SampleOptions options)
    {
        if (options.DocumentCount < 0) throw new ArgumentException("The number of documents can't be negative.");
        var random = new Random(options.Seed);
        var set = new SampleSet { Options = options };
        long number = 1;
        int digits = 7;
        string Id(long n) => options.Prefix + n.ToString(CultureInfo.InvariantCulture).PadLeft(digits, '0');
        var start = new DateTime(2019, 1, 1);
        string? familyHead = null;

        // Where the planted problems go: spread through the set, one of each kind.
        int n = options.DocumentCount;
        var plant = options.Defects && n >= 6
            ? new Dictionary<int, string> { [n / 6] = "Bates gap", [2 * n / 6] = "Duplicate page", [3 * n / 6] = "Missing image", [4 * n / 6] = "Bad date", [5 * n / 6] = "Orphan attachment" }
            : [];

        for (int i = 0; i < n; i++)
        {
            plant.TryGetValue(i, out var defect);
            if (defect == "Bates gap")
            {
                long skipped = random.Next(1, 4);
                set.Defects.Add(new SampleDefect(defect, Id(number + skipped), $"{skipped} page number(s) skipped after {Id(number - 1)}"));
                number += skipped;
            }

            // About a third of the documents are attachments of the email before them.
            bool attachment = familyHead is not null && random.Next(3) == 0;
            var docId = Id(number);
            var document = new Document(docId) { ParentDocId = attachment ? familyHead : null };
            if (!attachment) familyHead = docId;

            var author = People[random.Next(People.Length)];
            var topic = Topics[random.Next(Topics.Length)];
            var sent = start.AddDays(random.Next(0, 4 * 365)).AddMinutes(random.Next(0, 24 * 60));
            var subject = attachment ? topic[..1].ToUpperInvariant() + topic[1..] + ".docx" : "RE: " + topic;
            document.Values[Custodian] = People[random.Next(People.Length)];
            document.Values[DateSent] = sent.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            document.Values[Author] = author;
            document.Values[Subject] = subject;
            document.Values[FileName] = attachment ? subject : docId + ".msg";
            document.Values[DocType] = attachment ? "Attachment" : "Email";
            document.Values[Confidentiality] = random.Next(5) == 0 ? "Confidential" : "Not Confidential";

            if (defect == "Bad date")
            {
                document.Values[DateSent] = $"{sent.Year}-02-30";
                set.Defects.Add(new SampleDefect(defect, docId, $"{DateSent} is {sent.Year}-02-30, which isn't a date"));
            }
            if (defect == "Orphan attachment")
            {
                document.ParentDocId = options.Prefix + "MISSING" + (i + 1).ToString(CultureInfo.InvariantCulture);
                set.Defects.Add(new SampleDefect(defect, docId, $"its parent {document.ParentDocId} isn't in the set"));
            }

            int pages = 1 + (random.Next(4) == 0 ? random.Next(2, 9) : random.Next(0, 3));
            // The last page of this document is the first page of the next as well.
            if (defect == "Duplicate page") pages = Math.Max(pages, 2);
            var body = Letter(random, author, topic, pages);
            var batch = ((i / 1000) + 1).ToString("0000", CultureInfo.InvariantCulture);
            for (int p = 0; p < pages; p++)
            {
                var pageId = Id(number++);
                document.Pages.Add(new Page
                {
                    Identifier = pageId,
                    Volume = options.Volume,
                    ImagePath = Path.Combine(options.Volume, "IMAGES", batch, pageId + ".tif"),
                });
                set.Content[pageId] = new SamplePageContent(pageId, p + 1, pages, subject, body[p]);
            }
            document.Files.Add(new LinkedFile(FileKind.Native, Path.Combine(options.Volume, "NATIVES", batch, docId + ".txt")));
            document.Files.Add(new LinkedFile(FileKind.Text, Path.Combine(options.Volume, "TEXT", batch, docId + ".txt")));
            if (defect == "Duplicate page")
            {
                number--;
                set.Defects.Add(new SampleDefect(defect, docId, $"its last page {Id(number)} is the first page of the next document too"));
            }
            if (defect == "Missing image")
            {
                var missing = document.Pages[^1].Identifier;
                set.MissingImages.Add(missing);
                set.Defects.Add(new SampleDefect(defect, docId, $"the image for page {missing} isn't in the volume"));
            }
            set.Documents.Add(document);
        }
        return set;
    }

    /// <summary>A letter's lines, page by page.</summary>
    private static List<string>[] Letter(Random random, string author, string topic, int pages)
    {
        var result = new List<string>[pages];
        for (int p = 0; p < pages; p++)
        {
            var lines = new List<string>();
            if (p == 0) { lines.Add("Regarding the " + topic + ","); lines.Add(""); }
            for (int l = 0; l < 18; l++)
                lines.Add(string.Join(" ", Enumerable.Range(0, 10).Select(_ => Words[random.Next(Words.Length)])) + ".");
            if (p == pages - 1) { lines.Add(""); lines.Add("Regards,"); lines.Add(author); }
            result[p] = lines;
        }
        return result;
    }
}
