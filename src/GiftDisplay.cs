/*
 * Builds a small world-space picture frame in front of a parent object and shows the cosmetic with
 * the given id, with the loading done by a CosmeticIcon on the innermost image.
 */
#nullable enable

using UnityEngine;
using UnityEngine.UI;

namespace BriroLin;

internal sealed class GiftDisplay : MonoBehaviour
{
    private Image? icon;
    private CosmeticIcon? loader;
    private string assetId = "";

    internal static GiftDisplay Create(Transform parent, Vector3 front)
    {
        // The frame, inset and icon are stacked images on one world-space canvas.
        GameObject root = new("BriroLin Gift Frame", typeof(RectTransform), typeof(Canvas));
        RectTransform rect = (RectTransform)root.transform;
        rect.SetParent(parent, false);
        // LookRotation(-front) turns the canvas so it reads correctly when seen from the front
        // side.
        rect.SetPositionAndRotation(parent.position + Vector3.up * 2.45f + front * 0.58f, Quaternion.LookRotation(-front));
        // At this scale the 164-unit canvas is about 0.66 world units wide. The 152-unit inset
        // inside the 164-unit frame leaves a 6-unit border on each side.
        rect.localScale = Vector3.one * 0.004f;
        rect.sizeDelta = new Vector2(164f, 164f);
        root.GetComponent<Canvas>().renderMode = RenderMode.WorldSpace;
        CosmeticIcon.AddImage(rect, "Frame", 164f, new Color32(196, 155, 83, 255));
        CosmeticIcon.AddImage(rect, "Inset", 152f, new Color32(24, 20, 18, 255));
        GiftDisplay display = root.AddComponent<GiftDisplay>();
        display.icon = CosmeticIcon.AddImage(rect, "Cosmetic", 136f, Color.white);
        display.loader = display.icon.gameObject.AddComponent<CosmeticIcon>();
        return display;
    }

    internal void Show(string id)
    {
        // Showing the same id again does not reload the icon. An empty id hides the frame and
        // clears the icon.
        if (assetId == id) return;
        assetId = id;
        gameObject.SetActive(id.Length > 0);
        loader!.SetAsset(id.Length > 0 ? CosmeticInventory.Find(id) : null);
    }
}
