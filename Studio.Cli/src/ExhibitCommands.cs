/*
 * Stamps exhibit labels onto a project's documents, clears those stamps, and lists the stamp
 * styles. Run either clears stamps and returns early, or builds the stamp settings in layers:
 * first the named style, then the command-line options, then any --set entries. It then resolves
 * the target documents and hands everything to ScriptRunner, with console progress and Ctrl+C
 * cancellation. Styles prints one line per preset.
 */
using Studio.Core.Storage;
using Studio.Imaging;
using Studio.Imaging.Scripts;
using Studio.Scripting;

namespace Studio.Cli;

/// <summary>
/// Stamping exhibit numbers onto images, and listing the styles they can be stamped in.
/// </summary>
internal static class ExhibitCommands
{
    /// <summary>
    /// Ignores its options and writes one line per preset, with the name padded to 30 columns and
    /// the kind to 9, then returns 0.
    /// </summary>
    public static int Styles(Options o)
    {
        foreach (ExhibitDesign style in ExhibitPresets.All())
        {
            string kind = ExhibitDesign.IsBuiltIn(style.Name) ? "built-in" : "saved";
            string numbering = style.Numbering == ExhibitNumbering.Letters ? "letters"
                : style.Numbering == ExhibitNumbering.FromField ? "from " + style.NumberField : "numbers";
            // The discard arm labels any other border value as a plain "box".
            string box = style.Border switch { StickerBorder.None => "no outline", StickerBorder.Rounded => "rounded box",
                StickerBorder.Double => "double box", _ => "box" };
            string fill = style.Fill.Equals("none", StringComparison.OrdinalIgnoreCase) ? "no background" : style.Fill + " background";
            Console.WriteLine($"  {style.Name,-30} {kind,-9} {style.Heading}, {numbering}, {box}, {fill}");
        }
        Console.WriteLine("Saved styles are kept in " + ExhibitPresets.Folder);
        return 0;
    }

    public static int Run(Options o)
    {
        string path = o.Positional(0, "project file");
        // A path with no extension gets ".begwb", so "case1" opens "case1.begwb"; a path that
        // already has an extension is used unchanged.
        if (!Path.HasExtension(path)) path += ".begwb";

        // --clear returns before any style is looked up, so every stamping option is ignored in
        // this mode.
        if (o.Flag("clear"))
        {
            using Project stamped = Project.Open(path);
            IReadOnlyCollection<long>? only = null;
            // Every id in the comma list is looked up before Clear runs, so one unknown id stops
            // the command with nothing removed.
            if (o.Value("docs") is { } clearIds)
                only = [.. clearIds.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                    .Select(id => (stamped.Documents.Find(id) ?? throw new UsageException($"There's no document {id} in the project.")).RowId)];
            long cleared = stamped.ExhibitStamps.Clear(only);
            Console.WriteLine($"  Exhibit stamps removed from {cleared:N0} document{(cleared == 1 ? "" : "s")}.");
            return 0;
        }

        var script = new ExhibitStamps();
        ExhibitStamps.Options settings = script.Settings;

        string name = o.Value("style") ?? "Exhibit sticker";
        ExhibitDesign design;
        try
        {
            // An InvalidDataException from Find is turned into a UsageException, so a broken style
            // file is reported like any other bad argument.
            design = ExhibitPresets.Find(name)
                ?? throw new UsageException($"There's no style called '{name}'. Run 'valvarex-cli exhibit-styles' for the list, or give a style file (.json).");
        }
        catch (InvalidDataException e) { throw new UsageException(e.Message); }
        settings.Use(design);

        // Everything else goes over the top of the chosen style.
        settings.StartAt = o.Value("start") ?? settings.StartAt;
        settings.Case = o.Value("case") ?? settings.Case;
        settings.Witness = o.Value("witness") ?? settings.Witness;
        settings.Date = o.Value("date") ?? settings.Date;
        settings.Reporter = o.Value("reporter") ?? settings.Reporter;
        // This always overwrites the style's value: --no-field gives an empty string, otherwise
        // --save-in is used, falling back to "Exhibit".
        settings.SaveNumberIn = o.Flag("no-field") ? "" : o.Value("save-in") ?? "Exhibit";
        if (o.Flag("every-page")) settings.Pages = ExhibitPages.EveryPage;
        // When both page flags are given, --first-page wins because it is applied second.
        if (o.Flag("first-page")) settings.Pages = ExhibitPages.FirstPage;
        if (o.Flag("no-jpeg")) settings.ColourAsJpeg = false;
        // Accepts "150" or " 150% " as 150; parsing uses the invariant culture, so "1,500" reads
        // as 1500.
        if (o.Value("size") is { } size)
            settings.Size = decimal.TryParse(size.Trim().TrimEnd('%'), System.Globalization.NumberStyles.Number,
                System.Globalization.CultureInfo.InvariantCulture, out var percent) ? percent
                : throw new UsageException($"--size takes a percentage, e.g. 150 (not “{size}”).");

        if (o.Value("color") is { } colour) settings.Colour = colour;
        if (o.Value("background") is { } fill) settings.Fill = fill;
        if (o.Value("outline-color") is { } outline) settings.OutlineColour = outline;

        if (o.Value("from-field") is { } field)
        {
            settings.Numbering = ExhibitNumbering.FromField;
            settings.NumberField = field;
        }

        // --set entries are applied after every named option, so they land over both the style and
        // those options.
        foreach (string set in o.Values("set")) Studio.Cli.ScriptCommands.Apply(settings, set);

        settings.ReplaceOriginals = o.Flag("replace");
        if (o.Value("out") is { } folder) settings.OutputFolder = Path.GetFullPath(folder);
        // BrandNow is true when originals are replaced or an output folder is set, including a
        // folder that came from the style or from --set.
        settings.BrandNow = settings.ReplaceOriginals || !string.IsNullOrWhiteSpace(settings.OutputFolder);
        // Only an explicit --out counts as a conflict; an output folder supplied by the style does
        // not.
        if (settings.ReplaceOriginals && o.Value("out") is not null)
            throw new UsageException("Give either --out or --replace, not both.");

        using Project project = Project.Open(path);
        IReadOnlyCollection<long>? targets = null;
        if (o.Value("docs") is { } ids)
        {
            var resolved = new List<long>();
            foreach (string id in ids.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                resolved.Add((project.Documents.Find(id) ?? throw new UsageException($"There's no document {id} in the project.")).RowId);
            targets = resolved;
        }

        // Progress is shown only on a live console, which keeps carriage returns out of redirected
        // output. It shows done and total when the total is known, otherwise the status text.
        var progress = Console.IsOutputRedirected ? null : new Progress<ScriptProgress>(p =>
            Console.Write($"\r  Exhibit stamps: {(p.Total > 0 ? $"{p.Done:N0} of {p.Total:N0}" : p.Status),-60}"));

        using var cancel = new CancellationTokenSource();
        // Setting e.Cancel keeps the process alive, so Ctrl+C reaches the runner as an
        // OperationCanceledException and Run returns 1.
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; cancel.Cancel(); };
        ScriptRunResult result;
        try { result = ScriptRunner.Run(project, script, targets, progress, cancel.Token, "Stamp exhibits", backup: !o.Flag("no-backup")); }
        catch (ScriptFailedException e) { throw new InvalidOperationException(e.Message, e); }
        catch (OperationCanceledException) { Console.WriteLine(); Console.Error.WriteLine("Stopped. The project wasn't changed."); return 1; }

        // Wipes the progress line before the summary is printed.
        if (!Console.IsOutputRedirected) Console.Write("\r" + new string(' ', 90) + "\r");
        Console.WriteLine($"  Exhibit stamps ({design.Name}): {result.Describe()}");
        foreach (string line in result.Report.Lines) Console.WriteLine("    " + line);
        foreach (ScriptMessage note in result.Messages.Take(50))
            Console.WriteLine("    " + (note.DocId is null ? "" : note.DocId + ": ") + note.Text);
        if (result.Messages.Count > 50) Console.WriteLine($"    ...and {result.Messages.Count - 50:N0} more notes.");
        return 0;
    }
}
