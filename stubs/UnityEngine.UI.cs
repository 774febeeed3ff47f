// Stand-in for the Unity engine's UI (Canvas, Image, layout components), its scene manager,
// and TextMeshPro's text component. They hold their settings; nothing is laid out or drawn.
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public Camera worldCamera { get; set; }
        public float planeDistance { get; set; } = 100f;
        public int sortingLayerID { get; set; }
        public bool overrideSorting { get; set; }
        public int sortingOrder { get; set; }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; internal set; }
    }

    public static class SceneManager
    {
        private static Scene s_active = new Scene { name = "" };

        public static Scene GetActiveScene() { return s_active; }

        /// <summary>Makes the named scene the active one. The stand-in has no scene assets, so
        /// the host builds what the scene holds.</summary>
        public static void LoadScene(string sceneName) { s_active = new Scene { name = sceneName }; }
    }
}

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public class Graphic : Behaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform { get { return (RectTransform)transform; } }
    }

    public class Image : Graphic
    {
        public Sprite sprite { get; set; }
        public bool preserveAspect { get; set; }
    }

    public class LayoutElement : Behaviour
    {
        public bool ignoreLayout { get; set; }
        public float minWidth { get; set; } = -1f;
        public float minHeight { get; set; } = -1f;
        public float preferredWidth { get; set; } = -1f;
        public float preferredHeight { get; set; } = -1f;
    }

    [RequireComponent(typeof(RectTransform))]
    public class HorizontalLayoutGroup : Behaviour
    {
        public TextAnchor childAlignment { get; set; }
        public float spacing { get; set; }
        public bool childControlWidth { get; set; }
        public bool childControlHeight { get; set; }
        public bool childForceExpandWidth { get; set; } = true;
        public bool childForceExpandHeight { get; set; } = true;
    }
}

namespace TMPro
{
    public enum TextAlignmentOptions { TopLeft = 257, Center = 514, MidlineLeft = 4097 }
    public enum TextWrappingModes { NoWrap = 0, Normal = 1 }
    public enum TextOverflowModes { Overflow = 0, Ellipsis = 1 }

    public sealed class TMP_FontAsset : Object { }

    public class TextMeshProUGUI : Graphic
    {
        private float m_preferredWidth;

        public string text { get; set; } = "";
        public TMP_FontAsset font { get; set; }
        public Material fontSharedMaterial { get; set; }
        public float fontSize { get; set; } = 36f;
        public TextAlignmentOptions alignment { get; set; }
        public bool richText { get; set; } = true;
        public TextWrappingModes textWrappingMode { get; set; }
        public TextOverflowModes overflowMode { get; set; }

        /// <summary>The width measured at the last ForceMeshUpdate.</summary>
        public float preferredWidth { get { return m_preferredWidth; } }

        // No font metrics here: each visible character (rich-text tags left out) is taken as
        // 0.55 of the font size wide.
        public void ForceMeshUpdate()
        {
            string visible = richText ? Regex.Replace(text ?? "", "<[^>]*>", "") : text ?? "";
            m_preferredWidth = visible.Length * fontSize * 0.55f;
        }
    }
}
