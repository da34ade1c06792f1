/*
 * Lets the user choose how the privilege log is filled, then hands the choices back as fill
 * options. The constructor first asks PrivilegeLogFill.Resolve to guess settings for the project,
 * and uses those guesses to preselect every control. On confirmation, the guessed options are
 * copied with the user's picks laid over them, stored in Options, and the dialog closes. Options
 * is assigned only on that path.
 */
using System.Windows;
using System.Windows.Controls;
using Studio.Core.Model;
using Studio.Core.PrivilegeLogs;
using Studio.Core.Storage;

namespace Studio.App;
/// <summary>Where the privilege log draws its rows from — which tag shows a document is on it, and which fields the log draws its columns from.</summary>
internal sealed class FillLogWindow : Window
{
    /// <summary>
    /// Read by the caller after the dialog returns true; cancelling leaves it unassigned.
    /// </summary>
    public FillOptions Options { get; private set; }

    public FillLogWindow(Project project)
    {
        ToolUi.Setup(this, "Fill the privilege log", width: 620);

        // Starting from default options, Resolve supplies the preselected values. Any members the
        // form does not show are carried into Options unchanged.
        var found = PrivilegeLogFill.Resolve(project, new FillOptions());
        var fields = project.Fields.All.Select(f => f.Name).OrderBy(n => n, StringComparer.CurrentCultureIgnoreCase).ToList();

        // With none true, an empty entry shown as "(None)" comes first so a field can be cleared.
        // For example, fields ["Category", "Date"] give ["", "Category", "Date"]. The default is
        // true, so every dropdown here has it.
        ComboBox Choice(string current, bool none = true) => LogUi.Pick((none ? new[] { "" } : Array.Empty<string>()).Concat(fields).ToList(), current, n => n is "" ? "(None)" : n);

        var priv = Choice(found.PrivilegedField, none: true);
        // The values are shown as one editable line, e.g. ["Privileged", "Withhold"] becomes
        // "Privileged; Withhold"; LogUi.Split turns the text back into a list on confirmation.
        var privValues = LogUi.Box(string.Join("; ", found.PrivilegedValues));
        var red = Choice(found.RedactedField, none: true);
        var boxes = new CheckBox { Content = "Documents with redactions drawn on them are redacted", IsChecked = found.RedactionBoxesMeanRedacted };
        var type = Choice(found.PrivilegeTypeField);
        var desc = Choice(found.DescriptionField);
        var cat = Choice(found.CategoryField);
        var thread = Choice(found.ThreadField);

        var page = new StackPanel { Margin = new Thickness(18) };
        page.Children.Add(ToolUi.Note("Every document with the privileged or redacted tag goes on the log, with its family "
                                    + "and thread kept together as the protocol says. Filling again keeps rows edited by hand; "
                                    + "rows already served are withdrawn rather than removed if their tag is taken off."));
        page.Children.Add(LogUi.Form(("Privileged tag", priv), ("Values that mean privileged", privValues),
                                     ("Redacted tag", red), ("", boxes),
                                     ("Privilege type", type), ("Description typed in review", desc),
                                     ("Category", cat), ("Email thread", thread)));
        page.Children.Add(ToolUi.Note("Leave the values blank to count any value with \"privilege\", \"withhold\" or \"redact\" in it (but not \"not\"). "
                                    + "Dates, people, subjects and custodians are found by their usual field names.", 8));
        page.Children.Add(LogUi.Buttons(LogUi.Ok("Fill the log", (_, _) =>
        {
            // The with expression keeps the resolved settings and overrides only what this form
            // edits.
            Options = found with
            {
                PrivilegedField = LogUi.Picked(priv),
                PrivilegedValues = LogUi.Split(privValues.Text),
                RedactedField = LogUi.Picked(red),
                RedactionBoxesMeanRedacted = boxes.IsChecked == true,
                PrivilegeTypeField = LogUi.Picked(type),
                DescriptionField = LogUi.Picked(desc),
                CategoryField = LogUi.Picked(cat),
                ThreadField = LogUi.Picked(thread)
            };
            // A true DialogResult closes a window shown with ShowDialog and reports confirmation.
            DialogResult = true;
        }), LogUi.Cancel(this)));
        Content = page;
    }
}
