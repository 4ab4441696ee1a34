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
}
