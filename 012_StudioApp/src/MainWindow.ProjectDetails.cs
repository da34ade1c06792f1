using Studio.App.Pages;

namespace Studio.App;

public partial class MainWindow
{
    /// <summary>The workspace's own page: its name, client and matter (saved with the workspace), and where it's kept.</summary>
    private SetPageSpec ProjectDetailsSpec()
    {
        var kept = new SetField { Key = "path", Label = "Kept in", Value = _project?.FilePath ?? "", Kind = SetFieldKind.ReadOnly };
        if (_workspace is null)
            return new SetPageSpec { Kind = "Workspace", Title = _project?.Name ?? "", Cards = [new SetCard { Title = "Workspace details", Fields = [kept] }] };
        var overview = new WorkspaceOverview { ws = _workspace, owner = this };
        var info = _workspace.Info;
        return new SetPageSpec
        {
            Kind = "Workspace",
            Title = info.Name,
            Cards =
            [
                new SetCard
                {
                    Title = "Workspace details",
                    Fields =
                    [
                        new SetField { Key = "name", Label = "Name", Value = info.Name, Required = true },
                        new SetField { Key = "client", Label = "Client", Value = info.Client },
                        new SetField { Key = "matter", Label = "Matter", Value = info.Matter },
                        new SetField { Key = "path", Label = "Kept in", Value = _workspace.ProjectPath, Kind = SetFieldKind.ReadOnly, Open = overview.OpenFolder },
                        new SetField { Key = "template", Label = "Made from the template", Value = info.Template ?? "", Kind = SetFieldKind.ReadOnly },
                    ],
                },
            ],
            Save = new WorkspaceInfoSaver { info = info, overview = overview }.Save,
        };
    }
}
