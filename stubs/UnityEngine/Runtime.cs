// Stand-in for the game's Unity engine (UnityEngine): time, input, screen, scene and the immediate
// GUI. The host's frame loop sets time and input; the GUI renderer is not rebuilt: GUI.Box and
// GUI.Label record what was drawn this frame so that the host can print the HUD text.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; set; }
        public static float deltaTime { get; set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
    }

    public enum KeyCode { Space }

    public static class Input
    {
        /// <summary>The keys that went down in the current frame; the host fills and clears it.</summary>
        public static readonly HashSet<KeyCode> KeysDown = new HashSet<KeyCode>();

        public static bool GetKeyDown(KeyCode key) => KeysDown.Contains(key);

        /// <summary>No virtual button is set up, and Unity throws for one that is not.</summary>
        public static bool GetButtonDown(string buttonName) =>
            throw new ArgumentException("Input Button " + buttonName + " is not setup.");
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
    }

    public enum TextAnchor { MiddleCenter }

    public enum FontStyle { Bold }

    public class GUIContent
    {
        public static GUIContent none => new GUIContent();
        public string text = "";
    }

    public class GUIStyleState
    {
        public Color textColor { get; set; }
    }

    public class GUIStyle
    {
        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            alignment = other.alignment;
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            normal.textColor = other.normal.textColor;
        }

        public TextAnchor alignment { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public GUIStyleState normal { get; } = new GUIStyleState();
    }

    public class GUISkin
    {
        public GUIStyle label { get; } = new GUIStyle();
    }

    public static class GUI
    {
        /// <summary>The text drawn since the host began the frame's GUI pass.</summary>
        public static readonly List<string> Drawn = new List<string>();

        public static Color color { get; set; } = Color.white;
        public static Color backgroundColor { get; set; } = Color.white;
        public static GUISkin skin { get; } = new GUISkin();

        public static void Box(Rect position, GUIContent content) { Record(content.text); }

        public static void Label(Rect position, string text, GUIStyle style) { Record(text); }

        private static void Record(string text)
        {
            if (!string.IsNullOrEmpty(text)) Drawn.Add(text);
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public int handle;
    }

    public static class SceneManager
    {
        private static int activeHandle = 1;

        public static Scene GetActiveScene() => new Scene { handle = activeHandle };

        /// <summary>The host loads a level: the active scene gets a new handle.</summary>
        public static void LoadNewScene() { activeHandle++; }
    }
}
