// Stand-in for the Unity engine, with no renderer, and for IL2CPP interop: objects that can be
// destroyed, components, keys, time, and an immediate-mode GUI whose boxes print to the console.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.InteropTypes;

namespace Il2CppInterop.Runtime.InteropTypes
{
    /// A managed wrapper around an object of the game's native side
    public class Il2CppObjectBase
    {
        public Il2CppObjectBase(IntPtr pointer) { Pointer = pointer; }

        public IntPtr Pointer { get; }
    }
}

namespace Il2CppInterop.Runtime.Injection
{
    /// Plugin classes have to be registered before the engine can build them
    public static class ClassInjector
    {
        internal static readonly HashSet<Type> Registered = new();

        public static void RegisterTypeInIl2Cpp<T>() => Registered.Add(typeof(T));
    }
}

namespace Il2CppSystem.Collections.Generic
{
    /// The game's own list type
    public class List<T> : System.Collections.Generic.List<T> { }
}

namespace UnityEngine
{
    public enum HideFlags { None, HideAndDontSave = 61 }

    public enum KeyCode { None, A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z, F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12 }

#pragma warning disable CS0660, CS0661 // equality stays by reference; only == treats destroyed as null
    /// An engine object; once destroyed it compares equal to null, as in Unity
    public class Object : Il2CppObjectBase
    {
        private static readonly List<Object> Live = new();
        private static long _lastPointer;
        private bool _destroyed;

        public Object(IntPtr pointer) : base(pointer) { Live.Add(this); }

        internal static IntPtr NewPointer() => new(++_lastPointer);

        public string name { get; set; }
        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => (int)Pointer;

        /// There are no scenes here, so every object already outlives a scene load
        public static void DontDestroyOnLoad(Object target) { }

        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object => Live.OfType<T>().ToArray();

        public static void Destroy(Object target)
        {
            target._destroyed = true;
            Live.Remove(target);
            if (target is GameObject body) body.Components.ForEach(Destroy);
        }

        private static bool Gone(Object o) => o is null || o._destroyed;

        public static bool operator ==(Object a, Object b) => Gone(a) ? Gone(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
    }
#pragma warning restore CS0660, CS0661

    public class GameObject : Object
    {
        internal readonly List<Component> Components = new();

        public GameObject(string name) : base(NewPointer()) { this.name = name; }

        /// Builds the component through its (IntPtr) constructor, as the engine does
        public T AddComponent<T>() where T : Component
        {
            if (typeof(T).Assembly != typeof(GameObject).Assembly && !ClassInjector.Registered.Contains(typeof(T)))
                throw new InvalidOperationException($"{typeof(T)} is not registered in IL2CPP.");
            var component = (T)Activator.CreateInstance(typeof(T), NewPointer());
            component.name = name;
            component.gameObject = this;
            Components.Add(component);
            return component;
        }
    }

    public class Component : Object
    {
        public Component(IntPtr pointer) : base(pointer) { }

        public GameObject gameObject { get; internal set; }

        /// The object's own components are searched: there is no hierarchy here
        public T GetComponentInChildren<T>(bool includeInactive) where T : Component =>
            gameObject.Components.OfType<T>().FirstOrDefault(c => c != null);
    }

    public class Behaviour : Component
    {
        public Behaviour(IntPtr pointer) : base(pointer) { }

        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        public MonoBehaviour(IntPtr pointer) : base(pointer) { }

        internal bool Started;
    }

    public class Animator : Behaviour
    {
        public Animator(IntPtr pointer) : base(pointer) { }
    }

    public static class Input
    {
        internal static KeyCode[] Pressed = Array.Empty<KeyCode>();

        /// True for the keys pressed in this frame
        public static bool GetKeyDown(KeyCode key) => Pressed.Contains(key);
    }

    public static class Time
    {
        /// Real seconds since start, read once at the start of each frame
        public static float unscaledTime { get; internal set; }
    }

    public static class Screen
    {
        public static int width => 1920;
    }

    public static class Mathf
    {
        public static float Min(float a, float b) => Math.Min(a, b);
    }

    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y) { this.x = x; this.y = y; }
    }

    public struct Rect
    {
        public float x, y, width, height;

        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public class GUIContent
    {
        public string text;

        public GUIContent(string text) { this.text = text; }
    }

    /// Every character is CharWidth wide and every line LineHeight high
    public class GUIStyle
    {
        internal const float CharWidth = 10f, LineHeight = 20f;
        public bool wordWrap;

        public GUIStyle() { }
        public GUIStyle(GUIStyle other) { wordWrap = other.wordWrap; }

        public Vector2 CalcSize(GUIContent content) => new(content.text.Length * CharWidth, LineHeight);

        /// With wordWrap, words go onto a new line once the next one no longer fits the width
        public float CalcHeight(GUIContent content, float width)
        {
            if (!wordWrap) return LineHeight;
            int perLine = (int)(width / CharWidth), lines = 1, used = -1;
            foreach (string word in content.text.Split(' '))
            {
                if (used >= 0 && used + 1 + word.Length > perLine) { lines++; used = -1; }
                used += 1 + word.Length;
            }
            return lines * LineHeight;
        }
    }

    public class GUISkin
    {
        public GUIStyle box = new();
    }

    public static class GUI
    {
        public static GUISkin skin { get; } = new();

        /// The console is this stand-in's screen
        public static void Box(Rect position, GUIContent content, GUIStyle style) =>
            Console.WriteLine(string.Create(CultureInfo.InvariantCulture,
                $"[Screen] box x={position.x} y={position.y} width={position.width} height={position.height}: {content.text}"));
    }
}

namespace UnityEngine.Localization
{
    public class Locale
    {
        public Locale(string code) { Identifier = new LocaleIdentifier(code); }

        public LocaleIdentifier Identifier { get; }
    }

    public readonly struct LocaleIdentifier
    {
        public LocaleIdentifier(string code) { Code = code; }

        public string Code { get; }
    }
}

namespace UnityEngine.Localization.Settings
{
    public static class LocalizationSettings
    {
        /// The game's language; null while none is selected
        public static Locale SelectedLocale { get; set; }
    }
}
