using HarmonyLib;
using Photon.Pun;

namespace BriroLin;

/// <summary>Plays the normal shop reward while hiding the real token between both animators.</summary>
internal static class GiftPresentation
{
    private static readonly AccessTools.FieldRef<CosmeticShopMachine, CosmeticShopMachine.State> State =
        AccessTools.FieldRefAccess<CosmeticShopMachine, CosmeticShopMachine.State>("stateCurrent");
    private static readonly AccessTools.FieldRef<CosmeticShopMachine, PlayerAvatar> InteractingPlayer =
        AccessTools.FieldRefAccess<CosmeticShopMachine, PlayerAvatar>("interactingPlayer");
    private static readonly AccessTools.FieldRef<CosmeticShopMachine, int> Reward =
        AccessTools.FieldRefAccess<CosmeticShopMachine, int>("interactingReward");
    private static readonly AccessTools.FieldRef<CosmeticShopMachine, bool> StateImpulse =
        AccessTools.FieldRefAccess<CosmeticShopMachine, bool>("stateImpulse");
    private static readonly AccessTools.FieldRef<CosmeticShopMachine, float> StateTimer =
        AccessTools.FieldRefAccess<CosmeticShopMachine, float>("stateTimer");
    private static readonly AccessTools.FieldRef<CosmeticShopMachineAnimator, bool> TokenImpact =
        AccessTools.FieldRefAccess<CosmeticShopMachineAnimator, bool>("tokenImpactDone");
    private static readonly System.Action<CosmeticShopMachine> RunState =
        AccessTools.MethodDelegate<System.Action<CosmeticShopMachine>>(AccessTools.Method(typeof(CosmeticShopMachine), "StateMachine"));

    /// <summary>Starts the native LockedReward presentation with the selected cosmetic.</summary>
    internal static bool Begin(GiftTerminal terminal, CosmeticShopMachine machine, PlayerAvatar recipient, string assetId)
    {
        // Only an idle machine in the Main game state can start a presentation.
        if (!terminal.CanUse || !recipient || !MetaManager.instance) return false;
        terminal.PresentingGift = true;
        InteractingPlayer(machine) = recipient;
        // This index is kept because GiftRewardPatch skips RewardSet while PresentingGift is true.
        Reward(machine) = MetaManager.instance.cosmeticAssets.IndexOf(CosmeticInventory.Find(assetId));
        // Marks the token impact as already done. End sets it back to false.
        TokenImpact(machine.animator) = true;
        State(machine) = CosmeticShopMachine.State.LockedReward;
        // The impulse and a zeroed timer make the state machine treat LockedReward as newly
        // entered. Running it once here enters the state on this call, not on the machine's next
        // tick.
        StateImpulse(machine) = true;
        StateTimer(machine) = 0f;
        RunState(machine);
        return true;
    }

    /// <summary>Restores normal token visibility after reward visuals finish.</summary>
    internal static void End(GiftTerminal terminal, CosmeticShopMachine machine)
    {
        // Both flags are cleared together so the token and the random reward behave normally on
        // the next use.
        terminal.PresentingGift = false;
        TokenImpact(machine.animator) = false;
    }
}

/// <summary>Keeps the vanilla machine from calculating its normal random reward while a gift is presented.</summary>
[HarmonyPatch(typeof(CosmeticShopMachine), "RewardSet")]
internal static class GiftRewardPatch
{
    /// <summary>Bypasses the vanilla reward calculation for a gift.</summary>
    private static bool Prefix(CosmeticShopMachine __instance) =>
        !__instance.TryGetComponent(out GiftTerminal? terminal) || !terminal!.PresentingGift;
}

/// <summary>Ends gift presentation when the same machine returns to idle.</summary>
[HarmonyPatch(typeof(CosmeticShopMachine), "StateIdle")]
internal static class GiftPresentationEndPatch
{
    /// <summary>Clears the token hiding flag without bypassing vanilla idle behaviour.</summary>
    private static void Prefix(CosmeticShopMachine __instance)
    {
        // Runs whenever this machine reaches idle, which ends any presentation still marked as
        // running.
        if (__instance.TryGetComponent(out GiftTerminal? terminal) && terminal!.PresentingGift)
            GiftPresentation.End(terminal, __instance);
    }
}
