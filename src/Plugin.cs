using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace BriroLin;

/// <summary>Starts the mod: its language setting, its Harmony patches and the exchange that outlives scene changes.</summary>
[BepInPlugin(Guid, "BriroLin", "1.0.0")]
internal sealed class Plugin : BaseUnityPlugin
{
    internal const string Guid = "BriroLin";
    internal static ManualLogSource Log = null!;

    private void Awake()
    {
        Log = Logger;
        ModLanguage.Initialize(Config);
        new Harmony(Guid).PatchAll(typeof(Plugin).Assembly);
        GameObject exchange = new("BriroLin Gift Exchange");
        DontDestroyOnLoad(exchange);
        exchange.AddComponent<GiftExchange>();
    }
}
