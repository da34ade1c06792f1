using System.Windows;
using Studio.Relativity;
using Studio.Relativity.Connections;

namespace Studio.App;

/// <summary>
/// The Relativity window. Five jobs, one at a time: the connection's details,
/// bringing documents in, sending documents out, sending coding back, and
/// checking a production.
/// </summary>
public partial class RelativityWindow : Window
{
    // Built-in source fields with their display labels.
    private static readonly (string Source, string Target)[] BuiltInSources =
    [
        ("BegBates", "BegBates (first page)"),
        ("EndBates", "EndBates (last page)"),
        ("BegAttach", "BegAttach (family start)"),
        ("EndAttach", "EndAttach (family end)"),
        ("ParentDocID", "ParentDocID (parent)"),
        ("PageCount", "PageCount (pages)")
    ];

    /// <summary>
    /// Order here is the order the five jobs are listed in; each entry pairs a page with its
    /// heading, short message and a Segoe icon glyph code.
    /// </summary>
    private static readonly (RelativityPage Page, string Title, string Message, string Symbol)[] Pages =
    [
        (RelativityPage.Connections, "Connections", "Sign-in details", "\uE71B"),
        (RelativityPage.Get, "Get from Relativity", "Bring documents in", "\uE896"),
        (RelativityPage.Load, "Load to Relativity", "Send documents", "\uE898"),
        (RelativityPage.Overlay, "Send coding back", "Update Relativity", "\uE895"),
        (RelativityPage.ProductionCheck, "Production check", "Check what went out", "\uE9D5")
    ];

    /// <summary>The connections list row, with its warning for a stored secret that must be entered again.</summary>
    private sealed record ConnectionRow(ConnectionProfile Profile)
    {
        /// <summary>
        /// Pass-throughs so the list can bind to the row without reaching into the profile.
        /// </summary>
        public string Name => Profile.Name;
        public string Host => Profile.Host;
        /// <summary>
        /// Any auth kind not listed, including ones added later, falls to the client ID and secret
        /// label.
        /// </summary>
        public string Kind => (Profile.Platform == RelativityPlatform.RelativityOne ? "RelativityOne" : "Relativity Server")
            + " · " + (Profile.Auth switch
            {
                RelativityAuthKind.Password => "user name and password",
                RelativityAuthKind.Browser => "sign in through Relativity's page",
                RelativityAuthKind.WebLogin => "Relativity's login page",
                _ => "client ID and secret",
            });

        /// <summary>
        /// Empty text rather than null when no re-entry is needed, so the bound label simply shows
        /// nothing; the visibility below collapses it too.
        /// </summary>
        public string Warning => Profile.SecretNeedsReentry ? "Enter the secret again" : "";
        public Visibility WarningVisibility => Profile.SecretNeedsReentry ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// A file-source option: a label plus the rows it covers.
    /// </summary>
    public sealed record Scope(string Text, IReadOnlyCollection<long> Rows);

    private sealed partial record WorkspaceData(RelativityWorkspace Workspace, IReadOnlyList<RelativityField> Fields, IReadOnlyList<RelativitySavedSearch> Searches, IReadOnlyList<RelativityProduction> Productions)
    {
        /// <summary>
        /// Takes the first field flagged as identifier; when none is flagged this is null, so
        /// callers must handle a workspace without one.
        /// </summary>
        public RelativityField? Identifier => Fields.FirstOrDefault(f => f.IsIdentifier);
    }
}
