// Stand-in for Unity's engine API (UnityEngine): no renderer. Objects are plain managed objects;
// Time, Input, Screen, Cursor and Event are set by the host each frame; GUI records what a pass
// draws (rect in screen pixels, text, whether GUI.enabled was on) and answers clicks.
using System;
using System.Collections.Generic;
using System.Linq;
using UnhollowerBaseLib;

namespace UnityEngine
{
    public class Object : Il2CppObjectBase
    {
        private static readonly List<Object> live = new List<Object>();
        private static int nextId;
        private readonly int id = ++nextId;
        internal bool destroyed;
        public string name = "";
        public HideFlags hideFlags;

        public Object() { live.Add(this); }
        public int GetInstanceID() => id;

        public static void Destroy(Object o)
        {
            // This is a plain reference test because this stub's Object does not override ==, so a
            // destroyed object here is not null; in Unity a destroyed object also compares equal
            // to null.
            if (o == null) return;
            // Destruction takes effect at once here; Unity's Destroy waits until the end of the
            // current frame.
            o.destroyed = true;
            live.Remove(o);
        }

        /// <summary>
        /// Returns the earliest created of the live objects whether it is active or not; Unity's
        /// FindObjectOfType skips inactive objects.
        /// </summary>
        public static Object FindObjectOfType(Il2CppSystem.Type type)
            => live.FirstOrDefault(o => type.Managed.IsInstanceOfType(o));

        public static Il2CppReferenceArray<Object> FindObjectsOfType(Il2CppSystem.Type type)
            => new Il2CppReferenceArray<Object>(live.Where(o => type.Managed.IsInstanceOfType(o)).ToArray());
    }

    public enum HideFlags { None = 0, HideAndDontSave = 61 }

    public class GameObject : Object
    {
        public bool activeSelf = true;
        public GameObject parent;
        public readonly List<Component> components = new List<Component>();
        public readonly List<GameObject> children = new List<GameObject>();

        public GameObject(string name) { this.name = name; }
        public bool activeInHierarchy => activeSelf && (parent == null || parent.activeInHierarchy);

        public void AddChild(GameObject child) { child.parent = this; children.Add(child); }

        public Il2CppArrayBase<T> GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            Collect(found, includeInactive);
            return new Il2CppReferenceArray<T>(found.ToArray());
        }

        private void Collect<T>(List<T> found, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return;
            found.AddRange(components.OfType<T>());
            foreach (GameObject c in children) c.Collect(found, includeInactive);
        }
    }

    public class Component : Object
    {
        private GameObject go;
        /// <summary>Null once destroyed, as a destroyed Unity object compares to null.</summary>
        public GameObject gameObject
        {
            get
            {
                if (destroyed) return null;
                // A component made with new gets its own GameObject, named after its type, the
                // first time this is read; in Unity a component comes only from AddComponent and
                // always has one.
                if (go == null) { go = new GameObject(GetType().Name); go.components.Add(this); }
                return go;
            }
        }

        public Il2CppArrayBase<T> GetComponents<T>() => new Il2CppReferenceArray<T>(gameObject.components.OfType<T>().ToArray());
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
        public bool isActiveAndEnabled => enabled && gameObject != null && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour { }

    public class Camera : Behaviour { }

    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode = RenderMode.ScreenSpaceOverlay;
        public Camera worldCamera;
    }

    /// <summary>A rectangle on an overlay canvas, in screen pixels from the bottom left.</summary>
    public class RectTransform : Component
    {
        public Vector2 position, size;

        public void GetWorldCorners(Il2CppStructArray<Vector3> corners)
        {
            // Bottom-left first, then clockwise.
            corners[0] = new Vector3(position.x, position.y, 0f);
            corners[1] = new Vector3(position.x, position.y + size.y, 0f);
            corners[2] = new Vector3(position.x + size.x, position.y + size.y, 0f);
            corners[3] = new Vector3(position.x + size.x, position.y, 0f);
        }
    }

    public static class RectTransformUtility
    {
        // An overlay canvas (no camera) is already in screen space.
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint) => new Vector2(worldPoint.x, worldPoint.y);
    }

    public class Texture2D : Object
    {
        public readonly int width, height;
        private readonly Color[] pixels;

        public Texture2D(int width, int height)
        {
            this.width = width; this.height = height;
            pixels = new Color[width * height];
        }

        public void SetPixel(int x, int y, Color c) { pixels[y * width + x] = c; }
        /// <summary>
        /// Empty here; in Unity it uploads the set pixels to the GPU.
        /// </summary>
        public void Apply() { }
    }

    public class Sprite : Object
    {
        public Texture2D texture;
        public Rect textureRect;
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b) : this(r, g, b, 1f) { }
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1f, 1f, 1f);
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
        public static Vector2 operator /(Vector2 a, float d) => new Vector2(a.x / d, a.y / d);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new Vector3(0f, 0f, 0f);
    }

    public struct Quaternion
    {
        public static Quaternion identity => new Quaternion();
    }

    /// <summary>Only translation and scale, which is all the panels set.</summary>
    public struct Matrix4x4
    {
        public Vector3 translation;
        public Vector3 scale;
        public static Matrix4x4 identity => new Matrix4x4 { scale = new Vector3(1f, 1f, 1f) };
        public static Matrix4x4 TRS(Vector3 pos, Quaternion q, Vector3 s) => new Matrix4x4 { translation = pos, scale = s };
        public Rect Apply(Rect r) => new Rect(r.x * scale.x + translation.x, r.y * scale.y + translation.y, r.width * scale.x, r.height * scale.y);
        public Vector2 Inverse(Vector2 p) => new Vector2((p.x - translation.x) / scale.x, (p.y - translation.y) / scale.y);
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public float xMax => x + width;
        public float yMax => y + height;
        public bool Contains(Vector2 p) => p.x >= x && p.x < xMax && p.y >= y && p.y < yMax;
    }

    public static class Mathf
    {
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
        public static int Clamp(int v, int min, int max) => v < min ? min : v > max ? max : v;
        public static float Clamp01(float v) => Clamp(v, 0f, 1f);
        public static int RoundToInt(float f) => (int)Math.Round(f);
    }

    public static class Time
    {
        /// <summary>Advanced by the host each frame.</summary>
        public static float unscaledTime;
    }

    public static class Screen
    {
        /// <summary>
        /// These are plain fields the host can set; in Unity they are read-only and follow the
        /// window.
        /// </summary>
        public static int width = 1920, height = 1080;
    }

    public enum CursorLockMode { None, Locked, Confined }

    public static class Cursor
    {
        public static CursorLockMode lockState;
        public static bool visible = true;
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Pause = 19, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
        Numlock = 300, CapsLock, ScrollLock, RightShift, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Print = 316, Mouse0 = 323, Mouse1, Mouse2
    }

    public static class Input
    {
        /// <summary>Keys pressed this frame, and keys held; set by the host.</summary>
        public static readonly HashSet<KeyCode> Down = new HashSet<KeyCode>(), Held = new HashSet<KeyCode>();
        /// <summary>Screen pixels, origin bottom left.</summary>
        public static Vector3 mousePosition;
        public static bool GetKeyDown(KeyCode k) => Down.Contains(k);
        public static bool GetKey(KeyCode k) => Held.Contains(k) || Down.Contains(k);
    }

    public enum EventType { MouseDown = 0, MouseUp = 1, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7, Layout = 8, Used = 12 }

    public class Event
    {
        public static Event current;
        public EventType type, rawType;
        public int button;
        public Vector2 delta;
        private Vector2 screenPosition;

        public Event(EventType type, Vector2 screenPosition) { this.type = rawType = type; this.screenPosition = screenPosition; }

        /// <summary>Set in screen pixels (origin top left); read in the space of GUI.matrix.</summary>
        public Vector2 mousePosition => GUI.matrix.Inverse(screenPosition);
        public Vector2 screenMousePosition => screenPosition;

        public void Use() { type = EventType.Used; }
    }

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight }
    public enum TextClipping { Overflow, Clip }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }

    public class GUIStyleState { public Color textColor; }
    public class RectOffset { public int left, right, top, bottom; }

    public class GUIStyle
    {
        public int fontSize;
        public TextAnchor alignment;
        public TextClipping clipping;
        public bool wordWrap;
        public FontStyle fontStyle;
        public GUIStyleState normal = new GUIStyleState(), hover = new GUIStyleState();
        public RectOffset padding = new RectOffset();

        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize; alignment = other.alignment; clipping = other.clipping;
            wordWrap = other.wordWrap; fontStyle = other.fontStyle;
            normal.textColor = other.normal.textColor; hover.textColor = other.hover.textColor;
            padding = new RectOffset { left = other.padding.left, right = other.padding.right, top = other.padding.top, bottom = other.padding.bottom };
        }
    }

    public class GUISkin
    {
        public GUIStyle label = new GUIStyle(), button = new GUIStyle { alignment = TextAnchor.MiddleCenter };
    }

    public static class GUI
    {
        /// <summary>One thing a pass drew, in screen pixels.</summary>
        public sealed class Drawn
        {
            public string Kind, Text;
            public Rect Rect;
            public bool Enabled;
        }

        public static readonly List<Drawn> Pass = new List<Drawn>();
        public static Matrix4x4 matrix = Matrix4x4.identity;
        public static Color color = Color.white;
        public static bool enabled = true;
        public static GUISkin skin = new GUISkin();

        /// <summary>Called by the host before each OnGUI pass, as Unity resets the GUI state.</summary>
        public static void BeginPass()
        {
            Pass.Clear();
            matrix = Matrix4x4.identity; color = Color.white; enabled = true;
        }

        private static Rect Record(string kind, Rect r, string text)
        {
            Rect screen = matrix.Apply(r);
            Pass.Add(new Drawn { Kind = kind, Text = text, Rect = screen, Enabled = enabled });
            return screen;
        }

        /// <summary>
        /// The style is ignored, so font, alignment and colour leave no trace in the record.
        /// </summary>
        public static void Label(Rect r, string text, GUIStyle style) { Record("label", r, text); }

        /// <summary>True on a mouse-up inside the button while enabled; the click is used up.</summary>
        public static bool Button(Rect r, string text, GUIStyle style)
        {
            // Only the mouse-up is checked here; Unity also needs the press to have started on the
            // same button.
            Rect screen = Record("button", r, text);
            Event e = Event.current;
            if (e == null || e.type != EventType.MouseUp || !enabled || !screen.Contains(e.screenMousePosition)) return false;
            e.Use();
            return true;
        }

        public static void DrawTexture(Rect r, Texture2D tex) { Record("texture", r, tex.name); }

        public static void DrawTextureWithTexCoords(Rect r, Texture2D tex, Rect uv, bool alphaBlend) { Record("texture", r, tex.name); }
    }
}
