// Stand-in for Unity: rendering types that draw nothing but hold their values (cameras, renderers, sprites, textures with real pixels,
// materials, shaders, meshes), IMGUI (GUI draws nothing), Screen, Event, and UnityEngine.UI's RawImage.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering { public enum IndexFormat { UInt32 = 1 } }


namespace UnityEngine.UI
{
    public abstract class Graphic : MonoBehaviour
    {
        public RectTransform rectTransform => transform as RectTransform;
        public bool raycastTarget = true;
    }
    public class RawImage : Graphic
    {
        public Texture texture;
    }
}

namespace UnityEngine
{
    public enum SpriteMeshType { FullRect, Tight }
    public enum TextureFormat { RGB24 = 3, RGBA32 = 4 }
    public enum FilterMode { Point, Bilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum RenderTextureFormat { ARGB32 = 0, Default = 7 }
    public enum ScaleMode { StretchToFill }
    public enum TextAnchor { MiddleCenter = 4 }
    public enum FullScreenMode { FullScreenWindow = 1, Windowed = 3 }
    public enum EventType { KeyDown = 4, KeyUp, Repaint = 7, Used = 12 }


    // Draws nothing: rendering raises onPreCull and onPostRender (the handlers move billboards per camera); the target keeps its pixels.
    public sealed class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera cam);
        public static CameraCallback onPreCull, onPostRender;
        public float fieldOfView = 60, nearClipPlane = .3f, farClipPlane = 1000, depth;
        public int cullingMask = -1;
        public RenderTexture targetTexture;
        Matrix4x4? custom;
        public float aspect => targetTexture ? (float)targetTexture.width / targetTexture.height : (float)Screen.width / Screen.height;
        public Matrix4x4 projectionMatrix { get => custom ?? Matrix4x4.Perspective(fieldOfView, aspect, nearClipPlane, farClipPlane); set => custom = value; }
        public void Render()
        {
            Raise(onPreCull); Raise(onPostRender);
            void Raise(CameraCallback handlers) { if (handlers != null) foreach (CameraCallback h in handlers.GetInvocationList()) try { h(this); } catch (Exception e) { Debug.LogException(e); } }
        }
        public void CopyFrom(Camera o)
        {
            fieldOfView = o.fieldOfView; nearClipPlane = o.nearClipPlane; farClipPlane = o.farClipPlane; depth = o.depth;
            cullingMask = o.cullingMask; targetTexture = o.targetTexture; custom = o.custom;
            transform.SetPositionAndRotation(o.transform.position, o.transform.rotation); gameObject.layer = o.gameObject.layer;
        }
    }

    public class Renderer : Component
    {
        MaterialPropertyBlock block;
        Material[] materials = new Material[0];
        public bool enabled = true;
        public int sortingOrder;
        public Material sharedMaterial { get => materials.Length > 0 ? materials[0] : null; set { if (materials.Length == 0) materials = new Material[1]; materials[0] = value; } }
        public Material[] sharedMaterials { get => (Material[])materials.Clone(); set => materials = (Material[])value.Clone(); }
        public void GetPropertyBlock(MaterialPropertyBlock properties) { properties.values.Clear(); if (block != null) foreach (var kv in block.values) properties.values[kv.Key] = kv.Value; }
        public void SetPropertyBlock(MaterialPropertyBlock properties) { block = new MaterialPropertyBlock(); if (properties != null) foreach (var kv in properties.values) block.values[kv.Key] = kv.Value; }
    }

    public sealed class SpriteRenderer : Renderer
    {
        public Sprite sprite;
        public Color color = Color.white;
        public bool flipX;
        public SpriteRenderer() => sharedMaterial = Material.SpritesDefault;
    }

    public sealed class LineRenderer : Renderer
    {
        Vector3[] points = new Vector3[0];
        public Color startColor = Color.white, endColor = Color.white;
        public float startWidth = 1, endWidth = 1;
        public bool useWorldSpace = true;
        public int numCapVertices;
        public int positionCount { get => points.Length; set => Array.Resize(ref points, value); }
        public void SetPositions(Vector3[] positions) => Array.Copy(positions, points, Math.Min(positions.Length, points.Length));
    }

    public class MeshRenderer : Renderer { }
    public sealed class MeshFilter : Component { public Mesh sharedMesh; }
    public class Collider : Component { }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }
        public Bounds bounds => new(new Vector3((rect.width / 2 - pivot.x) / pixelsPerUnit, (rect.height / 2 - pivot.y) / pixelsPerUnit, 0), new Vector3(rect.width / pixelsPerUnit, rect.height / pixelsPerUnit, .2f));
        /// <summary>
        /// The extrude and meshType arguments are ignored. The pivot is kept in pixels by scaling
        /// the normalized pivot by the rect size, as Unity's Sprite.pivot reports it.
        /// </summary>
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
        internal Texture(int width, int height) { w = width; h = height; px = new Color32[Math.Max(0, width * height)]; }
    }

    // Pixel arrays run from the bottom row up (index = y * width + x), as in Unity.
    public sealed class Texture2D : Texture
    {
        static Texture2D white, black;
        /// <summary>
        /// Every texture reports readable in this stub, whereas in Unity this depends on the
        /// texture's import or creation settings.
        /// </summary>
        public bool isReadable => true;
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : base(width, height) { }
        public static Texture2D whiteTexture => white ??= Solid("UnityWhite", new Color32(255, 255, 255, 255));
        public static Texture2D blackTexture => black ??= Solid("UnityBlack", new Color32(0, 0, 0, 255));
        static Texture2D Solid(string name, Color32 c) { var t = new Texture2D(4, 4) { name = name }; Array.Fill(t.px, c); return t; }
        public Color32[] GetPixels32() => (Color32[])px.Clone();
        public void SetPixels32(Color32[] colors) { if (colors.Length < px.Length) throw new ArgumentException("Array size must be at least width*height"); Array.Copy(colors, px, px.Length); }
        /// <summary>
        /// Apply does nothing in this stub, because pixels set with SetPixels32 already sit in the
        /// array that GetPixels32, ReadPixels and Blit use. In Unity, Apply uploads CPU-side
        /// changes to the GPU.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }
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
        public int antiAliasing = 1;
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format = RenderTextureFormat.Default) : base(width, height) { }
        /// <summary>
        /// Create always reports success and Release frees nothing here, since no GPU memory is
        /// allocated. Pixels stay in the array until the object is dropped.
        /// </summary>
        public bool Create() => true;
        public void Release() { }
        /// <summary>
        /// Each call builds a new texture, unlike Unity, which may hand back a pooled texture that
        /// was released earlier.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0, RenderTextureFormat format = RenderTextureFormat.Default) => new(width, height, depthBuffer, format);
        /// <summary>
        /// The released texture is only marked destroyed, so any later truth test on it is false.
        /// Unity returns it to a pool for reuse instead.
        /// </summary>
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
        /// <summary>
        /// Every shader reports supported in this stub, unlike Unity, where this depends on the
        /// graphics hardware.
        /// </summary>
        public bool isSupported => true;
        /// <summary>
        /// Any name gives a shader here, cached per name and rebuilt if the cached one was
        /// destroyed. Unity returns null for a shader it cannot find.
        /// </summary>
        public static Shader Find(string name) { if (!found.TryGetValue(name, out Shader s) || !s) found[name] = s = new Shader { name = name }; return s; }
    }

    public class Material : Object
    {
        static Material sprites, standard;
        internal static Material SpritesDefault => sprites ? sprites : sprites = new Material(Shader.Find("Sprites/Default")) { name = "Sprites-Default" };
        internal static Material Default => standard ? standard : standard = new Material(Shader.Find("Standard")) { name = "Default-Material" };
        readonly Dictionary<string, object> values = new();
        public Shader shader;
        public Material(Shader shader) => this.shader = shader;
        public Material(Material source) { shader = source.shader; name = source.name; foreach (var kv in source.values) values[kv.Key] = kv.Value; }
        T Get<T>(string n, T fallback) => values.TryGetValue(n, out object v) && v is T t ? t : fallback;
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public Vector2 mainTextureOffset { get => Get("_MainTex_Offset", Vector2.zero); set => values["_MainTex_Offset"] = value; }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public void SetFloat(string name, float value) => values[name] = value;
        public void SetColor(string name, Color value) => values[name] = value;
        public Color GetColor(string name) => Get(name, Color.white);
        public void SetTexture(string name, Texture value) => values[name] = value;
        public Texture GetTexture(string name) => Get<Texture>(name, null);
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly Dictionary<string, object> values = new();
        public void SetFloat(string name, float value) => values[name] = value;
        public void SetVector(string name, Vector4 value) => values[name] = value;
    }

    public sealed class Mesh : Object
    {
        Vector3[] verts = new Vector3[0];
        Vector2[] uvs = new Vector2[0];
        readonly List<int[]> submeshes = new() { new int[0] };
        public IndexFormat indexFormat;
        public Vector3[] vertices { get => (Vector3[])verts.Clone(); set => verts = (Vector3[])value.Clone(); }
        public Vector2[] uv { get => (Vector2[])uvs.Clone(); set => uvs = (Vector2[])value.Clone(); }
        public int[] triangles { get => submeshes.SelectMany(t => t).ToArray(); set { submeshes.Clear(); submeshes.Add((int[])value.Clone()); } }
        public int subMeshCount { get => submeshes.Count; set { while (submeshes.Count < value) submeshes.Add(new int[0]); if (value > 0) submeshes.RemoveRange(value, submeshes.Count - value); } }
        public void SetTriangles(int[] triangles, int submesh) { if (submesh >= subMeshCount) subMeshCount = submesh + 1; submeshes[submesh] = (int[])triangles.Clone(); }
        public void SetTriangles(List<int> triangles, int submesh) => SetTriangles(triangles.ToArray(), submesh);
        /// <summary>
        /// Both recalculations do nothing in this stub. This mesh stores no normals or bounds, only
        /// vertices, UVs and per-submesh triangle lists.
        /// </summary>
        public void RecalculateNormals() { }
        public void RecalculateBounds() { }
    }

    public struct Resolution { public int width, height; }

    // A 1280x720 window on a 1920x1080 desktop to start; SetResolution changes size and mode at once.
    public static class Screen
    {
        public static int width { get; private set; }
        public static int height { get; private set; }
        public static FullScreenMode fullScreenMode { get; set; }
        public static bool fullScreen { get => fullScreenMode != FullScreenMode.Windowed; set => fullScreenMode = value ? FullScreenMode.FullScreenWindow : FullScreenMode.Windowed; }
        public static Resolution currentResolution => new() { width = 1920, height = 1080 };
        public static void SetResolution(int width, int height, FullScreenMode mode) { Screen.width = width; Screen.height = height; fullScreenMode = mode; }
        internal static void Reset() => SetResolution(1280, 720, FullScreenMode.Windowed);
        static Screen() => Reset();
    }

    public sealed class Event
    {
        public static Event current { get; set; }
        public EventType type;
        public KeyCode keyCode;
        public bool alt;
        public void Use() => type = EventType.Used;
    }

    public sealed class GUIStyleState { public Color textColor = Color.black; }
    public sealed class GUIStyle
    {
        public TextAnchor alignment;
        public int fontSize;
        public GUIStyleState normal { get; set; } = new();
        public GUIStyle() { }
        public GUIStyle(GUIStyle other) { alignment = other.alignment; fontSize = other.fontSize; normal = new GUIStyleState { textColor = other.normal.textColor }; }
    }
    public sealed class GUISkin : Object { public GUIStyle label = new() { normal = { textColor = Color.white } }; }

    // Draws nothing.
    public static class GUI
    {
        public static Color color = Color.white;
        public static int depth;
        public static GUISkin skin { get; } = new();
        internal static void Reset() { color = Color.white; depth = 0; }
        public static void DrawTexture(Rect position, Texture image) => DrawTexture(position, image, ScaleMode.StretchToFill);
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend = true) { }
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords) => DrawTexture(position, image);
        public static void Label(Rect position, string text) { }
        public static void Label(Rect position, string text, GUIStyle style) { }
    }
}
