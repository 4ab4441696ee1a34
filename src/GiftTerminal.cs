/*
 * Attached to a cosmetic shop machine, it lets a player at the rear of the machine leave one owned
 * cosmetic as a gift and a player at the front claim it. Prompts are shown through the item info
 * text. Initialize records the machine and derives its front direction and reach; GetSide sorts
 * the local player into front, rear or neither. Update refreshes the gift display from
 * GiftExchange's current slot, closes the picker when it no longer applies, shows a prompt or a
 * short status, and on interact either calls GiftExchange.Interact or opens GiftPicker.
 * GiftPresentation reads CanUse and sets PresentingGift while the machine plays the reward.
 */
using System.Linq;
using HarmonyLib;
using MenuLib.MonoBehaviors;
using Photon.Pun;
using UnityEngine;

namespace BriroLin;

/// <summary>Adds a rear recipient terminal without changing the native shop's multiplayer contract.</summary>
internal sealed class GiftTerminal : MonoBehaviour
{
    /// <summary>
    /// Null whenever no PlayerController instance exists, so callers must handle a missing local
    /// player.
    /// </summary>
    internal static PlayerAvatar? LocalPlayer => PlayerController.instance ? SemiFunc.PlayerGetLocal() : null;

    /// <summary>
    /// The reflection accessors read the machine's private state, the player's disabled flag and
    /// the menu manager's open page.
    /// </summary>
    private static readonly AccessTools.FieldRef<CosmeticShopMachine, CosmeticShopMachine.State> State =
        AccessTools.FieldRefAccess<CosmeticShopMachine, CosmeticShopMachine.State>("stateCurrent");
    private static readonly AccessTools.FieldRef<PlayerAvatar, bool> Disabled =
        AccessTools.FieldRefAccess<PlayerAvatar, bool>("isDisabled");
    private static readonly AccessTools.FieldRef<MenuManager, MenuPage?> CurrentPage =
        AccessTools.FieldRefAccess<MenuManager, MenuPage?>("currentMenuPage");
    private CosmeticShopMachine machine = null!;
    private PhotonView view = null!;
    private REPOPopupPage? picker;
    private string status = "";
    private float statusUntil;
    private GiftDisplay? display;
    /// <summary>
    /// Unit vector on the horizontal plane pointing from the machine toward its front.
    /// </summary>
    private Vector3 front;
    private float frontReach;

    /// <summary>Sides of the two-pose shop machine.</summary>
    internal enum Side { None, Front, Rear }

    internal int ViewId => view ? view.ViewID : 0;
    internal bool ShopActive =>
        machine && RunManager.instance && SemiFunc.RunIsShop();
    /// <summary>
    /// Requires a shop run, the main game state and an idle machine, so gift actions are
    /// unavailable while the machine is busy.
    /// </summary>
    internal bool CanUse =>
        ShopActive && GameDirector.instance && GameDirector.instance.currentState == GameDirector.gameState.Main
        && State(machine) == CosmeticShopMachine.State.Idle;
    internal bool PresentingGift { get; set; }
    internal bool BlockHostToken => GiftExchange.Instance?.Current?.HasGift == true;
    /// <summary>
    /// Also true while this player's picker is open or while they stand at the rear.
    /// </summary>
    internal bool BlockLocalToken => BlockHostToken
        || (ShopActive && (picker || GetSide(LocalPlayer) == Side.Rear));

    /// <summary>Uses the machine's authored info trigger to find which machine end faces the player.</summary>
    internal void Initialize(CosmeticShopMachine shopMachine, InfoTextTrigger trigger)
    {
        machine = shopMachine;
        view = machine.GetComponent<PhotonView>();
        Collider? authoredTrigger = trigger ? trigger.GetComponent<Collider>() : null;
        // Projected onto the horizontal plane; with no trigger this becomes the zero vector, which
        // triggers the fallbacks below.
        Vector3 towardTrigger = Vector3.ProjectOnPlane(
            (authoredTrigger ? authoredTrigger.bounds.center : transform.position) - transform.position, Vector3.up);
        // 0.04 is squared length, so any direction shorter than 0.2 units falls back to the tumble
        // target, and then to transform.forward.
        if (towardTrigger.sqrMagnitude < 0.04f && machine.playerTumbleTarget)
            towardTrigger = Vector3.ProjectOnPlane(machine.playerTumbleTarget.position - transform.position, Vector3.up);
        front = towardTrigger.sqrMagnitude > 0.04f ? towardTrigger.normalized : transform.forward;
        float authoredReach = machine.playerTumbleTarget
            ? Vector3.Dot(machine.playerTumbleTarget.position - transform.position, front)
            : towardTrigger.magnitude;
        // Adds 0.7 to the authored reach and clamps it to 1.85–2.75. Example: a tumble target 1.5
        // units along front gives 2.2.
        frontReach = Mathf.Clamp(authoredReach + 0.7f, 1.85f, 2.75f);
        GiftExchange.Instance?.Bind(this);
    }

    /// <summary>Returns Front for the original token user or Rear for the other walk-up side.</summary>
    internal Side GetSide(PlayerAvatar? player)
    {
        // Uses a box around the machine: within 2.1 vertically and 1.02 sideways, then 0.35 to
        // frontReach ahead counts as Front and 0.35 to 1.95 behind counts as Rear. The band within
        // 0.35 of the centre returns None.
        if (!player || Disabled(player)) return Side.None;
        Vector3 local = player.transform.position - transform.position;
        if (Mathf.Abs(local.y) > 2.1f) return Side.None;
        Vector3 right = Vector3.Cross(Vector3.up, front);
        if (Mathf.Abs(Vector3.Dot(local, right)) > 1.02f) return Side.None;
        float along = Vector3.Dot(local, front);
        if (along > 0.35f && along < frontReach) return Side.Front;
        return along is < -0.35f and > -1.95f ? Side.Rear : Side.None;
    }

    private void Update()
    {
        GiftExchange.Slot? slot = GiftExchange.Instance?.Current;
        UpdateDisplay(slot);
        // The picker is closed whenever there is no slot or the machine cannot be used.
        if (slot == null || !CanUse) { ClosePicker(); return; }
        Side side = GetSide(LocalPlayer);
        // Also closes when the player leaves the rear or a gift appears in the slot.
        if (picker && (side != Side.Rear || slot.HasGift)) ClosePicker();
        // No prompt or input while a menu page is open, text input is active, or the info UI or
        // grabber is absent.
        if (side == Side.None || MenuManager.instance && CurrentPage(MenuManager.instance) || !SemiFunc.NoTextInputsActive()
            || !ItemInfoUI.instance || !PhysGrabber.instance) return;

        (string prompt, bool canInteract) = GetPrompt(side, slot);
        // A recent status message replaces the prompt for its two seconds.
        if (Time.unscaledTime < statusUntil) prompt = status;
        if (prompt.Length > 0)
            SemiFunc.UIItemInfoText(null, SemiFunc.InputDisplayReplaceTags(prompt, "<u><b>", "</b></u>"));
        if (!canInteract || !SemiFunc.InputDown(InputKey.Interact)) return;
        if (slot.HasGift) GiftExchange.Instance?.Interact(slot);
        else OpenPicker();
    }

    private static (string Text, bool CanInteract) GetPrompt(Side side, GiftExchange.Slot slot)
    {
        // Cases are checked in this order: empty slot, transfer in progress, the local player's
        // own gift, rear side, missing pack, already owned, and finally a claim. The claim is
        // allowed only when saving is possible.
        if (!slot.HasGift) return side == Side.Rear
            ? (ModLanguage.Text("Press [interact] to leave a cosmetic gift", "Нажмите [interact], чтобы подарить скин"), true)
            : ("", false);
        if (slot.Recipient != 0) return (ModLanguage.Text("Transferring the cosmetic…", "Передаём скин…"), false);
        if (slot.Donor == GiftExchange.LocalActor)
            return (side == Side.Rear
                ? ModLanguage.Text("Press [interact] to cancel the gift", "Нажмите [interact], чтобы отменить подарок")
                : ModLanguage.Text("Press [interact] to take back your cosmetic", "Нажмите [interact], чтобы забрать свой скин"), true);
        if (side == Side.Rear)
            return (ModLanguage.Text("There is already a gift in the machine", "В автомате уже есть подарок"), false);
        CosmeticAsset asset = CosmeticInventory.Find(slot.Asset);
        if (!CosmeticInventory.IsGiftable(asset))
            return (ModLanguage.Text("Install the cosmetic pack to claim the gift from " + slot.Name, "Нужен набор косметики для подарка от " + slot.Name), false);
        if (CosmeticInventory.Owned(asset))
            return (ModLanguage.Text("You already own the gift from " + slot.Name, "У вас уже есть скин от " + slot.Name), false);
        return (ModLanguage.Text("Press [interact] to claim a cosmetic from " + slot.Name, "Нажмите [interact], чтобы забрать косметику от " + slot.Name), CosmeticInventory.CanSave);
    }

    private void OpenPicker()
    {
        if (picker) return;
        if (!CosmeticInventory.CanSave) { ShowStatus(ModLanguage.Text("Cosmetic saving is unavailable", "Сохранение косметики недоступно")); return; }
        CosmeticAsset[] assets = CosmeticInventory.ListOwned().ToArray();
        if (assets.Length == 0) { ShowStatus(ModLanguage.Text("You have no cosmetics to gift", "У вас нет скинов для подарка")); return; }
        // The select callback checks usability and the rear position again, because either can
        // change while the picker is open.
        picker = GiftPicker.Open(assets, asset =>
        {
            ClosePicker();
            if (CanUse && GetSide(LocalPlayer) == Side.Rear) GiftExchange.Instance?.Offer(asset);
        }, ClosePicker);
    }

    private void ClosePicker()
    {
        // The page is closed only while MenuManager exists, but the reference is cleared either
        // way.
        if (picker && MenuManager.instance) picker!.ClosePage(false);
        picker = null;
    }

    /// <summary>Shows only one unclaimed gift at a time, without changing the vanilla token visual.</summary>
    private void UpdateDisplay(GiftExchange.Slot? slot)
    {
        // The display is hidden when there is no gift, the gift is committed, or the reward
        // presentation is running.
        if (slot?.HasGift != true || slot.Committed || PresentingGift)
        {
            if (display) display.Show("");
            return;
        }
        // Created lazily on the first gift, facing the front direction.
        if (!display) display = GiftDisplay.Create(transform, front);
        display!.Show(slot.Asset);
    }

    internal void ShowGift(PlayerAvatar recipient, string assetId) => GiftPresentation.Begin(this, machine, recipient, assetId);

    internal void TransferFinished(bool received, string donor)
        => ShowStatus(received ? ModLanguage.Text("Received a cosmetic from " + donor, "Получен скин от " + donor) : ModLanguage.Text("Cosmetic gift delivered", "Скин подарен"));

    /// <summary>
    /// Uses unscaled time, so the two-second status is not affected by the time scale.
    /// </summary>
    private void ShowStatus(string message) { status = message; statusUntil = Time.unscaledTime + 2f; }

    private void OnDestroy()
    {
        // Closes the picker and unbinds from GiftExchange when this component is destroyed.
        ClosePicker();
        GiftExchange.Instance?.Unbind(this);
    }
}
