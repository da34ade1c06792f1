#if CLI
using Studio.Cli;

namespace Studio.Tests;

[Collection("Licence folder")]
public sealed class CliSeatTests : FreshLicenceFolder
{
    [Fact]
    public void TrialLetsCommandsRunUntilItsFileIsEditedThenOnlyReadingOnesRun()
    {
        Assert.Null(CliSeat.Enter("new", null).Refusal);
        File.WriteAllText(TrialFile, "edited by hand");

        var (hold, refusal) = CliSeat.Enter("new", null);

        Assert.Null(hold);
        Assert.StartsWith("Your free trial has ended. Nothing was changed.", refusal);
        Assert.Contains("Enter your license key in Valvarex under File > License", refusal);
        Assert.Null(CliSeat.Enter("info", null).Refusal);
    }
}
#endif
