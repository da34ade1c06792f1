using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Common;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Xml.XPath;
using Microsoft.Win32;
using Studio.Core;
using Studio.App.Pages;
using Studio.Core.Storage;
using Studio.Imaging;
using Studio.Core.Model;
using Studio.Core.Sets;
using Studio.Relativity;
using Studio.Imaging.Production;
using Studio.Qc;
using Studio.Search;

namespace Studio.App;

public partial class MainWindow
{
    private void StartProduction(SetItem item)
    {
        // A set already running isn't started a second time; the key from ProducingKey guards
        // that.
        if (_project == null || RunningFor(item) != null) { return; }

        List<string> problems = ProductionProblems(item);
        if (problems.Count > 0)
        {
            IdDialog.Show(this, IdDialogKind.Problem, problems.Count == 1 ? "One thing to fix before producing" : $"{problems.Count} things to fix before producing", "Nothing was produced.", "OK", null, null, string.Join(Environment.NewLine, problems));
            return;
        }

        // Sets that continue numbering start past every earlier matching range, so the overlap
        // check only matters when they don't count up or continuation is off.
        if (!CountsUp(item) || ProdSetting(item, "continue") == "No") // A range already out mustn't be quietly gone over.
        {
            List<ProductionFinding> clashes = NumberClashes(item, item["will_first"], item["will_last"]);
            if (clashes is { Count: > 0 })
            {
                IdDialog.Show(this, IdDialogKind.Problem, "The numbers would overlap another production", clashes[0].Fix, "OK", null, null, string.Join(Environment.NewLine, clashes.Select(c => c.Problem)));
                return;
            }
        }

        // An empty volume name falls back to VOL001, and any other name goes through SafeName
        // before it becomes a folder.
        string output = OutputFolderFor(item), volume = item["volume"].Trim() is { Length: > 0 } v ? SafeName(v) : "VOL001";

        // Only a volume folder that already holds files needs confirming; an empty or absent one
        // is just written into. Any answer but the first button cancels.
        if (Directory.Exists(Path.Combine(output, volume)) && Directory.EnumerateFileSystemEntries(Path.Combine(output, volume)).Any()
            && IdDialog.Show(this, IdDialogKind.Warning, "Write over the last run?", Path.Combine(output, volume) + " already has files in it. Files with the same names are replaced.", "Produce", null, "Cancel", null) != default) { return; }

        ItemStore items = new(_project);
        string path = _project.FilePath;
        RunningProduction running = new();
        string key = ProducingKey(item.Id);

        // Registered before the status is saved and the page reopened, so the reopened page can
        // already find the run and show its progress.
        Producing[key] = running;
        items.Save(item.With("status", "Producing"), "Started producing");
        ReopenKindItem(SetKinds.ProductionSet, item.Id);

        // The run itself (its own connection, the progress the page reads, and what it records) is
        // RunProduction's.
        RunProduction(item, key, running, output, volume);
    }

    /// <summary>Turns a production set and what its sources select into the run it describes, resolving placeholders on the way.</summary>
    private static ProductionPlan PlanFor(Project p, SetItem item, string output, string volume)
    {
        ItemStore items = new(p);

        List<PlannedSource> sources = [];
        foreach (ProductionSource s in ProductionSources.Read(item))
        {
            IReadOnlyCollection<long> artifacts = SourceRowIds(p, s);

            SetItem? ph = s.Placeholder.Length > 0 ? items.Find(SetKinds.Placeholder.Key, s.Placeholder) : null;

            // The source's redaction layer is passed as it is: "Every layer" draws every box, a
            // named layer only its own boxes, and an empty name none.
            sources.Add(new(s, artifacts, ph == null ? null : PlaceholderFrom(ph, s.PlaceholderWhen), p.Redactions.OnLayer(s.RedactionLayer), p.Redactions.Text.OnLayer(s.RedactionLayer)));
        }

        // Only the levels themselves sort a slice; the flags on the ribbon (Reversed) aren't something a set stores,
        // and ascending is what the panel offered all along.
        List<GridSort> sort = Enumerable.Range(1, 5)
            .Where(n => !string.IsNullOrEmpty(item[n == 1 ? "sort_by" : $"sort_by_{n}"]))
            .Select(n => n == 1 ? new GridSort(GridColumn.Field(item["sort_by"])) : new GridSort(GridColumn.Field(item[$"sort_by_{n}"])) { Descending = item[$"sort_order_{n}"] == "Desc" })
            .ToList();

        // The first level carries the rest as its Then list, so a single GridSort describes the
        // whole sort; no levels at all means no sort.
        GridSort? by = sort.Count == 0 ? null : sort[0] with { Then = sort.Skip(1).ToList() };

        Dictionary<StampSpot, string> stamps = new()
        {
            [StampSpot.TopLeft] = item["brand_left_header"], [StampSpot.TopCentre] = item["brand_center_header"], [StampSpot.TopRight] = item["brand_right_header"],
            [StampSpot.BottomLeft] = item["brand_left_footer"], [StampSpot.BottomCentre] = item["brand_center_footer"], [StampSpot.BottomRight] = item["brand_right_footer"],
        };

        return new ProductionPlan
        {
            Name = item.Name, RedactNative = Studio.Natives.SpreadsheetProductionHook.For(p), OutputFolder = output, VolumeName = volume,
            Numbering = item["numbering"] switch { "Document level" => NumberingMode.DocumentLevel, "Original page numbers" or "Existing production numbers" => NumberingMode.Original, "From a field" => NumberingMode.FromField, _ => NumberingMode.PageLevel },
            Prefix = item["prefix"], Suffix = item["suffix"],
            Start = StartFor(items.All(SetKinds.ProductionSet.Key), item), Digits = int.TryParse(item["digits"], out int digits) ? digits : 7,
            PageNumbers = item["page_numbers"] == "Yes", Separator = item["separator"],
            NumberField = item["number_field"], FamilyField = item["family_field"], Stamps = stamps, Font = item["font"],
            FontSize = double.TryParse(item["font_size"], NumberStyles.Number, CultureInfo.InvariantCulture, out double size) ? size : 10, Sort = by,
            Sources = sources, WriteBack = item["write_back"] != "No",
            BegField = item["beg_field"], EndField = item["end_field"], BegAttachField = item["begattach_field"], EndAttachField = item["endattach_field"],
        };
    }

    /// <summary>A placeholder set as the page a document produces with when it has nothing of its own — the words and the block off its Design page, and that page when one was drawn.</summary>
    internal static ProductionPlaceholder PlaceholderFrom(SetItem ph, string when = "")
    {
        return new()
        {
            Name = ph.Name, Wording = ProductionRun.StampWording(V("text")), Header = ProductionRun.StampWording(V("header")), Footer = ProductionRun.StampWording(V("footer")),
            Rule = when == "Always" ? "Every document" : when == "When there's no image" ? "Documents with no images" : ProductionPlaceholder.Rules.Contains(V("rule")) ? V("rule") : "Documents with no images",
            Types = V("types").Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries), Field = V("field"), FieldValue = V("field_value"), PageSize = V("page_size"), FontSize = int.TryParse(V("font_size"), out int points) ? points : 24,
            SheetJson = ph["sheet"].Length > 0 ? ph["sheet"] : null,
        };

        // Keys the placeholder never stored read as the kind's defaults, so older placeholders
        // still produce a full set of values.
        string V(string key) => ph.Values.ContainsKey(key) ? ph[key] : SetKinds.Placeholder.Default(key);
    }

    // A placeholder keeps its own page for a kind of document (Design the page). The words are there to re-edit, but they're
    // no longer what gets printed, so keep that obvious rather than silently drawing something else.
    private IReadOnlyList<ConsoleItem> PlaceholderCommands(SetItem item) => [
        new("Design the page", () => DesignPlaceholder(item), true, "Lay out the page yourself: wording, sizes, a logo and a border. Kept with this placeholder."),
        new("Preview", () => PreviewPlaceholder(item), false, "See the page as it will go out, filled in from the selected document."),
        new("Use the words instead", item["sheet"].Length > 0 ? () =>
        {
            ItemStore items = new(_project!);

            items.Save((items.Get(item.Id) ?? item).With("sheet", ""), "Went back to the words");
            ReopenKindItem(SetKinds.Placeholder, item.Id);
        } : null, false, "Drop the designed page and use the words, header and footer."),
    ];

    /// <summary>Opens the sheet designer on this placeholder, seeded with working versions of the words, and keeps what's drawn only if the page is saved.</summary>
    private void DesignPlaceholder(SetItem item)
    {
        // The working file is named by the set id, so each placeholder keeps its own and reopening
        // the designer replaces it.
        string work = Path.Combine(Path.GetTempPath(), "Begdocs", "placeholder-" + item.Id.ToString(CultureInfo.InvariantCulture) + ".begsheet");

        Directory.CreateDirectory(Path.GetDirectoryName(work)!);

        ProductionPlaceholder ph = PlaceholderFrom(item);
        (ph.Sheet() ?? FromWords(ph)).Save(work);

        // One document from the project, or a dummy selection when there isn't one; the design's own numbering and fields stand either way.
        SheetDesignerWindow window = new(PlaceholderSample(), work, true, null) { Owner = this, Title = "Design the page: " + item.Name };
        window.ShowDialog();

        string? chosen = window.ChosenFile;
        // Closing the designer without saving leaves ChosenFile null, and the stored page is left
        // as it was.
        if (chosen == null || !File.Exists(chosen)) { return; }

        ItemStore items = new(_project!);

        items.Save((items.Get(item.Id) ?? item).With("sheet", File.ReadAllText(chosen)), "Designed the page");
        ReopenKindItem(SetKinds.Placeholder, item.Id);
    }

    /// <summary>The page the two words amount to, layed the way ProductionRun draws them: header, then the wording, then the footer.</summary>
    private static SheetTemplate FromWords(ProductionPlaceholder ph)
    {
        SheetTemplate t = new() { PageSize = ph.PageSize, Blocks = [] };

        if (ph.Header.Trim().Length > 0)
        {
            t.Blocks.Add(new() { Text = ph.Header, Spot = StampSpot.TopCentre, Size = 11 });
        }

        // The wording is always added, even when blank, and keeps the placeholder's font size in
        // bold; header and footer are fixed at 11 points.
        t.Blocks.Add(new() { Text = ph.Wording, Spot = StampSpot.Centre, Size = ph.FontSize, Bold = true });

        if (ph.Footer.Trim().Length > 0)
        {
            t.Blocks.Add(new() { Text = ph.Footer, Spot = StampSpot.BottomRight, Size = 11 });
        }

        return t;
    }

    /// <summary>The values a placeholder page fills in, taken from the selected document. Anything left that isn't a placeholder shows its name in brackets, so a value that comes out blank is a warning rather than a mystery.</summary>
    private Func<string, string> PlaceholderSample()
    {
        Document? doc = SelectedDocument();
        Func<string, string>? values = SampleValues(doc);

        // A real document from the project when there is one, otherwise a plausible one, so the page fills in either way.
        return name => name.Trim().ToUpperInvariant() switch
        {
            "PRODUCTION NUMBER" or "PAGE ID" or "PAGEID" or "BEGBATES" or "ENDBATES" => "PROD0000001",
            "FILE TYPE" or "EXTENSION" => doc == null ? "XLSX" : ProductionPlaceholder.FileType(doc).ToUpperInvariant(),
            "DOCID" => doc?.DocId ?? "DOC0000123",
            _ => values?.Invoke(name) ?? "(" + name + ")",
        };
    }

    private void PreviewPlaceholder(SetItem item)
    {
        BitmapSource shot;
        try
        {
            using System.Drawing.Bitmap page = PlaceholderFrom(item).Draw(PlaceholderSample(), 100);
            using MemoryStream memory = new();

            page.Save(memory, System.Drawing.Imaging.ImageFormat.Png);
            memory.Position = 0;

            BitmapImage image = new();
            image.BeginInit();
            // OnLoad reads the whole stream during EndInit, so the image outlives the MemoryStream
            // disposed at the end of the block; Freeze lets it cross threads.
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.StreamSource = memory;
            image.EndInit();
            image.Freeze();
            shot = image;
        }
        catch (Exception error) when (error is ArgumentException or InvalidOperationException or IOException or ExternalException)
        {
            ShowError("The page couldn't be drawn.", error);
            return;
        }

        Image view = new() { Source = shot, Stretch = Stretch.Uniform, Margin = new(16) };
        AutomationProperties.SetName(view, "Placeholder preview");

        Window preview = new() { Title = "Preview: " + item.Name, Owner = this, Width = 560, Height = 760,
            WindowStartupLocation = WindowStartupLocation.CenterOwner, ShowInTaskbar = false,
            FontFamily = App.UiFont, Background = Ui.Brush("Canvas") };
        preview.Content = new Border { Background = Brushes.White, Margin = new(12), BorderBrush = Ui.Brush("Line"), BorderThickness = new(1), Child = view };
        preview.ShowDialog();
    }

    /// <summary>Carries a renamed layer's name over to every redaction on it and to every production set source that uses it, so a rename doesn't quietly strand what's drawn there.</summary>
    private void RedactionLayerRenamed(string from, string to)
    {
        // An empty old name or an unchanged name has nothing to carry over.
        if (_project == null || from.Length == 0 || from == to) { return; }

        _project.Redactions.RenameLayer(from, to);

        // A production source stamps one layer's boxes; leaving its name behind would quietly stop it drawing.
        ItemStore items = new(_project);
        foreach (SetItem set in items.All(SetKinds.ProductionSet.Key))
        {
            List<ProductionSource> sources = ProductionSources.Read(set);
            // Sets are only saved when one of their sources names the old layer, so others get no
            // needless history entry.
            if (sources.Any(s => s.RedactionLayer == from)) { items.Save(ProductionSources.Write(set, sources.Select(s => s.RedactionLayer == from ? s with { RedactionLayer = to } : s).ToList()), "Redaction layer renamed to " + to); }
        }
        RefreshViewerLayers();
    }

    /// <summary>Deletes layers and every box on them, after confirmation.</summary>
    private bool DeleteRedactionLayers(IReadOnlyList<SetItem> layers)
    {
        IReadOnlyDictionary<string, long> counts = _project!.Redactions.CountByLayer();
        // Layers without boxes count as zero through GetValueOrDefault, so the confirmation still
        // states a total.
        long boxes = layers.Sum(l => counts.GetValueOrDefault(l.Name));
        string which = layers.Count == 1 ? "the redaction layer “" + layers[0].Name + "”" : $"{layers.Count:N0} redaction layers";

        if (IdDialog.Show(this, IdDialogKind.Warning, "Delete " + which + "?",
            boxes == 0 ? "It has no boxes. This can't be undone." : $"Its {boxes:N0} redaction box{(boxes == 1 ? " is" : "es are")} deleted too. This can't be undone.", "Delete", null, "Cancel", null) != default) { return false; }

        foreach (SetItem layer in layers) { _project.Redactions.DeleteLayer(layer.Name); }
        return true;
    }

    /// <summary>Refreshes the viewer's visible layers from the project.</summary>
    private void RefreshViewerLayers() => Viewer.RefreshLayers();

    /// <summary>Wires a viewer into this window's redaction layers.</summary>
    private void HookLayers(ViewerPanel viewer)
    {
        viewer.LayerNames = RedactionLayerNames;
        viewer.LayerText = layer => _project == null ? "" : new ItemStore(_project).Find(SetKinds.RedactionSet.Key, layer) is { } set ? (set.Values.ContainsKey("text") ? set["text"] : SetKinds.RedactionSet.Default("text")).Trim() : "";

        // The per-viewer delegates are reassigned every time, but the event handler is attached
        // only once per viewer so repeated hooking doesn't open the page twice.
        if (_layerHooked.Add(viewer))
        {
            viewer.SetUpLayersRequested += (_, _) => { if (_project != null) { ShowPage(SetKinds.RedactionSet.Page, false); } };
        }
        viewer.RefreshLayers();
    }

    /// <summary>Reads a setting off a production set, or its default when the set doesn't hold it, the same way everywhere.</summary>
    static string ProdSetting(SetItem item, string key) => item.Values.ContainsKey(key) ? item[key] : SetKinds.ProductionSet.Default(key);

    /// <summary>The number in a production number after its prefix and before its suffix, with how many digits it was written with; null when it doesn't fit the prefix and suffix.</summary>
    internal static (long Number, int Digits)? NumberPart(string number, string prefix, string suffix)
    {
        // The prefix and suffix are matched ignoring case, the same way ranges are grouped when
        // continuing and checking clashes.
        if (number.Length == 0 || !number.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) { return null; }

        string rest = number[prefix.Length..];
        if (suffix.Length > 0)
        {
            int at = rest.IndexOf(suffix, StringComparison.OrdinalIgnoreCase);
            if (at < 0) { return null; }
            rest = rest[..at];
        }

        // Only the digits straight after the prefix count, so "ABC0000123-X" with prefix "ABC" and
        // suffix "-X" gives (123, 7), keeping the width for writing numbers back out.
        string digits = new(rest.TakeWhile(char.IsAsciiDigit).ToArray());
        // More than 18 digits could overflow a long, so such numbers are treated as not fitting.
        if (digits.Length is <= 0 or > 18 || !long.TryParse(digits, NumberStyles.None, CultureInfo.InvariantCulture, out long value)) { return null; }

        return (value, digits.Length);
    }

    /// <summary>The number ranges the produced sets among these have already used.</summary>
    internal static List<NumberRange> ProducedRanges(IEnumerable<SetItem> productions)
    {
        List<NumberRange> ranges = [];
        foreach (SetItem production in productions)
        {
            // Only sets flagged as produced and holding a first number have used any numbers; the
            // rest can't clash or be continued from.
            if (!production.Flag("produced") || production["first_number"].Length == 0) { continue; }

            string prefix = ProdSetting(production, "prefix");
            string suffix = ProdSetting(production, "suffix");
            if (NumberPart(production["first_number"], prefix, suffix) is { } first && NumberPart(production["last_number"], prefix, suffix) is { } last)
            {
                // A last number below the first is raised to the first so the range is never
                // inverted.
                ranges.Add(new NumberRange(production, prefix, suffix, first.Number, Math.Max(first.Number, last.Number), first.Digits));
            }
        }
        return ranges;
    }

    /// <summary>Whether the set numbers its pages or documents in sequence from a start number.</summary>
    private static bool CountsUp(SetItem item) => ProdSetting(item, "numbering") is "Page level" or "Document level";

    /// <summary>The first number a production uses: its own start, or, when it continues, one past the last number another production with the same prefix and suffix used.</summary>
    internal static long StartFor(IEnumerable<SetItem> productions, SetItem item)
    {
        // A negative start is pulled up to 0, and a start that doesn't parse falls back to 1;
        // continuing then overrides either with one past the highest matching range.
        long start = long.TryParse(ProdSetting(item, "start"), NumberStyles.Integer, CultureInfo.InvariantCulture, out long set) ? Math.Max(0, set) : 1;
        if (!CountsUp(item) || ProdSetting(item, "continue") == "No") { return start; }

        string prefix = ProdSetting(item, "prefix");
        string suffix = ProdSetting(item, "suffix");
        // The set itself is left out, so a rerun of an already produced set doesn't continue from
        // its own last number and skip past it.
        long? last = ProducedRanges(productions.Where(p => p.Id != item.Id))
            .Where(r => r.Prefix.Equals(prefix, StringComparison.OrdinalIgnoreCase) && r.Suffix.Equals(suffix, StringComparison.OrdinalIgnoreCase))
            .Select(r => (long?)r.Last)
            .Max();

        // With no earlier production sharing the prefix and suffix, the set's own start stands.
        // For example, earlier ranges ending at 250 and 1200 give 1201.
        return last is long end ? end + 1 : start;
    }

    /// <summary>The earlier productions whose numbers the range from the first to the last number would run into.</summary>
    private List<ProductionFinding> NumberClashes(SetItem item, string firstNumber, string lastNumber)
    {
        string prefix = ProdSetting(item, "prefix");
        string suffix = ProdSetting(item, "suffix");
        // A first or last number that doesn't fit this set's prefix and suffix can't be compared,
        // so it reports no clash rather than guessing.
        if (NumberPart(firstNumber, prefix, suffix) is not { } first || NumberPart(lastNumber, prefix, suffix) is not { } last) { return []; }

        IReadOnlyList<SetItem> productions = new ItemStore(_project!).All(SetKinds.ProductionSet.Key);
        // Two ranges overlap when each starts no later than the other ends. Ranges 100–200 and
        // 200–300 clash on 200; 100–199 and 200–300 don't.
        List<NumberRange> clashes = Others().Where(r => r.First <= last.Number && first.Number <= r.Last).ToList();
        if (clashes.Count == 0) { return []; }

        // Others() always has at least the clashing ranges here, so Max can't throw on an empty
        // sequence; the suggested start is one past the highest of them, not just past the clash.
        long next = Others().Max(r => r.Last) + 1;
        string fix = CountsUp(item) ? "Turn on Continue numbering (Numbering settings) so it starts at " + clashes[0].Format(next) + ", or change the prefix." : "Use page or document level numbering, or a different prefix.";

        return clashes.Select(c => new ProductionFinding(true, $"The numbers would overlap {c.Item.Name}, which already used {c.Format(c.First)} to {c.Format(c.Last)}.", fix, Array.Empty<long>())).ToList();

        IEnumerable<NumberRange> Others() => ProducedRanges(productions.Where(p => p.Id != item.Id))
            .Where(r => r.Prefix.Equals(prefix, StringComparison.OrdinalIgnoreCase) && r.Suffix.Equals(suffix, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>The filter a production source selects with: its folder, or a field holding a value. False when the folder or field it names is gone.</summary>
    internal static bool SourceFilter(Project p, ProductionSource s, out FilterNode? filter)
    {
        filter = null;
        string? path = s.Folder;
        if (path != null)
        {
            // Folder paths are compared ignoring case; a folder that was renamed or removed makes
            // the source report false rather than selecting nothing.
            WorkspaceFolder? folder = p.Folders.All().FirstOrDefault(f => p.Folders.PathOf(f.Id).Equals(path, StringComparison.OrdinalIgnoreCase));
            if (folder == null) { return false; }

            filter = p.Folders.Filter(folder.Id);
            return true;
        }

        if (s.Tag is { } tag)
        {
            (string name, string value) = tag;
            Field? field = p.Fields.Find(name);
            if (field == null) { return false; }

            // Yes/No fields compare against a boolean, so only "Yes" in any case matches true and
            // every other value matches false.
            object match = field.Type == FieldType.YesNo ? value.Equals("Yes", StringComparison.OrdinalIgnoreCase) : value;
            filter = new FilterCondition(GridColumn.Field(field.Name), FilterOp.Equals, ValueCodec.Text(match), null);
            return true;
        }

        // A source naming neither a folder nor a field leaves the filter null and still counts as
        // valid.
        return true;
    }
}
