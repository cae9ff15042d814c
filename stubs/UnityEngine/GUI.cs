// Stand-in for the game engine's immediate-mode GUI (UnityEngine IMGUI): what OnGUI draws with
// GUILayout becomes the frame's screen, one text line per area, label and button.
using System.Globalization;

namespace UnityEngine
{
    public sealed class GUIStyle { }

    public sealed class GUISkin
    {
        public GUIStyle box { get; } = new GUIStyle();
    }

    public sealed class GUILayoutOption { }

    public static class GUI
    {
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static int depth { get; set; }
        public static GUISkin skin { get; } = new GUISkin();
    }

    public static class GUILayout
    {
        static readonly GUILayoutOption option = new GUILayoutOption();

        /// <summary>
        /// Drawn as "[area x y width height scale]" with the horizontal scale of GUI.matrix.
        /// </summary>
        public static void BeginArea(Rect area, GUIStyle style)
        {
            Engine.drawing.Add(string.Format(CultureInfo.InvariantCulture, "[area {0:0} {1:0} {2:0}x{3:0} scale {4:0.00}]", area.x, area.y, area.width, area.height, GUI.matrix[0, 0]));
        }

        public static void EndArea() => Engine.drawing.Add("[/area]");
        public static void BeginHorizontal(params GUILayoutOption[] options) { }
        public static void BeginHorizontal(GUIStyle style, params GUILayoutOption[] options) { }
        public static void EndHorizontal() { }
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) => scrollPosition;
        public static void EndScrollView() { }
        public static void Label(string text, params GUILayoutOption[] options) => Engine.drawing.Add(text);

        /// <summary>
        /// Drawn as "[text]"; true in the frame where the host clicked a button with this text.
        /// </summary>
        public static bool Button(string text, params GUILayoutOption[] options)
        {
            Engine.drawing.Add("[" + text + "]");
            return Engine.clicks.Remove(text);
        }

        public static GUILayoutOption ExpandWidth(bool expand) => option;
        public static GUILayoutOption Width(float width) => option;
    }
}
