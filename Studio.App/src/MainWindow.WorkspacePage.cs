/*
 * Builds the spec for the workspace details page, in one of two shapes. When a workspace is saved
 * and ready, the spec has editable name, client and matter, read-only location and counts, a
 * console of keeping actions, and a Save callback. Otherwise it shows read-only basics and a
 * single Save action. Whether the workspace lies inside a storage location decides the info bar,
 * the location text, and where the move action sits and whether it leads. The short methods at the
 * end run the same actions for the ribbon.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using Studio.App.Pages;
using Studio.Core.Workspaces;

namespace Studio.App;

public partial class MainWindow
{
    /// <summary>
    /// The workspace's details page: its name, client and matter, where it is kept, and the work
    /// that goes with keeping it.
    /// </summary>
    private SetPageSpec WorkspacePageSpec()
    {
        // Both conditions are needed; if either fails, the page falls through to the unsaved shape
        // below.
        if (WorkspaceReady() && _workspace is { } ws)
        {
            var info = ws.Info;
            // Counted once while the spec is built, so the field and the copy action reflect that
            // moment. With 0, the copy item gets no action and says every file is already in.
            var outside = WorkspaceMaker.FilesOutside(ws);
            // A null result means the workspace file lies outside every storage location, which
            // switches on the info bar and makes the move the primary action.
            var home = StorageLocations.Containing(ws.ProjectPath);
            var move = home is null
                ? new ConsoleItem("Move into a storage location", () => MoveWorkspaceAsync(), Primary: true,
                    "Move the workspace and every file it keeps into one of your storage locations.")
                : new ConsoleItem("Move to another location", () => MoveWorkspaceAsync(),
                    Tip: "Move the workspace and every file it keeps to another storage location.");
            return new SetPageSpec
            {
                Kind = "Details",
                Title = info.Name,
                InfoBar = home is null
                    ? "Not in a storage location. This workspace is kept outside the folders your firm approves. "
                        + "Use Move into a storage location to put it, and every file it keeps, in one of them."
                    : null,
                Cards =
                [
                    new SetCard
                    {
                        // Only the name is required; the created date and template are shown but
                        // cannot be edited, and a missing template shows as blank.
                        Title = "Workspace information",
                        Fields =
                        [
                            new SetField { Key = "name", Label = "Name", Value = info.Name, Required = true },
                            new SetField { Key = "client", Label = "Client", Value = info.Client },
                            new SetField { Key = "matter", Label = "Matter", Value = info.Matter },
                            new SetField { Key = "created", Label = "Made", Value = When(info.Created), Kind = SetFieldKind.ReadOnly },
                            new SetField { Key = "template", Label = "Template", Value = info.Template ?? "", Kind = SetFieldKind.ReadOnly }
                        ]
                    },
                    new SetCard
                    {
                        Title = "Where it's kept",
                        Fields =
                        [
                            new SetField
                            {
                                // Shows the location's name with its path in brackets, or a plain
                                // notice when there is none.
                                Key = "location",
                                Label = "Storage location",
                                Value = home is null ? "Not in a storage location" : $"{home.Name} ({home.Path})",
                                Kind = SetFieldKind.ReadOnly
                            },
                            new SetField { Key = "path", Label = "Workspace file", Value = ws.ProjectPath, Kind = SetFieldKind.ReadOnly },
                            new SetField { Key = "docs", Label = "Documents", Value = _project.Documents.Count.ToString("N0"), Kind = SetFieldKind.ReadOnly },
                            new SetField { Key = "files", Label = "Files copied in", Value = ws.Store.Count.ToString("N0"), Kind = SetFieldKind.ReadOnly },
                            new SetField
                            {
                                Key = "outside",
                                Label = "Files left where they are",
                                Value = outside.ToString("N0"),
                                Kind = SetFieldKind.ReadOnly
                            }
                        ]
                    }
                ],
                // The move leads the group while the workspace is outside a storage location,
                // and comes last once it is inside one.
                Console =
                [
                    new ConsoleGroup("Workspace",
                    [
                        .. (home is null ? new[] { move } : []),
                        new ConsoleItem("Back up now",
                            () => BackUpWorkspace_Click(this, new RoutedEventArgs()), Primary: home is not null,
                            "The whole workspace, every file included, in one file."),
                        new ConsoleItem("Copy files into the workspace",
                            outside > 0 ? () => CopyFilesIn_Click(this, new RoutedEventArgs()) : null,
                            Tip: outside > 0 ? "Copy the files the documents use into the workspace's folder. The originals are never changed."
                                : "Every file is already in the workspace."),
                        new ConsoleItem("Verify every copy", () => CheckStoredFiles_Click(this, new RoutedEventArgs()),
                            Tip: "Hash every file copied in again and compare."),
                        .. (home is not null ? new[] { move } : []),
                        new ConsoleItem("Show the folder", () =>
                            Process.Start("explorer.exe", $"\"{Path.GetDirectoryName(ws.ProjectPath)}\""),
                            Tip: "Open it in File Explorer.", Link: true)
                    ])
                ],
                // A rename re-saves the info, then refreshes the header and the breadcrumb.
                Save = values =>
                {
                    // A missing key keeps the current name. A name that is empty after trimming
                    // returns an error message and saves nothing, while returning null means the
                    // save worked. Client and matter are not trimmed.
                    var nm = values.GetValueOrDefault("name", info.Name).Trim();
                    if (nm.Length == 0) return "A name is needed.";
                    // The with expression copies the record with only the name, client and matter
                    // changed, so fields such as Created and Template are kept.
                    ws.SaveInfo(info with
                    {
                        Name = nm,
                        Client = values.GetValueOrDefault("client", info.Client),
                        Matter = values.GetValueOrDefault("matter", info.Matter)
                    });
                    // The header and breadcrumb are refreshed only after SaveInfo returns, so a
                    // save that throws leaves them as they were.
                    ShowWorkspaceHeader();
                    UpdateBreadcrumb();
                    return null;
                }
            };
        }

        // For a workspace that is not saved yet, even the name is read-only, and the only action
        // is Save, which goes through SaveAs.
        return new SetPageSpec
        {
            Kind = "Details",
            Title = _project.Name,
            InfoBar = "This workspace isn't saved yet. Save it to give it a client and matter, and a folder for "
                + "processing and reports.",
            Cards =
            [
                new SetCard
                {
                    Title = "Workspace information",
                    Fields =
                    [
                        new SetField { Key = "name", Label = "Name", Value = _project.Name, Kind = SetFieldKind.ReadOnly },
                        new SetField { Key = "path", Label = "Workspace file", Value = "Not saved yet", Kind = SetFieldKind.ReadOnly },
                        new SetField { Key = "docs", Label = "Documents", Value = _project.Documents.Count.ToString("N0"), Kind = SetFieldKind.ReadOnly }
                    ]
                }
            ],
            Console = [new ConsoleGroup("Workspace", [new ConsoleItem("Save", () => SaveAs(), Primary: true, Tip: "Save this workspace to a file.")])]
        };
    }

    // The file actions the workspace page offers, for the ribbon to run.
    private void MoveIntoStorage() { MoveWorkspaceAsync(); }
    private void MoveToAnotherLocation() { MoveWorkspaceAsync(); }
    private void BackUpNow() { BackUpWorkspace_Click(this, new RoutedEventArgs()); }
    private void CopyFilesIn() { CopyFilesIn_Click(this, new RoutedEventArgs()); }
    /// <summary>
    /// The page's copy action, by way of CopyFilesIn, also ends here, calling OfferCopyInAsync with
    /// an empty string.
    /// </summary>
    private void CopyFilesIn_Click(object sender, RoutedEventArgs e) => OfferCopyInAsync("");
    private void VerifyCopies() { CheckStoredFiles_Click(this, new RoutedEventArgs()); }
    private void SaveWorkspace() { SaveAs(); }
}
