// Stand-in for Unity: rendering types that draw nothing but hold their values (cameras, renderers, sprites, textures with real pixels,
// materials, shaders, meshes), IMGUI (GUI draws nothing), Screen, Event, and UnityEngine.UI's RawImage.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering { public enum IndexFormat { UInt16, UInt32 } }

namespace UnityEngine.EventSystems { public class UIBehaviour : MonoBehaviour { } }

namespace UnityEngine.UI
{
    public abstract class Graphic : EventSystems.UIBehaviour
    {
        public RectTransform rectTransform => transform as RectTransform;
        public bool raycastTarget = true;
        public Color color = Color.white;
        public Material material;
    }
    public class MaskableGraphic : Graphic { }
    public class RawImage : MaskableGraphic
    {
        public Texture texture;
        public Rect uvRect = new(0, 0, 1, 1);
    }
}

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }
    public enum SpriteMeshType { FullRect, Tight }
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, Default = 7 }
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FullScreenMode { ExclusiveFullScreen, FullScreenWindow, MaximizedWindow, Windowed }
    public enum EventType { MouseDown, MouseUp, MouseMove, MouseDrag, KeyDown, KeyUp, ScrollWheel, Repaint, Layout, Used = 12 }

    public sealed class Canvas : Behaviour { public RenderMode renderMode; public int sortingOrder; public Camera worldCamera; }

    // Draws nothing: rendering raises onPreCull and onPostRender (the handlers move billboards per camera); the target keeps its pixels.
    public sealed class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera cam);
        public static CameraCallback onPreCull, onPreRender, onPostRender;
        public float fieldOfView = 60, nearClipPlane = .3f, farClipPlane = 1000, depth, orthographicSize = 5;
        public bool orthographic;
        public int cullingMask = -1;
        public CameraClearFlags clearFlags = CameraClearFlags.Skybox;
        public Color backgroundColor = new(.19f, .3f, .47f, 0);
        public Rect rect = new(0, 0, 1, 1);
        public RenderTexture targetTexture;
        Matrix4x4? custom;
        public float aspect => targetTexture ? (float)targetTexture.width / targetTexture.height : (float)Screen.width / Screen.height;
        public Matrix4x4 projectionMatrix { get => custom ?? Matrix4x4.Perspective(fieldOfView, aspect, nearClipPlane, farClipPlane); set => custom = value; }
        public void ResetProjectionMatrix() => custom = null;
        public void Render()
        {
            Raise(onPreCull); Raise(onPreRender); Raise(onPostRender);
            void Raise(CameraCallback handlers) { if (handlers != null) foreach (CameraCallback h in handlers.GetInvocationList()) try { h(this); } catch (Exception e) { Debug.LogException(e); } }
        }
        public void CopyFrom(Camera o)
        {
            fieldOfView = o.fieldOfView; nearClipPlane = o.nearClipPlane; farClipPlane = o.farClipPlane; depth = o.depth; orthographic = o.orthographic; orthographicSize = o.orthographicSize;
            cullingMask = o.cullingMask; clearFlags = o.clearFlags; backgroundColor = o.backgroundColor; rect = o.rect; targetTexture = o.targetTexture; custom = o.custom;
            transform.SetPositionAndRotation(o.transform.position, o.transform.rotation); gameObject.layer = o.gameObject.layer;
        }
    }

    public class Renderer : Component
    {
        MaterialPropertyBlock block;
        Material[] materials = new Material[0];
        public bool enabled = true;
        public int sortingOrder;
        public string sortingLayerName = "Default";
        public Material sharedMaterial { get => materials.Length > 0 ? materials[0] : null; set { if (materials.Length == 0) materials = new Material[1]; materials[0] = value; } }
        public Material[] sharedMaterials { get => (Material[])materials.Clone(); set => materials = (Material[])value.Clone(); }
        public Material material { get => sharedMaterial; set => sharedMaterial = value; }
        public void GetPropertyBlock(MaterialPropertyBlock properties) { properties.values.Clear(); if (block != null) foreach (var kv in block.values) properties.values[kv.Key] = kv.Value; }
        public void SetPropertyBlock(MaterialPropertyBlock properties) { block = new MaterialPropertyBlock(); if (properties != null) foreach (var kv in properties.values) block.values[kv.Key] = kv.Value; }
    }

    public sealed class SpriteRenderer : Renderer
    {
        public Sprite sprite;
        public Color color = Color.white;
        public bool flipX, flipY;
        public SpriteRenderer() => sharedMaterial = Material.SpritesDefault;
    }

    public sealed class LineRenderer : Renderer
    {
        Vector3[] points = new Vector3[0];
        public Color startColor = Color.white, endColor = Color.white;
        public float startWidth = 1, endWidth = 1;
        public bool useWorldSpace = true, loop;
        public int numCapVertices, numCornerVertices;
        public int positionCount { get => points.Length; set => Array.Resize(ref points, value); }
        public void SetPositions(Vector3[] positions) => Array.Copy(positions, points, Math.Min(positions.Length, points.Length));
        public void SetPosition(int index, Vector3 position) => points[index] = position;
        public Vector3 GetPosition(int index) => points[index];
    }

    public class MeshRenderer : Renderer { }
    public sealed class MeshFilter : Component { public Mesh sharedMesh; public Mesh mesh { get => sharedMesh; set => sharedMesh = value; } }
    public class Collider : Component { public bool enabled = true; }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }
        public Bounds bounds => new(new Vector3((rect.width / 2 - pivot.x) / pixelsPerUnit, (rect.height / 2 - pivot.y) / pixelsPerUnit, 0), new Vector3(rect.width / pixelsPerUnit, rect.height / pixelsPerUnit, .2f));
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100, uint extrude = 0, SpriteMeshType meshType = SpriteMeshType.Tight) =>
            new() { texture = texture, rect = rect, pivot = new(pivot.x * rect.width, pivot.y * rect.height), pixelsPerUnit = pixelsPerUnit };
    }

    public class Texture : Object
    {
        internal int w, h;
        internal Color32[] px;
        public virtual int width => w;
        public virtual int height => h;
        public FilterMode filterMode = FilterMode.Bilinear;
        public TextureWrapMode wrapMode;
        public int anisoLevel = 1;
        internal Texture(int width, int height) { w = width; h = height; px = new Color32[Math.Max(0, width * height)]; }
    }

    // Pixel arrays run from the bottom row up (index = y * width + x), as in Unity.
    public sealed class Texture2D : Texture
    {
        static Texture2D white, black;
        public TextureFormat format { get; private set; }
        public bool isReadable => true;
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : base(width, height) => format = textureFormat;
        public static Texture2D whiteTexture => white ??= Solid("UnityWhite", new Color32(255, 255, 255, 255));
        public static Texture2D blackTexture => black ??= Solid("UnityBlack", new Color32(0, 0, 0, 255));
        static Texture2D Solid(string name, Color32 c) { var t = new Texture2D(4, 4) { name = name }; Array.Fill(t.px, c); return t; }
        public Color32[] GetPixels32() => (Color32[])px.Clone();
        public Color[] GetPixels() => px.Select(c => (Color)c).ToArray();
        public void SetPixels32(Color32[] colors) { if (colors.Length < px.Length) throw new ArgumentException("Array size must be at least width*height"); Array.Copy(colors, px, px.Length); }
        public void SetPixels(Color[] colors) => SetPixels32(colors.Select(c => (Color32)c).ToArray());
        public Color GetPixel(int x, int y) => px.Length == 0 ? Color.clear : px[Math.Clamp(y, 0, h - 1) * w + Math.Clamp(x, 0, w - 1)];
        public void SetPixel(int x, int y, Color color) { if (x >= 0 && y >= 0 && x < w && y < h) px[y * w + x] = color; }
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }
        public bool LoadImage(byte[] data) { Resources.Decode(data, this); return true; }
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            RenderTexture rt = RenderTexture.active;
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                {
                    int sx = (int)source.x + x, sy = (int)source.y + y, dx = destX + x, dy = destY + y;
                    if (dx < 0 || dy < 0 || dx >= w || dy >= h) continue;
                    px[dy * w + dx] = rt && sx >= 0 && sy >= 0 && sx < rt.w && sy < rt.h ? rt.px[sy * rt.w + sx] : new Color32(0, 0, 0, 255);
                }
        }
        internal void Reinitialize(int width, int height, Color32[] pixels) { w = width; h = height; px = pixels; }
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active;
        public int depth, antiAliasing = 1;
        public RenderTextureFormat format;
        bool created;
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format = RenderTextureFormat.Default) : base(width, height) { this.depth = depth; this.format = format; }
        public bool Create() => created = true;
        public bool IsCreated() => created;
        public void Release() => created = false;
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0, RenderTextureFormat format = RenderTextureFormat.Default) => new(width, height, depthBuffer, format);
        public static void ReleaseTemporary(RenderTexture temp) { if (temp) temp.destroyed = true; }
    }

    public static class Graphics
    {
        // Copies pixels (nearest sample when the sizes differ); a null destination is the screen, which keeps nothing.
        public static void Blit(Texture source, RenderTexture dest)
        {
            if (!source || !dest || source.px.Length == 0) return;
            for (int y = 0; y < dest.h; y++) for (int x = 0; x < dest.w; x++) dest.px[y * dest.w + x] = source.px[y * source.h / dest.h * source.w + x * source.w / dest.w];
        }
    }

    public sealed class Shader : Object
    {
        static readonly Dictionary<string, Shader> found = new();
        public bool isSupported => true;
        public static Shader Find(string name) { if (!found.TryGetValue(name, out Shader s) || !s) found[name] = s = new Shader { name = name }; return s; }
        public static int PropertyToID(string name) => name.GetHashCode();
    }

    public class Material : Object
    {
        static Material sprites, standard;
        internal static Material SpritesDefault => sprites ? sprites : sprites = new Material(Shader.Find("Sprites/Default")) { name = "Sprites-Default" };
        internal static Material Default => standard ? standard : standard = new Material(Shader.Find("Standard")) { name = "Default-Material" };
        readonly Dictionary<string, object> values = new();
        public Shader shader;
        public int renderQueue = 2000;
        public Material(Shader shader) => this.shader = shader;
        public Material(Material source) { shader = source.shader; name = source.name; renderQueue = source.renderQueue; foreach (var kv in source.values) values[kv.Key] = kv.Value; }
        T Get<T>(string n, T fallback) => values.TryGetValue(n, out object v) && v is T t ? t : fallback;
        public bool HasProperty(string name) => values.ContainsKey(name);
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public Vector2 mainTextureOffset { get => Get("_MainTex_Offset", Vector2.zero); set => values["_MainTex_Offset"] = value; }
        public Vector2 mainTextureScale { get => Get("_MainTex_Scale", Vector2.one); set => values["_MainTex_Scale"] = value; }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public void SetFloat(string name, float value) => values[name] = value;
        public float GetFloat(string name) => Get(name, 0f);
        public void SetInt(string name, int value) => values[name] = (float)value;
        public void SetColor(string name, Color value) => values[name] = value;
        public Color GetColor(string name) => Get(name, Color.white);
        public void SetVector(string name, Vector4 value) => values[name] = value;
        public Vector4 GetVector(string name) => Get(name, Vector4.zero);
        public void SetTexture(string name, Texture value) => values[name] = value;
        public Texture GetTexture(string name) => Get<Texture>(name, null);
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly Dictionary<string, object> values = new();
        public bool isEmpty => values.Count == 0;
        public void Clear() => values.Clear();
        public void SetFloat(string name, float value) => values[name] = value;
        public void SetVector(string name, Vector4 value) => values[name] = value;
        public void SetColor(string name, Color value) => values[name] = value;
        public void SetTexture(string name, Texture value) => values[name] = value;
        public float GetFloat(string name) => values.TryGetValue(name, out object v) && v is float f ? f : 0f;
        public Vector4 GetVector(string name) => values.TryGetValue(name, out object v) ? v is Vector4 x ? x : v is Color c ? c : Vector4.zero : Vector4.zero;
    }

    public sealed class Mesh : Object
    {
        Vector3[] verts = new Vector3[0], norms = new Vector3[0];
        Vector2[] uvs = new Vector2[0];
        readonly List<int[]> submeshes = new() { new int[0] };
        public IndexFormat indexFormat;
        public Bounds bounds;
        public Vector3[] vertices { get => (Vector3[])verts.Clone(); set => verts = (Vector3[])value.Clone(); }
        public Vector3[] normals { get => (Vector3[])norms.Clone(); set => norms = (Vector3[])value.Clone(); }
        public Vector2[] uv { get => (Vector2[])uvs.Clone(); set => uvs = (Vector2[])value.Clone(); }
        public int[] triangles { get => submeshes.SelectMany(t => t).ToArray(); set { submeshes.Clear(); submeshes.Add((int[])value.Clone()); } }
        public int vertexCount => verts.Length;
        public int subMeshCount { get => submeshes.Count; set { while (submeshes.Count < value) submeshes.Add(new int[0]); if (value > 0) submeshes.RemoveRange(value, submeshes.Count - value); } }
        public int[] GetTriangles(int submesh) => (int[])submeshes[submesh].Clone();
        public void SetTriangles(int[] triangles, int submesh) { if (submesh >= subMeshCount) subMeshCount = submesh + 1; submeshes[submesh] = (int[])triangles.Clone(); }
        public void SetTriangles(List<int> triangles, int submesh) => SetTriangles(triangles.ToArray(), submesh);
        public void RecalculateNormals() { }
        public void RecalculateBounds()
        {
            if (verts.Length == 0) { bounds = default; return; }
            Vector3 lo = verts[0], hi = verts[0];
            foreach (Vector3 v in verts) { lo = new(Math.Min(lo.x, v.x), Math.Min(lo.y, v.y), Math.Min(lo.z, v.z)); hi = new(Math.Max(hi.x, v.x), Math.Max(hi.y, v.y), Math.Max(hi.z, v.z)); }
            bounds = new Bounds((lo + hi) * .5f, hi - lo);
        }
    }

    public struct Resolution { public int width, height, refreshRate; public override string ToString() => width + " x " + height + " @ " + refreshRate + "Hz"; }

    // A 1280x720 window on a 1920x1080 desktop to start; SetResolution changes size and mode at once.
    public static class Screen
    {
        public static int width { get; private set; }
        public static int height { get; private set; }
        public static FullScreenMode fullScreenMode { get; set; }
        public static bool fullScreen { get => fullScreenMode != FullScreenMode.Windowed; set => fullScreenMode = value ? FullScreenMode.FullScreenWindow : FullScreenMode.Windowed; }
        public static Resolution currentResolution => new() { width = 1920, height = 1080, refreshRate = 60 };
        public static Resolution[] resolutions => new[] { new Resolution { width = 1280, height = 720, refreshRate = 60 }, currentResolution };
        public static void SetResolution(int width, int height, FullScreenMode mode) { Screen.width = width; Screen.height = height; fullScreenMode = mode; }
        public static void SetResolution(int width, int height, bool fullscreen) => SetResolution(width, height, fullscreen ? FullScreenMode.FullScreenWindow : FullScreenMode.Windowed);
        internal static void Reset() => SetResolution(1280, 720, FullScreenMode.Windowed);
        static Screen() => Reset();
    }

    public sealed class Event
    {
        public static Event current { get; set; }
        public EventType type;
        public KeyCode keyCode;
        public bool alt, shift, control;
        public Vector2 mousePosition;
        public void Use() => type = EventType.Used;
    }

    public sealed class GUIStyleState { public Color textColor = Color.black; public Texture2D background; }
    public sealed class GUIStyle
    {
        public TextAnchor alignment;
        public int fontSize;
        public bool wordWrap;
        public GUIStyleState normal { get; set; } = new();
        public GUIStyle() { }
        public GUIStyle(GUIStyle other) { alignment = other.alignment; fontSize = other.fontSize; wordWrap = other.wordWrap; normal = new GUIStyleState { textColor = other.normal.textColor, background = other.normal.background }; }
    }
    public sealed class GUISkin : Object { public GUIStyle label = new() { normal = { textColor = Color.white } }, box = new(), button = new(); }

    // Draws nothing; what OnGUI drew this frame is listed in Drawn (stand-in only) for tests.
    public static class GUI
    {
        public static readonly List<(Rect rect, Texture texture)> Drawn = new();
        public static Color color = Color.white;
        public static int depth;
        public static bool enabled = true;
        public static GUISkin skin { get; } = new();
        internal static void Reset() { Drawn.Clear(); color = Color.white; depth = 0; enabled = true; }
        public static void DrawTexture(Rect position, Texture image) => DrawTexture(position, image, ScaleMode.StretchToFill);
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend = true) { if (image && (Event.current == null || Event.current.type == EventType.Repaint)) Drawn.Add((position, image)); }
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords) => DrawTexture(position, image);
        public static void Label(Rect position, string text) { }
        public static void Label(Rect position, string text, GUIStyle style) { }
    }
}
