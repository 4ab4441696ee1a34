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
}
