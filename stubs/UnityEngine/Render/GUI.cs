// Stand-in for the Unity engine: immediate-mode GUI (GUI, GUIUtility, GUIStyle, GUIContent, GUISkin, Event). Nothing is
// drawn: each control is recorded in GUIRecord for the host to read, and GUI.Button answers a click the host queued.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum EventType { Repaint = 7 }
    public enum TextAnchor { UpperLeft = 0, MiddleLeft = 3 }
    public enum FontStyle { Normal = 0, Bold = 1, Italic = 2, BoldAndItalic = 3 }

    // Not an engine type: exists only in this stand-in. The controls drawn in the latest GUI pass, in screen GUI
    // coordinates (top-left origin, after groups and GUI.matrix), and the clicks the host queues for GUI.Button.
    public static class GUIRecord
    {
        public sealed class Control
        {
            public readonly string Kind;
            public readonly Rect Rect;
            public readonly string Text;

            internal Control(string kind, Rect rect, string text) { Kind = kind; Rect = rect; Text = text; }

            public override string ToString() { return Kind + " [" + Rect.x + ", " + Rect.y + ", " + Rect.width + " x " + Rect.height + "] " + Text; }
        }

        private struct Click { public Vector2 point; public int frame; }

        private static readonly List<Control> s_controls = new List<Control>();
        private static readonly List<Click> s_clicks = new List<Click>();
        private static int s_frame = -1;

        // The controls drawn in the current frame (empty when nothing has been drawn in it).
        public static IList<Control> Controls
        {
            get { return s_frame == Time.frameCount ? s_controls.AsReadOnly() : new List<Control>().AsReadOnly(); }
        }

        // A click at a GUI point; it is offered to the buttons of the next GUI pass only.
        public static void QueueClick(Vector2 guiPoint)
        {
            s_clicks.Add(new Click { point = guiPoint, frame = Time.frameCount });
        }

        internal static void Add(string kind, Rect screenRect, string text)
        {
            NewFrame();
            s_controls.Add(new Control(kind, screenRect, text ?? ""));
        }

        // Takes the first pending click inside the rect.
        internal static bool TakeClick(Rect screenRect)
        {
            NewFrame();
            for (int i = 0; i < s_clicks.Count; i++)
                if (screenRect.Contains(s_clicks[i].point))
                {
                    s_clicks.RemoveAt(i);
                    return true;
                }
            return false;
        }

        private static void NewFrame()
        {
            int f = Time.frameCount;
            if (s_frame == f) return;
            s_frame = f;
            s_controls.Clear();
            s_clicks.RemoveAll(c => c.frame < f - 1);
        }
    }

    public sealed class Event
    {
        // OnGUI runs once a frame here, as the repaint pass.
        private static readonly Event s_repaint = new Event { m_type = EventType.Repaint };
        private EventType m_type;

        public static Event current { get { return s_repaint; } }
        public EventType type { get { return m_type; } }
    }

    public sealed class GUIStyleState
    {
        public Color textColor { get; set; } = Color.black;
    }

    public sealed class GUIContent
    {
        public string text { get; set; }

        public GUIContent(string text) { this.text = text; }
    }

    public sealed class GUIStyle
    {
        // The size the stand-in's font takes when a style leaves fontSize at 0.
        private const int DefaultFontSize = 13;

        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; }

        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            normal = new GUIStyleState { textColor = other.normal.textColor };
            fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment;
            wordWrap = other.wordWrap; richText = other.richText;
        }

        // No font is loaded: a character is taken as 0.55 of the font size wide (0.6 in bold), a line
        // as 1.2 of it high.
        public Vector2 CalcSize(GUIContent content)
        {
            string t = content != null && content.text != null ? content.text : "";
            float size = fontSize > 0 ? fontSize : DefaultFontSize;
            bool bold = fontStyle == FontStyle.Bold || fontStyle == FontStyle.BoldAndItalic;
            string[] lines = t.Split('\n');
            int longest = 0;
            foreach (string l in lines) longest = Math.Max(longest, l.Length);
            return new Vector2((float)Math.Ceiling(longest * size * (bold ? 0.6f : 0.55f)), (float)Math.Ceiling(lines.Length * size * 1.2f));
        }
    }

    public sealed class GUISkin : ScriptableObject
    {
        public GUIStyle label { get; set; } = new GUIStyle { wordWrap = true, normal = new GUIStyleState { textColor = new Color(0.9f, 0.9f, 0.9f, 1f) } };
    }

    public static class GUI
    {
        private static GUISkin s_skin;
        private static readonly Stack<Vector2> s_groups = new Stack<Vector2>();
        private static int s_groupFrame = -1;

        // Groups left open by an earlier frame's pass are dropped.
        private static Stack<Vector2> Groups
        {
            get
            {
                if (s_groupFrame != Time.frameCount) { s_groupFrame = Time.frameCount; s_groups.Clear(); }
                return s_groups;
            }
        }

        public static Color color { get; set; } = Color.white;
        public static int depth { get; set; }
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;

        public static GUISkin skin
        {
            get { return s_skin != null ? s_skin : (s_skin = ScriptableObject.CreateInstance<GUISkin>()); }
            set { s_skin = value; }
        }

        // The rect on the screen: moved by the open groups, then carried through GUI.matrix (the box
        // around its corners when the matrix turns it).
        private static Rect OnScreen(Rect r)
        {
            float ox = 0f, oy = 0f;
            foreach (Vector2 g in Groups) { ox += g.x; oy += g.y; }
            Matrix4x4 m = matrix;
            float x0 = float.MaxValue, y0 = float.MaxValue, x1 = float.MinValue, y1 = float.MinValue;
            for (int i = 0; i < 4; i++)
            {
                Vector3 p = m.MultiplyPoint3x4(new Vector3(r.x + ox + (i % 2 == 0 ? 0f : r.width), r.y + oy + (i < 2 ? 0f : r.height), 0f));
                x0 = Math.Min(x0, p.x); y0 = Math.Min(y0, p.y); x1 = Math.Max(x1, p.x); y1 = Math.Max(y1, p.y);
            }
            return new Rect(x0, y0, x1 - x0, y1 - y0);
        }

        public static bool Button(Rect position, string text)
        {
            Rect s = OnScreen(position);
            GUIRecord.Add("Button", s, text);
            return GUIRecord.TakeClick(s);
        }

        public static void Label(Rect position, string text, GUIStyle style) { GUIRecord.Add("Label", OnScreen(position), text); }

        public static void DrawTexture(Rect position, Texture image) { GUIRecord.Add("Texture", OnScreen(position), image != null ? image.name : ""); }

        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords) { DrawTexture(position, image); }

        // Controls inside a group are placed relative to its corner.
        public static void BeginGroup(Rect position) { Groups.Push(new Vector2(position.x, position.y)); }

        public static void EndGroup()
        {
            if (Groups.Count == 0) throw new InvalidOperationException("EndGroup: no group is open");
            s_groups.Pop();
        }
    }

    public static class GUIUtility
    {
        // Turns the GUI by angle degrees (clockwise on the screen) about a GUI point.
        public static void RotateAroundPivot(float angle, Vector2 pivotPoint)
        {
            Matrix4x4 turn = Matrix4x4.Translate(new Vector3(pivotPoint.x, pivotPoint.y, 0f))
                * Matrix4x4.TRS(Vector3.zero, Quaternion.Euler(0f, 0f, angle), Vector3.one)
                * Matrix4x4.Translate(new Vector3(-pivotPoint.x, -pivotPoint.y, 0f));
            GUI.matrix = turn * GUI.matrix;
        }
    }
}
