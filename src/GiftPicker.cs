/*
 * Builds a popup that shows the given cosmetics as a scrolling grid of square tiles, with an
 * avatar preview to the right of the scroll mask. The tiles are grouped under one label per body
 * part and sorted by descending rarity within each group. Open creates the page, attaches this
 * component and calls Build, whose row callbacks register every tile in the shared tiles list.
 * Each frame, LateUpdate starts loading icons for a few active tiles and dresses the preview with
 * the hovered cosmetic. Clicking a tile passes its asset to the select callback, and the Cancel
 * button calls cancel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using MenuLib;
using MenuLib.MonoBehaviors;
using UnityEngine;
using UnityEngine.UI;

namespace BriroLin;

/// <summary>Compact picker of owned cosmetics, grouped by body part, with an avatar preview.</summary>
internal sealed class GiftPicker : MonoBehaviour
{
    /// <summary>
    /// Matches whole words of the cosmetic's display name, ignoring case, and accepts "bow tie",
    /// "bow-tie" and "bowtie". PartOf uses it only to move scarf, bow, ear, necklace, tie, mouth
    /// and mask items into Neck.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex Neckwear = new(@"\b(?:scarf|neckwear|necklace|choker|collar|bow[ -]?tie|necktie|tie|lanyard)\b",
        System.Text.RegularExpressions.RegexOptions.CultureInvariant | System.Text.RegularExpressions.RegexOptions.IgnoreCase);

    /// <summary>
    /// AddRow places tiles at (index - 1) steps from the panel centre, so the left, centre and
    /// right slots depend on this being three.
    /// </summary>
    private const int Columns = 3;
    private const float Gap = 8f;
    /// <summary>
    /// Bound once through reflection to the non-public rarity colour method; it tints each tile's
    /// outer frame.
    /// </summary>
    private static readonly Func<CosmeticAsset, Color> RarityColor =
        AccessTools.MethodDelegate<Func<CosmeticAsset, Color>>(AccessTools.Method(typeof(CosmeticAsset), "GetRarityColor"));
    /// <summary>
    /// Reads the button's private hover flag, which LateUpdate uses to find the hovered tile.
    /// </summary>
    private static readonly AccessTools.FieldRef<MenuButton, bool> Hovering = AccessTools.FieldRefAccess<MenuButton, bool>("hovering");
    /// <summary>
    /// UpdatePreview waits while this flag is set, so cosmetics are not applied before the preview
    /// avatar finishes its own setup.
    /// </summary>
    private static readonly AccessTools.FieldRef<PlayerCosmetics, bool> FirstSetup = AccessTools.FieldRefAccess<PlayerCosmetics, bool>("firstSetup");

    /// <summary>
    /// Build orders the groups by enum value, so the order declared here is the order of the
    /// sections on screen.
    /// </summary>
    private enum BodyPart { Head, Face, Neck, Torso, Arms, Legs, Footwear, Other }

    private sealed class Tile(CosmeticAsset asset, REPOButton button, CosmeticIcon icon)
    {
        internal CosmeticAsset Asset { get; } = asset;
        internal REPOButton Button { get; } = button;
        internal CosmeticIcon Icon { get; } = icon;
        /// <summary>
        /// Set once the icon load has started, so SetAsset runs at most once per tile.
        /// </summary>
        internal bool IconRequested { get; set; }
    }

    private readonly List<Tile> tiles = [];

    private REPOPopupPage page = null!;
    private REPOAvatarPreview preview = null!;
    /// <summary>
    /// Null until the first preview succeeds; LateUpdate treats null as "show the first tile".
    /// </summary>
    private CosmeticAsset previewAsset = null!;

    /// <summary>
    /// The page must be assigned before Build, because Build reads its mask rect for sizing. The
    /// page is returned so the caller can close it later.
    /// </summary>
    internal static REPOPopupPage Open(CosmeticAsset[] assets, Action<CosmeticAsset> select, Action cancel)
    {
        REPOPopupPage page = MenuAPI.CreateREPOPopupPage(ModLanguage.Text("Choose a gift", "Выберите подарок"), false, true, 7f, new Vector2(-142f, 0f));
        GiftPicker picker = page.gameObject.AddComponent<GiftPicker>();
        picker.page = page;
        picker.Build(assets, select, cancel);
        page.OpenPage(false);
        return page;
    }

    private void Build(CosmeticAsset[] assets, Action<CosmeticAsset> select, Action cancel)
    {
        // Leaves four gaps of margin across the mask width and clamps the tile size to 46–77.
        // Example: a 250-wide mask gives (250 - 32) / 3 ≈ 72.7, and gridWidth is then 3 × 72.7 +
        // 16 ≈ 234.
        float tileSize = Mathf.Clamp((page.maskRectTransform.rect.width - 4f * Gap) / Columns, 46f, 77f);
        float gridWidth = tileSize * Columns + 2f * Gap;

        // The Cancel button is added first, so it stays at the top of the scroll list.
        page.AddElementToScrollView(parent => MenuAPI.CreateREPOButton(ModLanguage.Text("Cancel", "Отмена"), cancel, parent).rectTransform, 0f, 0f);
        // Only body parts that have at least one asset get a group, so empty sections never get a
        // label.
        foreach (IGrouping<BodyPart, CosmeticAsset> part in assets.GroupBy(PartOf).OrderBy(group => group.Key))
        {
            string label = PartName(part.Key);
            page.AddElementToScrollView(parent =>
            {
                REPOLabel text = MenuAPI.CreateREPOLabel(label, parent);
                text.rectTransform.sizeDelta = new Vector2(gridWidth, 23f);
                return text.rectTransform;
            }, 5f, 0f);
            CosmeticAsset[] sorted = part.OrderByDescending(asset => asset.rarity).ToArray();
            // Splits each group into rows of up to three. Example: seven assets give segments
            // (0,3), (3,3) and (6,1).
            for (int offset = 0; offset < sorted.Length; offset += Columns)
                AddRow(new ArraySegment<CosmeticAsset>(sorted, offset, Math.Min(Columns, sorted.Length - offset)), select, tileSize, gridWidth);
        }

        // Created on the page itself rather than in the scroll view, so the preview stays in place
        // while the list scrolls.
        preview = MenuAPI.CreateREPOAvatarPreview(page.transform, Vector2.zero, true,
            new Color32(21, 20, 18, 210));
        // Centres the preview's pivot and the hover child's anchors, so the position set below
        // refers to the preview's centre.
        Vector2 center = preview.rectTransform.pivot = new Vector2(0.5f, 0.5f);
        RectTransform hover = (RectTransform)preview.GetComponentInChildren<PlayerAvatarMenuHover>().transform;
        hover.anchorMax = hover.anchorMin = hover.pivot = center;
        hover.anchoredPosition = Vector2.zero;

        RectTransform mask = page.maskRectTransform;
        float halfWidth = preview.rectTransform.rect.width * 0.5f;
        // Places the preview's centre 34 units past the mask's right edge plus half the preview's
        // width, level with the mask's vertical centre. The point is converted from mask-local to
        // world space.
        preview.rectTransform.position = mask.TransformPoint(mask.rect.xMax + halfWidth + 34f, mask.rect.center.y, 0f);
    }

    /// <summary>
    /// The first arm checks the name only for neck-like types. A mouth or ear item named "collar"
    /// goes to Neck, the same type without such a word falls through to Face, and any type that is
    /// not listed becomes Other.
    /// </summary>
    private static BodyPart PartOf(CosmeticAsset asset) => asset.type switch
    {
        _ when (asset.type is SemiFunc.CosmeticType.Scarves or SemiFunc.CosmeticType.Bows or SemiFunc.CosmeticType.Ears
            or SemiFunc.CosmeticType.Necklace or SemiFunc.CosmeticType.Tie or SemiFunc.CosmeticType.Mouth
            or SemiFunc.CosmeticType.Masks) && Neckwear.IsMatch(CosmeticInventory.Name(asset)) => BodyPart.Neck,
        SemiFunc.CosmeticType.Hats or SemiFunc.CosmeticType.BackItems or SemiFunc.CosmeticType.Hair or SemiFunc.CosmeticType.HeadPets
            => BodyPart.Head,
        SemiFunc.CosmeticType.Face or SemiFunc.CosmeticType.Mouth or SemiFunc.CosmeticType.Ears or SemiFunc.CosmeticType.Eyes
            or SemiFunc.CosmeticType.EyeWear or SemiFunc.CosmeticType.Emote or SemiFunc.CosmeticType.Scarves
            or SemiFunc.CosmeticType.Masks => BodyPart.Face,
        SemiFunc.CosmeticType.Clothes or SemiFunc.CosmeticType.Outfit or SemiFunc.CosmeticType.Bags or SemiFunc.CosmeticType.Necklace
            or SemiFunc.CosmeticType.Bows or SemiFunc.CosmeticType.Tie => BodyPart.Torso,
        SemiFunc.CosmeticType.ArmsLower or SemiFunc.CosmeticType.ArmsUpper or SemiFunc.CosmeticType.ShoulderArmor
            or SemiFunc.CosmeticType.Hands or SemiFunc.CosmeticType.ArmEmbelishment or SemiFunc.CosmeticType.Gloves
            or SemiFunc.CosmeticType.Wrist => BodyPart.Arms,
        SemiFunc.CosmeticType.LegsLower or SemiFunc.CosmeticType.LegsUpper or SemiFunc.CosmeticType.Feet
            or SemiFunc.CosmeticType.FeetHolster or SemiFunc.CosmeticType.Belt or SemiFunc.CosmeticType.Waist => BodyPart.Legs,
        SemiFunc.CosmeticType.Shoes or SemiFunc.CosmeticType.Socks => BodyPart.Footwear,
        _ => BodyPart.Other
    };

    private static string PartName(BodyPart part) => part switch
    {
        BodyPart.Head => ModLanguage.Text("Head", "Голова"),
        BodyPart.Face => ModLanguage.Text("Face", "Лицо"),
        BodyPart.Neck => ModLanguage.Text("Neck", "Шея"),
        BodyPart.Torso => ModLanguage.Text("Torso", "Туловище"),
        BodyPart.Arms => ModLanguage.Text("Arms", "Руки"),
        BodyPart.Legs => ModLanguage.Text("Legs", "Ноги"),
        BodyPart.Footwear => ModLanguage.Text("Footwear", "Обувь"),
        _ => ModLanguage.Text("Other", "Другое")
    };

    private void AddRow(ArraySegment<CosmeticAsset> assets, Action<CosmeticAsset> select, float tileSize, float gridWidth)
    {
        page.AddElementToScrollView(parent =>
        {
            RectTransform panel = new GameObject("Cosmetic tiles", typeof(RectTransform)).GetComponent<RectTransform>();
            panel.SetParent(parent, false);
            panel.sizeDelta = new Vector2(gridWidth, tileSize);
            RectTransform mask = page.maskRectTransform;
            // Converts the mask's centre into the parent's local space, so each row is centred on
            // the visible mask whatever the parent's pivot is.
            float localCenter = parent.InverseTransformPoint(mask.TransformPoint(mask.rect.center)).x;
            panel.localPosition = new Vector3(localCenter, 0f);

            for (int index = 0; index < assets.Count; index++)
            {
                CosmeticAsset asset = assets[index];
                // asset is declared inside the loop, so each click callback captures its own
                // asset. Example: with tileSize 72, indices 0, 1 and 2 sit at -80, 0 and 80, so a
                // row with one tile puts it on the left.
                REPOButton button = MenuAPI.CreateREPOButton("", () => select(asset), panel, new Vector2((index - 1) * (tileSize + Gap), 0f));
                button.gameObject.name = "Gift - " + CosmeticInventory.Id(asset);
                // A horizontal pivot of 0.5 makes the x offset above mark the tile's centre.
                button.rectTransform.pivot = new Vector2(0.5f, button.rectTransform.pivot.y);
                button.overrideButtonSize = new Vector2(tileSize, tileSize);
                button.rectTransform.sizeDelta = button.overrideButtonSize.Value;
                // Three nested images: a rarity frame 4 units smaller than the tile, a dark inset
                // 8 units smaller, and the icon image 15 units smaller. They are added in this
                // order so each draws over the previous one.
                CosmeticIcon.AddImage(button.transform, "Rarity", tileSize - 4f, RarityColor(asset));
                CosmeticIcon.AddImage(button.transform, "Inset", tileSize - 8f, new Color32(28, 25, 23, 255));
                Image image = CosmeticIcon.AddImage(button.transform, "Cosmetic", tileSize - 15f, Color.white);
                // The icon is not loaded here; LateUpdate starts the loads gradually.
                tiles.Add(new Tile(asset, button, image.gameObject.AddComponent<CosmeticIcon>()));
            }
            return panel;
        }, 0f, 0f);
    }

    /// <summary>
    /// Starts at most two icon loads per frame, and only for tiles that are active in the
    /// hierarchy. If several tiles report hover, the last one in list order wins.
    /// </summary>
    private void LateUpdate()
    {
        int loaded = 0;
        CosmeticAsset? hovered = null;
        foreach (Tile tile in tiles)
        {
            if (Hovering(tile.Button.menuButton)) hovered = tile.Asset;
            if (!tile.IconRequested && loaded < 2 && tile.Button.gameObject.activeInHierarchy)
            {
                tile.IconRequested = true;
                tile.Icon.SetAsset(tile.Asset);
                loaded++;
            }
        }
        // With no hover, the last preview is kept; the first tile is used only before anything has
        // been previewed. Because UpdatePreview may return early without setting previewAsset,
        // this retries every frame until it succeeds.
        if (hovered || !previewAsset) UpdatePreview(hovered ? hovered! : tiles[0].Asset);
    }

    private void UpdatePreview(CosmeticAsset asset)
    {
        // Returns early for the asset already shown, or while the preview avatar or its visuals
        // are missing.
        if (asset == previewAsset || !preview || !preview.playerAvatarVisuals) return;
        PlayerCosmetics? cosmetics = preview.playerAvatarVisuals.playerCosmetics;
        if (!cosmetics || FirstSetup(cosmetics)) return;

        MetaManager meta = MetaManager.instance;
        // One colour slot per cosmetic type, all zero except the asset's own type. There it is the
        // index of the asset's default colour, and a missing colour (IndexOf -1) is clamped to 0.
        int[] colors = new int[Enum.GetValues(typeof(SemiFunc.CosmeticType)).Length];
        colors[(int)asset.type] = asset.defaultColor ? Mathf.Max(0, meta.colors.IndexOf(asset.defaultColor!)) : 0;
        // Passes a single-entry index list, so the preview wears only this cosmetic.
        cosmetics.SetupCosmetics(false, true, [meta.cosmeticAssets.IndexOf(asset)]);
        cosmetics.SetupColors(false, colors);
        // Recorded only after both setup calls, so any early return above is retried by
        // LateUpdate.
        previewAsset = asset;
    }
}
