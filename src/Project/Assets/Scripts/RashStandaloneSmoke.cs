/*
 * Smoke-tests a standalone player build when it is launched with -rash-smoke-test, and does
 * nothing in the editor. It installs itself after the scene loads and quits with exit code 1 on
 * any error, exception or assert log. The Start coroutine checks that the world and shaders are
 * ready. It then opens the title through reflection and, for 12 seconds, compares the intro's
 * displayed frame with the playing audio sample position. Next it captures the opening menu,
 * starts the race, waits 12 seconds, checks every renderer's shaders, captures the road camera and
 * requires the Racing screen before quitting with 0.
 */
using System.Collections;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

// Launch-only player verifier. It boots the unchanged production world and captures
// both the title and the live race as images in the requested output folder.
public sealed class RashStandaloneSmoke : MonoBehaviour {
    /// <summary>
    /// Used with reflection to reach non-public instance fields and methods of RashPrototype and
    /// RashTitleIntro.
    /// </summary>
    const System.Reflection.BindingFlags Private = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic;
    public static bool Active => !Application.isEditor && System.Environment.GetCommandLineArgs().Contains("-rash-smoke-test");
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)] static void Install() {
        if (Active) new GameObject("Standalone verification").AddComponent<RashStandaloneSmoke>();
    }
    /// <summary>
    /// A failed Need throws inside the Start coroutine, which is logged as an exception and so also
    /// lands here with exit code 1.
    /// </summary>
    void Awake() => Application.logMessageReceived += Error;
    void OnDestroy() => Application.logMessageReceived -= Error;
    void Error(string text, string stack, LogType type) {
        if (type == LogType.Error || type == LogType.Exception || type == LogType.Assert) Application.Quit(1);
    }
    /// <summary>
    /// Names passed here and to Call must match the non-public members of RashPrototype exactly.
    /// </summary>
    static object Field(RashPrototype p, string name) => typeof(RashPrototype).GetField(name, Private).GetValue(p);
    static void Call(RashPrototype p, string name, params object[] args) => typeof(RashPrototype).GetMethod(name, Private).Invoke(p, args);
    static void Need(bool ok, string message) { if (!ok) throw new System.Exception(message); }
    static void Capture(string folder, string name, Texture2D image) {
        Need(image && image.width > 0, "Standalone capture failed");
        // Counts distinct 24-bit RGB values, ignoring alpha; a frame cleared to one colour gives 1
        // and fails the 25-colour minimum.
        Need(image.GetPixels32().Select(c => c.r << 16 | c.g << 8 | c.b).Distinct().Count() > 25, "Standalone rendered a flat screen");
        var pixels = image.GetPixels32();
        // Writes a binary PPM: an ASCII P6 header with width, height and max value 255, followed
        // by raw RGB bytes.
        using (var file = new BinaryWriter(File.Create(Path.Combine(folder, name + ".ppm"))))
        {
            file.Write(Encoding.ASCII.GetBytes("P6\n" + image.width + " " + image.height + "\n255\n"));
            // Texture2D pixel rows start at the bottom while PPM rows start at the top, so rows
            // are emitted from the last to the first.
            for (int y = image.height - 1; y >= 0; y--) for (int x = 0; x < image.width; x++)
            {
                var c = pixels[y * image.width + x]; file.Write(c.r); file.Write(c.g); file.Write(c.b);
            }
        }
    }
    static void CaptureWorld(RashPrototype p, string folder) {
        // Renders the road camera into its own target texture and remembers the active render
        // texture so it can be restored afterwards.
        Camera camera = (Camera)Field(p, "roadCamera"); camera.Render(); RenderTexture previous = camera.targetTexture; RenderTexture active = RenderTexture.active;
        var image = new Texture2D(previous.width, previous.height, TextureFormat.RGB24, false);
        // ReadPixels copies from RenderTexture.active, so the camera target is made active first;
        // the finally block restores it and frees the temporary texture even if Capture throws.
        try { RenderTexture.active = previous; image.ReadPixels(new Rect(0, 0, previous.width, previous.height), 0, 0); image.Apply(); Capture(folder, "player_race", image); }
        finally { RenderTexture.active = active; Object.Destroy(image); }
    }
    IEnumerator Start() {
        string[] arguments = System.Environment.GetCommandLineArgs(); int slot = System.Array.IndexOf(arguments, "-rash-smoke-output");
        // The output folder is the argument that follows -rash-smoke-output; CreateDirectory also
        // accepts a folder that already exists.
        Need(slot >= 0 && slot + 1 < arguments.Length, "Standalone capture directory missing"); string folder = arguments[slot + 1]; Directory.CreateDirectory(folder);
        // Waits one frame so the production scene's own startup has run before its state is read.
        yield return null;
        var p = Object.FindFirstObjectByType<RashPrototype>(); Need(p && (bool)Field(p, "worldReady"), "Standalone world did not initialize");
        Material solid = Resources.Load<Material>("RoadRash3/runtime_solid"); Need(solid && solid.shader && solid.shader.isSupported, "Standalone solid shader missing/unsupported");
        Call(p, "BeginOpening", "", "");
        var intro = (RashTitleIntro)Field(p, "titleIntro");
        var effects = (AudioSource)typeof(RashTitleIntro).GetField("effects", Private).GetValue(intro);
        float until = Time.realtimeSinceStartup + 12f; float maxOffset = 0f; int audioChecks = 0;
        while (Time.realtimeSinceStartup < until) {
            yield return null;
            // Compares only while the clip is playing and its position lies between the first
            // sample and a quarter second before the end, e.g. the last 11025 samples at 44100 Hz.
            if (effects.isPlaying && effects.timeSamples > 0 && effects.timeSamples < effects.clip.samples - effects.clip.frequency / 4) {
                float actual = (float)effects.timeSamples / effects.clip.frequency;
                // FrameIndex / 12 is the start time of the shown frame; e.g. audio at 2.00 s with
                // frame 23 shown gives 1.917 s, an offset of 0.083 that passes the 0.15 limit.
                float displayed = intro.FrameIndex / 12f;
                float offset = Mathf.Abs(actual - displayed);
                maxOffset = Mathf.Max(maxOffset, offset); audioChecks++;
                Need(offset < 0.15f, "Title animation drifted away from actual audio samples: " + offset);
            }
        }
        // More than 20 in-range comparisons are required so that a silent or never-started cue
        // cannot pass.
        Need(audioChecks > 20, "Title audio synchronization was not exercised");
        Debug.Log("RASH_TITLE_SYNC_PASS: " + audioChecks + " live audio/frame comparisons, maximum offset " + maxOffset + " seconds (12fps frame quantization included).");
        // Renders the opening menu offscreen with a separate RashMenuGraphics instance, disposed
        // even if the capture check throws.
        var menu = new RashMenuGraphics(); try { Capture(folder, "player_opening", menu.Opening(false, 0, "", null, true)); } finally { menu.Dispose(); }
        Call(p, "StartRace");
        yield return new WaitForSecondsRealtime(12);
        // Every active renderer's shared materials must be present and use a shader the player
        // supports.
        foreach (var renderer in Object.FindObjectsByType<Renderer>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
            foreach (var shared in renderer.sharedMaterials) Need(shared && shared.shader && shared.shader.isSupported, "Player renderer has missing shader: " + renderer.name);
        CaptureWorld(p, folder);
        // Compares the string form of the prototype's screen field with Racing.
        Need(Field(p, "screen").ToString() == "Racing", "Player did not reach race");
        Debug.Log("RASH_STANDALONE_SMOKE_PASS: explicit boot scene, retained shaders, native title and race rendered in Windows player; save writes disabled.");
        Application.Quit(0);
    }
}
