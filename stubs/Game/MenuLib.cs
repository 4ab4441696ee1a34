// Stand-in for MenuLib (MenuLib, MenuLib.MonoBehaviors): popup pages with a scroll view whose elements are
// built at once and kept in order, buttons that keep their action for a click, labels and the avatar preview.
using System;
using MenuLib.MonoBehaviors;
using UnityEngine;

namespace MenuLib
{
    public static class MenuAPI
    {
        public static REPOPopupPage CreateREPOPopupPage(string headerText, bool pageDimmerVisibility = false, bool shouldCachePage = false, float spacing = 0f, Vector2 localPosition = default)
        {
            REPOPopupPage page = Create<REPOPopupPage>(headerText, null, localPosition);
            page.menuPage = page.gameObject.AddComponent<MenuPage>();
            page.maskRectTransform = Create<RectTransform>("Mask", page.transform, Vector2.zero);
            page.maskRectTransform.sizeDelta = new Vector2(240f, 342f);
            page.scrollView = Create<RectTransform>("Scroll View", page.maskRectTransform, Vector2.zero);
            return page;
        }

        public static REPOButton CreateREPOButton(string buttonText, Action onClick, Transform parent, Vector2 localPosition = default)
        {
            REPOButton button = Create<REPOButton>(buttonText, parent, localPosition);
            button.onClick = onClick;
            button.menuButton = button.gameObject.AddComponent<MenuButton>();
            return button;
        }

        public static REPOLabel CreateREPOLabel(string text, Transform parent, Vector2 localPosition = default) => Create<REPOLabel>(text, parent, localPosition);

        public static REPOAvatarPreview CreateREPOAvatarPreview(Transform parent, Vector2 localPosition = default, bool enableBackgroundImage = false, Color backgroundImageColor = default)
        {
            REPOAvatarPreview preview = Create<REPOAvatarPreview>("Avatar Preview", parent, localPosition);
            preview.rectTransform.sizeDelta = new Vector2(184f, 345f);
            Create<PlayerAvatarMenuHover>("Hover", preview.transform, Vector2.zero);
            preview.playerAvatarVisuals = Create<PlayerAvatarVisuals>("Visuals", preview.transform, Vector2.zero);
            preview.playerAvatarVisuals.playerCosmetics = preview.playerAvatarVisuals.gameObject.AddComponent<PlayerCosmetics>();
            return preview;
        }

        private static T Create<T>(string name, Transform? parent, Vector2 localPosition) where T : Component
        {
            GameObject element = new(name, typeof(RectTransform));
            element.transform.SetParent(parent, false);
            element.transform.localPosition = localPosition;
            return element.GetComponent<T>() ?? element.AddComponent<T>();
        }
    }
}

namespace MenuLib.MonoBehaviors
{
    public abstract class REPOElement : MonoBehaviour
    {
        public RectTransform rectTransform => (RectTransform)transform;
    }

    public sealed class REPOPopupPage : REPOElement
    {
        public RectTransform maskRectTransform = null!;
        internal RectTransform scrollView = null!;
        internal MenuPage menuPage = null!;

        /// <summary>
        /// The padding arguments are ignored here, and the element is only reparented. MenuLib uses
        /// them to space the element within the scroll view.
        /// </summary>
        public void AddElementToScrollView(Func<Transform, RectTransform> scrollViewBuilder, float topPadding = 0f, float bottomPadding = 0f)
            => scrollViewBuilder(scrollView).SetParent(scrollView, false);

        public void OpenPage(bool openOnTop) => MenuManager.instance.currentMenuPage = menuPage;

        public void ClosePage(bool closePagesAddedOnTop)
        {
            if (MenuManager.instance.currentMenuPage == menuPage) MenuManager.instance.currentMenuPage = null;
            Destroy(gameObject);
        }
    }

    public sealed class REPOButton : REPOElement
    {
        public Vector2? overrideButtonSize;
        public MenuButton menuButton = null!;
        internal Action onClick = () => { };
    }

    public sealed class REPOLabel : REPOElement { }

    public sealed class REPOAvatarPreview : REPOElement
    {
        public PlayerAvatarVisuals playerAvatarVisuals = null!;
    }
}
