// Stand-in for Unity's immediate-mode GUI (GUI, GUIStyle, GUIContent, Event, Screen). Nothing is rendered: each repaint
// records what was drawn at its screen rect; a click is one pass with a mouse-up event that the control under it takes.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum EventType { MouseDown, MouseUp, Repaint, Layout, Used }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }

    public sealed class Event
    {
        public EventType type { get; set; }
        public Vector2 mousePosition { get; set; }
        public static Event current { get; internal set; } = new Event { type = EventType.Repaint };
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed at 1920 by 1080 in this stub, whereas Unity reports the current size of the game
        /// window or screen.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    public sealed class GUIContent
    {
        public string text = "";
        public static GUIContent none => new GUIContent();
    }

    public sealed class GUIStyleState
    {
        public Color textColor = Color.white;
        public Texture2D background;
    }

    public sealed class GUIStyle
    {
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public GUIStyleState normal = new GUIStyleState(), hover = new GUIStyleState(), active = new GUIStyleState();
        public GUIStyle() { }
        /// <summary>
        /// Copies only font size, font style, alignment and the normal text colour. Unity's copy
        /// constructor copies every style setting, including backgrounds and the hover and active
        /// states.
        /// </summary>
        public GUIStyle(GUIStyle other) { fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment; normal.textColor = other.normal.textColor; }
    }

    public sealed class GUISkin
    {
        public GUIStyle label = new GUIStyle(), button = new GUIStyle(), window = new GUIStyle();
    }

    // One thing a repaint drew: its kind, text or texture name, value, screen rect, colour and whether it was enabled.
    public sealed class GUIRecord
    {
        public string kind, text;
        public object value;
        public Rect rect;
        public Color color;
        public bool enabled;
        public override string ToString() => kind + " \"" + text + "\"" + (value == null ? "" : " = " + value) + " at " + rect + (kind == "texture" ? " color " + color : "") + (enabled ? "" : " (disabled)");
    }

    public static class GUI
    {
        public delegate void WindowFunction(int id);
        public static GUISkin skin { get; } = new GUISkin();
        public static Color color { get; set; } = Color.white;
        public static int depth { get; set; }
        public static bool enabled { get; set; } = true;
        public static List<GUIRecord> Drawn { get; } = new List<GUIRecord>();
        static readonly Stack<Vector2> offsets = new Stack<Vector2>();
        static Vector2 offset;

        internal static void BeginPass(EventType type, Vector2 mouse)
        {
            Event.current = new Event { type = type, mousePosition = mouse };
            if (type == EventType.Repaint) Drawn.Clear();
            offsets.Clear(); offset = Vector2.zero; color = Color.white; enabled = true;
        }

        static Rect Place(Rect r) => new Rect(r.x + offset.x, r.y + offset.y, r.width, r.height);

        static void Record(string kind, Rect r, string text, object value = null)
        {
            if (Event.current.type == EventType.Repaint) Drawn.Add(new GUIRecord { kind = kind, text = text, value = value, rect = Place(r), color = color, enabled = enabled });
        }

        // True when this control takes the pass's mouse-up click.
        static bool Clicked(Rect r)
        {
            if (Event.current.type != EventType.MouseUp || !enabled || !Place(r).Contains(Event.current.mousePosition)) return false;
            Event.current.type = EventType.Used;
            return true;
        }

        public static void Label(Rect position, string text, GUIStyle style) => Record("label", position, text);
        public static void Box(Rect position, GUIContent content) => Record("box", position, content.text);
        public static bool Button(Rect position, string text, GUIStyle style) { Record("button", position, text); return Clicked(position); }
        public static bool Toggle(Rect position, bool value, string text) { Record("toggle", position, text, value); return Clicked(position) ? !value : value; }
        /// <summary>
        /// Moves only on a mouse-up inside the slider, jumping straight to that point. Unity's
        /// slider also follows a drag.
        /// </summary>
        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue)
        {
            Record("slider", position, "", value.ToString("0.00"));
            if (!Clicked(position)) return value;
            return leftValue + (rightValue - leftValue) * Mathf.Clamp01((Event.current.mousePosition.x - Place(position).x) / position.width);
        }
        public static void DrawTexture(Rect position, Texture image) => Record("texture", position, image?.name);
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend) => Record("texture", position, image?.name);

        public static Rect ModalWindow(int id, Rect clientRect, WindowFunction func, string text, GUIStyle style)
        {
            Record("window", clientRect, text);
            offsets.Push(offset); offset += clientRect.position;
            func(id);
            offset = offsets.Pop();
            return clientRect;
        }
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect)
        {
            offsets.Push(offset); offset += position.position - scrollPosition;
            return scrollPosition;
        }
        public static void EndScrollView() => offset = offsets.Pop();
        /// <summary>
        /// Empty in this stub, so windows never move. In Unity this call lets the user drag the
        /// window by that area.
        /// </summary>
        public static void DragWindow(Rect position) { }
    }
}
