// Stand-in for Unity: Resources (loaded from a folder of files), TextAsset, JsonUtility (System.Text.Json over public fields) and
// PlayerPrefs (in memory, written to a JSON file).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace UnityEngine
{
    public class TextAsset : Object
    {
        readonly byte[] data;
        internal TextAsset(byte[] data) => this.data = data;
        public string text => Encoding.UTF8.GetString(data).TrimStart('\uFEFF');
    }

    // Files under Root: .json/.txt/.bytes -> TextAsset, .png -> Texture2D, .wav -> AudioClip, .mat (JSON {"shader":"Name"}) -> Material.
    // Paths match without extension and regardless of case; one instance per file until UnloadAsset or Destroy.
    public static class Resources
    {
        static string DefaultRoot => Path.Combine(AppContext.BaseDirectory, "Resources");
        public static string Root = DefaultRoot;
        static readonly Dictionary<string, Object> cache = new();
        internal static void Reset() { Root = DefaultRoot; cache.Clear(); }

        /// <summary>
        /// Only these extensions can be found in this stub, whereas Unity's Resources also loads
        /// other asset kinds such as prefabs.
        /// </summary>
        static Type Kind(string file) => Path.GetExtension(file).ToLowerInvariant() switch
        {
            ".json" or ".txt" or ".bytes" or ".csv" or ".xml" => typeof(TextAsset), ".png" or ".jpg" => typeof(Texture2D),
            ".wav" => typeof(AudioClip), ".mat" => typeof(Material), _ => null
        };

        static string Folder(string path)
        {
            string dir = Root;
            foreach (string part in path.Split('/', StringSplitOptions.RemoveEmptyEntries))
            {
                if (!Directory.Exists(dir)) return null;
                dir = Directory.EnumerateDirectories(dir).FirstOrDefault(d => string.Equals(Path.GetFileName(d), part, StringComparison.OrdinalIgnoreCase));
                if (dir == null) return null;
            }
            return Directory.Exists(dir) ? dir : null;
        }

        public static T Load<T>(string path) where T : Object => (T)Load(path, typeof(T));
        public static Object Load(string path, Type type)
        {
            int slash = path.LastIndexOf('/');
            string dir = Folder(slash < 0 ? "" : path.Substring(0, slash)), name = path.Substring(slash + 1);
            if (dir == null) return null;
            string file = Directory.EnumerateFiles(dir).Where(f => string.Equals(Path.GetFileNameWithoutExtension(f), name, StringComparison.OrdinalIgnoreCase) && Kind(f) != null && type.IsAssignableFrom(Kind(f)))
                .OrderBy(f => f, StringComparer.Ordinal).FirstOrDefault();
            return file == null ? null : Get(file);
        }

        public static T[] LoadAll<T>(string path) where T : Object
        {
            string dir = Folder(path);
            if (dir == null) return new T[0];
            return Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories).Where(f => Kind(f) != null && typeof(T).IsAssignableFrom(Kind(f)))
                .Select(f => (T)Get(f)).Where(o => o).OrderBy(o => o.name, StringComparer.Ordinal).ToArray();
        }

        public static void UnloadAsset(Object asset) { foreach (var key in cache.Where(kv => ReferenceEquals(kv.Value, asset)).Select(kv => kv.Key).ToList()) cache.Remove(key); }

        static Object Get(string file)
        {
            if (cache.TryGetValue(file, out Object o) && o) return o;
            o = Read(file);
            if (o) { o.name = Path.GetFileNameWithoutExtension(file); cache[file] = o; }
            return o;
        }

        static Object Read(string file)
        {
            byte[] data = File.ReadAllBytes(file);
            Type kind = Kind(file);
            if (kind == typeof(TextAsset)) return new TextAsset(data);
            if (kind == typeof(AudioClip)) return AudioClip.FromWav(data);
            if (kind == typeof(Material))
            {
                using var doc = JsonDocument.Parse(data);
                return new Material(Shader.Find(doc.RootElement.TryGetProperty("shader", out JsonElement s) ? s.GetString() : "Standard"));
            }
            var t = new Texture2D(1, 1);
            Decode(data, t);
            return t;
        }

        // RGBA32 decode with StbImageSharp; rows flipped so that y = 0 is the bottom row.
        internal static void Decode(byte[] data, Texture2D texture)
        {
            var image = StbImageSharp.ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha);
            int w = image.Width, h = image.Height;
            var px = new Color32[w * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++) { int i = ((h - 1 - y) * w + x) * 4; px[y * w + x] = new Color32(image.Data[i], image.Data[i + 1], image.Data[i + 2], image.Data[i + 3]); }
            texture.Reinitialize(w, h, px);
        }
    }

    // Public instance fields (not readonly, not [NonSerialized]) of classes and structs, arrays, nesting; compact output.
    public static class JsonUtility
    {
        static readonly JsonSerializerOptions options = new()
        {
            IncludeFields = true, NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
            TypeInfoResolver = new DefaultJsonTypeInfoResolver { Modifiers = { FieldsOnly } }
        };

        /// <summary>
        /// Keeps only public fields, because the default resolver lists no private members. Unity
        /// also writes private fields marked [SerializeField], and it skips fields whose custom
        /// class or struct is not marked [Serializable], which this stub does not check.
        /// </summary>
        static void FieldsOnly(JsonTypeInfo info)
        {
            if (info.Kind != JsonTypeInfoKind.Object) return;
            for (int i = info.Properties.Count - 1; i >= 0; i--)
                if (info.Properties[i].AttributeProvider is not FieldInfo f || f.IsInitOnly || f.IsDefined(typeof(NonSerializedAttribute))) info.Properties.RemoveAt(i);
        }

        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));
        public static object FromJson(string json, Type type)
        {
            if (string.IsNullOrEmpty(json)) return type.IsValueType ? Activator.CreateInstance(type) : null;
            try { return JsonSerializer.Deserialize(json, type, options); }
            catch (JsonException e) { throw new ArgumentException("JSON parse error: " + e.Message, e); }
        }
        public static string ToJson(object obj) => obj == null ? "" : JsonSerializer.Serialize(obj, obj.GetType(), options);
    }

    // In memory; FilePath and Load are the stand-in's own. Save writes {key: value} when something changed since Load/Save,
    // ints as integers, floats always with a '.' or exponent, strings as strings.
    public static class PlayerPrefs
    {
        /// <summary>
        /// Only the string setter and getter exist in this stub, while Unity's PlayerPrefs also has
        /// int and float accessors and DeleteKey; Load and Save here still carry int and float
        /// values.
        /// </summary>
        static readonly Dictionary<string, object> values = new();
        static bool dirty;
        public static string FilePath;
        internal static void Reset() { values.Clear(); dirty = false; FilePath = null; }

        public static void Load()
        {
            values.Clear(); dirty = false;
            if (FilePath == null || !File.Exists(FilePath)) return;
            try
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(FilePath));
                foreach (JsonProperty p in doc.RootElement.EnumerateObject())
                {
                    string raw = p.Value.GetRawText();
                    values[p.Name] = p.Value.ValueKind == JsonValueKind.String ? p.Value.GetString() : raw.IndexOfAny(new[] { '.', 'e', 'E' }) >= 0 ? (object)p.Value.GetSingle() : p.Value.GetInt32();
                }
            }
            catch (Exception e) when (e is JsonException || e is FormatException || e is InvalidOperationException) { values.Clear(); Debug.LogWarning("PlayerPrefs file unreadable: " + FilePath); }
        }

        public static void Save()
        {
            if (FilePath == null || !dirty) return;
            using (var stream = File.Create(FilePath))
            using (var w = new Utf8JsonWriter(stream, new JsonWriterOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping, Indented = true }))
            {
                w.WriteStartObject();
                foreach (var kv in values)
                {
                    w.WritePropertyName(kv.Key);
                    if (kv.Value is string s) w.WriteStringValue(s);
                    else if (kv.Value is int i) w.WriteNumberValue(i);
                    else { string f = ((float)kv.Value).ToString("R", CultureInfo.InvariantCulture); w.WriteRawValue(f.IndexOfAny(new[] { '.', 'E' }) >= 0 ? f : f + ".0"); }
                }
                w.WriteEndObject();
            }
            dirty = false;
        }

        static void Set(string key, object value) { values[key] = value; dirty = true; }
        static T Get<T>(string key, T fallback) => values.TryGetValue(key, out object v) && v is T t ? t : fallback;
        public static bool HasKey(string key) => values.ContainsKey(key);
        public static void SetString(string key, string value) => Set(key, value ?? "");
        public static string GetString(string key, string defaultValue = "") => Get(key, defaultValue);
    }
}
