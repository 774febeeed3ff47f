// Stand-in for the Unity engine's immediate-mode GUI. Nothing is painted: each call records
// what it drew in GUI.Drawn for the frame, and a button reports a click that the host placed
// in Event.current as a mouse-down inside its rect.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum EventType { MouseDown = 0, MouseUp = 1, MouseDrag = 3, KeyDown = 4, Repaint = 7, Layout = 8, Used = 12 }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextClipping { Overflow, Clip }

    public sealed class Event
    {
        public static Event current { get; set; }

        public EventType type { get; set; }
        public Vector2 mousePosition { get; set; }
        public void Use() { type = EventType.Used; }
    }

    public sealed class GUIStyleState
    {
        public Color textColor { get; set; }
    }

    public sealed class GUIStyle
    {
        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            alignment = other.alignment;
            clipping = other.clipping;
            normal.textColor = other.normal.textColor;
            hover.textColor = other.hover.textColor;
            active.textColor = other.active.textColor;
        }

        public static GUIStyle none { get; } = new GUIStyle();

        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public TextClipping clipping { get; set; }
        public GUIStyleState normal { get; } = new GUIStyleState();
        public GUIStyleState hover { get; } = new GUIStyleState();
        public GUIStyleState active { get; } = new GUIStyleState();
    }

    public sealed class GUISkin
    {
        public GUIStyle label { get; } = new GUIStyle { fontSize = 13 };
    }

    public sealed class GUIContent
    {
        public static GUIContent none { get; } = new GUIContent();
    }

    public static class GUI
    {
        /// <summary>What this frame's OnGUI calls drew: label texts, and "[texture]" or "[button]"
        /// for the others. The frame loop clears it before each GUI pass.</summary>
        public static readonly List<string> Drawn = new List<string>();

        public static int depth { get; set; }
        public static Color color { get; set; } = Color.white;
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static GUISkin skin { get; } = new GUISkin();

        public static void Label(Rect position, string text, GUIStyle style) { Drawn.Add(text); }

        public static void DrawTexture(Rect position, Texture image) { Drawn.Add("[texture]"); }

        public static bool Button(Rect position, GUIContent content, GUIStyle style)
        {
            Drawn.Add("[button]");
            Event e = Event.current;
            if (e == null || e.type != EventType.MouseDown || !position.Contains(e.mousePosition)) return false;
            e.Use();
            return true;
        }
    }

    public static class GUIUtility
    {
        /// <summary>The id of the control with keyboard focus; 0 when none has it.</summary>
        public static int keyboardControl { get; set; }

        public static void ScaleAroundPivot(Vector2 scale, Vector2 pivot)
        {
            var around = new Matrix4x4 { m00 = scale.x, m11 = scale.y, m03 = pivot.x - scale.x * pivot.x, m13 = pivot.y - scale.y * pivot.y };
            GUI.matrix = around * GUI.matrix;
        }
    }
}
