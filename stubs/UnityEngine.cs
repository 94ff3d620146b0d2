// Stand-in for the Unity engine (UnityEngine, UnityEngine.SceneManagement, UnityEngine.Events), which no
// package registry serves. Plain objects, components and messages, a perspective camera, box raycasts,
// keys, scenes and frames, enough for the plug-in to run; it renders nothing. Engine is its own entry.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;
        public string name { get; set; }
        public static implicit operator bool(Object value) => value is not null && !value.destroyed;

        /// <summary>
        /// Destruction happens at once here, with OnDisable and OnDestroy sent during the call,
        /// while Unity waits for the end of the frame; a destroyed component is only marked, stays
        /// in its object's list and is still found by GetComponent, whereas Unity removes it.
        /// </summary>
        public static void Destroy(Object target)
        {
            if (target is GameObject gameObject && gameObject) gameObject.Remove();
            else if (target) target.destroyed = true;
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> all = new();
        internal readonly List<Component> components = new();
        public int layer;
        public string tag = "Untagged";
        public bool activeSelf { get; private set; } = true;
        public Transform transform { get; }
        public bool activeInHierarchy => activeSelf && (transform?.parent == null || transform.parent.gameObject.activeInHierarchy);

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            all.Add(this);
            // A RectTransform in the list takes the place of the Transform.
            transform = (Transform)AddComponent(components.Contains(typeof(RectTransform)) ? typeof(RectTransform) : typeof(Transform));
            foreach (var type in components) if (type != typeof(RectTransform)) AddComponent(type);
        }

        /// <summary>
        /// No message is sent here, unlike Unity, which sends OnEnable or OnDisable to the object's
        /// behaviours and Awake to those that never woke.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            components.Add(component);
            if (activeInHierarchy) component.Send("Awake");
            return component;
        }

        internal void Remove()
        {
            destroyed = true;
            all.Remove(this);
            foreach (var component in components.ToArray())
            {
                if (component is Behaviour behaviour && behaviour.isActiveAndEnabled) behaviour.Send("OnDisable");
                component.Send("OnDestroy");
                component.destroyed = true;
            }
            foreach (var child in transform.children.ToArray()) Destroy(child.gameObject);
            transform.SetParent(null, false);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public bool CompareTag(string tag) => gameObject.tag == tag;

        public T GetComponentInParent<T>()
        {
            // Inactive objects are searched too here, unlike Unity's default, which skips them.
            for (var node = transform; node != null; node = node.parent)
            {
                var found = node.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        /// <summary>Calls a message by name, a private one too, as the engine does; an exception is logged.</summary>
        internal void Send(string message)
        {
            for (var type = GetType(); type != null; type = type.BaseType)
            {
                var method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method == null) continue;
                try { method.Invoke(this, null); }
                catch (TargetInvocationException exception) { Console.Error.WriteLine(exception.InnerException); }
                return;
            }
        }
    }

    public class Behaviour : Component
    {
        private bool on = true;
        public bool isActiveAndEnabled => on && gameObject.activeInHierarchy;

        public bool enabled
        {
            get => on;
            set
            {
                bool wasActive = isActiveAndEnabled;
                on = value;
                // Turning a behaviour back on sends no OnEnable here, unlike Unity.
                if (wasActive && !value) Send("OnDisable");
            }
        }
    }

    public class MonoBehaviour : Behaviour { }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new();
        public Transform parent { get; private set; }
        public int childCount => children.Count;
        public Vector3 position { get; set; }
        public Vector3 localScale { get; set; } = Vector3.one;
        /// <summary>
        /// There is no rotation here, so right and up are always the world axes, while Unity
        /// derives them from the transform's rotation.
        /// </summary>
        public Vector3 right => new(1, 0, 0);
        public Vector3 up => Vector3.up;
        public Transform GetChild(int index) => children[index];

        public void SetParent(Transform value, bool worldPositionStays)
        {
            // worldPositionStays is ignored here, and position is always the world position, as
            // there is no local position or scale inheritance.
            parent?.children.Remove(this);
            parent = value;
            value?.children.Add(this);
        }
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new(.5f, .5f);
        public Vector2 anchorMax { get; set; } = new(.5f, .5f);
        public Vector2 pivot { get; set; } = new(.5f, .5f);
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; } = new(100, 100);

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set { var shift = value - offsetMin; sizeDelta -= shift; anchoredPosition += Vector2.Scale(shift, Vector2.one - pivot); }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set { var shift = value - offsetMax; sizeDelta += shift; anchoredPosition += Vector2.Scale(shift, pivot); }
        }

        /// <summary>A canvas's own rect is the screen; any other is its parent's size between its anchors plus sizeDelta.</summary>
        public Rect rect
        {
            get
            {
                var size = GetComponent<Canvas>() ? new Vector2(Screen.width, Screen.height)
                    : Vector2.Scale(parent is RectTransform outer ? outer.rect.size : Vector2.zero, anchorMax - anchorMin) + sizeDelta;
                return new Rect(-size.x * pivot.x, -size.y * pivot.y, size.x, size.y);
            }
        }
    }

    public sealed class Camera : Behaviour
    {
        public float fieldOfView = 60, nearClipPlane = .3f;

        /// <summary>Perspective along +z: x and y run from 0 to 1 across the screen, z is the depth.</summary>
        public Vector3 WorldToViewportPoint(Vector3 point)
        {
            var local = point - transform.position;
            float tan = (float)Math.Tan(fieldOfView * Math.PI / 360);
            // The camera's rotation is ignored here: it always looks along +z, while Unity uses
            // the camera's full transform.
            return new Vector3(.5f + local.x / (local.z * tan * Screen.width / Screen.height) / 2, .5f + local.y / (local.z * tan) / 2, local.z);
        }
    }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode;
        public int sortingOrder;
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha = 1;
        public bool blocksRaycasts = true, interactable = true;
    }

    public sealed class CanvasRenderer : Component
    {
        private float alpha = 1;
        public void SetAlpha(float value) => alpha = value;
        public float GetAlpha() => alpha;
    }

    public class Collider : Component { }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center, size = Vector3.one;
    }

    public struct RaycastHit
    {
        public Collider collider { get; internal set; }
        public float distance { get; internal set; }
    }

    public enum QueryTriggerInteraction { Ignore }

    public static class Physics
    {
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction query)
        {
            var hits = Cast(origin, direction, maxDistance, layerMask);
            int count = Math.Min(hits.Count, results.Length);
            hits.CopyTo(0, results, 0, count);
            return count;
        }

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction query)
            => Cast(origin, direction, maxDistance, layerMask).ToArray();

        /// <summary>Meets the axis-aligned boxes of active objects in the mask; a ray that starts inside a box does not meet it.</summary>
        private static List<RaycastHit> Cast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask)
        {
            var hits = new List<RaycastHit>();
            foreach (var gameObject in GameObject.all)
            {
                if (!gameObject.activeInHierarchy || (layerMask & 1 << gameObject.layer) == 0) continue;
                // Only box colliders are met here, and their object's rotation and scale are
                // ignored.
                foreach (var box in gameObject.components.OfType<BoxCollider>())
                {
                    var low = gameObject.transform.position + box.center - box.size / 2;
                    var high = low + box.size;
                    float near = float.NegativeInfinity, far = float.PositiveInfinity;
                    if (Slab(origin.x, direction.x, low.x, high.x, ref near, ref far) && Slab(origin.y, direction.y, low.y, high.y, ref near, ref far)
                        && Slab(origin.z, direction.z, low.z, high.z, ref near, ref far) && near >= 0 && near <= maxDistance)
                        hits.Add(new RaycastHit { collider = box, distance = near });
                }
            }
            return hits;
        }

        private static bool Slab(float from, float step, float low, float high, ref float near, ref float far)
        {
            if (step == 0) return from >= low && from <= high;
            float enter = (low - from) / step, exit = (high - from) / step;
            near = Math.Max(near, Math.Min(enter, exit));
            far = Math.Min(far, Math.Max(enter, exit));
            return near <= far;
        }
    }

    public struct LayerMask
    {
        private static readonly Dictionary<string, int> layers = new()
        {
            ["Default"] = 0, ["Ignore Raycast"] = 2, ["Player"] = 8,
            ["PhysGrabObject"] = 16, ["PhysGrabObjectCart"] = 17, ["PhysGrabObjectHinge"] = 18,
        };
        public int value;
        public static implicit operator int(LayerMask mask) => mask.value;
        public static implicit operator LayerMask(int value) => new() { value = value };
        public static int NameToLayer(string layerName) => layers.TryGetValue(layerName, out var layer) ? layer : -1;
        public static int GetMask(params string[] layerNames) => layerNames.Select(NameToLayer).Where(layer => layer >= 0).Aggregate(0, (mask, layer) => mask | 1 << layer);
    }

    public enum KeyCode
    {
        None, Backspace, Return, Escape, UpArrow, DownArrow, LeftArrow, RightArrow, KeypadEnter, LeftShift,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
    }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> down = new(), held = new();
        public static bool GetKeyDown(KeyCode key) => down.Contains(key);
        public static bool GetKey(KeyCode key) => held.Contains(key);
    }

    public static class Time
    {
        public static float unscaledTime { get; internal set; }
    }

    public static class Screen
    {
        public static int width => 1920;
        public static int height => 1080;
    }

    public static class Application
    {
        public static string unityVersion => "stand-in";
    }

    public static class Resources
    {
        public static T GetBuiltinResource<T>(string path) where T : Object => path == "LegacyRuntime.ttf" ? new Font { name = path } as T : null;
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrderAttribute : Attribute
    {
        /// <summary>
        /// The order is ignored here; behaviours run in the order their objects and components were
        /// made.
        /// </summary>
        public DefaultExecutionOrderAttribute(int order) { }
    }

    public sealed class Font : Object { }

    public class Texture : Object
    {
        public int width { get; internal set; }
        public int height { get; internal set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { this.width = width; this.height = height; }
    }

    public static class ImageConversion
    {
        private static readonly byte[] signature = { 137, 80, 78, 71, 13, 10, 26, 10 };

        /// <summary>Takes the size from a PNG's header; anything else is refused.</summary>
        public static bool LoadImage(this Texture2D texture, byte[] data, bool markNonReadable)
        {
            // Only the PNG header is read here, for the size; no pixels are decoded and JPEG data
            // is refused, while Unity decodes both.
            if (data.Length < 24 || !data.Take(8).SequenceEqual(signature)) return false;
            texture.width = data[16] << 24 | data[17] << 16 | data[18] << 8 | data[19];
            texture.height = data[20] << 24 | data[21] << 16 | data[22] << 8 | data[23];
            return true;
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector4 border { get; private set; }

        /// <summary>
        /// Pivot, pixels per unit, extrude and mesh type are dropped here.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border)
            => new() { texture = texture, rect = rect, border = border };
    }

    public enum TextureFormat { RGBA32 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear }
    public enum SpriteMeshType { FullRect }
    public enum RenderMode { ScreenSpaceOverlay }
    public enum FontStyle { Normal, Bold }
    public enum TextAnchor { MiddleLeft, MiddleCenter, MiddleRight }
    public enum HorizontalWrapMode { Wrap, Overflow }
    public enum VerticalWrapMode { Truncate, Overflow }

    public static class Mathf
    {
        public const float PI = (float)Math.PI;
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static float Clamp(float value, float min, float max) => Math.Max(min, Math.Min(max, value));
        public static float Clamp01(float value) => Clamp(value, 0, 1);
        public static float Cos(float value) => (float)Math.Cos(value);
        public static int RoundToInt(float value) => (int)Math.Round(value);
        public static int FloorToInt(float value) => (int)Math.Floor(value);
        public static float MoveTowards(float current, float target, float maxDelta) => Math.Abs(target - current) <= maxDelta ? target : current + Math.Sign(target - current) * maxDelta;
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new(0, 0);
        public static Vector2 one => new(1, 1);
        public static Vector2 up => new(0, 1);
        public static Vector2 operator +(Vector2 a, Vector2 b) => new(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new(a.x - b.x, a.y - b.y);
        public static Vector2 operator *(Vector2 a, float d) => new(a.x * d, a.y * d);
        /// <summary>
        /// Equality is exact here, while Unity's Vector2 treats vectors closer than a tiny epsilon
        /// as equal.
        /// </summary>
        public static bool operator ==(Vector2 a, Vector2 b) => a.x == b.x && a.y == b.y;
        public static bool operator !=(Vector2 a, Vector2 b) => !(a == b);
        internal static Vector2 Scale(Vector2 a, Vector2 b) => new(a.x * b.x, a.y * b.y);
        public override bool Equals(object other) => other is Vector2 vector && this == vector;
        public override int GetHashCode() => (x, y).GetHashCode();
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y) : this(x, y, 0) { }
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 one => new(1, 1, 1);
        public static Vector3 up => new(0, 1, 0);
        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => (float)Math.Sqrt(sqrMagnitude);
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator /(Vector3 a, float d) => new(a.x / d, a.y / d, a.z / d);
    }

    public struct Vector4
    {
        public float x, y, z, w;
        public Vector4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Vector4 one => new(1, 1, 1, 1);
        public static Vector4 operator *(Vector4 a, float d) => new(a.x * d, a.y * d, a.z * d, a.w * d);
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new(1, 1, 1);
        public static Color green => new(0, 1, 0);
        public static implicit operator Color32(Color c) => new(Byte(c.r), Byte(c.g), Byte(c.b), Byte(c.a));
        private static byte Byte(float value) => (byte)Math.Round(Mathf.Clamp01(value) * 255);
    }

    public struct Color32
    {
        public byte r, g, b, a;
        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public float xMin => x;
        public float yMin => y;
        public float xMax => x + width;
        public float yMax => y + height;
        public Vector2 size => new(width, height);
        public Vector2 center => new(x + width / 2, y + height / 2);
        public static Rect MinMaxRect(float xmin, float ymin, float xmax, float ymax) => new(xmin, ymin, xmax - xmin, ymax - ymin);
    }

    /// <summary>The stand-in's own entry, not an engine API: frames, key presses, scene changes and a fresh scene.</summary>
    public static class Engine
    {
        /// <summary>Update then LateUpdate on every enabled behaviour of an active object, then the canvas rebuild.</summary>
        public static void Frame(float seconds = 1 / 60f)
        {
            Time.unscaledTime += seconds;
            var behaviours = GameObject.all.SelectMany(gameObject => gameObject.components).OfType<MonoBehaviour>().ToList();
            foreach (var message in new[] { "Update", "LateUpdate" })
                foreach (var behaviour in behaviours)
                    if (behaviour && behaviour.isActiveAndEnabled) behaviour.Send(message);
            Input.down.Clear();
            // Held keys are released after every frame here, while Unity's GetKey stays true as
            // long as the key is physically held.
            Input.held.Clear();
            foreach (var graphic in GameObject.all.SelectMany(gameObject => gameObject.components).OfType<Graphic>().ToList())
                if (graphic.dirty && graphic.isActiveAndEnabled) graphic.Rebuild();
        }

        /// <summary>The key goes down in the next frame while the held keys are held.</summary>
        public static void Press(KeyCode key, params KeyCode[] held)
        {
            Input.down.Add(key);
            Input.held.Add(key);
            Input.held.UnionWith(held);
        }

        public static void ChangeScene() => SceneManager.Change();

        /// <summary>Destroys every object, so the next scene starts empty.</summary>
        public static void Clear()
        {
            foreach (var root in GameObject.all.Where(gameObject => gameObject.transform.parent == null).ToList()) Object.Destroy(root);
        }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
}

namespace UnityEngine.SceneManagement
{
    public struct Scene { }

    public static class SceneManager
    {
        public static event UnityAction<Scene, Scene> activeSceneChanged;
        /// <summary>
        /// Both scenes are empty values here and no object is unloaded, while Unity passes the
        /// previous and the new active scene.
        /// </summary>
        internal static void Change() => activeSceneChanged?.Invoke(new Scene(), new Scene());
    }
}
