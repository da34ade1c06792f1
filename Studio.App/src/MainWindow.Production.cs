/*
 * Builds the WPF cards for one production set's page. StatusCard takes the set's state (its
 * sources, an optional running production, and the staged, produced and trouble flags) and turns
 * it into several parts: a heading with previous/next navigation and a state chip, a four-step
 * track drawn by StepTrack, a guidance message, and a summary column. NumberAt formats the first
 * production number from the set's prefix, digits and suffix settings. SourcesCard pairs an add
 * button with the sources table. Every call builds new elements, and the only outside state read
 * is _project, which supplies the other production sets.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using Studio.App.Pages;
using Studio.Core.Sets;

namespace Studio.App
{
    public partial class MainWindow
    {
        /// <summary>
        /// Each label, colour and caption is chosen in the same precedence: a non-null running
        /// wins, then not produced (staged or not), then produced without trouble, then produced
        /// with trouble. The edit callback is passed to no call here; the arrows open the
        /// neighbouring set with edit: false.
        /// </summary>
        private System.Windows.Controls.Border StatusCard(SetItem item, IReadOnlyList<ProductionSource> sources, RunningProduction? running, bool staged, bool produced, bool trouble,
            int index, IReadOnlyList<SetItem> all, Action edit)
        {
            var stack = new System.Windows.Controls.StackPanel();

            var heading = new System.Windows.Controls.DockPanel { Margin = new Thickness(0, 0, 0, 14) };
            // Navigation appears only when there is a neighbour to move to and the item was found
            // in all; an index of -1 means it is not in the list.
            if (all.Count > 1 && index >= 0)
            {
                var nav = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
                // The lambdas index into all only when clicked, and the buttons at either end are
                // disabled, so index - 1 and index + 1 stay in range.
                var prev = Ui.Icon("\uE76B", "Previous production", () => OpenKindItem(SetKinds.ProductionSet, all[index - 1], edit: false));
                prev.IsEnabled = index > 0;
                var next = Ui.Icon("\uE76C", "Next production", () => OpenKindItem(SetKinds.ProductionSet, all[index + 1], edit: false));
                next.IsEnabled = index < all.Count - 1;
                nav.Children.Add(prev);
                // The position is shown one-based, so index 1 of five items reads "2 of 5".
                nav.Children.Add(new System.Windows.Controls.TextBlock { Text = $"{index + 1} of {all.Count}", Foreground = Ui.Muted, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 6, 0) });
                nav.Children.Add(next);
                // The nav panel is docked right before the title row is added, so the title row
                // takes the remaining width as the DockPanel's last child.
                System.Windows.Controls.DockPanel.SetDock(nav, System.Windows.Controls.Dock.Right);
                heading.Children.Add(nav);
            }

            var title = new System.Windows.Controls.TextBlock
            {
                Text = item.Name, FontSize = 20, FontWeight = FontWeights.SemiBold, Foreground = Ui.Brush("TextStrong"),
                VerticalAlignment = VerticalAlignment.Center
            };
            // For example, running null, produced true and trouble true gives "Needs attention"
            // with the danger brushes. Staged only matters while the set is not yet produced.
            var (word, softKey, inkKey) = running != null ? ("Producing", "AmberSoft", "AmberText")
                : !produced ? (staged ? ("Staged", "AmberSoft", "AmberText") : ("Not run yet", "LineLight", "TextMuted"))
                : !trouble ? ("Produced", "BrandSoft", "Brand")
                : ("Needs attention", "DangerSoft", "Danger");
            var chip = new System.Windows.Controls.Border
            {
                Background = Ui.Brush(softKey), CornerRadius = new CornerRadius(10), Padding = new Thickness(10, 2, 10, 3),
                Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
                Child = new System.Windows.Controls.TextBlock
                {
                    Text = word, Foreground = Ui.Brush(inkKey), FontWeight = FontWeights.SemiBold, FontSize = 12
                }
            };
            heading.Children.Add(new System.Windows.Controls.StackPanel
                {
                    Orientation = System.Windows.Controls.Orientation.Horizontal, Children = { title, chip }
                });
            // (The heading row keeps the title and a chip beside it.)
            stack.Children.Add(heading);

            // The work so far, step by step, then what is true now and what to do about it.
            var states = new List<(string Step, StepState State, string Caption)>();
            // The caption is singular for exactly one source. The ", N documents" part appears
            // only when ProductionDocumentCount returns a value, e.g. "3 sources, 1,200
            // documents".
            states.Add(("Data sources", sources.Count > 0 ? StepState.Done : StepState.NotStarted,
                $"{(sources.Count == 1 ? "1 source" : $"{sources.Count:N0} sources")}{(ProductionDocumentCount(sources) is long n ? $", {n:N0} documents" : "")}"));
            // A produced set also counts as staged, so this step shows done after producing.
            states.Add(("Stage", staged || produced ? StepState.Done : StepState.NotStarted, staged || produced ? "Checked and locked" : "Not yet"));
            // While running, the caption is the running production's own step text instead of a
            // fixed phrase.
            states.Add(("Produce", running != null ? StepState.Running : produced ? (trouble ? StepState.Failed : StepState.Done) : StepState.NotStarted,
                running?.Step ?? (!produced ? "Not yet" : trouble ? "With problems" : "Done")));
            // The written_back flag outranks the setting, so a set already written back shows Done
            // even if write_back is now "No".
            states.Add(("Numbers written back",
                item.Flag("written_back") ? StepState.Done : ProdSetting(item, "write_back") == "No" ? StepState.Skipped : StepState.NotStarted,
                item.Flag("written_back") ? "Done" : ProdSetting(item, "write_back") == "No" ? "Turned off" : "After producing"));
            var track = StepTrack(states);
            var pane = new System.Windows.Controls.StackPanel();
            pane.Children.Add(track);
            // The background is brand for a clean production, danger whenever trouble is set, and
            // canvas otherwise. The produced date is parsed as invariant culture and shown in the
            // user's culture; if it is missing or unparsable, the " on …" part is dropped.
            var fix = new System.Windows.Controls.Border
            {
                Background = Ui.Brush(produced && !trouble ? "BrandSoft" : trouble ? "DangerSoft" : "Canvas"),
                CornerRadius = new CornerRadius(4), Padding = new Thickness(12, 9, 12, 9),
                Margin = new Thickness(0, 16, 0, 0),
                Child = new System.Windows.Controls.TextBlock
                {
                    Text = running != null ? $"Producing: {running.Step.ToLowerInvariant()}{(running.Total > 0 ? $", {running.Done:N0} of {running.Total:N0} documents." : ".")}"
                        : !produced ? (staged ? $"Staged: {item["doc_count"]} documents will be numbered {item["will_first"]} to {item["will_last"]}. Produce when you're ready." : sources.Count == 0 ? "Add a data source below to say which documents go out." : "Check the data sources below (add more if some documents need other settings), then Stage. Stage runs the ready check first.")
                        : !trouble ? $"Produced{(item["produced_on"] is { Length: > 0 } d && DateTime.TryParse(d, CultureInfo.InvariantCulture, DateTimeStyles.None, out var when) ? " on " + when.ToString("MMMM d, yyyy", CultureInfo.CurrentCulture) : "")}. Look through it with View production, or gather it with Package for delivery."
                        : "It finished with problems. The Errors in its history say which documents, and Change and run again lets you fix them.",
                    TextWrapping = TextWrapping.Wrap, Foreground = Ui.Brush("TextStrong")
                }
            };
            pane.Children.Add(fix);
            // The progress bar needs a known total. With Total at zero, the text ends with a bare
            // period and no bar is drawn.
            if (running != null && running.Total > 0)
                pane.Children.Add(new System.Windows.Controls.ProgressBar { Height = 6, Margin = new Thickness(0, 8, 0, 0), Maximum = running.Total, Value = running.Done, Foreground = Ui.Brush("Brand") });

            // The steps on the left, what was produced on the right. Same layout whether
            // staged or not.
            var columns = new System.Windows.Controls.Grid();
            // Star widths split the leftover space 1.35 to 1 between steps and summary. A fixed
            // 28-pixel gutter sits between them, and the summary never narrows below 260.
            columns.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(1.35, GridUnitType.Star) });
            columns.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(28) });
            columns.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 260 });
            // The pane has no column set, so it stays in column 0.
            columns.Children.Add(pane);

            var summary = new System.Windows.Controls.StackPanel();
            System.Windows.Controls.Grid.SetColumn(summary, 2);
            summary.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = produced ? "What went out" : staged ? "What will go out" : "Summary",
                FontWeight = FontWeights.SemiBold, Foreground = Ui.Brush("TextStrong"), Margin = new Thickness(0, 0, 0, 6)
            });
            // Rows come from the set's stored summary. Before staging there are no staged figures,
            // so the block below replaces them with live counts and placeholders.
            var rows = ProductionSummary(item).ToList();
            if (!produced && !staged)
            {
                // This is null when the sources cannot be counted yet, which shows as "Counted
                // when staged".
                long? source = ProductionDocumentCount(sources);
                // The start number comes from StartFor over every production set in the project,
                // formatted by NumberAt.
                rows = new List<(string Label, string Value)>
                {
                    ("Data sources", sources.Count.ToString("N0", CultureInfo.CurrentCulture)),
                    (Docs, source is long ds ? ds.ToString("N0", CultureInfo.CurrentCulture) : "Counted when staged"),
                    // The starting number is the one the whole production would start at.
                    ("Starts at", NumberAt(item, StartFor(new ItemStore(_project).All(SetKinds.ProductionSet.Key), item))),
                    ("Pages", "Counted when staged")
                };
            }
            // The produced-on row is appended to whichever row list is in use, and only when the
            // stored date parses; it uses the short month name plus the culture's short time.
            if (produced && item["produced_on"] is { Length: > 0 } stamp
                && DateTime.TryParse(stamp, CultureInfo.InvariantCulture, DateTimeStyles.None, out var producedAt))
                rows.Add(("Produced on", $"{producedAt:MMM d, yyyy} {producedAt:t}"));
            // Each row docks its value right so long labels wrap or clip on the left, with a
            // one-pixel rule under every row.
            foreach (var (Label, Value) in rows)
            {
                var line = new System.Windows.Controls.DockPanel { Margin = new Thickness(0, 3, 0, 3) };
                var value = new System.Windows.Controls.TextBlock { Text = Value, Foreground = Ui.Brush("TextStrong"), FontWeight = FontWeights.SemiBold, TextAlignment = TextAlignment.Right };
                System.Windows.Controls.DockPanel.SetDock(value, System.Windows.Controls.Dock.Right);
                line.Children.Add(value);
                line.Children.Add(new System.Windows.Controls.TextBlock { Text = Label, Foreground = Ui.Muted });
                summary.Children.Add(line);
                summary.Children.Add(new System.Windows.Controls.Border { Height = 1, Background = Ui.Brush("LineLight") });
            }
            columns.Children.Add(summary);

            stack.Children.Add(columns);

            // The card gets an empty title because the heading row built above plays that part.
            return Ui.Card("", stack);
        }

        /// <summary>
        /// How a production number will look, from the staging settings; a from-the-documents
        /// numbering says so rather than guessing a range.
        /// </summary>
        private static string NumberAt(SetItem item, long n)
        {
            // The digits default to 7 when the setting is missing or not a whole number.
            var digits = int.TryParse(ProdSetting(item, "digits"), out var parsed) ? parsed : 7;
            // For example, prefix "ABC", n 42, 7 digits and no suffix gives "ABC0000042". PadLeft
            // never shortens, so a number longer than the width is shown in full.
            return CountsUp(item)
                ? ProdSetting(item, "prefix") + n.ToString(System.Globalization.CultureInfo.InvariantCulture).PadLeft(digits, '0') + ProdSetting(item, "suffix")
                : "From the documents";
        }

        /// <summary>
        /// A read-only row of steps joined by a line: the production's progress step by step,
        /// rather than a bulleted pipeline boxed into a narrow column.
        /// </summary>
        private static System.Windows.FrameworkElement StepTrack(IReadOnlyList<(string Step, StepState State, string Caption)> steps)
        {
            // One equal star column per step keeps each pin centred in an even share of the width.
            var grid = new System.Windows.Controls.Grid();
            for (var c = 0; c < steps.Count; c++) grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // The connecting line sits behind the pins, from the centre of the first to the
            // centre of the last.
            var line = new System.Windows.Controls.Border
            {
                Height = 2, Background = Ui.Brush("Line"), VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 13, 0, 0)
            };
            // The line spans every column. Its top margin of 13 plus half its 2-pixel height puts
            // its centre at 14, the middle of a 28-pixel pin.
            System.Windows.Controls.Grid.SetColumnSpan(line, steps.Count);
            grid.Children.Add(line);
            for (var i = 0; i < steps.Count; i++)
            {
                var (step, state, caption) = steps[i];
                // Done, Running and Failed get filled circles with white glyphs; Skipped and
                // NotStarted get white circles with a grey ring. NotStarted shows the step's
                // one-based number instead of a glyph, e.g. "3" for the third step.
                var (fill, ring, glyph, ink) = state switch
                {
                    StepState.Done => (Ui.Brush("Brand"), Ui.Brush("Brand"), "\uE73E", (System.Windows.Media.Brush)System.Windows.Media.Brushes.White),
                    StepState.Running => (Ui.Brush("Amber"), Ui.Brush("Amber"), "\uE895", (System.Windows.Media.Brush)System.Windows.Media.Brushes.White),
                    StepState.Failed => (Ui.Brush("Danger"), Ui.Brush("Danger"), "\uE711", (System.Windows.Media.Brush)System.Windows.Media.Brushes.White),
                    StepState.Skipped => ((System.Windows.Media.Brush)System.Windows.Media.Brushes.White, Ui.Brush("Line"), "\uE738", Ui.Muted),
                    _ => ((System.Windows.Media.Brush)System.Windows.Media.Brushes.White, Ui.Brush("Line"), (i + 1).ToString(System.Globalization.CultureInfo.InvariantCulture), Ui.Muted)
                };
                // The corner radius of 14 on a 28-by-28 border makes the pin a circle.
                var pin = new System.Windows.Controls.Border
                {
                    Width = 28, Height = 28, CornerRadius = new CornerRadius(14),
                    Background = fill, BorderBrush = ring, BorderThickness = new Thickness(2),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Child = state == StepState.NotStarted
                        ? new System.Windows.Controls.TextBlock { Text = glyph, Foreground = ink, FontWeight = FontWeights.SemiBold, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }
                        : Ui.Glyph(glyph, 12, ink)
                };
                // Whichever child was chosen, text or glyph, is centred inside the circle.
                if (pin.Child is System.Windows.FrameworkElement pinChild) pinChild.HorizontalAlignment = HorizontalAlignment.Center;
                var text = new System.Windows.Controls.StackPanel();
                // The white well behind the pin keeps the connecting line from running
                // through it, so the circles read as sitting "on" the line.
                text.Background = System.Windows.Media.Brushes.White;
                text.HorizontalAlignment = HorizontalAlignment.Center;
                // The 6-pixel padding on each side widens the white patch past the pin's ring,
                // leaving a small gap in the line around each circle.
                var pinWell = new System.Windows.Controls.Border
                {
                    Background = System.Windows.Media.Brushes.White, Padding = new Thickness(6, 0, 6, 0),
                    HorizontalAlignment = HorizontalAlignment.Center, Child = pin
                };
                text.Children.Add(pinWell);
                text.Children.Add(new System.Windows.Controls.TextBlock { Text = step, FontWeight = FontWeights.SemiBold, Foreground = Ui.Brush("TextStrong"), HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 6, 0, 0), TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap });
                text.Children.Add(new System.Windows.Controls.TextBlock { Text = caption, Foreground = state == StepState.Failed ? Ui.Brush("Danger") : Ui.Muted, FontSize = 11.5, HorizontalAlignment = HorizontalAlignment.Center, TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(4, 1, 4, 0) });
                text.Background = System.Windows.Media.Brushes.Transparent;
                // Screen readers get the step and its caption together, e.g. "Stage: Not yet",
                // since the pin itself carries only a glyph.
                System.Windows.Automation.AutomationProperties.SetName(text, $"{step}: {caption}");
                System.Windows.Controls.Grid.SetColumn(text, i);
                grid.Children.Add(text);
            }
            // Keep the line aligned with the pins when the column widths change.
            line.Margin = new Thickness(0, 13, 0, 0);
            // The inset is recomputed on every resize. With a width of 800 and four steps, each
            // slot is 200, so the line runs from 100 to 700, centre to centre. Math.Max guards the
            // division when the list is empty.
            grid.SizeChanged += (_, _) =>
            {
                var slot = grid.ActualWidth / Math.Max(1, steps.Count);
                line.Margin = new Thickness(slot / 2, 13, slot / 2, 0);
            };

            return grid;
        }

        /// <summary>
        /// The data sources: which documents go out and how.
        /// </summary>
        private System.Windows.Controls.Border SourcesCard(SetItem item, IReadOnlyList<ProductionSource> sources, string? locked, Action? add)
        {
            // The button sits pinned right; the text takes the width the card has to spare.
            var stack = new System.Windows.Controls.StackPanel();
            // The add button is docked right first, so the heading text fills the rest and wraps
            // within it.
            var heading = new System.Windows.Controls.DockPanel { Margin = new Thickness(0, 0, 0, 4) };
            // When the set is locked, the tooltip gives the lock reason instead of the general
            // description.
            var addButton = Ui.Primary("+  Add data source", () => add?.Invoke(), locked ?? "Add another group of documents: a saved search, a folder or a tag, with its own settings.");
            // A null add callback disables the button, and the click lambda also tolerates null.
            addButton.IsEnabled = add != null;
            // Without this, WPF hides tooltips on disabled controls and the lock reason would
            // never be seen.
            System.Windows.Controls.ToolTipService.SetShowOnDisabled(addButton, true);
            System.Windows.Automation.AutomationProperties.SetName(addButton, "Add data source");
            System.Windows.Controls.DockPanel.SetDock(addButton, System.Windows.Controls.Dock.Right);
            heading.Children.Add(addButton);
            var heading_text = new System.Windows.Controls.StackPanel();
            heading_text.Children.Add(new System.Windows.Controls.TextBlock { Text = "Data sources", FontSize = 15, FontWeight = FontWeights.SemiBold, Foreground = Ui.Brush("TextStrong") });
            heading_text.Children.Add(new System.Windows.Controls.TextBlock { Text = "Which documents go out, and how. Add a source for each group that needs its own settings, such as redacted images, or spreadsheets as natives. A document in more than one source goes out once, with the settings of the first.", Foreground = Ui.Muted, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 3, 16, 0) });
            heading.Children.Add(heading_text);
            stack.Children.Add(heading);
            // The lock reason is also shown in amber under the heading, so it is visible without
            // hovering.
            if (locked != null)
                stack.Children.Add(new System.Windows.Controls.TextBlock { Text = locked, Foreground = Ui.Brush("AmberText"), Margin = new Thickness(0, 6, 0, 0), TextWrapping = TextWrapping.Wrap });
            stack.Children.Add(ProductionSourcesTable(item, true));
            return Ui.Card("", stack);
        }
    }
}
