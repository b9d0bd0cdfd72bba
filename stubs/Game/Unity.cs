// Stand-in for the Unity engine: objects, transforms, messages, time, audio, GUI and the rendering types, which hold their values and render nothing.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
namespace Unity.Collections { public enum Allocator { Temp = 2 } }
namespace UnityEngine.Events
{
 public delegate void UnityAction<T>(T arg);
 public class UnityEvent<T> { readonly List<UnityAction<T>> listeners = new(); public void AddListener(UnityAction<T> call) => listeners.Add(call); public void Invoke(T arg) { foreach (var call in listeners.ToArray()) call(arg); } }
}
namespace UnityEngine
{
 public enum HideFlags { None = 0, HideAndDontSave = 61 }
 public enum PrimitiveType { Cylinder = 2, Cube = 3 }
 public enum LightType { Directional = 1 }
 public enum CameraClearFlags { SolidColor = 2 }
 public enum TextureFormat { RGB24 = 3, RGBA32 = 4 }
 public enum RenderTextureFormat { ARGB32 = 0 }

 public class Object
 {
  internal static readonly List<Object> All = new();
  internal bool destroyed;
  public virtual string name { get; set; } = "";
  public HideFlags hideFlags { get; set; }
  public Object() { All.Add(this); }
  static bool Gone(Object o) => o is null || o.destroyed;
  public static bool operator ==(Object a, Object b) => Gone(a) ? Gone(b) : ReferenceEquals(a, b);
  public static bool operator !=(Object a, Object b) => !(a == b);
  /// <summary>
  /// Destroys at once, running OnDestroy and removing the object before the call returns, whereas
  /// Unity defers destruction to the end of the frame.
  /// </summary>
  public static void Destroy(Object o) { if (Gone(o)) return; if (o is GameObject g) g.Kill(); else if (o is Component c) c.Kill(); else { o.destroyed = true; All.Remove(o); } }
  public static void DontDestroyOnLoad(Object o) { }
  public static T[] FindObjectsOfType<T>() where T : Object => All.OfType<T>().Where(o => !o.destroyed && (o is not Component c || c.gameObject.activeInHierarchy)).ToArray();
  public static GameObject Instantiate(GameObject original) => Instantiate(original, original.transform.position, original.transform.rotation);
  public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
  {
   var map = new Dictionary<Object, Object>(); var copy = Copy(original, null, map); copy.transform.position = position; copy.transform.rotation = rotation;
   foreach (var part in map.Values.OfType<Component>())
    for (var type = part.GetType(); type != typeof(Component); type = type.BaseType)
     foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
      if (field.GetValue(part) is Object o && map.TryGetValue(o, out var mapped)) field.SetValue(part, mapped);
      else if (field.GetValue(part) is Object[] array) { var fresh = (Object[])array.Clone(); for (int i = 0; i < fresh.Length; i++) if (fresh[i] is not null && map.TryGetValue(fresh[i], out var m)) fresh[i] = m; field.SetValue(part, fresh); }
   foreach (var part in copy.GetComponentsInChildren<Component>()) part.Wake();
   return copy;
  }
  static GameObject Copy(GameObject original, Transform parent, Dictionary<Object, Object> map)
  {
   var copy = new GameObject(original.name) { layer = original.layer, tag = original.tag }; copy.activeSelf = original.activeSelf; map[original] = copy; map[original.transform] = copy.transform;
   var t = copy.transform; t.localPosition = original.transform.localPosition; t.localRotation = original.transform.localRotation; t.localScale = original.transform.localScale; t.SetParent(parent, false);
   // MemberwiseClone copies every field, private and non-serialized ones included, and leaves
   // reference fields other than arrays of engine objects shared with the original, whereas Unity
   // copies only serialized fields into fresh values.
   foreach (var part in original.components.Skip(1)) { var clone = part.Clone(); clone.gameObject = copy; clone.awake = clone.started = false; copy.components.Add(clone); All.Add(clone); map[part] = clone; }
   foreach (var child in original.transform.children.ToArray()) Copy(child.gameObject, t, map);
   return copy;
  }
 }

 public sealed class GameObject : Object
 {
  internal readonly List<Component> components = new();
  public int layer; public string tag = "Untagged";
  public bool activeSelf { get; internal set; } = true;
  public Transform transform { get; }
  public GameObject(string name = "New Game Object") { this.name = name; transform = new Transform { gameObject = this }; components.Add(transform); }
  public bool activeInHierarchy => !destroyed && activeSelf && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);
  /// <summary>
  /// Deactivating calls no OnDisable and activating calls no OnEnable, unlike Unity; activating
  /// only wakes parts that have not yet run Awake.
  /// </summary>
  public void SetActive(bool value) { activeSelf = value; if (value) foreach (var part in GetComponentsInChildren<Component>()) part.Wake(); }
  public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
  public Component AddComponent(Type type) { var part = (Component)Activator.CreateInstance(type, true); part.gameObject = this; components.Add(part); part.Wake(); return part; }
  public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
  public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
  public T[] GetComponentsInChildren<T>(bool includeInactive = false) => Tree().Where(g => includeInactive || g.activeInHierarchy).SelectMany(g => g.components.OfType<T>()).ToArray();
  internal IEnumerable<GameObject> Tree() => new[] { this }.Concat(transform.children.SelectMany(c => c.gameObject.Tree()));
  public bool CompareTag(string value) => tag == value;
  public static GameObject CreatePrimitive(PrimitiveType type)
  {
   var size = type == PrimitiveType.Cube ? Vector3.one : new Vector3(1, 2, 1); var part = new GameObject(type.ToString());
   part.AddComponent<MeshRenderer>().localBounds = new Bounds(Vector3.zero, size); part.AddComponent<BoxCollider>().size = size; return part;
  }
  internal void Kill()
  {
   foreach (var child in transform.children.ToArray()) child.gameObject.Kill();
   foreach (var part in components.ToArray()) if (part.awake) Engine.Call(part, "OnDestroy");
   foreach (var part in components) { part.destroyed = true; All.Remove(part); }
   transform.SetParent(null, false); destroyed = true; All.Remove(this);
  }
 }

 public class Component : Object
 {
  internal bool awake, started;
  public GameObject gameObject { get; internal set; }
  public Transform transform => gameObject.transform;
  public bool enabled { get; set; } = true;
  public override string name { get => gameObject.name; set => gameObject.name = value; }
  public bool CompareTag(string value) => gameObject.CompareTag(value);
  public T GetComponent<T>() => gameObject.GetComponent<T>();
  public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
  internal Component Clone() => (Component)MemberwiseClone();
  internal void Wake() { if (!awake && !destroyed && gameObject.activeInHierarchy) { awake = true; Engine.Call(this, "Awake"); } }
  internal void Kill() { if (awake) Engine.Call(this, "OnDestroy"); gameObject.components.Remove(this); destroyed = true; All.Remove(this); }
 }
 public class MonoBehaviour : Component { }
 public class ScriptableObject : Object { public static T CreateInstance<T>() where T : ScriptableObject, new() => new T(); }

 public class Transform : Component
 {
  Transform parentTransform; internal readonly List<Transform> children = new();
  public Vector3 localPosition; public Quaternion localRotation = Quaternion.identity; public Vector3 localScale = Vector3.one;
  public Transform parent => parentTransform;
  public void SetParent(Transform value, bool worldPositionStays = true)
  {
   // Keeps world position and rotation but not world scale, which Unity also preserves by
   // adjusting localScale.
   Vector3 p = position; Quaternion r = rotation; parentTransform?.children.Remove(this); parentTransform = value; value?.children.Add(this);
   if (worldPositionStays) { position = p; rotation = r; }
  }
  public Vector3 position { get => parent is null ? localPosition : parent.TransformPoint(localPosition); set => localPosition = parent is null ? value : parent.InverseTransformPoint(value); }
  public Quaternion rotation { get => parent is null ? localRotation : parent.rotation * localRotation; set => localRotation = parent is null ? value : Quaternion.Inverse(parent.rotation) * value; }
  public Vector3 forward => rotation * Vector3.forward;
  public Vector3 TransformPoint(Vector3 p) { var q = localPosition + localRotation * Vector3.Scale(localScale, p); return parent is null ? q : parent.TransformPoint(q); }
  public Vector3 InverseTransformPoint(Vector3 p) { var q = Quaternion.Inverse(localRotation) * ((parent is null ? p : parent.InverseTransformPoint(p)) - localPosition); return new Vector3(q.x / localScale.x, q.y / localScale.y, q.z / localScale.z); }
  public void LookAt(Vector3 target) { var d = (target - position).normalized; rotation = Quaternion.Euler((float)(-Math.Asin(d.y) * 180 / Math.PI), (float)(Math.Atan2(d.x, d.z) * 180 / Math.PI), 0); }
 }

 /// <summary>Runs the frames: Start (a coroutine when it returns IEnumerator), Update, coroutines, OnGUI.</summary>
 public static class Engine
 {
  static readonly List<(Component owner, IEnumerator routine)> routines = new();
  static readonly Dictionary<(Type, string), MethodInfo> messages = new();
  internal static object Call(Component target, string message)
  {
   if (target is not MonoBehaviour) return null;
   if (!messages.TryGetValue((target.GetType(), message), out var method))
    for (var type = target.GetType(); method == null && type != null; type = type.BaseType) messages[(target.GetType(), message)] = method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
   try { return method?.Invoke(target, null); } catch (TargetInvocationException e) { Console.WriteLine("Exception in " + target.GetType().Name + "." + message + ": " + e.InnerException); return null; }
  }
  static IEnumerable<MonoBehaviour> Running() => Object.All.OfType<MonoBehaviour>().ToArray().Where(b => !b.destroyed && b.awake && b.enabled && b.gameObject.activeInHierarchy);
  /// <summary>
  /// Only Start, Update, OnGUI and Start coroutines run each frame; LateUpdate, FixedUpdate,
  /// OnEnable and OnDisable are never called, unlike Unity.
  /// </summary>
  public static void Frame(float delta = 1 / 30f)
  {
   Time.time += delta; Time.frameCount++; var resumed = routines.ToArray();
   foreach (var b in Running()) if (!b.started) { b.started = true; if (Call(b, "Start") is IEnumerator routine && routine.MoveNext()) routines.Add((b, routine)); }
   foreach (var b in Running()) Call(b, "Update");
   // Each yield waits exactly one frame whatever value it yields, whereas Unity honours waits such
   // as WaitForSeconds.
   foreach (var r in resumed) if (r.owner.destroyed || !r.routine.MoveNext()) routines.Remove(r);
   GUI.Drawn.Clear(); foreach (var b in Running()) Call(b, "OnGUI");
  }
  public static void Run(float seconds) { for (int i = 0; i < Math.Round(seconds * 30); i++) Frame(); }
  public static void Reset() { foreach (var o in Object.All.ToArray()) Object.Destroy(o); routines.Clear(); AI.NavMesh.live.Clear(); GUI.Drawn.Clear(); }
 }
 public static class Time { public static float time { get; internal set; } public static int frameCount { get; internal set; } }
 public static class Application { public static bool runInBackground; }
 /// <summary>
 /// Fixed at 1920, unlike Unity, which reports the actual screen width.
 /// </summary>
 public static class Screen { public static int width => 1920; }
 public static class Resources { public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.All.OfType<T>().ToArray(); }
 public static class GUI
 {
  public static readonly List<string> Drawn = new();
  public static Color color;
  /// <summary>
  /// Only records the text; the position is ignored and nothing is drawn.
  /// </summary>
  public static void Box(Rect position, string text) => Drawn.Add(text);
  public static void Label(Rect position, string text) => Drawn.Add(text);
 }

 public struct Vector3
 {
  public float x, y, z;
  public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
  public float this[int i] { get => i == 0 ? x : i == 1 ? y : z; set { if (i == 0) x = value; else if (i == 1) y = value; else z = value; } }
  public static Vector3 zero => new(0, 0, 0); public static Vector3 one => new(1, 1, 1); public static Vector3 up => new(0, 1, 0);
  public static Vector3 down => new(0, -1, 0); public static Vector3 forward => new(0, 0, 1); public static Vector3 right => new(1, 0, 0);
  public float magnitude => (float)Math.Sqrt(x * x + y * y + z * z);
  public Vector3 normalized => magnitude > 1e-5f ? this / magnitude : zero;
  public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
  public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
  public static Vector3 operator -(Vector3 a) => new(-a.x, -a.y, -a.z);
  public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
  public static Vector3 operator *(float d, Vector3 a) => a * d;
  public static Vector3 operator /(Vector3 a, float d) => new(a.x / d, a.y / d, a.z / d);
  public static bool operator ==(Vector3 a, Vector3 b) => (a - b).magnitude < 1e-5f;
  public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
  public override bool Equals(object o) => o is Vector3 v && this == v;
  public override int GetHashCode() => x.GetHashCode() ^ y.GetHashCode() << 2 ^ z.GetHashCode() >> 2;
  public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
  public static Vector3 Scale(Vector3 a, Vector3 b) => new(a.x * b.x, a.y * b.y, a.z * b.z);
  public static Vector3 Cross(Vector3 a, Vector3 b) => new(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
  public override string ToString() => FormattableString.Invariant($"({x:0.00}, {y:0.00}, {z:0.00})");
 }
 public struct Vector2 { public float x, y; public Vector2(float x, float y) { this.x = x; this.y = y; } }
 public struct Quaternion
 {
  public float x, y, z, w;
  public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
  public static Quaternion identity => new(0, 0, 0, 1);
  static Quaternion Axis(Vector3 axis, float degrees) { double half = degrees * Math.PI / 360; var s = (float)Math.Sin(half); return new(axis.x * s, axis.y * s, axis.z * s, (float)Math.Cos(half)); }
  public static Quaternion Euler(float x, float y, float z) => Axis(Vector3.up, y) * Axis(Vector3.right, x) * Axis(Vector3.forward, z);
  public static Quaternion Inverse(Quaternion q) => new(-q.x, -q.y, -q.z, q.w);
  public static Quaternion operator *(Quaternion a, Quaternion b) => new(a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y, a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z, a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x, a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
  public static Vector3 operator *(Quaternion q, Vector3 v) { var u = new Vector3(q.x, q.y, q.z); var t = 2 * Vector3.Cross(u, v); return v + q.w * t + Vector3.Cross(u, t); }
 }
 public struct Matrix4x4
 {
  Vector3 position, scale; Quaternion rotation;
  public static Matrix4x4 TRS(Vector3 position, Quaternion rotation, Vector3 scale) => new() { position = position, rotation = rotation, scale = scale };
  public Vector3 MultiplyPoint3x4(Vector3 p) => position + rotation * Vector3.Scale(scale, p);
 }
 public struct Bounds
 {
  public Vector3 center, size;
  public Bounds(Vector3 center, Vector3 size) { this.center = center; this.size = size; }
  public Vector3 extents => size * .5f; public Vector3 min => center - extents; public Vector3 max => center + extents;
  public bool Contains(Vector3 p) => p.x >= min.x && p.x <= max.x && p.y >= min.y && p.y <= max.y && p.z >= min.z && p.z <= max.z;
  internal static Bounds Around(IEnumerable<Vector3> points) { Vector3 lo = new(float.MaxValue, float.MaxValue, float.MaxValue), hi = -lo; foreach (var p in points) for (int i = 0; i < 3; i++) { lo[i] = Math.Min(lo[i], p[i]); hi[i] = Math.Max(hi[i], p[i]); } return new((lo + hi) * .5f, hi - lo); }
  internal IEnumerable<Vector3> Corners() { for (int i = 0; i < 8; i++) yield return center + Vector3.Scale(extents, new Vector3(i % 2 * 2 - 1, i / 2 % 2 * 2 - 1, i / 4 * 2 - 1)); }
  internal bool Overlaps(Bounds o, int skipAxis = -1) { for (int i = 0; i < 3; i++) if (i != skipAxis && (min[i] >= o.max[i] || o.min[i] >= max[i])) return false; return true; }
 }
 public struct Color { public float r, g, b, a; public Color(float r, float g, float b, float a = 1) { this.r = r; this.g = g; this.b = b; this.a = a; } }
 public struct Color32 { public byte r, g, b, a; }
 public struct Rect { public float x, y, width, height; public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; } }
 public static class Mathf
 {
  public static float Max(float a, float b) => Math.Max(a, b); public static float Min(float a, float b) => Math.Min(a, b); public static float Abs(float f) => Math.Abs(f);
  public static int Clamp(int v, int min, int max) => Math.Min(max, Math.Max(min, v));
  public static int CeilToInt(float f) => (int)Math.Ceiling(f);
 }

 public class Renderer : Component { public Material sharedMaterial; public Bounds localBounds; public Bounds bounds => Bounds.Around(localBounds.Corners().Select(transform.TransformPoint)); }
 public sealed class MeshRenderer : Renderer { }
 public sealed class Rigidbody : Component { public bool isKinematic, useGravity; }
 /// <summary>
 /// Always returns a new shader, unlike Unity, which returns null for a name it cannot find.
 /// </summary>
 public sealed class Shader : Object { public static Shader Find(string name) => new() { name = name }; }
 public sealed class Material : Object
 {
  readonly Dictionary<string, object> values = new();
  public Shader shader { get; }
  public Material(Shader shader) { this.shader = shader; }
  /// <summary>
  /// True for any property once a shader is set, unlike Unity, which checks that the shader
  /// declares it.
  /// </summary>
  public bool HasProperty(string property) => shader != null;
  public void SetColor(string property, Color value) => values[property] = value;
  public void SetFloat(string property, float value) => values[property] = value;
 }
 public sealed class AudioClip : Object
 {
  float[] data;
  public int samples { get; private set; } public int channels { get; private set; } public int frequency { get; private set; }
  public float length => (float)samples / frequency;
  public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) => new() { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };
  public bool SetData(float[] values, int offset) { Array.Copy(values, 0, data, offset, Math.Min(values.Length, data.Length - offset)); return true; }
  public bool GetData(float[] values, int offset) { Array.Copy(data, offset, values, 0, Math.Min(values.Length, data.Length - offset)); return true; }
 }
 public sealed class AudioSource : Component
 {
  public bool playOnAwake; public float spatialBlend, minDistance, maxDistance, volume = 1;
  public void Stop() { }
  /// <summary>
  /// Only logs the clip name, length and position; no sound plays.
  /// </summary>
  public void PlayOneShot(AudioClip clip) => Console.WriteLine("[Audio] " + clip.name + FormattableString.Invariant($" ({clip.length:0.0} s) at ") + transform.position);
 }
 public class Texture2D : Object
 {
  Color[] pixels;
  public Texture2D(int width, int height, TextureFormat format, bool mipChain) { pixels = new Color[width * height]; }
  public void SetPixels(Color[] colors) => pixels = colors;
  public void Apply() { }
  /// <summary>
  /// Copies nothing, unlike Unity, which reads from the active RenderTexture, so the pixels stay as
  /// last set.
  /// </summary>
  public void ReadPixels(Rect source, int x, int y) { }
  public Color32[] GetPixels32() => pixels.Select(c => new Color32 { r = (byte)(c.r * 255), g = (byte)(c.g * 255), b = (byte)(c.b * 255), a = (byte)(c.a * 255) }).ToArray();
 }
 public sealed class Sprite : Object { public Texture2D texture { get; private set; } public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => new() { texture = texture }; }
 public sealed class RenderTexture : Object
 {
  public static RenderTexture active { get; set; }
  public int width { get; } public int height { get; }
  public RenderTexture(int width, int height, int depth, RenderTextureFormat format) { this.width = width; this.height = height; }
  public bool Create() => true;
  public void Release() { }
 }
 /// <summary>
 /// Always throws, unlike Unity, which encodes the texture as PNG.
 /// </summary>
 public static class ImageConversion { public static byte[] EncodeToPNG(Texture2D texture) => throw new NotSupportedException("no renderer"); }
 public sealed class Camera : Component { public float fieldOfView, nearClipPlane, farClipPlane, aspect; public int cullingMask; public CameraClearFlags clearFlags; public Color backgroundColor; public RenderTexture targetTexture; }
 public sealed class Light : Component { public LightType type; public int cullingMask; }
 public sealed class RectTransform { public Vector2 sizeDelta; }
}
namespace UnityEngine.Rendering
{
 public class VolumeComponent : ScriptableObject { }
 public sealed class VolumeParameter<T> { public T value; public void Override(T x) => value = x; }
 public sealed class VolumeProfile : ScriptableObject { public readonly List<VolumeComponent> components = new(); public T Add<T>(bool overrides = false) where T : VolumeComponent, new() { var c = new T(); components.Add(c); return c; } }
 public sealed class Volume : Component { public float priority; public bool isGlobal; public VolumeProfile sharedProfile; }
}
namespace UnityEngine.Rendering.HighDefinition
{
 public enum ExposureMode { Fixed = 0 }
 public sealed class Exposure : VolumeComponent { public readonly VolumeParameter<ExposureMode> mode = new(); public readonly VolumeParameter<float> fixedExposure = new(); }
 public sealed class HDAdditionalLightData : Component { public float intensity; }
 public sealed class HDAdditionalCameraData : Component { public enum ClearColorMode { Color = 1 } public LayerMask volumeLayerMask; public ClearColorMode clearColorMode; public Color backgroundColorHDR; }
}
namespace TMPro
{
 public enum TextAlignmentOptions { Center = 514 }
 public sealed class TMP_FontAsset : UnityEngine.Object { }
 public sealed class TextMeshPro : UnityEngine.Component { public TMP_FontAsset font; public string text; public float fontSize; public TextAlignmentOptions alignment; public UnityEngine.Color color; public readonly UnityEngine.RectTransform rectTransform = new(); }
}
