// Stand-in for the game's own classes: the cosmetic catalogue and save, icon sources, the cosmetic shop machine
// with its own token use, players, input, menus and the item-info text that the plug-in reaches.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Photon.Pun;
using UnityEngine;
using UnityEngine.AddressableAssets;

public enum InputKey { Interact }

public static class SemiFunc
{
    public enum CosmeticType
    {
        Hats, BackItems, Hair, HeadPets, Face, Mouth, Ears, Eyes, EyeWear, Emote, Scarves, Masks, Clothes, Outfit, Bags,
        Necklace, Bows, Tie, ArmsLower, ArmsUpper, ShoulderArmor, Hands, ArmEmbelishment, Gloves, Wrist, LegsLower,
        LegsUpper, Feet, FeetHolster, Belt, Waist, Shoes, Socks,
    }

    /// <summary>True in a built game; false only in an editor clone.</summary>
    public static bool IsMainEditor() => true;
    public static List<PlayerAvatar> PlayerGetAll() => GameDirector.instance.PlayerList;
    public static PlayerAvatar PlayerGetLocal() => PlayerGetAll().Find(player => player && player.isLocal)!;
    public static bool RunIsShop() => RunManager.instance.levelCurrent == RunManager.instance.levelShop;
    /// <summary>The shop has no text fields.</summary>
    public static bool NoTextInputsActive() => true;
    public static bool InputDown(InputKey key) => InputManager.down == key;
    public static void UIItemInfoText(MonoBehaviour? item, string message) => ItemInfoUI.instance.messageText = message;
    public static string InputDisplayReplaceTags(string text, string tagStart, string tagEnd)
        => InputManager.Bindings.Aggregate(text, (result, binding) => result.Replace($"[{binding.Key}]", tagStart + binding.Value + tagEnd));
}

/// <summary>The key pressed before this frame is down for this frame only.</summary>
internal static class InputManager
{
    internal static readonly Dictionary<string, string> Bindings = new() { ["interact"] = "E" };
    internal static InputKey? pressed, down;
}

public sealed class GameManager : MonoBehaviour
{
    public static GameManager instance = null!;
    private void Awake() => instance = this;
    public static bool Multiplayer() => PhotonNetwork.InRoom;
}

public sealed class GameDirector : MonoBehaviour
{
    public enum gameState { Main }
    public static GameDirector instance = null!;
    public gameState currentState = gameState.Main;
    public List<PlayerAvatar> PlayerList = [];
    private void Awake() => instance = this;
}

public sealed class RunManager : MonoBehaviour
{
    public static RunManager instance = null!;
    public string levelCurrent = "Shop";
    public string levelShop = "Shop";
    private void Awake() => instance = this;
}

public sealed class PlayerController : MonoBehaviour
{
    public static PlayerController instance = null!;
    private void Awake() => instance = this;
}

public sealed class PhysGrabber : MonoBehaviour
{
    public static PhysGrabber instance = null!;
    private void Awake() => instance = this;
}

/// <summary>Shows the text set during this frame.</summary>
public sealed class ItemInfoUI : MonoBehaviour
{
    public static ItemInfoUI instance = null!;
    internal string messageText = "", shownText = "";
    private void Awake() => instance = this;

    private void LateUpdate()
    {
        shownText = messageText;
        messageText = "";
    }
}

public sealed class MenuManager : MonoBehaviour
{
    public static MenuManager instance = null!;
    internal MenuPage? currentMenuPage;
    private void Awake() => instance = this;
}

public sealed class MenuPage : MonoBehaviour { }

public sealed class MenuButton : MonoBehaviour
{
    private bool hovering;
    internal void Hover(bool value) => hovering = value;
}

public sealed class PlayerAvatarMenuHover : MonoBehaviour { }

public sealed class PlayerAvatarVisuals : MonoBehaviour
{
    public PlayerCosmetics playerCosmetics = null!;
}

/// <summary>Records the cosmetics (indices into the catalogue) that the avatar is set up with.</summary>
public sealed class PlayerCosmetics : MonoBehaviour
{
    private bool firstSetup;
    internal List<int> worn = [];
    public void SetupCosmetics(bool forceUpdate, bool isMenuAvatar, List<int> cosmetics) => worn = [.. cosmetics];
    public void SetupColors(bool forceUpdate, int[] colors) { }
}

public sealed class PlayerAvatar : MonoBehaviour
{
    public PhotonView photonView = null!;
    public PlayerCosmetics playerCosmetics = null!;
    internal bool isLocal;
    private string playerName = "";
    private bool isDisabled;

    internal void Setup(string name, bool local)
    {
        photonView = GetComponent<PhotonView>();
        playerCosmetics = GetComponent<PlayerCosmetics>();
        playerName = name;
        isLocal = local;
    }
}

public sealed class InfoTextTrigger : MonoBehaviour { }

public sealed class CosmeticColor : ScriptableObject { }

public sealed class CosmeticAsset : ScriptableObject
{
    internal string assetId;
    public string assetName;
    public SemiFunc.CosmeticType type;
    public int rarity;
    public AssetReference prefab;
    public AssetReference? iconRef;
    public CosmeticColor? defaultColor;
    internal Sprite? icon;

    internal CosmeticAsset(string id, string objectName, string displayName, SemiFunc.CosmeticType cosmeticType, int rarityLevel)
    {
        assetId = id;
        name = objectName;
        assetName = displayName;
        type = cosmeticType;
        rarity = rarityLevel;
        prefab = new AssetReference("Cosmetics/" + objectName);
    }

    private Color GetRarityColor() => rarity switch
    {
        0 => new Color(0.6f, 0.6f, 0.6f, 1f),
        1 => new Color(0.2f, 0.6f, 1f, 1f),
        2 => new Color(0.7f, 0.3f, 1f, 1f),
        _ => new Color(1f, 0.7f, 0.1f, 1f),
    };

    /// <summary>Renders a new icon of the cosmetic.</summary>
    private Task<Sprite> GenerateIconAsync(UnityEngine.Object owner) => Task.FromResult(new Sprite { name = "generated:" + name });
}

public sealed class SemiIconMaker : MonoBehaviour
{
    private static readonly HashSet<string> BakedIcons = ["Cosmetics/RedScarf"];

    /// <summary>Hands the baked icon of the named asset to the callback, or null when none was baked.</summary>
    private static Task LoadBakedIcon(string folder, string assetName, UnityEngine.Object owner, Action<Sprite> done)
    {
        done(BakedIcons.Contains(folder + "/" + assetName) ? new Sprite { name = "baked:" + assetName } : null!);
        return Task.CompletedTask;
    }
}

/// <summary>The save: unlocked and equipped cosmetics are indices into cosmeticAssets.</summary>
public sealed class MetaManager : MonoBehaviour
{
    public static MetaManager instance = null!;
    public List<CosmeticColor> colors = [];
    public List<CosmeticAsset> cosmeticAssets =
    [
        new("hat_top", "TopHat", "Top Hat", SemiFunc.CosmeticType.Hats, 2) { icon = new Sprite { name = "cached:TopHat" } },
        new("scarf_red", "RedScarf", "Red Scarf", SemiFunc.CosmeticType.Scarves, 1),
        new("mask_skull", "SkullMask", "Skull Mask", SemiFunc.CosmeticType.Masks, 3) { iconRef = new AssetReference("SkullMask") },
        new("tie_bow", "BowTie", "Bow Tie", SemiFunc.CosmeticType.Bows, 0),
        new("shirt_plaid", "PlaidShirt", "Plaid Shirt", SemiFunc.CosmeticType.Clothes, 1),
        new("gloves_wool", "WoolGloves", "Wool Gloves", SemiFunc.CosmeticType.Gloves, 0),
        new("boots_rain", "RainBoots", "Rain Boots", SemiFunc.CosmeticType.Shoes, 2),
        new("wings_paper", "PaperWings", "Paper Wings", SemiFunc.CosmeticType.BackItems, 1) { prefab = new AssetReference("") },
    ];
    internal List<int> cosmeticUnlocks = [], cosmeticEquipped = [], cosmeticEquippedPreview = [];
    internal bool saveReady, saveAllowed;

    private void Awake() => instance = this;

    public bool CosmeticUnlock(CosmeticAsset asset)
    {
        int index = cosmeticAssets.IndexOf(asset);
        if (index < 0) return false;
        if (!cosmeticUnlocks.Contains(index)) cosmeticUnlocks.Add(index);
        return true;
    }

    public bool CosmeticLock(CosmeticAsset asset) => cosmeticUnlocks.Remove(cosmeticAssets.IndexOf(asset));

    public void CosmeticUnequip(CosmeticAsset asset, bool preview, bool sync)
        => (preview ? cosmeticEquippedPreview : cosmeticEquipped).Remove(cosmeticAssets.IndexOf(asset));

    /// <summary>Dresses the local avatar in what the save has equipped.</summary>
    public void CosmeticPlayerUpdateLocal(bool forceUpdate, bool sync) => SemiFunc.PlayerGetLocal().playerCosmetics.SetupCosmetics(forceUpdate, false, cosmeticEquipped);
}

public sealed class CosmeticShopMachineAnimator : MonoBehaviour
{
    private bool tokenImpactDone;
    /// <summary>Whether the token dropped in during the last reward.</summary>
    internal bool tokenShown;

    /// <summary>Drops the token in, unless its impact is already done.</summary>
    internal void TokenDrop()
    {
        tokenShown = !tokenImpactDone;
        tokenImpactDone = true;
    }

    internal void TokenReset() => tokenImpactDone = false;
}

/// <summary>
/// The shop machine: in Idle the local player near it presses Interact to use a token; the local check asks the
/// master client's host check, which starts LockedReward in every game. LockedReward shows the reward chosen by
/// RewardSet, then returns to Idle.
/// </summary>
public sealed class CosmeticShopMachine : MonoBehaviour
{
    public enum State { Idle, LockedReward }

    private const float RewardTime = 1.5f;
    public CosmeticShopMachineAnimator animator = null!;
    public Transform playerTumbleTarget = null!;
    internal State stateCurrent;
    internal PlayerAvatar? interactingPlayer;
    internal int interactingReward = -1;
    private bool stateImpulse = true;
    private float stateTimer;
    private PhotonView photonView = null!;

    private void Start() => photonView = GetComponent<PhotonView>();

    private void Update()
    {
        StateMachine();
        PlayerAvatar local = SemiFunc.PlayerGetLocal();
        if (stateCurrent == State.Idle && SemiFunc.InputDown(InputKey.Interact) && local && Vector3.Distance(local.transform.position, transform.position) < 2f)
            TokenCheckLocal(local.photonView.ViewID);
    }

    private void StateMachine()
    {
        if (stateCurrent == State.Idle) StateIdle();
        else StateLockedReward();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void StateIdle()
    {
        if (!stateImpulse) return;
        stateImpulse = false;
        animator.TokenReset();
    }

    private void StateLockedReward()
    {
        if (stateImpulse)
        {
            stateImpulse = false;
            stateTimer = 0f;
            RewardSet();
            animator.TokenDrop();
            Debug.Log("Cosmetic shop machine: LockedReward " + Interaction("for "));
        }
        stateTimer += Time.deltaTime;
        if (stateTimer < RewardTime) return;
        stateCurrent = State.Idle;
        stateImpulse = true;
        Debug.Log("Cosmetic shop machine: Idle");
    }

    /// <summary>Who the last interaction was for, its reward and whether the token dropped in.</summary>
    internal string Interaction(string playerLabel) => playerLabel + (interactingPlayer ? interactingPlayer!.gameObject.name : "nobody")
        + ", reward " + (interactingReward >= 0 ? MetaManager.instance.cosmeticAssets[interactingReward].assetId : "none")
        + ", token " + (animator.tokenShown ? "shown" : "hidden");

    /// <summary>The machine's own reward: the first installed cosmetic this game's save has not unlocked.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RewardSet()
    {
        MetaManager meta = MetaManager.instance;
        interactingReward = meta.cosmeticAssets.FindIndex(asset => asset.prefab.IsValid() && !meta.cosmeticUnlocks.Contains(meta.cosmeticAssets.IndexOf(asset)));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void TokenCheckLocal(int playerViewId) => photonView.RPC(nameof(TokenCheckHost), RpcTarget.MasterClient, playerViewId);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void TokenCheckHost(int playerViewId)
    {
        if (stateCurrent == State.Idle) photonView.RPC(nameof(TokenUse), RpcTarget.All, playerViewId);
    }

    private void TokenUse(int playerViewId)
    {
        interactingPlayer = PhotonView.Find(playerViewId)?.GetComponent<PlayerAvatar>();
        stateCurrent = State.LockedReward;
        stateImpulse = true;
    }
}
