/*
 * Runs a single cosmetic gift trade per terminal between two players, using a Photon room property
 * as the shared slot state and events to carry requests. Clients send offer, withdraw, claim, vote
 * and acknowledge requests to the host through Send. The host checks them in Receive and publishes
 * a new immutable Slot. When donor and recipient both vote yes on the same attempt, the host
 * commits the slot and writes a separate transfer key. Each party applies that transfer in
 * SettleTransfers, but only if it matches what it voted on, and then acknowledges. The recipient's
 * acknowledgement starts the presentation, and the key is deleted once both parties have
 * acknowledged or left.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace BriroLin;

// One trade at a time. The host verifies requests, chooses their recipient and
// publishes the only identity shown to clients.
internal sealed class GiftExchange : MonoBehaviourPunCallbacks, IOnEventCallback
{
    /// <summary>
    /// Requests and the presentation broadcast share this code; OnEvent tells them apart by the
    /// payload's second element.
    /// </summary>
    private const byte EventCode = 193;
    /// <summary>
    /// Every payload starts with this tag, and events carrying any other tag are dropped.
    /// </summary>
    private const string Protocol = "BriroLin.2";
    private const string PresentationMessage = "show";
    private const string SlotKey = "BriroLin.2.slot";
    private const string TransferPrefix = "BriroLin.2.transfer.";
    /// <summary>
    /// Seconds both parties have to vote after a claim; after a commit it is reused as the window
    /// before the host clears the slot.
    /// </summary>
    private const float PrepareTimeout = 8f;

    private GiftTerminal? terminal;
    /// <summary>
    /// Host's authoritative slot, updated only after a successful Publish; clients read the room
    /// property instead.
    /// </summary>
    private Slot? hostSlot;
    private float prepareDeadline;
    private bool donorReady;
    /// <summary>
    /// Both flags are reset on each accepted claim and on a host switch, so a commit needs two
    /// fresh yes votes.
    /// </summary>
    private bool recipientReady;
    /// <summary>
    /// Throttle timestamps compared with unscaled time; setting one to zero forces the work on the
    /// next frame.
    /// </summary>
    private float nextVote;
    private float nextSettlement;

    internal static GiftExchange? Instance { get; private set; }
    /// <summary>
    /// Outside a room, actor 1 stands for the local player, which is also the only actor
    /// ActorPresent accepts offline.
    /// </summary>
    internal static int LocalActor => PhotonNetwork.InRoom ? PhotonNetwork.LocalPlayer.ActorNumber : 1;
    static bool IsHost => PhotonNetwork.InRoom ? PhotonNetwork.IsMasterClient : GameManager.instance && !GameManager.Multiplayer();
    static Room? Room => PhotonNetwork.InRoom ? PhotonNetwork.CurrentRoom : null;

    internal Slot? Current
    {
        get
        {
            // Yields null unless the bound terminal's shop is active and the slot belongs to this
            // terminal's view, so a slot left by another terminal is ignored.
            if (!terminal || !terminal.ShopActive) return null;
            Slot? slot = IsHost ? hostSlot : ReadRoomSlot();
            return slot?.View == terminal.ViewId ? slot : null;
        }
    }

    private void Awake()
    {
        Instance = this;
    }

    private void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }

    /// <summary>
    /// Clears local ids so a stale offer or claim cannot vote on a slot under the new terminal.
    /// </summary>
    internal void Bind(GiftTerminal next)
    {
        terminal = next;
        hostSlot = null;
        localOffer = "";
        localClaim = "";
    }

    internal void Unbind(GiftTerminal previous)
    {
        // An unbind from a terminal that is no longer bound must not close the newer terminal's
        // shop.
        if (terminal != previous) return;
        CloseShop();
        terminal = null;
    }

    internal bool IsReserved(CosmeticAsset asset)
    {
        Slot? slot = Current;
        // Requires the slot id to equal localOffer, so only this client's own pending offer of
        // this exact asset counts as reserved.
        return slot != null && slot.HasGift && slot.Id == localOffer && slot.Donor == LocalActor && slot.Asset == CosmeticInventory.Id(asset);
    }

    internal void Offer(CosmeticAsset asset)
    {
        Slot? slot = Current;
        if (slot == null || slot.HasGift || !CosmeticInventory.CanSave || !CosmeticInventory.IsGiftable(asset) || !CosmeticInventory.Owned(asset)) return;
        if (Room != null)
        {
            // Finish any earlier trade first, so the ownership check below
            // sees the current inventory.
            SettleTransfers();
            if (!CosmeticInventory.Owned(asset)) return;
        }
        // Stored before sending so Vote can later confirm that the published slot is this client's
        // own offer.
        localOffer = Guid.NewGuid().ToString("N");
        Send(Request.Offer, slot.Session, localOffer, CosmeticInventory.Id(asset));
    }

    internal void Interact(Slot slot)
    {
        // After a recipient is set, interaction is locked until the host clears or empties the
        // slot.
        if (slot.Recipient != 0) return;
        if (slot.Donor == LocalActor)
        {
            Send(Request.Withdraw, slot.Session, slot.Id, "");
            return;
        }
        // Remembered so that Vote agrees only on the slot this client actually claimed.
        localClaim = slot.Id;
        Send(Request.Claim, slot.Session, slot.Id, "");
    }

    private void Update()
    {
        UpdateShop();
        Slot? slot = Current;
        // Votes are resent every 0.6 s until commit, so a lost event is retried; the host ignores
        // repeats for the same attempt.
        if (slot != null && slot.Recipient > 0 && !slot.Committed && Time.unscaledTime >= nextVote)
        {
            nextVote = Time.unscaledTime + 0.6f;
            Vote(slot);
        }
        if (Room != null && Time.unscaledTime >= nextSettlement)
        {
            nextSettlement = Time.unscaledTime + 0.8f;
            SettleTransfers();
        }
    }

    private void UpdateShop()
    {
        // Host-only housekeeping that keeps the published slot consistent with the terminal and
        // with who is still in the room.
        if (!IsHost) return;
        if (!terminal || !terminal.ShopActive)
        {
            CloseShop();
            return;
        }
        if (hostSlot?.View != terminal.ViewId)
        {
            // A new session id starts each time the terminal view changes; in multiplayer it waits
            // until the terminal has a positive view id.
            if (!GameManager.Multiplayer() || terminal.ViewId > 0) Publish(new Slot(Guid.NewGuid().ToString("N"), terminal.ViewId));
            return;
        }
        if (hostSlot.Committed)
        {
            // A committed slot is only cleared, never rolled back, once the
            // recipient leaves or the deadline passes.
            if (!ActorPresent(hostSlot.Recipient) || Time.unscaledTime >= prepareDeadline) Publish(hostSlot.Empty());
        }
        else if (hostSlot.HasGift && !ActorPresent(hostSlot.Donor))
        {
            // The donor left before anyone claimed, so the offer is dropped.
            Publish(hostSlot.Empty());
        }
        else if (hostSlot.Recipient != 0 && (!ActorPresent(hostSlot.Recipient) || Time.unscaledTime >= prepareDeadline))
        {
            // Clearing the recipient keeps the offer. For example, a claim at time 10 s with no
            // commit by 18 s returns the slot to offered, with no attempt id.
            Publish(hostSlot.WithRecipient(0));
        }
    }

    private void CloseShop()
    {
        if (hostSlot == null || !IsHost) return;
        // Setting the key to null removes the slot from the room properties.
        Room?.SetCustomProperties(new Hashtable { [SlotKey] = null });
        hostSlot = null;
    }

    private static Slot? ReadRoomSlot()
    {
        return Room?.CustomProperties.TryGetValue(SlotKey, out object? value) == true ? Slot.Decode(value) : null;
    }

    /// <summary>
    /// Slot and optional transfer go out in one property write. The method returns false only when
    /// the room rejects it, and outside a room it always succeeds.
    /// </summary>
    private bool Publish(Slot slot, Slot? transfer = null)
    {
        Room? room = Room;
        if (room != null)
        {
            Hashtable values = new() { [SlotKey] = slot.Encode() };
            if (transfer != null) values[TransferPrefix + transfer.Id] = transfer.Encode();
            // A rejected write leaves the local slot unchanged.
            if (!room.SetCustomProperties(values)) return false;
        }
        hostSlot = slot;
        return true;
    }

    private void Send(Request request, string session, string id, string value)
    {
        // The host handles its own requests synchronously under its own actor number; clients send
        // a reliable event to the master client only.
        if (IsHost) Receive(LocalActor, request, session, id, value);
        else PhotonNetwork.RaiseEvent(EventCode, new object[] { Protocol, (byte)request, session, id, value }, new RaiseEventOptions { Receivers = ReceiverGroup.MasterClient }, SendOptions.SendReliable);
    }

    public void OnEvent(EventData message)
    {
        if (message.Code != EventCode || Room == null || message.CustomData is not object[] values || values.Length < 2 || !Equals(values[0], Protocol)) return;
        if (Equals(values[1], PresentationMessage))
        {
            // Only the host's ownership change may start presentation. Every
            // client still validates the active slot and avatar identity.
            if (message.Sender != PhotonNetwork.MasterClient?.ActorNumber || values.Length != 6 || values[2] is not string presentedSession || values[3] is not int view || values[4] is not int viewId || values[5] is not string asset || asset.Length <= 0 || asset.Length > 512) return;
            Slot? slot = Current;
            if (slot == null || slot.Session != presentedSession || slot.View != view) return;
            PhotonView? observed = PhotonView.Find(viewId);
            if (observed is null) return;
            PlayerAvatar? player = observed.GetComponent<PlayerAvatar>();
            if (player) terminal?.ShowGift(player, asset);
            return;
        }
        // Host-side request checks: exact shape, an id that is a 32-digit hex Guid, an argument of
        // at most 512 characters and a sender still in the room.
        if (!IsHost || values.Length != 5 || values[1] is not byte request || values[2] is not string session || values[3] is not string id || values[4] is not string argument || argument.Length > 512 || !Guid.TryParseExact(id, "N", out _) || !ActorPresent(message.Sender)) return;
        Receive(message.Sender, (Request)request, session, id, argument);
    }

    private void Receive(int sender, Request request, string session, string id, string value)
    {
        // Acknowledgements come after commit and may arrive once the slot is emptied, so they skip
        // the committed and session checks below.
        if (request == Request.Acknowledge)
        {
            Acknowledge(sender, session, id);
            return;
        }
        Slot? slot = Current;
        // A committed slot or a request for another session rejects every other request.
        if (slot == null || slot.Committed || slot.Session != session || terminal?.CanUse != true) return;
        switch (request)
        {
            // Offers come only from the rear side and claims only from the front. A withdrawal is
            // accepted from either side.
            case Request.Offer when !slot.HasGift && SenderSide(sender, out PlayerAvatar? player) == GiftTerminal.Side.Rear && CosmeticInventory.IsGiftable(CosmeticInventory.Find(value)):
                // The donor's id, asset and cleaned name go into a new slot with no recipient.
                Publish(new Slot(slot.Session, slot.View, id, value, sender, PlayerName(sender, player)));
                break;
            case Request.Withdraw when slot.HasGift && slot.Id == id && slot.Donor == sender && slot.Recipient == 0:
                Publish(slot.Empty());
                break;
            // Publish is part of the guard, so voting state resets only if the room accepted the
            // claim.
            case Request.Claim when slot.HasGift && slot.Id == id && slot.Donor != sender && slot.Recipient == 0 && ActorPresent(slot.Donor) && SenderSide(sender, out _) == GiftTerminal.Side.Front && Publish(slot.WithRecipient(sender)):
                // Both parties now vote on this attempt before the deadline.
                donorReady = recipientReady = false;
                prepareDeadline = Time.unscaledTime + PrepareTimeout;
                nextVote = 0f;
                break;
            // Only the two parties may vote, and only before the deadline.
            case Request.Vote when slot.HasGift && slot.Id == id && slot.Recipient != 0 && Time.unscaledTime < prepareDeadline && (slot.Donor == sender || slot.Recipient == sender):
                RecordVote(slot, sender, value);
                break;
        }
    }

    private void Vote(Slot slot)
    {
        bool donor = slot.Donor == LocalActor;
        if (!donor && slot.Recipient != LocalActor) return;
        CosmeticAsset? asset = CosmeticInventory.Find(slot.Asset);
        // The donor must still own the asset, and the recipient must not own it, since Owned is
        // compared with donor. A recipient who already owns it therefore votes no.
        bool agrees = (donor ? localOffer : localClaim) == slot.Id && CosmeticInventory.CanSave && CosmeticInventory.IsGiftable(asset) && CosmeticInventory.Owned(asset) == donor;
        // No gift content is sent: only this attempt's two-way state vote.
        if (agrees) prepared[slot.Attempt] = slot;
        // The vote text is a sign plus the attempt id; RecordVote compares it against the current
        // attempt, so a vote from an earlier attempt is ignored.
        Send(Request.Vote, slot.Session, slot.Id, (agrees ? "+" : "-") + slot.Attempt);
    }

    private void RecordVote(Slot slot, int sender, string value)
    {
        // One no vote for this attempt cancels the claim but keeps the offer.
        if (value == "-" + slot.Attempt)
        {
            Publish(slot.WithRecipient(0));
            return;
        }
        if (value != "+" + slot.Attempt) return;
        if (sender == slot.Donor) donorReady = true; else recipientReady = true;
        // Both parties must still be present at the moment of commit, not only when they voted.
        if (donorReady && recipientReady && ActorPresent(slot.Donor) && ActorPresent(slot.Recipient))
        {
            Slot transfer = slot.Commit();
            // The transfer key copies the committed slot, and the deadline restarts as the window
            // for clearing the slot.
            if (Publish(transfer, transfer)) prepareDeadline = Time.unscaledTime + PrepareTimeout;
        }
    }

    private void SettleTransfers()
    {
        Room? room = Room;
        if (room == null) return;
        // Keys are copied first because the loop sends acknowledgements that can lead the host to
        // remove transfer keys.
        foreach (string key in room.CustomProperties.Keys.OfType<string>().Where(key => key.StartsWith(TransferPrefix, StringComparison.Ordinal)).ToArray())
        {
            if (!room.CustomProperties.TryGetValue(key, out object? value)) continue;
            Slot? transfer = Slot.Decode(value);
            // A transfer is applied only if it names the local player and matches, field by field,
            // the slot this client voted yes on for that attempt.
            if (transfer == null || !transfer.Committed || key != TransferPrefix + transfer.Id || transfer.Donor != LocalActor && transfer.Recipient != LocalActor || !prepared.TryGetValue(transfer.Attempt, out Slot? pending) || transfer.Id != pending.Id || transfer.Session != pending.Session || transfer.Asset != pending.Asset || transfer.Donor != pending.Donor || transfer.Recipient != pending.Recipient) continue;
            try
            {
                bool recipient = transfer.Recipient == LocalActor;
                // Apply first, then acknowledge. A lost event remains pending
                // and the retry sees the completed local marker.
                if (!applied.Contains(transfer.Id))
                {
                    // A failed apply sends no acknowledgement, so the next pass retries it.
                    if (!CosmeticInventory.ApplyTransfer(transfer.Asset, recipient)) continue;
                    applied.Add(transfer.Id);
                    terminal?.TransferFinished(recipient, transfer.Name);
                }
                // Acknowledge on every pass, whether this was the first
                // application or a retry after packet loss.
                Send(Request.Acknowledge, transfer.Session, transfer.Id, "");
            }
            catch (Exception exception)
            {
                Plugin.Log.LogError($"Could not settle cosmetic transfer {transfer.Id}: {exception}");
            }
        }
    }

    private void Acknowledge(int sender, string session, string id)
    {
        string key = TransferPrefix + id;
        Room? room = Room;
        // Only a still-existing committed transfer key whose session matches, acknowledged by one
        // of its two parties, is processed.
        if (room == null || !room.CustomProperties.TryGetValue(key, out object? value) || Slot.Decode(value) is not Slot transfer || !transfer.Committed || transfer.Session != session || sender != transfer.Donor && sender != transfer.Recipient) return;
        if (!acknowledgements.TryGetValue(id, out HashSet<int>? acknowledged))
        {
            acknowledgements.Add(id, acknowledged = []);
        }

        // Presentation starts only after the recipient has turned its own
        // cosmetic on. Sending no visual identity when the local apply failed.
        if (acknowledged.Add(sender) && sender == transfer.Recipient && Current is { Committed: true } slot && slot.Id == transfer.Id)
        {
            StartPresentation(transfer);
            Publish(slot.Empty());
        }
        // Delete only the room's completed transfer key, never unrelated room
        // state.
        if ((acknowledged.Contains(transfer.Donor) || !ActorPresent(transfer.Donor))
            && (acknowledged.Contains(transfer.Recipient) || !ActorPresent(transfer.Recipient))
            && room.SetCustomProperties(new Hashtable { [key] = null }))
        {
            acknowledgements.Remove(id);
        }
    }

    private void StartPresentation(Slot transfer)
    {
        // The gift is shown locally only if the broadcast to the other clients was raised.
        if (terminal?.CanUse != true) return;
        PlayerAvatar? player = FindAvatar(transfer.Recipient);
        if (player && PhotonNetwork.RaiseEvent(EventCode, new object[] { Protocol, PresentationMessage, transfer.Session, terminal.ViewId, player.photonView.ViewID, transfer.Asset }, new RaiseEventOptions { Receivers = ReceiverGroup.Others }, SendOptions.SendReliable))
            terminal.ShowGift(player, transfer.Asset);
    }

    private GiftTerminal.Side SenderSide(int actor, out PlayerAvatar? player)
    {
        // Offline there is no actor mapping, so the local player's avatar decides the side.
        player = Room == null ? GiftTerminal.LocalPlayer : FindAvatar(actor);
        return terminal!.GetSide(player);
    }

    private static PlayerAvatar? FindAvatar(int actor)
    {
        // Avatars are matched through the owner actor number of their photon view.
        return SemiFunc.PlayerGetAll().Find(avatar => avatar && avatar.photonView && avatar.photonView.OwnerActorNr == actor);
    }

    private static string PlayerName(int actor, PlayerAvatar? avatar)
    {
        // The room nickname comes first; if it is blank, the avatar's playerName field read
        // through AvatarName is used.
        string name = Room?.GetPlayer(actor)?.NickName ?? "";
        if (string.IsNullOrWhiteSpace(name) && avatar) name = AvatarName(avatar);
        return CleanName(name, actor);
    }

    private static string CleanName(string name, int actor)
    {
        // Drops control characters and angle or square brackets, keeps at most 40 characters and
        // trims. For example, "<b>Ann\n" becomes "bAnn", and an empty result becomes "#7" for
        // actor 7.
        string clean = new string((
            from c in name where !char.IsControl(c) && c is not ('<' or '>' or '[' or ']') select c
        ).Take(40).ToArray()).Trim();
        return clean.Length > 0 ? clean : $"#{actor}";
    }

    private static bool ActorPresent(int actor)
    {
        Room? room = Room;
        // Inactive players count as absent.
        return room == null ? actor == LocalActor : room.GetPlayer(actor) is { IsInactive: false };
    }

    public override void OnRoomPropertiesUpdate(Hashtable propertiesThatChanged)
    {
        // A slot change triggers an immediate vote, and a transfer key triggers immediate
        // settlement.
        if (propertiesThatChanged.ContainsKey(SlotKey)) nextVote = 0f;
        if (propertiesThatChanged.Keys.OfType<string>().Any(key => key.StartsWith(TransferPrefix, StringComparison.Ordinal)))
        {
            nextSettlement = 0f;
            SettleTransfers();
        }
    }

    public override void OnMasterClientSwitched(Player newMasterClient)
    {
        if (!IsHost) return;
        // Preserve a committed no-rollback slot across host migration.
        hostSlot = ReadRoomSlot();
        donorReady = recipientReady = false;
        prepareDeadline = Time.unscaledTime + PrepareTimeout;
        nextVote = nextSettlement = 0f;
    }

    public override void OnJoinedRoom()
    {
        ResetRoom();
    }

    public override void OnLeftRoom()
    {
        ResetRoom();
    }

    /// <summary>
    /// Joining or leaving a room drops all per-room progress, including transfers already applied.
    /// </summary>
    private void ResetRoom()
    {
        hostSlot = null;
        localOffer = localClaim = "";
        prepared.Clear();
        applied.Clear();
        acknowledgements.Clear();
        nextVote = nextSettlement = 0f;
    }

    /// <summary>
    /// Immutable slot state; every change creates a new instance that Publish then writes to the
    /// room.
    /// </summary>
    internal sealed class Slot
    {
        internal Slot(string session, int view, string id = "", string asset = "", int donor = 0, string name = "", int recipient = 0, string attempt = "", bool committed = false)
        {
            Session = session;
            View = view;
            Id = id;
            Asset = asset;
            Donor = donor;
            Name = name;
            Recipient = recipient;
            Attempt = attempt;
            Committed = committed;
        }

        internal string Session { get; }
        internal int View { get; }
        internal string Id { get; }
        internal string Asset { get; }
        internal int Donor { get; }
        internal string Name { get; }
        internal int Recipient { get; }
        internal string Attempt { get; }
        internal bool Committed { get; }

        /// <summary>
        /// An empty id marks a slot with no offer.
        /// </summary>
        internal bool HasGift => Id.Length != 0;
        internal Slot Empty() => new(Session, View);
        /// <summary>
        /// Each claim gets a new attempt id, so votes and prepared transfers from earlier attempts
        /// never match it; actor 0 clears the attempt.
        /// </summary>
        internal Slot WithRecipient(int actor) => new(Session, View, Id, Asset, Donor, Name, actor, actor > 0 ? Guid.NewGuid().ToString("N") : "");
        internal Slot Commit() => new(Session, View, Id, Asset, Donor, Name, Recipient, Attempt, true);
        /// <summary>
        /// Field order here must match the indexes read by Decode.
        /// </summary>
        internal object[] Encode() => new object[] { Session, View, Id, Asset, Donor, Name, Recipient, Attempt, Committed };

        internal static Slot? Decode(object? value)
        {
            if (value is not object[] values || values.Length != 9 || values[0] is not string session || !Guid.TryParseExact(session, "N", out _) || values[1] is not int view || values[2] is not string id || values[3] is not string asset || values[4] is not int donor || values[5] is not string name || values[6] is not int recipient || values[7] is not string attempt || values[8] is not bool committed) return null;
            if (id.Length == 0) return new Slot(session, view);
            // Rejects an invalid offer id, an empty or overlong asset id, a non-positive donor, a
            // donor who is also the recipient, a commit with no recipient, or a recipient without
            // a valid attempt id.
            if (!Guid.TryParseExact(id, "N", out _) || asset.Length == 0 || asset.Length > 512 || donor <= 0 || recipient < 0 || recipient == donor || committed && recipient == 0 || recipient > 0 && !Guid.TryParseExact(attempt, "N", out _)) return null;
            return new Slot(session, view, id, asset, donor, CleanName(name, donor), recipient, attempt, committed);
        }
    }

    private enum Request : byte
    {
        Offer,
        Withdraw,
        Claim,
        Vote,
        Acknowledge,
    }

    /// <summary>
    /// Reads the avatar's playerName field through Harmony.
    /// </summary>
    private static readonly AccessTools.FieldRef<PlayerAvatar, string> AvatarName = AccessTools.FieldRefAccess<PlayerAvatar, string>("playerName");
    private string localOffer = "";
    private string localClaim = "";
    /// <summary>
    /// Slots this client voted yes on, keyed by attempt id; SettleTransfers applies only transfers
    /// that match one of them.
    /// </summary>
    private readonly Dictionary<string, Slot> prepared = new(StringComparer.Ordinal);
    /// <summary>
    /// Transfer ids already applied locally, so a retry only acknowledges again.
    /// </summary>
    private readonly HashSet<string> applied = new(StringComparer.Ordinal);
    /// <summary>
    /// Host-side set of actors that acknowledged each transfer id.
    /// </summary>
    private readonly Dictionary<string, HashSet<int>> acknowledgements = new(StringComparer.Ordinal);
}
