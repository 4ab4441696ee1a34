/*
 * Shows a cosmetic's icon on the Image on the same object. The sprite comes from the first source
 * that yields one: the asset's cached icon, a baked icon, an Addressables load, and finally
 * on-the-fly generation. SetAsset clears the current icon and starts an async Load tagged with a
 * new revision. After each await, Load stops if the component was destroyed or a newer SetAsset
 * has run. Baked or generated sprites and the Addressables handle belong to the load until it
 * succeeds, then to the component, which frees them in ReleaseIcon on the next SetAsset or on
 * destroy.
 */
#nullable enable

using BepInEx.Logging;
using HarmonyLib;
using Object = UnityEngine.Object;
using System;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.UI;

namespace BriroLin;

[RequireComponent(typeof(Image))]
internal sealed class CosmeticIcon : MonoBehaviour
{
    /// <summary>
    /// The asset's own cached sprite is only borrowed, so it is never kept in temporarySprite or
    /// destroyed here.
    /// </summary>
    private static readonly AccessTools.FieldRef<CosmeticAsset, Sprite> CachedIcon = AccessTools.FieldRefAccess<CosmeticAsset, Sprite>("icon");
    private static readonly Func<string, string, Object, Action<Sprite>, Task> LoadBaked = AccessTools.MethodDelegate<Func<string, string, Object, Action<Sprite>, Task>>(
        AccessTools.Method(typeof(SemiIconMaker), "LoadBakedIcon"));

    /// <summary>
    /// Bound as an open instance delegate, so the asset is passed as the first argument.
    /// </summary>
    private static readonly Func<CosmeticAsset, Object, Task<Sprite>> Generate = AccessTools.MethodDelegate<Func<CosmeticAsset, Object, Task<Sprite>>>(
        AccessTools.Method(typeof(CosmeticAsset), "GenerateIconAsync"));

    private Image? image;
    /// <summary>
    /// Sprite this component created and must destroy along with its texture; null when the shown
    /// icon is borrowed or came from Addressables.
    /// </summary>
    private Sprite? temporarySprite;
    private AsyncOperationHandle<Sprite>? addressable;
    /// <summary>
    /// Incremented by every SetAsset; a load whose generation no longer matches discards its
    /// result.
    /// </summary>
    private int revision;

    internal static Image AddImage(Transform parent, string name, float size, Color color)
    {
        GameObject source = new(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
        Image result = source.GetComponent<Image>();
        result.rectTransform.SetParent(parent, false);
        result.rectTransform.sizeDelta = new Vector2(size, size);
        result.color = color;
        // These decorative images do not catch pointer input.
        result.raycastTarget = false;
        return result;
    }

    private void Awake()
    {
        image = GetComponent<Image>();
        image.preserveAspect = true;
        // Kept hidden until a sprite arrives, since an Image with no sprite draws a solid
        // rectangle.
        image.enabled = false;
    }

    internal void SetAsset(CosmeticAsset? asset)
    {
        int generation = ++revision;
        image!.sprite = null;
        image.enabled = false;
        // The old sprite is freed only after the image has stopped referencing it.
        ReleaseIcon();
        if (asset)
            _ = Load(asset!, generation);
    }

    private async Task Load(CosmeticAsset asset, int generation)
    {
        Sprite? bakedOrGenerated = null;
        AsyncOperationHandle<Sprite>? handle = null;
        try
        {
            Sprite? resolved = CachedIcon(asset);
            if (!resolved)
            {
                await LoadBaked("Cosmetics", asset.name, this, result => bakedOrGenerated = result);
                if (!this || revision != generation) return;
                resolved = bakedOrGenerated;
            }

            if (!resolved && asset.iconRef != null && asset.iconRef.RuntimeKeyIsValid())
            {
                handle = Addressables.LoadAssetAsync<Sprite>(asset.iconRef);
                try
                {
                    resolved = await handle.Value.Task;
                }
                catch (Exception)
                {
                    // A failed load still holds a handle that must be released; resolved stays
                    // null, so generation is tried next.
                    Addressables.Release(handle.Value);
                    handle = null;
                }
            }

            if (!this || revision != generation) return;
            if (!resolved)
            {
                bakedOrGenerated = await Generate(asset, this);
                resolved = bakedOrGenerated;
            }

            if (!this || revision != generation || !resolved) return;
            // Transfer ownership of the sprite and handle to this component. A rapid
            // gift switch must neither leak this texture nor let a delayed completion
            // free it while another item is selected.
            temporarySprite = bakedOrGenerated;
            addressable = handle;
            bakedOrGenerated = null;
            handle = null;
            image!.sprite = resolved;
            image.enabled = true;
        }
        catch (Exception exception)
        {
            Plugin.Log.LogWarning($"Could not render the cosmetic icon for {asset.name}: {exception.Message}");
        }
        finally
        {
            // Runs on every exit path. Anything not handed over at the transfer step is freed
            // here, such as a baked sprite that arrived after a newer SetAsset.
            DestroyIcon(bakedOrGenerated);
            if (handle.HasValue) Addressables.Release(handle.Value);
        }
    }

    private void ReleaseIcon()
    {
        DestroyIcon(temporarySprite);
        temporarySprite = null;
        if (addressable.HasValue) Addressables.Release(addressable.Value);
        addressable = null;
    }

    private static void DestroyIcon(Sprite? sprite)
    {
        if (!sprite) return;
        // The texture is destroyed too, so only sprites this component created may be passed in.
        Object.Destroy(sprite!.texture);
        Object.Destroy(sprite);
    }

    private void OnDestroy() => ReleaseIcon();
}
