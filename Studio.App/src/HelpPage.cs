/*
 * Builds the Help page from two cards. The first holds one link per help topic, found by
 * reflection and sorted by title. The second holds troubleshooting links. The Event Log link only
 * raises EventLogRequested, so whatever hosts the page must handle it. The folder link ensures the
 * error log's folder exists before opening it. The two mail links go through Mail, which tries a
 * mailto URI and otherwise copies the details to the clipboard and shows them in a dialog.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;

namespace Studio.App;

internal sealed class HelpPage : FilePage
{
    /// <summary>Open the Event Log (warnings and problems from background tasks).</summary>
    public event EventHandler? EventLogRequested;

    public HelpPage() : base("Help")
    {
        var topics = Card("Help topics",
            "Every window has a ? button (or press F1) for its own help. They're all here too.");
        var wrap = new WrapPanel { Margin = new Thickness(0, 4, 0, 0) };
        // Any public static HelpTopic field on HelpTopics shows up here with no other change.
        // Fields of other types are skipped. Each matching field must hold a non-null value, since
        // its Title is read for sorting.
        foreach (var topic in typeof(HelpTopics).GetFields(BindingFlags.Public | BindingFlags.Static)
                     .Where(f => f.FieldType == typeof(HelpTopic))
                     .Select(f => (HelpTopic)f.GetValue(null)!)
                     .OrderBy(t => t.Title))
        {
            // The owner window is looked up when the link is clicked, not when the page is built.
            var link = Link(topic.Title, () =>
                HelpTopics.Show(Window.GetWindow(this), topic));
            // A fixed width makes the WrapPanel lay the topic links out in even columns.
            link.Width = 250;
            wrap.Children.Add(link);
        }
        topics.Children.Add(wrap);

        var trouble = Card("When something goes wrong");
        trouble.Children.Add(Link("Open the Event Log (warnings and problems from tasks)",
            () => EventLogRequested?.Invoke(this, EventArgs.Empty)));
        trouble.Children.Add(Link("Open the folder with the error log, to send to support", () =>
        {
            // CreateDirectory does nothing if the folder exists. It makes the link work even
            // before any error has been logged.
            var folder = Path.GetDirectoryName(ErrorLog.FilePath)!;
            Directory.CreateDirectory(folder);
            OpenInExplorer(folder);
        }));
        trouble.Children.Add(Link("Contact support", () => Mail("Support request")));
        trouble.Children.Add(Link("Send feedback or an idea", () => Mail("Feedback")));
    }

    /// <summary>
    /// Start the email program with a prefilled email - or, when nothing opens one (no default
    /// mail app on this machine) or no address is set yet, put the details where they can be
    /// pasted.
    /// </summary>
    private void Mail(string subject)
    {
        var version = Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "";
        var plus = version.IndexOf('+');
        if (plus > 0) version = version[..plus];
        var details =
            $"Valvarex {version}\nWindows {Environment.OSVersion.Version}\n\n";

        // Trimming means an address of only spaces counts as unset and goes straight to the
        // fallback.
        var to = AppSettings.Current.SupportEmail.Trim();
        var owner = Window.GetWindow(this);
        if (to.Length > 0)
        {
            // EscapeDataString encodes spaces, colons and the newlines in details, so the subject
            // and body survive inside the URI.
            var uri = $"mailto:{to}?subject={Uri.EscapeDataString("Valvarex: " + subject)}&body={Uri.EscapeDataString(details)}";
            try
            {
                // Returns only if the shell started something. A Win32Exception or
                // InvalidOperationException falls through to the clipboard fallback below.
                Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true });
                return;
            }
            catch (Exception ex) when (ex is Win32Exception or InvalidOperationException) { }
        }

        // Nothing opened an email program (or there is no address yet): put the details
        // somewhere they can be pasted.
        try { Clipboard.SetText(details); } catch (COMException) { }
        // A COMException from the clipboard is ignored, so this dialog still shows the details to
        // copy by hand. The title and text depend on whether an address was set. Trim drops the
        // trailing blank lines of details.
        IdDialog.Show(owner, IdDialogKind.Information,
            to.Length > 0 ? "No email program opened" : "The details are copied",
            (to.Length > 0 ? "Write to " + to + " and paste these details in:"
                           : "There's no support address set yet (File > Options > Support). These details are copied, ready to paste into an email:") +
            "\n\n" + details.Trim());
    }
}
