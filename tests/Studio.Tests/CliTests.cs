#if CLI
using System.Text.Json;
using Studio.Cli;
using Studio.Core.Storage;

namespace Studio.Tests;

/// <summary>The command line's start, run as a user runs it: through Program.Main, behind the trial.</summary>
[Collection("Licence folder")]
public sealed class CliTests : FreshLicenceFolder
{
    private string Work => Path.Combine(Root, "work");

    private static (int Code, string Out, string Error) Run(params string[] args)
    {
        var (output, error) = (new StringWriter(), new StringWriter());
        var (wasOut, wasError) = (Console.Out, Console.Error);
        Console.SetOut(output);
        Console.SetError(error);
        try { return (Studio.Cli.Program.Main(args), output.ToString(), error.ToString()); }
        finally
        {
            Console.SetOut(wasOut);
            Console.SetError(wasError);
        }
    }

    [Fact]
    public void HelpVersionAndAnUnknownCommand()
    {
        var help = Run();
        Assert.Equal(0, help.Code);
        Assert.Contains("valvarex-cli new <project.begwb>", help.Out);
        Assert.Equal(help.Out, Run("--help").Out);
        Assert.StartsWith("valvarex-cli ", Run("--version").Out);
        var bogus = Run("bogus");
        Assert.Equal(2, bogus.Code);
        Assert.Contains("Run 'valvarex-cli help' for usage.", bogus.Error);
        Assert.Equal(2, Run("sample").Code);
    }

    [Fact]
    public void ScriptsListsTheScriptsOfEveryPart()
    {
        var scripts = Run("scripts");
        Assert.Equal(0, scripts.Code);
        Assert.Contains("Trim Field Values", scripts.Out);
        Assert.Contains("Brand Images", scripts.Out);
        Assert.Contains("PII Scan", scripts.Out);
    }

    [Fact]
    public void NewStartsTheTrialAndInfoShowsTheProject()
    {
        var made = Run("--workdir", Directory.CreateDirectory(Work).FullName, "new", "case", "--name", "Smith");
        Assert.Equal(0, made.Code);
        Assert.True(File.Exists(Path.Combine(Work, "case.begwb")));
        Assert.True(File.Exists(TrialFile));

        var info = Run("info", Path.Combine(Work, "case"));
        Assert.Equal(0, info.Code);
        Assert.Contains("Project:     Smith", info.Out);
        Assert.Contains("Documents:   0", info.Out);
        Assert.Contains("Created the project", info.Out);

        var nothing = Run("info", Path.Combine(Work, "nothing"));
        Assert.Equal(1, nothing.Code);
        Assert.StartsWith("Error: ", nothing.Error);
    }

    [Fact]
    public void AnEditedTrialRefusesWritingCommandsButNotReadingOnes()
    {
        var path = Path.Combine(Work, "case.begwb");
        Assert.Equal(0, Run("new", path).Code);
        File.WriteAllText(TrialFile, "edited by hand");

        var refused = Run("new", Path.Combine(Work, "other"));
        Assert.Equal(CliSeat.NoSeat, refused.Code);
        Assert.Contains("Nothing was changed.", refused.Error);
        Assert.False(File.Exists(Path.Combine(Work, "other.begwb")));
        Assert.Equal(0, Run("info", path).Code);
    }

    [Fact]
    public void RelativeFoldersOfImportFolderAndExportAreReadFromWhereTheCommandRan()
    {
        var (work, other) = (Directory.CreateDirectory(Work).FullName, Directory.CreateDirectory(Path.Combine(Root, "other")).FullName);
        Assert.Equal(0, Run("--workdir", work, "sample", "--out", "s", "--files", "--docs", "2").Code);
        Assert.Equal(0, Run("--workdir", work, "import-folder", "p", "s/VOL001/IMAGES").Code);

        Assert.Equal(0, Run("--workdir", other, "export", Path.Combine(work, "p"), "--out", "ex", "--copy").Code);
        var opt = File.ReadAllLines(Path.Combine(other, "ex", "VOL001", "VOL001.opt"));
        Assert.All(opt, line => Assert.Contains(@",.\IMAGES\0001\SAMPLE", line));
        Assert.Equal(opt.Length, Directory.GetFiles(Path.Combine(other, "ex", "VOL001", "IMAGES", "0001")).Length);
    }

    [Fact]
    public void WorkspaceCommandsTakeABareName()
    {
        Directory.CreateDirectory(Work);
        Assert.Equal(0, Run("--workdir", Work, "ws-create", "w/case").Code);
        Assert.Contains("Workspace:   case", Run("--workdir", Work, "ws-info", "w/case").Out);
        Assert.Equal(0, Run("--workdir", Work, "new", "w2/p").Code);
        Assert.Contains("p is now a workspace", Run("--workdir", Work, "ws-make", "w2/p").Out);
    }

    [Fact]
    public void ChatCommandsTakeABareName()
    {
        Directory.CreateDirectory(Work);
        File.WriteAllText(Path.Combine(Work, "msgs.csv"), "Conversation,Sender,Time,Message\nLunch,Ann,2024-03-01T10:00:00Z,Noon?\n");
        Assert.Equal(0, Run("--workdir", Work, "chat-import", "c", "msgs.csv").Code);
        Assert.True(File.Exists(Path.Combine(Work, "c.begwb")));
        Assert.Equal(0, Run("--workdir", Work, "chat-export", "c", "--out", "o").Code);
    }

    [Fact]
    public void SampleFilesHaveNativesThatImportBringsIn()
    {
        Directory.CreateDirectory(Work);
        Assert.Equal(0, Run("--workdir", Work, "sample", "--out", "s", "--files", "--docs", "5").Code);
        Assert.Equal(5, Directory.GetFiles(Path.Combine(Work, "s", "VOL001", "NATIVES", "0001")).Length);
        var import = Run("--workdir", Work, "import", "p", "--data", "s/VOL001.dat", "--images", "s/VOL001.opt");
        Assert.Contains("Natives: 5 in the load file, 5 found, 0 not found", import.Out);
    }

    [Fact]
    public void AWorkspaceHeldElsewhereIsNotChanged()
    {
        var path = Path.Combine(Work, "case.begwb");
        Assert.Equal(0, Run("new", path).Code);
        // Another program of this computer holds it: a live process, a session that isn't this one.
        var other = new WorkspaceOwner("Ann Lee", "ann", Environment.MachineName, "another session", Environment.ProcessId, DateTime.UtcNow);
        File.WriteAllText(path + ".lock", JsonSerializer.Serialize(other));

        var held = Run("sample", "--project", path, "--docs", "5");
        Assert.Equal(WorkspaceGuard.InUse, held.Code);
        Assert.Contains("Ann Lee", held.Error);
        Assert.Contains("Documents:   0", Run("info", path).Out);
    }
}
#endif
