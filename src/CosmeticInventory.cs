/*
 * Reads and changes the local save's cosmetic unlocks through private MetaManager fields,
 * identifying cosmetics by their asset id string. The unlock, equipped and preview lists hold
 * indices into MetaManager.cosmeticAssets, so each check first maps an asset to its position in
 * that list. ListOwned offers the giftable unlocks. ApplyTransfer adds or removes a cosmetic by
 * id, but only when an asset with that id exists and CanSave holds.
 */
#nullable enable

using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace BriroLin;

internal static class CosmeticInventory
{
    private static readonly AccessTools.FieldRef<CosmeticAsset, string> AssetId = AccessTools.FieldRefAccess<CosmeticAsset, string>("assetId");
    private static readonly AccessTools.FieldRef<MetaManager, bool> SaveReady = AccessTools.FieldRefAccess<MetaManager, bool>("saveReady");
    private static readonly AccessTools.FieldRef<MetaManager, bool> SaveAllowed = AccessTools.FieldRefAccess<MetaManager, bool>("saveAllowed");
    private static readonly AccessTools.FieldRef<MetaManager, List<int>> Unlocks = AccessTools.FieldRefAccess<MetaManager, List<int>>("cosmeticUnlocks");
    private static readonly AccessTools.FieldRef<MetaManager, List<int>> Equipped = AccessTools.FieldRefAccess<MetaManager, List<int>>("cosmeticEquipped");
    private static readonly AccessTools.FieldRef<MetaManager, List<int>> Preview = AccessTools.FieldRefAccess<MetaManager, List<int>>("cosmeticEquippedPreview");

    internal static string Id(CosmeticAsset asset) => AssetId(asset);
    /// <summary>
    /// Falls back to the Unity object name when the display name is null or whitespace.
    /// </summary>
    internal static string Name(CosmeticAsset asset) => string.IsNullOrWhiteSpace(asset.assetName) ? asset.name : asset.assetName;
    internal static bool CanSave => MetaManager.instance && SaveReady(MetaManager.instance) &&
        SaveAllowed(MetaManager.instance) && SemiFunc.IsMainEditor();

    /// <summary>
    /// Linear search that returns the first matching asset, or null when there is no manager or no
    /// match.
    /// </summary>
    internal static CosmeticAsset? Find(string id) => MetaManager.instance
        ? MetaManager.instance.cosmeticAssets.Find(asset => asset && Id(asset) == id)
        : null;

    internal static bool Owned(CosmeticAsset asset) => MetaManager.instance &&
        Unlocks(MetaManager.instance).Contains(MetaManager.instance.cosmeticAssets.IndexOf(asset));

    /// <summary>Returns persisted unlocks that can be given as a gift.</summary>
    /// <remarks>Unlocks are stored as indices into the asset list. Duplicate and
    /// out-of-range indices are skipped, and the result is sorted by name.</remarks>
    internal static IEnumerable<CosmeticAsset> ListOwned()
    {
        MetaManager? manager = MetaManager.instance;
        // Returns an empty list until the save has been loaded.
        if (!manager || !SaveReady(manager!)) return Array.Empty<CosmeticAsset>();
        List<CosmeticAsset> assets = manager!.cosmeticAssets;
        // The query is deferred, so each enumeration reads the unlock list as it is at that
        // moment.
        return Unlocks(manager)
            .Distinct()
            .Where(index => index >= 0 && index < assets.Count)
            .Select(index => assets[index])
            .Where(IsGiftable)
            .OrderBy(Name, StringComparer.CurrentCultureIgnoreCase);
    }

    internal static bool IsGiftable(CosmeticAsset asset) => asset && asset.prefab != null &&
        asset.prefab.IsValid() && !string.IsNullOrEmpty(Id(asset));

    /// <summary>Unlocks or locks a cosmetic on this save, unequipping it when it is given away.</summary>
    internal static bool ApplyTransfer(string id, bool receive)
    {
        CosmeticAsset? asset = Find(id);
        if (!asset || !CanSave) return false;
        // A cosmetic already in the requested state counts as success, so repeating a transfer
        // changes nothing.
        if (Owned(asset!) == receive) return true;
        MetaManager manager = MetaManager.instance;
        if (receive) return manager.CosmeticUnlock(asset);

        // When giving the item away, it is removed from the equipped list and then from the
        // preview list before being locked. The local player is refreshed only if it was actually
        // wearing the item.
        int index = manager.cosmeticAssets.IndexOf(asset!);
        bool equipped = Equipped(manager).Contains(index);
        if (equipped) manager.CosmeticUnequip(asset, false, true);
        if (Preview(manager).Contains(index)) manager.CosmeticUnequip(asset, true, true);
        if (!manager.CosmeticLock(asset)) return false;
        if (equipped) manager.CosmeticPlayerUpdateLocal(true, true);
        return true;
    }

}
