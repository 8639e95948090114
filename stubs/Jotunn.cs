// Stand-in for the Jotunn library: the plug-in's attributes and the GUIManager builders that
// HearthSort's chest rules window calls, written from those calls.
using UnityEngine;
using UnityEngine.UI;

namespace Jotunn
{
    public static class Main { public const string ModGuid = "com.jotunn.jotunn"; }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { EveryoneMustHaveMod }
    public enum VersionStrictness { Patch }

    [System.AttributeUsage(System.AttributeTargets.Class)]
    public sealed class NetworkCompatibilityAttribute : System.Attribute
    {
        public NetworkCompatibilityAttribute(CompatibilityLevel level, VersionStrictness versionStrictness) { Level = level; Strictness = versionStrictness; }
        public CompatibilityLevel Level { get; }
        public VersionStrictness Strictness { get; }
    }

    public sealed class ConfigurationManagerAttributes { public bool? IsAdminOnly; }
}

namespace Jotunn.Managers
{
    public sealed class GUIManager
    {
        public static GUIManager Instance { get; } = new();
        /// <summary>The full-screen canvas of the world's scene, made when the world starts.</summary>
        public static GameObject CustomGUIFront { get; internal set; }
        public static bool InputBlocked { get; private set; }
        public static void BlockInput(bool block) => InputBlocked = block;
        public Font AveriaSerif { get; } = new() { name = "AveriaSerifLibre-Regular" };
        public Font AveriaSerifBold { get; } = new() { name = "AveriaSerifLibre-Bold" };

        private static GameObject Place(GameObject o, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width, float height)
        {
            var r = o.GetComponent<RectTransform>(); r.SetParent(parent, false);
            r.anchorMin = anchorMin; r.anchorMax = anchorMax; r.anchoredPosition = position; r.sizeDelta = new Vector2(width, height);
            return o;
        }

        /// <summary>
        /// The draggable argument is ignored here; Jotunn adds a drag handler to the panel when it
        /// is true.
        /// </summary>
        public GameObject CreateWoodpanel(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width, float height, bool draggable = true) =>
            Place(new GameObject("Woodpanel", typeof(RectTransform), typeof(Image)), parent, anchorMin, anchorMax, position, width, height);

        /// <summary>A Toggle with the children "Background" and "Label".</summary>
        public GameObject CreateToggle(Transform parent, float width, float height)
        {
            var o = Place(new GameObject("Toggle", typeof(RectTransform), typeof(Toggle)), parent, new Vector2(.5f, .5f), new Vector2(.5f, .5f), Vector2.zero, width, height);
            var background = Place(new GameObject("Background", typeof(RectTransform), typeof(Image)), o.transform, Vector2.zero, Vector2.zero, Vector2.zero, height, height);
            Place(new GameObject("Label", typeof(RectTransform), typeof(Text)), o.transform, Vector2.zero, Vector2.zero, Vector2.zero, width, height);
            o.GetComponent<Toggle>().targetGraphic = background.GetComponent<Image>();
            return o;
        }

        /// <summary>A Button with a child Text.</summary>
        public GameObject CreateButton(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width = 160, float height = 30)
        {
            var o = Place(new GameObject("Button", typeof(RectTransform), typeof(Image), typeof(Button)), parent, anchorMin, anchorMax, position, width, height);
            o.GetComponent<Button>().image = o.GetComponent<Image>();
            Place(new GameObject("Text", typeof(RectTransform), typeof(Text)), o.transform, Vector2.zero, Vector2.one, Vector2.zero, 0, 0).GetComponent<Text>().text = text;
            return o;
        }

        /// <summary>
        /// The outline, outlineColor and addContentSizeFitter arguments are ignored here; Jotunn
        /// adds an Outline component and a ContentSizeFitter when they are asked for.
        /// </summary>
        public GameObject CreateText(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, Font font, int fontSize, Color color, bool outline, Color outlineColor, float width, float height, bool addContentSizeFitter)
        {
            var o = Place(new GameObject("Text", typeof(RectTransform), typeof(Text)), parent, anchorMin, anchorMax, position, width, height);
            var t = o.GetComponent<Text>(); t.text = text; t.font = font; t.fontSize = fontSize; t.color = color;
            return o;
        }
    }
}
