using Studio.Scripting;
using Studio.Core.Model;
using Studio.Core.Storage;


namespace Studio.Imaging.Scripts;


/// <summary>
/// Puts an exhibit stamp on each document: a sticker, a box or a plain label with an exhibit number or letter that counts up, and
/// optional case, witness, date and reporter lines. The stamps are kept in the project and put on the pages when images or PDFs
/// are exported, so the images aren't changed; or put into the images now, saved in a new folder, or replacing the originals if
/// you choose.
/// </summary>
[Script("Exhibit Stamps", Category = "Image Tools", Version = "1.0", Tool = true, Id = "Studio.Imaging.ExhibitStamps",
    Description = "Puts an exhibit stamp on each document: a sticker, a box or a plain label with an exhibit number or letter " +
                  "that counts up, and optional case, witness, date and reporter lines. The stamps are kept in the project and " +
                  "put on the pages when images or PDFs are exported, so the images aren't changed; or put into the images now, " +
                  "saved in a new folder, or replacing the originals if you choose.")]
public sealed partial class ExhibitStamps : ImageScript<ExhibitStamps.Options>
{
    /// <summary>
    /// The design in use for this run or preview; replaced by Prepare, so a preview before any run
    /// draws with a default design.
    /// </summary>
    private ExhibitDesign _design = new();
    /// <summary>
    /// The first document's exhibit number; stays 1 when "Start at" can't be read.
    /// </summary>
    private long _start = 1;

    // The label given to each document, so a preview for one of them matches what the run puts there.
    private readonly Dictionary<string, string> _labels =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// True only while base.Run stamps the images, so EditFor then takes each document's label from
    /// _labels instead of working out a preview label.
    /// </summary>
    private bool _running;

    // The words a stamp can be written in; anything else is looked up in the project's own fields.
    public static readonly IReadOnlyList<(string Name, string Means)> StampNames = new[]
    {
        ("Exhibit", "the document's exhibit number or letter"),
        ("Case", "the case name typed for this run"),
        ("Witness", "the witness or deponent typed for this run"),
        ("Date", "the date typed for this run"),
        ("Reporter", "the reporter's initials typed for this run"),
    };

    private static bool IsStampName(string name) => StampNames.Any(n => string.Equals(n.Name, name, StringComparison.OrdinalIgnoreCase));

    protected override string Verb => "stamped";
    /// <summary>
    /// Black-and-white pages become JPEGs only when the option is on and the stamp actually uses a
    /// colour; a black stamp leaves them bilevel.
    /// </summary>
    protected override bool BilevelAsJpeg => Settings.ColourAsJpeg && Settings.Design().HasColour;

    /// <summary>
    /// Whether previews of this run's pages should show the stamp in colour: when "save black-and-white pages as color JPEGs" is on
    /// and the stamp uses a colour.
    /// </summary>
    public bool PreviewInColour => BilevelAsJpeg;

    /// <summary>
    /// Which exhibit number a preview shows when the numbers count up: the preview's stamp is the first number plus this position.
    /// </summary>
    public long PreviewPosition { get; set; }

    // A label a front end gives every document of the run instead of counting them up.
    public string? ExactLabel { get; set; }

    protected override void Prepare()
    {
        _design = Settings.Design();
        // Settings.Check reports an unreadable start, so falling back to 1 here matters only when
        // a run or preview goes ahead without that check.
        _start = ExhibitNumbers.ParseStart(Settings.StartAt) ?? 1;
    }

    public override void Run(ScriptContext context)
    {
        Prepare();
        // Labels from an earlier run are dropped, so a document that now has no label or no images
        // can't keep an old stamp.
        _labels.Clear();

        var start = _start;
        // The field is created before the loop so each document's label can be written into it as
        // it is numbered.
        var save = string.IsNullOrWhiteSpace(Settings.SaveNumberIn) ? null : context.AddField(Settings.SaveNumberIn.Trim(), FieldType.Text);
        var fromNumber = _design.Numbering == ExhibitNumbering.FromField ? _design.NumberField.Trim() : null;
        long noNumber = 0, noImages = 0;
        string? firstLabel = null, lastLabel = null;

        foreach (var doc in context.Documents)
        {
            // Skipped before a label is taken, so a document with no page images uses up no number
            // and the count stays unbroken.
            if (!doc.Pages.Any(image => !string.IsNullOrWhiteSpace(image.ImagePath)))
            { noImages++; continue; }

            // An exact label beats everything; otherwise the label comes from the chosen field or
            // from the counter. start only advances on the counting path, e.g. starting at 5,
            // three documents get 5, 6 and 7.
            var label = ExactLabel?.Trim() ?? (fromNumber != null ? doc.Text(fromNumber).Trim() : ExhibitNumbers.Label(start++, _design));
            // Only a blank field value gets here: the counter and the exact label give text, and a
            // blank exact label also stamps nothing.
            if (label.Length == 0)
            {
                noNumber++;
                context.Note(doc, "It has no " + fromNumber + ", so it wasn't stamped.");
                continue;
            }

            _labels[doc.DocId] = label;
            // Documents are walked in order, so first and last give the range shown in the report
            // and in the stored stamps' name.
            firstLabel ??= label;
            lastLabel = label;
            if (save != null) doc.Set(save, label);
        }

        if (Settings.BrandNow)
        {
            // Cleared in finally so a failed run doesn't leave later previews reading _labels.
            _running = true;
            try { base.Run(context); }
            finally { _running = false; }
        }
        else
        {
            // Kept in the project rather than written into the images, so each stamp can be taken off or different for one document
            // later, and the original images are what the project keeps. They are put on the pages when images or PDFs are exported.
            var style = ExhibitMarkStyle.Of(Settings).ToJson();
            // Only documents that got a label are stored, in document order, all with the same
            // style.
            var stamps = context.Documents.Where(d => _labels.ContainsKey(d.DocId)).Select(d => (d.RowId, _labels[d.DocId], style)).ToList();
            // One stamp is named by its own label; several by the range, e.g. "1 to 12".
            context.Project.ExhibitStamps.SetMany(stamps, stamps.Count == 1 ? stamps[0].Item2 ?? "" : firstLabel + " to " + lastLabel);
            context.Report.Line("The stamps go on the pages when you export images or PDFs. The images themselves aren't changed.");
        }

        if (_labels.Count > 0) context.Report.Line(_labels.Count == 1 ? "1 document is exhibit " + firstLabel + "." : $"{_labels.Count:N0} documents are exhibits {firstLabel} to {lastLabel}.");
        if (save != null && _labels.Count > 0) context.Report.Line("Each document's exhibit number is saved in " + save + ".");
        if (noNumber > 0) context.Report.Line(Count(noNumber, "document") + " had no " + fromNumber + ", so " + (noNumber == 1 ? "it wasn't" : "they weren't") + " stamped.");
        if (noImages > 0) context.Report.Line(Count(noImages, "document") + " had no page images, so " + (noImages == 1 ? "it wasn't" : "they weren't") + " given an exhibit stamp or number.");
    }

    // The stamp with this document's exhibit label on it, or nothing when the page isn't stamped or the document has no label.
    protected override PageEdit? EditFor(Func<string, string> value)
    {
        // Page numbers are compared as text, so only a page whose value is exactly "1" is stamped
        // when only first pages are chosen.
        if (_design.Pages == ExhibitPages.FirstPage && value("Page") != "1") return null;

        // During a run the label comes from _labels by DocID; in a preview it is the exact label,
        // the document's number field, or the start plus PreviewPosition, with a negative position
        // taken as 0.
        var label = _running
            ? _labels.GetValueOrDefault(value("DocID") ?? "")
            : ExactLabel ?? (_design.Numbering == ExhibitNumbering.FromField
                ? string.IsNullOrWhiteSpace(_design.NumberField) ? null : value(_design.NumberField.Trim())
                : ExhibitNumbers.Label(_start + Math.Max(0, PreviewPosition), _design));
        // A blank label means nothing is drawn rather than an empty stamp.
        if (string.IsNullOrWhiteSpace(label)) return null;

        // The label is trimmed here as well, since field values and the exact label reach this
        // point untrimmed in previews.
        var sticker = StickerFor(_design, label.Trim(), Fill(value));
        return sticker.IsEmpty ? null : new PageEdit { Stickers = [sticker] };
    }

    // The values a stamp's text is filled in from: the case, witness, date and reporter typed for the run, otherwise the
    // document's own fields.
    private Func<string, string> Fill(Func<string, string> value) => name => name.ToUpperInvariant() switch
    {
        "CASE" when Settings.Case.Trim().Length > 0 => Settings.Case.Trim(),
        "WITNESS" when Settings.Witness.Trim().Length > 0 => Settings.Witness.Trim(),
        "DATE" when Settings.Date.Trim().Length > 0 => Settings.Date.Trim(),
        "REPORTER" when Settings.Reporter.Trim().Length > 0 => Settings.Reporter.Trim(),
        _ when IsStampName(name) => FieldOrNothing(value, name),
        _ => value(name),     // other fields, e.g. “Page” and “Page ID”
    };

    // A document may not even have the field a stamp asks for, which GetValue reports as an error; that's taken as no value
    // here, so the stamp or the batch doesn't fail.
    private static string? FieldOrNothing(Func<string, string> value, string name)
    {
        // Only ArgumentException is taken as a missing field; any other failure still stops the
        // stamp.
        try { return value(name); } catch (ArgumentException) { return null; }
    }

    // The sticker for one document: the heading and number line with its exhibit label, and beneath them the detail lines its
    // fields fill in (a detail line whose names are all empty is left blank).
    public static Sticker StickerFor(ExhibitDesign design, string label, Func<string, string> value)
    {
        // Size is a percentage limited to 25–400, with 0 or less read as 100; e.g. 150 gives a
        // scale of 1.5.
        var scale = (double)Math.Clamp(design.Size <= 0 ? 100 : design.Size, 25, 400) / 100;
        var colour = design.TextRgb;
        // Point sizes are held to 4–96 before scaling, so at 150% a 24-point number is drawn at
        // 36.
        StampStyle Style(decimal size, bool bold) => new()
        { Font = string.IsNullOrWhiteSpace(design.Font) ? "Arial" : design.Font.Trim(), Size = (double)Math.Min(96, Math.Max(4, size)) * scale, Bold = bold, Colour = colour };

        var heading = StampText.Fill(design.Heading ?? "", name => name.Equals("Exhibit", StringComparison.OrdinalIgnoreCase) ? label : value(name)).Trim();
        var number = StampText.Fill(design.NumberLine ?? "", name => name.Equals("Exhibit", StringComparison.OrdinalIgnoreCase) ? label : value(name)).Trim();
        // A detail line whose names are all empty becomes blank; a line with no names at all is
        // always kept. Blank lines are kept only when every stamp is the same size, so the stamps
        // keep the same height.
        List<string> details = (design.Details ?? "").Replace("\r", "").Split('\n')
            .Where(l => l.Trim().Length > 0)
            .Select(l => StampText.Names(l).All(n => string.IsNullOrWhiteSpace(n.Equals("Exhibit", StringComparison.OrdinalIgnoreCase) ? label : value(n))) && StampText.Names(l).Any()
                ? ""
                : StampText.Fill(l, name => name.Equals("Exhibit", StringComparison.OrdinalIgnoreCase) ? label : value(name)).Trim())
            .Where(l => l.Length > 0 || design.SameSize).ToList();
        // Dividers are drawn only when something follows them, so a stamp with no filled details
        // has no line under its number.
        var filled = details.Count(d => d.Length > 0);
        var lines = new List<StickerLine>();
        if (design.Layout == ExhibitLayout.OneLine)
        {
            // On one line the heading and number are joined with one space and drawn at the
            // number's size.
            var mark = string.Join(" ", new[] { heading, number }.Where(t => t.Length > 0));
            if (mark.Length > 0) lines.Add(new StickerLine(mark, Style(design.NumberSize, design.Bold), design.Divider && filled > 0));
        }
        else
        {
            if (heading.Length > 0) lines.Add(new StickerLine(heading, Style(design.HeadingSize, design.Bold), design.Divider && (number.Length > 0 || filled > 0)));
            if (number.Length > 0) lines.Add(new StickerLine(number, Style(design.NumberSize, design.Bold), design.Divider && filled > 0));
        }
        lines.AddRange(from d in details select new StickerLine(d, Style(design.DetailSize, false), false));

        return new Sticker
        {
            Spot = design.Place,
            Across = (double)design.Across,
            UpDown = (double)design.UpDown,
            AtLeft = design.Dragged ? (double)design.AtLeft!.Value : null,
            AtTop = design.Dragged ? (double)design.AtTop!.Value : null,
            Lines = lines,
            Border = design.Border,
            BorderColour = design.OutlineRgb,
            BorderWidth = (double)design.BorderWidth * scale,
            Fill = design.FillRgb,
            Padding = (double)design.Padding * scale,
            MinWidth = (double)design.MinWidth * scale,
            FixedSize = design.SameSize,
        };
    }

    /// <summary>
    /// The exhibit number a document already carries in a chosen field, e.g. saved there by an earlier run; null when no field is
    /// chosen, the value is blank or the document has no such field.
    /// </summary>
    public static string? SavedNumber(Document doc, string? field)
    {
        if (string.IsNullOrWhiteSpace(field)) return null;
        // Both exceptions are taken as the document lacking the field, so a missing field gives
        // null rather than an error.
        try { return doc[field.Trim()]?.ToString()?.Trim() is { Length: > 0 } number ? number : null; }
        catch (ArgumentException) { return null; }
        catch (KeyNotFoundException) { return null; }
    }

    /// <summary>
    /// Where the stamp falls, in inches, on a page that is <paramref name="widthInches"/> wide
    /// and <paramref name="heightInches"/> high, or
    /// null when it's off or the page has no size.
    /// </summary>
    public static (double Left, double Top, double Right, double Bottom)? Box(ExhibitDesign design, string label, Func<string, string> value,
        double widthInches, double heightInches) =>
        widthInches <= 0 || heightInches <= 0 ? null
        : Box(StickerFor(design, label, value), widthInches, heightInches);

    /// <summary>
    /// How many inches across and down the stamp occupies on a
    /// page <paramref name="widthInches"/> wide and <paramref name="heightInches"/> high, or null when it is off.
    /// </summary>
    public static (double Left, double Top, double Right, double Bottom)? Box(Sticker sticker, double widthInches, double heightInches) =>
        !sticker.IsEmpty && widthInches > 0 && heightInches > 0 ? RasterEditor.StickerBox(sticker, widthInches, heightInches) : null;

    /// <summary>The values a stamp's text is filled in from during the run, for a front end's preview.</summary>
    public Func<string, string> Values(Func<string, string> value) => Fill(value);

    /// <summary>
    /// The stamp drawn on a blank letter-size page, with <paramref name="label"/> as its number — a picture to show next to the settings.
    /// </summary>
    public static byte[] Sample(ExhibitDesign design, string label = "12", int maxPixels = 600) => SampleWithBox(design, label, maxPixels).Picture;

    /// <summary>
    /// The sample picture along with the box the run's stamp would come to on a page of it, for a front end that measures the
    /// stamp from a blank image the same way the run does.
    /// </summary>
    public static (byte[] Picture, (double Left, double Top, double Right, double Bottom)? Box) SampleWithBox(ExhibitDesign design, string label = "12", int maxPixels = 600)
    {
        // 425 by 550 pixels at 50 dpi is exactly 8.5 by 11 inches, the page size Box is given
        // below.
        using var bitmap = new System.Drawing.Bitmap(425, 550, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
        bitmap.SetResolution(50, 50);
        using (var canvas = System.Drawing.Graphics.FromImage(bitmap)) canvas.Clear(System.Drawing.Color.White);
        using var stream = new MemoryStream();
        // Saved as a blank PNG so the preview stamps it the way the run stamps a page image.
        bitmap.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
        var sample = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["Case"] = "Smith v. Jones", ["Witness"] = "Jane Doe", ["Date"] = DateTime.Today.ToString("MM/dd/yyyy", System.Globalization.CultureInfo.InvariantCulture), ["Reporter"] = "AB",
            ["DocID"] = "ABC0000001", ["Page ID"] = "ABC0000001",
        };
        // Names not in the sample come back null, so detail lines built only from them are treated
        // as empty.
        var sticker = StickerFor(design, label, name => sample.GetValueOrDefault(name)!);
        var edit = new PageEdit { Stickers = [sticker] };
        return (ImageEditor.Preview(stream.ToArray(), 0, edit, maxPixels, null, true), Box(sticker, 8.5, 11));
    }
}
