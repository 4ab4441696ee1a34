using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Host;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BriroLin.Tests;

/// <summary>Each test types commands into the host, as a player would, and reads what it prints.</summary>
public sealed class HostTests
{
    private readonly StringWriter output = new();
    private readonly Session session;

    public HostTests() => session = new Session(output);

    /// <summary>Runs the lines and returns what they printed.</summary>
    private string Run(params string[] lines)
    {
        output.GetStringBuilder().Clear();
        foreach (string line in lines) session.Run(line);
        return output.ToString();
    }

    private static string Line(string printed, string start) => printed.Split('\n').Last(line => line.StartsWith(start)).TrimEnd('\r');

    private static string Folder(string printed) => Regex.Match(printed, @"from (\S+)").Groups[1].Value;

    [Fact]
    public void StartingAGameLoadsThePluginAndWritesItsLanguageSetting()
    {
        string printed = Run("solo alice");

        Assert.Contains("alice log: [Info:BepInEx] Loading [BriroLin 1.0.0]", printed);
        Assert.DoesNotContain("[Error", printed);
        string config = File.ReadAllText(Path.Combine(Folder(printed), "BepInEx", "config", "BriroLin.cfg"));
        Assert.Contains("# Default value: Game", config);
        Assert.Contains("# Acceptable values: Game, English, Russian", config);
        Assert.Contains("Language = Game", config);
    }

    [Fact]
    public void TerminalPromptsAtTheRearAndLeavesTheTokenToTheFront()
    {
        Run("solo alice owns=hat_top");

        Assert.Equal("alice prompt: Press <u><b>E</b></u> to leave a cosmetic gift", Line(Run("alice walk rear", "alice show"), "alice prompt:"));
        Assert.Equal("alice prompt: none", Line(Run("alice walk front", "alice show"), "alice prompt:"));
        Assert.Contains("alice log: Cosmetic shop machine: LockedReward for alice, reward scarf_red, token shown", Run("alice press", "wait 0.1"));
        Assert.StartsWith("alice machine: Idle", Line(Run("wait 2", "alice show"), "alice machine:"));
        Assert.DoesNotContain("LockedReward", Run("alice walk rear", "alice press", "wait 2"));
    }

    [Fact]
    public void PickerListsGiftableCosmeticsByBodyPartAndPickingOneOffersIt()
    {
        Run("solo alice owns=hat_top,scarf_red,mask_skull,tie_bow,wings_paper wears=scarf_red", "alice walk rear", "alice press");

        Assert.Equal("alice picker: Choose a gift | Cancel | Head | [Gift - hat_top cached:TopHat] | Face | [Gift - mask_skull addressable:SkullMask]"
            + " | Neck | [Gift - scarf_red baked:RedScarf, Gift - tie_bow generated:BowTie] | preview wears hat_top", Line(Run("wait 0.1", "alice show"), "alice picker:"));
        Assert.EndsWith("preview wears tie_bow", Line(Run("alice hover tie_bow", "alice show"), "alice picker:"));
        string cancelled = Run("alice cancel", "alice show");
        Assert.Contains("alice picker: closed", cancelled);
        Assert.Contains("alice frame: hidden", cancelled);
        string offered = Run("alice press", "alice pick scarf_red", "alice show");
        Assert.Contains("alice picker: closed", offered);
        Assert.Contains("alice frame: scarf_red, icon baked:RedScarf", offered);
        Assert.Contains("alice owns: hat_top, scarf_red, mask_skull, tie_bow, wings_paper", offered);
    }

    [Theory]
    [InlineData("rear", "cancel the gift")]
    [InlineData("front", "take back your cosmetic")]
    public void DonorTakesTheGiftBackFromEitherSide(string side, string prompt)
    {
        Run("solo alice owns=scarf_red", "alice walk rear", "alice press", "alice pick scarf_red", $"alice walk {side}");

        Assert.Equal($"alice prompt: Press <u><b>E</b></u> to {prompt}", Line(Run("alice show"), "alice prompt:"));
        string taken = Run("alice press", "wait 0.1", "alice show");
        Assert.Contains("alice frame: hidden", taken);
        Assert.Contains("alice owns: scarf_red", taken);
    }

    [Theory]
    [InlineData("save=off owns=hat_top", "Cosmetic saving is unavailable")]
    [InlineData("owns=wings_paper", "You have no cosmetics to gift")]
    public void PickerStaysClosedWithNothingToGift(string options, string status)
    {
        Run($"solo alice {options}", "alice walk rear", "alice press");

        string shown = Run("wait 0.1", "alice show");
        Assert.Contains($"alice prompt: {status}", shown);
        Assert.Contains("alice picker: closed", shown);
    }
}
