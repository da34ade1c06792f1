using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Effects;
using Studio.Search;
using Studio.Relativity;
using Studio.Core.Sets;
using Studio.Formats;
using Studio.Imaging;
using Studio.Natives;
using Studio.Scripting;

namespace Studio.App;

public partial class MainWindow
{
    private sealed partial record NavPage;

    private sealed class TabInfo
    {
        public required string PageKey { get; init; }
        public string? Id { get; set; }
        public string Title { get; set; }
        public bool IsItem { get; init; }
        public TextBlock? Label { get; set; }
    }

    /// <summary>
    /// ToString returns only Text, so a control that lists these items shows that text rather than
    /// the full record.
    /// </summary>
    private sealed record GoToItem(string Text, string Group, Action Open)
    { public override string ToString() => Text; }
    private sealed record ItemRow(string Outcome, string Custodian, string Where, string Why);

    private sealed class ToggleLike
    {
        /// <summary>
        /// Checked and Unchecked both raise the same argument-free Changed event, so subscribers
        /// rerun on either state change without checking which one it was.
        /// </summary>
        public ToggleLike(System.Windows.Controls.Primitives.ToggleButton b)
        {
            b.Checked += (_, _) => Changed?.Invoke();
            b.Unchecked += (_, _) => Changed?.Invoke();
        }
        public event Action? Changed;
    }

    /// <summary>
    /// Each run gets its own cancellation source; Done and Total are progress counters that start
    /// at zero.
    /// </summary>
    private sealed class RunningProduction
    {
        public CancellationTokenSource Cancel { get; } = new();
        public string Step { get; set; } = "Starting";
        /// <summary>The run's output folder is being deleted in the background.</summary>
        public bool Deleting { get; set; }
        public long Done { get; set; }
        public long Total { get; set; }
    }
    private sealed record SourceRow(int Order, ProductionSource Source, long? Counted)
    {
        public string Name => Source.Name;
        public string Documents => Source.DocumentsText;
        /// <summary>
        /// A known count is shown with the current culture's group separators, for example 12345
        /// becomes "12,345" under en-US; a null count shows "When run".
        /// </summary>
        public string Count => Counted is { } n
            ? n.ToString("N0", CultureInfo.CurrentCulture) : "When run";
        public string Produce => Source.Produce;
        public string Placeholder => Source.PlaceholderText;
        /// <summary>
        /// An empty redaction layer name shows "No", and any other name shows "Yes".
        /// </summary>
        public string Layer => Source.RedactionLayer.Length == 0 ? "No" : "Yes";
    }

    internal sealed record NumberRange(
        SetItem Item, string Prefix, string Suffix, long First, long Last, int Digits)
    {
        /// <summary>
        /// The number uses invariant digits and is zero-padded to Digits. For example, Prefix
        /// "ABC", n 42, Digits 6 and Suffix "" give "ABC000042". A number longer than Digits is not
        /// cut.
        /// </summary>
        public string Format(long n) =>
            Prefix + n.ToString(CultureInfo.InvariantCulture).PadLeft(Digits, '0') + Suffix;
    }

    private sealed record RailEntry(
        RailObject Object, string Glyph, string Name, string Tip,
        string MainPage, bool Bottom = false);
    private sealed record RailSpot(RailObject Rail, TabItem Tab, long? DocRow);
}
