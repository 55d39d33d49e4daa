// Stand-in for UnityEngine: clock, screen, input, language, preferences, log, canvas and immediate-mode GUI.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace UnityEngine
{
    public static class Time
    {
        /// <summary>Set by the host each frame (a stand-in setter; the engine keeps its own clock).</summary>
        public static double realtimeSinceStartupAsDouble { get; set; }
        public static float realtimeSinceStartup => (float)realtimeSinceStartupAsDouble;
    }

    public static class Screen
    {
        public static int width => 1920;
        public static int height => 1080;
    }

    public enum KeyCode
    {
        None, Backspace, Tab, Return, Escape, Space,
        Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        LeftShift, RightShift, LeftControl, RightControl, LeftAlt, RightAlt,
        Mouse0, Mouse1, Mouse2
    }

    public static class Input
    {
        static readonly HashSet<KeyCode> s_down = new HashSet<KeyCode>();

        /// <summary>The pointer in screen pixels, origin bottom-left; the host moves it.</summary>
        public static Vector3 mousePosition { get; set; }

        public static bool GetKey(KeyCode key) => s_down.Contains(key);
        public static bool GetKeyDown(KeyCode key) => s_down.Contains(key);

        /// <summary>Stand-in only: the host holds these keys down for the coming frame.</summary>
        public static void Press(IEnumerable<KeyCode> keys) { s_down.UnionWith(keys); }

        /// <summary>Stand-in only: the host releases every key after the frame.</summary>
        public static void ReleaseAll() { s_down.Clear(); }
    }

    public enum SystemLanguage
    {
        Chinese, Czech, Danish, Dutch, English, Finnish, French, German, Greek, Hungarian, Italian,
        Japanese, Korean, Norwegian, Polish, Portuguese, Russian, Spanish, Swedish, Turkish, Ukrainian, Unknown
    }

    public static class Application
    {
        /// <summary>The operating system's language, from the current UI culture.</summary>
        public static SystemLanguage systemLanguage
        {
            get
            {
                string iso = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
                string english = iso == "iv" ? "" : CultureInfo.GetCultureInfo(iso).EnglishName;
                return Enum.TryParse(english, out SystemLanguage language) ? language : SystemLanguage.Unknown;
            }
        }
    }

    /// <summary>Saved preferences: nothing in this game saves any, so each key gives its default.</summary>
    public static class PlayerPrefs
    {
        public static string GetString(string key, string defaultValue) => defaultValue;
    }

    public static class Debug
    {
        /// <summary>Stand-in only: where the log goes; the host points it at its output.</summary>
        public static Action<string> Sink = System.Console.WriteLine;
        public static void Log(object message) { Sink(message?.ToString()); }
    }

    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera }

    public class Camera : Behaviour { }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
        public Camera worldCamera { get; set; }
    }

    public class Sprite : Object { }

    public class Texture : Object { }

    public class Texture2D : Texture
    {
        readonly Color[] _pixels;
        readonly int _width;
        public Texture2D(int width, int height) { _width = width; _pixels = new Color[width * height]; }
        public void SetPixel(int x, int y, Color color) { _pixels[y * _width + x] = color; }
        public void Apply() { }
    }

    public static class RectTransformUtility
    {
        /// <summary>With a screen-space overlay (no camera) world units are screen pixels.</summary>
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam) => rect.ScreenRect.Contains(screenPoint);
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint) => new Vector2(worldPoint.x, worldPoint.y);
    }

    /// <summary>One GUI.DrawTexture call of the current frame, read back by tests (stand-in only).</summary>
    public struct GUIDraw
    {
        /// <summary>The rect in screen coordinates (GUI: origin top-left), before the matrix.</summary>
        public Rect rect;
        public Matrix4x4 matrix;
        /// <summary>The matrix's rotation in degrees.</summary>
        public float angle;
        public Color color;
        /// <summary>The group that clips the drawing, in screen coordinates.</summary>
        public Rect clip;
    }

    /// <summary>Immediate-mode GUI: draws nothing, but records each texture drawn this frame.</summary>
    public static class GUI
    {
        static readonly Stack<Rect> s_groups = new Stack<Rect>();
        public static readonly List<GUIDraw> Drawn = new List<GUIDraw>();
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static Color color { get; set; } = Color.white;

        internal static Vector2 Offset => s_groups.Count == 0 ? Vector2.zero : s_groups.Peek().position;

        public static void BeginGroup(Rect position)
        {
            Vector2 offset = Offset;
            s_groups.Push(new Rect(offset.x + position.x, offset.y + position.y, position.width, position.height));
        }

        public static void EndGroup() { s_groups.Pop(); }

        public static void DrawTexture(Rect position, Texture image)
        {
            Vector2 offset = Offset;
            Drawn.Add(new GUIDraw
            {
                rect = new Rect(position.x + offset.x, position.y + offset.y, position.width, position.height),
                matrix = matrix,
                angle = Mathf.Atan2(matrix.m10, matrix.m00) * Mathf.Rad2Deg,
                color = color,
                clip = s_groups.Count == 0 ? new Rect(0f, 0f, Screen.width, Screen.height) : s_groups.Peek()
            });
        }

        /// <summary>Stand-in only: the host starts each frame's GUI pass with an empty record.</summary>
        public static void BeginFrame()
        {
            Drawn.Clear(); s_groups.Clear(); matrix = Matrix4x4.identity; color = Color.white;
        }
    }

    public static class GUIUtility
    {
        /// <summary>Rotates everything drawn after it around the pivot, given in the current group's coordinates.</summary>
        public static void RotateAroundPivot(float angle, Vector2 pivotPoint)
        {
            Vector2 p = pivotPoint + GUI.Offset;
            float c = Mathf.Cos(angle * Mathf.Deg2Rad), s = Mathf.Sin(angle * Mathf.Deg2Rad);
            var rotation = new Matrix4x4 { m00 = c, m01 = -s, m03 = p.x - c * p.x + s * p.y, m10 = s, m11 = c, m13 = p.y - s * p.x - c * p.y };
            GUI.matrix = rotation * GUI.matrix;
        }
    }
}
