// Stand-in for the game's executable: it starts one game per player, each in its own load context, runs their
// frames and takes typed commands, one a line on standard input. It plays the host's part and no more.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;

namespace Host;

public sealed class Session(TextWriter output)
{
    private static readonly string HostFolder = AppContext.BaseDirectory;
    private readonly string room = Guid.NewGuid().ToString("N");
    private readonly List<(string Name, Action<string> Handle)> games = [];
    private readonly Dictionary<string, string> spots = [];

    public static void Main()
    {
        Session session = new(Console.Out);
        for (string? line; (line = Console.ReadLine()) != null;) session.Run(line);
    }

    /// <summary>Carries out one command; every command but show and wait then runs one frame of every game.</summary>
    public void Run(string line)
    {
        try
        {
            if (Execute(line.Split(' ', StringSplitOptions.RemoveEmptyEntries))) Frames(1);
        }
        catch (Exception exception)
        {
            output.WriteLine("error: " + (exception.InnerException ?? exception).Message);
        }
    }

    private bool Execute(string[] words)
    {
        switch (words)
        {
            case []:
                return false;
            case ["solo" or "join", string name, .. string[] options]:
                if (games.Any(game => game.Name == name)) throw new ArgumentException($"{name} is already playing");
                Start(name, words[0] == "join", options);
                return true;
            case ["wait", string seconds]:
                int frames = Math.Max(1, (int)Math.Round(double.Parse(seconds, CultureInfo.InvariantCulture) * 30));
                Frames(frames);
                output.WriteLine($"waited {frames} frames");
                return false;
            case [string name, "walk", "front" or "rear" or "away"]:
                Game(name);
                spots[name] = words[2];
                foreach ((_, Action<string> handle) in games) handle($"walk {name} {words[2]}");
                output.WriteLine($"{name} moved: {words[2]}");
                return true;
            case [string name, "show"]:
                Game(name)("show");
                return false;
            case [string name, "leave"]:
                Game(name)("leave");
                games.RemoveAll(game => game.Name == name);
                spots.Remove(name);
                foreach ((_, Action<string> handle) in games) handle("sync");
                output.WriteLine($"{name} left");
                return true;
            case [_, "press" or "cancel"] or [_, "pick" or "hover", _]:
                Game(words[0])(string.Join(' ', words[1..]));
                return true;
            default:
                output.WriteLine("unknown command: " + string.Join(' ', words));
                return false;
        }
    }

    private Action<string> Game(string name) => games.Find(game => game.Name == name).Handle ?? throw new ArgumentException($"{name} is not playing");

    /// <summary>Starts the player's game in its own load context, in a folder of its own.</summary>
    private void Start(string name, bool join, string[] options)
    {
        string folder = Directory.CreateTempSubdirectory("BriroLin-" + name + "-").FullName;
        GameContext context = new(folder);
        Type type = context.LoadFromAssemblyName(new AssemblyName("Host")).GetType(typeof(Session).Namespace + ".PlayerGame")!;
        object game = Activator.CreateInstance(type, name, folder, join ? room : null, options, (Action<string>)output.WriteLine)!;
        games.Add((name, game.GetType().GetMethod("Handle")!.CreateDelegate<Action<string>>(game)));
        output.WriteLine(join ? $"{name} joined room {room} from {folder}" : $"{name} started alone from {folder}");
        foreach ((_, Action<string> handle) in games) handle("sync");
        foreach ((string player, string spot) in spots) games[^1].Handle($"walk {player} {spot}");
    }

    private void Frames(int count)
    {
        for (int frame = 0; frame < count; frame++)
            foreach ((_, Action<string> handle) in games) handle("frame");
    }

    /// <summary>Loads the stand-in game and the host's per-game part anew for each game; Harmony and the framework stay shared.</summary>
    private sealed class GameContext(string folder) : AssemblyLoadContext(folder)
    {
        protected override Assembly? Load(AssemblyName name)
            => name.Name is "Game" or "Host" ? LoadFromAssemblyPath(Path.Combine(HostFolder, name.Name + ".dll")) : null;
    }
}
