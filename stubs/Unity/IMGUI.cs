/*
 * Stand-in for Unity's immediate-mode GUI (GUI, GUILayout, Event), which is not here. Nothing is
 * rendered: during the repaint event each Box, Label, Button, TextField and texture is recorded with
 * its text or texture, screen rect and enabled state in GameHost.Drawn. Buttons and text fields
 * answer the mouse and key events that GameHost queues. GUILayout places controls in one pass,
 * top-down in areas and scroll views and left-to-right in horizontal groups; scroll views do not
 * scroll or clip.
 */
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum EventType { MouseDown, KeyDown, Repaint, Used }

    public class Event
    {
        public static Event current { get; internal set; }

        public EventType type;
        public KeyCode keyCode;
        public char character;
        public Vector2 mousePosition;

        public bool isKey => type == EventType.KeyDown;

        public void Use() => type = EventType.Used;
    }

    public class GUIStyleState
    {
        public Texture2D background;
        public Color textColor = Color.white;

        internal GUIStyleState Copy() => (GUIStyleState)MemberwiseClone();
    }

    public class GUIStyle
    {
        public GUIStyleState normal = new GUIStyleState();
        public GUIStyleState hover = new GUIStyleState();
        public GUIStyleState active = new GUIStyleState();
        public int fontSize = 13;
        public FontStyle fontStyle;
        public TextAnchor alignment;

        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            normal = other.normal.Copy();
            hover = other.hover.Copy();
            active = other.active.Copy();
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            alignment = other.alignment;
        }
    }

    public class GUISkin
    {
        public GUIStyle button = new GUIStyle { alignment = TextAnchor.MiddleCenter };
        public GUIStyle label = new GUIStyle();
    }

    /// <summary>
    /// One control drawn in the last repaint. Texture is null for text controls.
    /// </summary>
    public sealed record DrawnControl(string Kind, string Text, Texture Texture, Rect Rect, bool Enabled);

    public static class GUI
    {
        public static int depth;
        public static bool enabled = true;
        public static Color color = Color.white;
        public static Matrix4x4 matrix = Matrix4x4.identity;
        public static GUISkin skin { get; } = new GUISkin();
        internal static int controlCount;

        private static void Record(string kind, string text, Texture texture, Rect rect)
        {
            if (Event.current.type == EventType.Repaint) GameHost.Drawn.Add(new DrawnControl(kind, text, texture, rect, enabled));
        }

        private static bool Clicked(Rect rect)
        {
            Event e = Event.current;
            // A click counts on the mouse-down event alone, whereas Unity's GUI.Button returns
            // true only on the mouse-up that ends a press begun inside it.
            if (e.type != EventType.MouseDown || !enabled || !rect.Contains(e.mousePosition)) return false;
            e.Use();
            return true;
        }

        public static void Box(Rect position, string text) => Record("Box", text, null, position);
        public static void Label(Rect position, string text) => Record("Label", text, null, position);

        /// <summary>
        /// The scale mode and alpha blending are ignored and the whole rect is recorded, whereas
        /// Unity fits, crops or stretches the image by scale mode and blends it by alpha.
        /// </summary>
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend) =>
            Record("Texture", "", image, position);

        /// <summary>
        /// Texture coordinates are ignored here, so the record does not show which part of the
        /// image Unity would draw.
        /// </summary>
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords) =>
            Record("Texture", "", image, position);

        public static bool Button(Rect position, string text, GUIStyle style)
        {
            Record("Button", text, null, position);
            return Clicked(position);
        }

        public static bool Button(Rect position, Texture image, GUIStyle style)
        {
            Record("Button", "", image, position);
            return Clicked(position);
        }

        /// <summary>
        /// A click inside gives the field keyboard focus; while focused, typed characters are
        /// appended and Backspace removes the last one.
        /// </summary>
        public static string TextField(Rect position, string text)
        {
            // This field has no caret, unlike Unity's, which edits at a caret and also handles
            // selection, the arrow keys and Delete.
            int id = ++controlCount;
            Event e = Event.current;
            if (Clicked(position)) GUIUtility.keyboardControl = id;
            else if (e.type == EventType.KeyDown && GUIUtility.keyboardControl == id)
            {
                if (e.keyCode == KeyCode.Backspace)
                {
                    if (text.Length > 0) text = text.Substring(0, text.Length - 1);
                    e.Use();
                }
                else if (e.character != '\0')
                {
                    text += e.character;
                    e.Use();
                }
            }
            Record("TextField", text, null, position);
            return text;
        }
    }

    public static class GUIUtility
    {
        public static int keyboardControl;

        public static void RotateAroundPivot(float angle, Vector2 pivotPoint)
        {
            float radians = angle * Mathf.PI / 180f;
            float c = Mathf.Cos(radians), s = Mathf.Sin(radians);
            var rotation = new Matrix4x4
            {
                m00 = c, m01 = -s, m03 = pivotPoint.x - c * pivotPoint.x + s * pivotPoint.y,
                m10 = s, m11 = c, m13 = pivotPoint.y - s * pivotPoint.x - c * pivotPoint.y
            };
            // The matrix is only stored: recorded rects and click tests ignore GUI.matrix, whereas
            // Unity draws and hit-tests controls through it.
            GUI.matrix = rotation * GUI.matrix;
        }
    }

    public sealed class GUILayoutOption
    {
        internal readonly bool isWidth;
        internal readonly float value;

        internal GUILayoutOption(bool isWidth, float value)
        {
            this.isWidth = isWidth;
            this.value = value;
        }
    }

    public static class GUILayoutUtility
    {
        private sealed class Group
        {
            public Rect area;
            public bool horizontal;
            public float used, thickness;

            public Rect Next => horizontal ? new Rect(area.x + used, area.y, area.width - used, 0f) : new Rect(area.x, area.y + used, area.width, 0f);

            public void Advance(float width, float height)
            {
                used += horizontal ? width : height;
                thickness = Math.Max(thickness, horizontal ? height : width);
            }
        }

        private static readonly Stack<Group> groups = new Stack<Group>();

        internal static void Begin(Rect area, bool horizontal) => groups.Push(new Group { area = area, horizontal = horizontal });
        internal static void BeginNested(bool horizontal) => Begin(groups.Peek().Next, horizontal);
        internal static void Space(float pixels) => groups.Peek().used += pixels;
        internal static void Clear() => groups.Clear();

        /// <summary>
        /// Ends the innermost group and returns the size it took up.
        /// </summary>
        internal static Vector2 End()
        {
            Group group = groups.Pop();
            return group.horizontal ? new Vector2(group.used, group.thickness) : new Vector2(group.thickness, group.used);
        }

        public static Rect GetRect(float width, float height)
        {
            Group group = groups.Peek();
            Rect next = group.Next;
            group.Advance(width, height);
            return new Rect(next.x, next.y, width, height);
        }

        /// <summary>
        /// Width and Height options win; otherwise a control fills a vertical group's width, takes
        /// its text's width in a horizontal group, and is one line of its font high.
        /// </summary>
        internal static Rect Reserve(string text, GUIStyle style, GUILayoutOption[] options)
        {
            Group group = groups.Peek();
            // Unity measures text with the style's font, but here each character counts as 0.6 of
            // the font size, plus 10 pixels in all. For example, "Discord" at size 13 is 7 × 13 ×
            // 0.6 + 10 = 64.6 wide and 13 + 9 = 22 high.
            float width = group.horizontal ? text.Length * style.fontSize * 0.6f + 10f : group.area.width;
            float height = style.fontSize + 9f;
            foreach (var option in options)
            {
                if (option.isWidth) width = option.value;
                else height = option.value;
            }
            return GetRect(width, height);
        }
    }

    public static class GUILayout
    {
        public static GUILayoutOption Width(float width) => new GUILayoutOption(true, width);
        public static GUILayoutOption Height(float height) => new GUILayoutOption(false, height);

        public static void BeginArea(Rect screenRect) => GUILayoutUtility.Begin(screenRect, false);
        public static void EndArea() => GUILayoutUtility.End();

        public static void BeginHorizontal() => GUILayoutUtility.BeginNested(true);

        public static void EndHorizontal()
        {
            Vector2 size = GUILayoutUtility.End();
            GUILayoutUtility.GetRect(size.x, size.y);
        }

        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options)
        {
            Rect view = GUILayoutUtility.Reserve("", GUI.skin.label, options);
            GUILayoutUtility.Begin(new Rect(view.x - scrollPosition.x, view.y - scrollPosition.y, view.width, view.height), false);
            return scrollPosition;
        }

        public static void EndScrollView() => GUILayoutUtility.End();

        public static void Space(float pixels) => GUILayoutUtility.Space(pixels);

        public static void Label(string text, params GUILayoutOption[] options) => Label(text, GUI.skin.label, options);

        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) =>
            GUI.Label(GUILayoutUtility.Reserve(text, style, options), text);

        public static string TextField(string text, params GUILayoutOption[] options) =>
            GUI.TextField(GUILayoutUtility.Reserve(text, GUI.skin.label, options), text);
    }
}
