using System;

namespace Studio.App.Pages;

// The one contract every Set *kind* is wired against: everything the fields, the
// cards, the steps and the console need is already a field on this record, and
// a kind is a factory that fills one in and hands it to the shell. Nothing here
// dispatches on a kind name; the cards, the console and the footers are written
// once and filled in.

/// <summary>One settings field on a Set page.</summary>
public sealed class SetField
{
    /// <summary>
    /// Key is what Save's dictionary is indexed by, so keys should differ across all the cards of
    /// one page or later entries collide.
    /// </summary>
    public required string Key { get; init; }
    public required string Label { get; init; }
    public SetFieldKind Kind { get; init; }

    /// <summary>True makes the field's absence an error.</summary>
    public bool Required { get; init; }

    /// <summary>Explains the field.</summary>
    public string Help { get; init; }

    /// <summary>For Choice fields.</summary>
    public System.Collections.Generic.IReadOnlyList<string> Choices { get; init; } = [];

    /// <summary>
    /// Defaults to empty rather than null, so a field with nothing filled in reads as "" and not
    /// null.
    /// </summary>
    public string Value { get; init; } = "";

    /// <summary>Acts on the field as a whole rather than on a widget.</summary>
    public Action Open { get; init; }
}

/// <summary>
/// What's in a card — a settings card on a Set page; the card's own metadata
/// lives here too, so wiring and rendering don't duplicate which fields the
/// card shows.
/// </summary>
public sealed class SetCard
{
    public required string Title { get; init; }
    public string Help { get; init; }

    public System.Collections.Generic.IReadOnlyList<SetField> Fields { get; init; } = [];
    /// <summary>
    /// Each tab pairs a name with its own field list, kept apart from Fields, so one card can carry
    /// loose fields, tabbed fields, or both.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<(string Name, System.Collections.Generic.IReadOnlyList<SetField> Fields)> Tabs
    {
        get;
        init;
    } = [];

    /// <summary>Extra content built for the card.</summary>
    public Func<System.Windows.UIElement> Extra { get; init; }

    /// <summary>
    /// Only shapes how the card starts out while the page is in edit mode; it leaves the card's
    /// fields alone.
    /// </summary>
    public bool CollapsedInEdit { get; init; }
    /// <summary>
    /// One column unless a kind asks for more; a card sets this itself instead of the page choosing
    /// a layout.
    /// </summary>
    public int Columns { get; init; } = 1;
}

/// <summary>
/// One stage of the set — a node on its flow line, with its state and count.
/// </summary>
public sealed record SetStep(string Name, StepState State, string Count = "");

/// <summary>
/// One item on one heading of the console panel: what it does, and any tip to
/// explain it.
/// </summary>
public sealed record ConsoleItem(string Label, Action Run, bool Primary = false, string Tip = null, bool Link = false)
{
    /// <summary>Wired: clickable. Unwired items render but stay greyed.</summary>
    public bool Enabled => Run != null;
}

/// <summary>One heading of the console panel, with its items.</summary>
public sealed record ConsoleGroup(string Heading, System.Collections.Generic.IReadOnlyList<ConsoleItem> Items);

/// <summary>
/// The shape of a Set page — the one template every Set page is built from.
///
/// A Set page is a form: a portable description of what a set is, kept at the
/// project. Its bones are the same for everything — title bar and Edit/Done, the
/// info strip, a status card, a settings card per family, the console — so the
/// page is written once. What differs is the contents of the cards: the fields
/// each one has, the cards a kind happens to have, and the steps it shows.
///
/// So a kind is one of these. A new kind is a new spec, not a new page.
/// </summary>
public sealed class SetPageSpec
{
    /// <summary>The set's kind, as the tabs name it.</summary>
    public required string Kind { get; init; }
    /// <summary>
    /// Required, like Kind, so no spec can be built without a heading for the title bar.
    /// </summary>
    public required string Title { get; init; }

    /// <summary>The status card's heading.</summary>
    public string StatusTitle { get; init; }

    /// <summary>The read-only strip under the title.</summary>
    public string InfoBar { get; init; }

    /// <summary>Closes the page — or null.</summary>
    public Action Back { get; init; }

    /// <summary>What to do once a draft has been committed.</summary>
    public Action AfterEdit { get; init; }

    /// <summary>Deletes the set — or null, not enabled.</summary>
    public Action Delete { get; init; }

    /// <summary>Takes the page onto its set's history — or null, not enabled.</summary>
    public Action History { get; init; }

    /// <summary>
    /// Validates and commits the draft: key → new text, giving the error
    /// to show instead, or null when it was saved.
    /// </summary>
    public Func<System.Collections.Generic.IReadOnlyDictionary<string, string>, string> Save { get; init; }

    /// <summary>Adds a set — or null.</summary>
    public Action New { get; init; }

    /// <summary>This set's position.</summary>
    public int Index { get; init; }

    /// <summary>How many sets the kind has.</summary>
    public int Count { get; init; }

    /// <summary>Move to a position, any position.</summary>
    public Action<int> Move { get; init; }

    /// <summary>The job-owning controls. Null: the kind owns no jobs.</summary>
    public JobSpec Job { get; init; }

    /// <summary>
    /// Set on its own, separate from Job, so a spec may mark itself a job page without handing over
    /// JobSpec controls.
    /// </summary>
    public bool IsJob { get; init; }

    /// <summary>
    /// Starts empty, so a kind that names no layouts hands over an empty list and never null.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<string> Layouts { get; init; } = [];
    /// <summary>
    /// Each step's Count is text, not a number, so a kind can show any label on the node, or none
    /// when left as "".
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<SetStep> Steps { get; init; } = [];

    /// <summary>Key → value strip lines.</summary>
    public System.Collections.Generic.IReadOnlyList<(string Label, string Value)> Summary { get; init; } = [];

    /// <summary>Status card lines: subheading → items.</summary>
    public System.Collections.Generic.IReadOnlyList<(string Subheading, System.Collections.Generic.IReadOnlyList<string> Items)> Status
    {
        get;
        init;
    } = [];

    /// <summary>
    /// An empty list is a page with no settings cards, and the title bar, status card and console
    /// stay.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<SetCard> Cards { get; init; } = [];

    /// <summary>
    /// The console panel's own tabs — each a name and a way to build that
    /// tab's content.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<(string Name, Func<System.Windows.UIElement> Build)> ChildTabs { get; init; } =
        [];

    /// <summary>Console panel headings.</summary>
    public System.Collections.Generic.IReadOnlyList<ConsoleGroup> Console { get; init; } = [];
}

/// <summary>
/// What a kind's job is — its controls and the cards it shows its work on. Owned
/// by the kind (a kind with a job gives this) and handed to the page.
/// </summary>
public sealed class JobSpec
{
    /// <summary>Start the job.</summary>
    public Action Run { get; init; }

    /// <summary>
    /// Both default to plain wording, so a kind only overrides them when its run needs a different
    /// label or tip.
    /// </summary>
    public string RunLabel { get; init; } = "Run";
    public string RunTip { get; init; } = "Run it.";

    /// <summary>Cancel the running job, if any.</summary>
    public Action Stop { get; init; }

    /// <summary>
    /// Retry the documents the last pass refused: re-run only the failures, not
    /// the whole set. Null: the kind has no errors to retry.
    /// </summary>
    public Action RetryErrors { get; init; }

    /// <summary>
    /// Validate without running. Null: this kind offers no check beyond the
    /// saved set.
    /// </summary>
    public Action Check { get; init; }

    /// <summary>
    /// Open the job's own output document. Null: this kind has no output of
    /// its own.
    /// </summary>
    public Action OpenOutput { get; init; }

    /// <summary>The handler that shows the most recent job's output.</summary>
    public string ViewOutputLabel { get; init; }
    /// <summary>
    /// Defaults to empty rather than null, so a job that sets only the label still carries a tip
    /// value.
    /// </summary>
    public string ViewOutputTip { get; init; } = "";
    public Action ViewOutput { get; init; }

    /// <summary>A job is already running: Run is refused at the source.</summary>
    public bool Locked { get; init; }

    /// <summary>The default action's state kind while a job runs.</summary>
    public StepState StateKind { get; init; }

    /// <summary>Extra console items.</summary>
    public System.Collections.Generic.IReadOnlyList<ConsoleItem> More { get; init; } = [];

    /// <summary>The state line the card carries while the kind is idle or stopped.</summary>
    public string State { get; init; } = "";

    /// <summary>Progress lines.</summary>
    public System.Collections.Generic.IReadOnlyList<string> Log { get; init; } = [];

    /// <summary>The job's settings and the documents it is handed.</summary>
    public System.Func<System.Windows.UIElement> Documents { get; init; }

    /// <summary>The job's error display.</summary>
    public System.Func<System.Windows.UIElement> Errors { get; init; }

    /// <summary>Past runs of the job. Null: this kind keeps no history.</summary>
    public System.Func<System.Windows.UIElement> History { get; init; }

    /// <summary>
    /// Whether the job's card refreshes on its own while a pass is running.
    /// </summary>
    public bool Live { get; init; }
}
