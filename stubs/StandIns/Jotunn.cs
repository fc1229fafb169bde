// Stand-in for Jotunn's GUIManager: it builds plain UI objects of the engine stand-in. No game art is
// loaded, so GetSprite finds none; the text outline and size fitter are drawing details and are left out.
using UnityEngine;
using UnityEngine.UI;

namespace Jotunn.Managers
{
    public class GUIManager
    {
        private static GameObject _customGUIFront;

        public static GUIManager Instance { get; } = new GUIManager();

        /// <summary>The canvas drawn in front of the game's HUD.</summary>
        public static GameObject CustomGUIFront => _customGUIFront ??= NewRect("CustomGUIFront", null, Vector2.zero, Vector2.one, Vector2.zero, 1920f, 1080f);

        /// <summary>
        /// Jotunn takes this font from the fonts the game has loaded; here it is an empty Font that
        /// only carries the name.
        /// </summary>
        public Font AveriaSerifBold { get; } = new Font { name = "AveriaSerifLibre-Bold" };

        public GameObject CreateText(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position,
            Font font, int fontSize, Color color, bool outline, Color outlineColor, float width, float height, bool addContentSizeFitter)
        {
            GameObject textObject = NewRect("Text", parent, anchorMin, anchorMax, position, width, height);
            Text component = textObject.AddComponent<Text>();
            (component.text, component.font, component.fontSize, component.color) = (text, font, fontSize, color);
            return textObject;
        }

        public GameObject CreateButton(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width, float height)
        {
            GameObject button = NewRect(text, parent, anchorMin, anchorMax, position, width, height);
            // The image gets no sprite, so the button has none of the game's button style that
            // Jotunn applies.
            button.AddComponent<Button>().targetGraphic = button.AddComponent<Image>();
            CreateText(text, button.transform, Vector2.zero, Vector2.one, Vector2.zero, AveriaSerifBold, 16, Color.white, false, Color.black, width, height, false);
            return button;
        }

        public Sprite GetSprite(string spriteName) => null;

        private static GameObject NewRect(string name, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width, float height)
        {
            var gameObject = new GameObject(name);
            RectTransform rect = gameObject.AddComponent<RectTransform>();
            rect.SetParent(parent, false);
            (rect.anchorMin, rect.anchorMax, rect.anchoredPosition, rect.sizeDelta) = (anchorMin, anchorMax, position, new Vector2(width, height));
            return gameObject;
        }
    }
}
