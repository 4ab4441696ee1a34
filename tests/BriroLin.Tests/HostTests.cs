/*
 * Each test drives a fresh Session by typing commands through its Run method, collects everything
 * the session prints into a StringWriter, and checks chosen printed lines. Games started with
 * "join" share the session's one room id, so several players in a test see one another, while
 * "solo" games stand alone. Tests run one at a time because they share process-wide state: one
 * reads room data from AppDomain data, and another finds a game's load context by name in
 * AssemblyLoadContext.All.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using System.Text.RegularExpressions;
using Host;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BriroLin.Tests;

/// <summary>Each test types commands into the host, as a player would, and reads what it prints.</summary>
public sealed class HostTests
{
    /// <summary>
    /// Serves as the session's writer for its whole life; Run clears it before each batch so a
    /// result holds only that batch's output.
    /// </summary>
    private readonly StringWriter output = new();
    private readonly Session session;

    /// <summary>
    /// xUnit creates a new class instance per test, so every test gets its own Session with a new
    /// room id and an empty game list.
    /// </summary>
    public HostTests() => session = new Session(output);

    /// <summary>Runs the lines and returns what they printed.</summary>
    private string Run(params string[] lines)
    {
        output.GetStringBuilder().Clear();
        // Session.Run catches any exception and prints "error: " plus the message, so a failing
        // command shows up as text rather than ending the test.
        foreach (string line in lines) session.Run(line);
        return output.ToString();
    }

    /// <summary>
    /// Takes the last matching line, so when a batch prints the same prefix more than once the
    /// latest one wins; TrimEnd drops a '\r' left by WriteLine on Windows. Last throws if no line
    /// matches, which fails the test.
    /// </summary>
    private static string Line(string printed, string start) => printed.Split('\n').Last(line => line.StartsWith(start)).TrimEnd('\r');

    /// <summary>
    /// Reads the folder from Start's "started alone from …" or "joined room … from …" message; an
    /// empty string comes back if nothing matched.
    /// </summary>
    private static string Folder(string printed) => Regex.Match(printed, @"from (\S+)").Groups[1].Value;

    [Fact]
    public void StartingAGameLoadsThePluginAndWritesItsLanguageSetting()
    {
        string printed = Run("solo alice language=Klingon");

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

        // A walk runs one frame after moving, while show runs none, so the prompt is read right
        // after that single frame.
        Assert.Equal("alice prompt: Press <u><b>E</b></u> to leave a cosmetic gift", Line(Run("alice walk rear", "alice show"), "alice prompt:"));
        Assert.Equal("alice prompt: none", Line(Run("alice walk front", "alice show"), "alice prompt:"));
        // "wait 0.1" becomes Math.Round(0.1 × 30) = 3 frames, after the one frame that the press
        // itself runs.
        Assert.Contains("alice log: Cosmetic shop machine: LockedReward for alice, reward scarf_red, token shown", Run("alice press", "wait 0.1"));
        // "wait 2" is 60 frames, enough for the machine to return to Idle.
        Assert.StartsWith("alice machine: Idle", Line(Run("wait 2", "alice show"), "alice machine:"));
        // A second press from the rear after the cycle must not produce another LockedReward.
        Assert.DoesNotContain("LockedReward", Run("alice walk rear", "alice press", "wait 2"));
    }

    [Fact]
    public void PickerListsGiftableCosmeticsByBodyPartAndPickingOneOffersIt()
    {
        Run("solo alice owns=hat_top,scarf_red,mask_skull,tie_bow,wings_paper wears=scarf_red", "alice walk rear", "alice press");

        // Owned wings_paper is expected to be left out of the list, and entries are grouped under
        // Head, Face and Neck headings.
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
        // Every command in this batch but the first runs one frame, so the gift is offered before
        // the donor changes sides.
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
        // Words after the name go to the game as options, so "save=off" or a single non-giftable
        // item shapes what the picker can offer.
        Run($"solo alice {options}", "alice walk rear", "alice press");

        string shown = Run("wait 0.1", "alice show");
        Assert.Contains($"alice prompt: {status}", shown);
        Assert.Contains("alice picker: closed", shown);
    }

    /// <summary>
    /// The final "wait 0.2" adds 6 frames so every game sees the offer before the test goes on.
    /// </summary>
    private void Offer(string donor, string id) => Run($"{donor} walk rear", $"{donor} press", $"{donor} pick {id}", "wait 0.2");

    [Fact]
    public void ClaimedGiftMovesBetweenTheSavesAndEveryMachinePresentsIt()
    {
        string joined = Run("join alice owns=hat_top,scarf_red wears=scarf_red", "join bob owns=hat_top", "join carol");
        Offer("alice", "scarf_red");
        Assert.Equal("bob prompt: Press <u><b>E</b></u> to claim a cosmetic from alice", Line(Run("bob walk front", "bob show"), "bob prompt:"));

        // The press runs one frame and "wait 1.9" runs 57 more, giving every game time to finish
        // the claim.
        string claimed = Run("bob press", "wait 1.9", "alice show", "bob show", "carol show");
        foreach (string name in new[] { "alice", "bob", "carol" })
        {
            Assert.Contains($"{name} log: Cosmetic shop machine: LockedReward for bob, reward scarf_red, token hidden", claimed);
            Assert.StartsWith($"{name} machine: Idle", Line(claimed, $"{name} machine:"));
            Assert.Equal($"{name} frame: hidden", Line(claimed, $"{name} frame:"));
        }
        Assert.Equal("alice prompt: Cosmetic gift delivered", Line(claimed, "alice prompt:"));
        Assert.Equal("bob prompt: Received a cosmetic from alice", Line(claimed, "bob prompt:"));
        Assert.Equal("alice owns: hat_top", Line(claimed, "alice owns:"));
        Assert.Equal("alice wears: ", Line(claimed, "alice wears:"));
        Assert.Equal("bob owns: hat_top, scarf_red", Line(claimed, "bob owns:"));
        Assert.DoesNotContain("[Error", claimed);
        // AppDomain data is shared by all load contexts in the process, so the room stored under
        // "Photon.Room." plus the room id is readable here; its second element is taken as the
        // room's property table.
        object[] room = (object[])AppDomain.CurrentDomain.GetData("Photon.Room." + Regex.Match(joined, @"joined room (\S+)").Groups[1].Value)!;
        // No key under the transfer prefix may be left behind once a claim completes.
        Assert.DoesNotContain(((Dictionary<object, object?>)room[1]).Keys, key => key.ToString()!.StartsWith("BriroLin.2.transfer."));
    }

    [Fact]
    public void AGiftIsNotClaimedFromTheRearOrByAnOwner()
    {
        Run("join alice owns=scarf_red", "join bob owns=scarf_red");
        Offer("alice", "scarf_red");

        Assert.Equal("bob prompt: There is already a gift in the machine", Line(Run("bob walk rear", "bob show"), "bob prompt:"));
        Assert.Equal("bob prompt: You already own the gift from alice", Line(Run("bob walk front", "bob show"), "bob prompt:"));
        Assert.Equal("alice frame: scarf_red, icon baked:RedScarf", Line(Run("bob press", "wait 1", "alice show"), "alice frame:"));
    }

    [Fact]
    public void ANoVoteReopensTheSlotWithTheGiftInIt()
    {
        string joined = Run("join alice owns=scarf_red", "join bob");
        Offer("alice", "scarf_red");
        Run("bob walk front", "bob press");
        // Bob's save stops being writable once the claim is on its way, so bob votes no.
        string folder = Regex.Match(joined, @"bob joined room \S+ from (\S+)").Groups[1].Value;
        // GameContext passes its folder as the load context name, so the folder printed by "join
        // bob" finds bob's context and its own copy of the Game assembly.
        Type meta = AssemblyLoadContext.All.Single(context => context.Name == folder).Assemblies.Single(assembly => assembly.GetName().Name == "Game").GetType("MetaManager")!;
        // Sets the private saveAllowed field on the static instance to false, which only bob's
        // copy of MetaManager sees.
        meta.GetField("saveAllowed", BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(meta.GetField("instance")!.GetValue(null), false);

        string shown = Run("wait 1", "alice show", "bob show");
        Assert.DoesNotContain("LockedReward", shown);
        Assert.Equal("alice owns: scarf_red", Line(shown, "alice owns:"));
        Assert.Equal("bob prompt: Press <u><b>E</b></u> to claim a cosmetic from alice", Line(shown, "bob prompt:"));
        Assert.Equal("bob frame: scarf_red, icon baked:RedScarf", Line(shown, "bob frame:"));
    }

    [Fact]
    public void WhenTheDonorLeavesTheGiftIsDropped()
    {
        Run("join alice", "join bob owns=scarf_red");
        Offer("bob", "scarf_red");

        // Leave removes bob's game and sends "sync" to the remaining games before the 6 frames of
        // waiting.
        Assert.Equal("alice frame: hidden", Line(Run("bob leave", "wait 0.2", "alice show"), "alice frame:"));
    }

    [Fact]
    public void WhenTheRecipientLeavesMidAttemptTheGiftStays()
    {
        Run("join alice owns=scarf_red", "join bob");
        Offer("alice", "scarf_red");
        // "wait 0.03" rounds to 0.9 and then 1 frame, so the prompt is read while the transfer is
        // still going.
        Assert.Equal("alice prompt: Transferring the cosmetic…", Line(Run("bob walk front", "bob press", "wait 0.03", "alice show"), "alice prompt:"));

        string shown = Run("bob leave", "wait 1", "alice show");
        Assert.Equal("alice prompt: Press <u><b>E</b></u> to cancel the gift", Line(shown, "alice prompt:"));
        Assert.Equal("alice owns: scarf_red", Line(shown, "alice owns:"));
    }

    [Fact]
    public void WhenTheMasterLeavesTheNextKeepsTheSlotAndAClaimCompletes()
    {
        Run("join alice", "join bob owns=scarf_red", "join carol");
        Offer("bob", "scarf_red");

        // After alice leaves, bob and carol get "sync", and carol's claim then runs against the
        // remaining games.
        string shown = Run("alice leave", "wait 0.2", "carol walk front", "carol press", "wait 1", "bob show", "carol show");
        Assert.Contains("carol log: Cosmetic shop machine: LockedReward for carol, reward scarf_red, token hidden", shown);
        Assert.Equal("bob owns: ", Line(shown, "bob owns:"));
        Assert.Equal("carol owns: scarf_red", Line(shown, "carol owns:"));
    }

    [Theory]
    [InlineData("locale=ru", "Нажмите <u><b>E</b></u>, чтобы подарить скин")]
    [InlineData("locale=ru language=English", "Press <u><b>E</b></u> to leave a cosmetic gift")]
    [InlineData("locale=en language=Russian", "Нажмите <u><b>E</b></u>, чтобы подарить скин")]
    public void TextsFollowTheLanguageSettingElseTheGamesLocale(string options, string prompt)
    {
        // The language option decides the text when given; the second case shows English winning
        // over a Russian locale, and otherwise the game's locale is followed.
        Assert.Equal("ivan prompt: " + prompt, Line(Run($"solo ivan owns=hat_top {options}", "ivan walk rear", "ivan show"), "ivan prompt:"));
    }
}
