using HarmonyLib;

namespace BriroLin;

/// <summary>Adds the gift terminal to every cosmetic shop machine once the machine has started.</summary>
[HarmonyPatch(typeof(CosmeticShopMachine), "Start")]
internal static class GiftTerminalPatch
{
    private static void Postfix(CosmeticShopMachine __instance) =>
        __instance.gameObject.AddComponent<GiftTerminal>().Initialize(__instance, __instance.GetComponentInChildren<InfoTextTrigger>());
}

/// <summary>Skips the machine's local token check while the terminal blocks the local token.</summary>
[HarmonyPatch(typeof(CosmeticShopMachine), "TokenCheckLocal")]
internal static class LocalTokenPatch
{
    private static bool Prefix(CosmeticShopMachine __instance) =>
        !__instance.TryGetComponent(out GiftTerminal? terminal) || !terminal!.BlockLocalToken;
}

/// <summary>Skips the machine's host token check while the terminal holds a gift.</summary>
[HarmonyPatch(typeof(CosmeticShopMachine), "TokenCheckHost")]
internal static class HostTokenPatch
{
    private static bool Prefix(CosmeticShopMachine __instance) =>
        !__instance.TryGetComponent(out GiftTerminal? terminal) || !terminal!.BlockHostToken;
}
