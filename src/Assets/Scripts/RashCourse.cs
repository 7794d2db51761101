/*
 * Turns a JSON course description into a 3D road path and supplies the per-frame helpers that ride
 * on it. RashCourse.Select loads one country and level, integrates the per-step turn and height
 * samples into the shared static centers and angles arrays, and converts junction midpoints into
 * race distances. Point, Heading, Elevation and Curvature then sample those arrays by race
 * distance. RashCrestMotion uses RashCourse.Elevation for ground height by default, and
 * RashCrossTraffic builds its cars from RashCourse.Intersections, so Select must run first and
 * Configure must be called again after a course change. The other classes cover wheelie scaling,
 * crash trajectories, fullscreen shortcuts with a letterboxed layout, and frame-by-frame ending
 * cutscenes.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public static class RashCourse
{
    /// <summary>
    /// Native step indices of a junction; only their midpoint is used, to place an entry in
    /// Intersections.
    /// </summary>
    [Serializable] public class Junction { public int start, end; }
    [Serializable] public class Placement { public int nativeDistance, model, side, lateral; public float scale; public bool flip; }
    [Serializable] public class Model { public int id, width, height, pivotX, pivotY, kind, nativeProp, sound, hitProp; public string category; public bool hitMatched; }
    [Serializable] public class Prop { public int nativeDistance, type, lateral; public bool person; }
    /// <summary>
    /// JsonUtility maps fields by name, so these must match the JSON keys. centers and angles are
    /// sized from turn, so height must be at least as long as turn.
    /// </summary>
    [Serializable] public class Course {
        public string country;
        public string romSha256;
        public string assetRoot;
        public int countryIndex;
        public int musicSequence;
        public float miles;
        public int[] skyColor;
        public int level, nativeStart, nativeFinish;
        public int[] turn, height, rawTurn;
        public Junction[] junctions;
        public Placement[] placements;
        public Model[] models;
        public Prop[] roadProps, roadActors;
    }
    /// <summary>
    /// One turn unit turns the heading 0.09 degrees per native step, and one height unit gives a
    /// rise of 0.002 world units per forward unit.
    /// </summary>
    const float DegreesPerTurn = 0.09f, GradePerHill = 0.002f;
    /// <summary>
    /// centers[n] is the road centreline at native index n and angles[n] is its heading in radians;
    /// both are rebuilt by Select and stay null until it runs.
    /// </summary>
    static Vector3[] centers;
    static float[] angles;
    public static Course Data { get; private set; }
    /// <summary>
    /// World units per native step, chosen so that nativeStart..nativeFinish spans exactly the race
    /// length from the country catalog.
    /// </summary>
    public static float UnitsPerNative { get; private set; }
    public static int CountryIndex { get; private set; } = -1;
    public static int Level { get; private set; } = 1;
    /// <summary>
    /// Falls back to "Course" when the JSON leaves assetRoot empty; this throws if no course is
    /// loaded yet.
    /// </summary>
    public static string AssetRoot => string.IsNullOrEmpty(Data.assetRoot) ? "Course" : Data.assetRoot;
    /// <summary>
    /// Race length comes from the catalog's per-level miles, not from Data.miles; Level is 1-based,
    /// hence the Level - 1 index.
    /// </summary>
    public static float FinishDistance => RashRaceState.StartDistance + RashCountryCatalog.Get(CountryIndex).miles[Level - 1] * RashRaceState.UnitsPerMile;

    public static void Initialize()
    {
        // Loads the default course only once, so later calls keep whatever Select last chose.
        if (Data == null) Select(0, 1);
    }

    /// <summary>
    /// Returns false without reloading when the same country and level is already loaded, and true
    /// after a reload. The level is clamped to 1..5, so a request for level 7 loads level 5.
    /// </summary>
    public static bool Select(int countryIndex, int level = 1)
    {
        level = Mathf.Clamp(level, 1, 5);
        if (Data != null && CountryIndex == countryIndex && Level == level) return false;
        RashCountryCatalog.Country country = RashCountryCatalog.Get(countryIndex);
        // Country 0 loads from "Course" (level 1 is named brazil_level1); every other country
        // loads from "Countries/<key>/levelN".
        string resource = level == 1
            ? (countryIndex == 0 ? "Course/brazil_level1" : "Countries/" + country.key + "/level1")
            : (countryIndex == 0 ? "Course" : "Countries/" + country.key) + "/level" + level;
        TextAsset asset = Resources.Load<TextAsset>("RoadRash3/" + resource);
        // Throws before anything is assigned, so the previously loaded course and its indices stay
        // in place.
        if (!asset) throw new System.InvalidOperationException("Original country Level 1 course asset missing");
        Data = JsonUtility.FromJson<Course>(asset.text);
        CountryIndex = countryIndex;
        Level = level;
        // Example: if the finish is 1000 units past the start and nativeFinish - nativeStart is
        // 500, each native step is 2 world units.
        UnitsPerNative = (FinishDistance - RashRaceState.StartDistance) / (Data.nativeFinish - Data.nativeStart);
        centers = new Vector3[Data.turn.Length];
        angles = new float[centers.Length];
        // Integrates forward from nativeStart. That entry stays at zero from the fresh arrays, so
        // the start line sits at the world origin heading along +Z. The heading change uses the
        // average of adjacent turn samples: two samples of 10 give 0.9 degrees for the step.
        for (int n = Data.nativeStart + 1; n < centers.Length; n++)
        {
            float turn = (Data.turn[n - 1] + Data.turn[n]) * .5f * DegreesPerTurn * Mathf.Deg2Rad;
            angles[n] = angles[n - 1] + turn;
            // Steps along the mean of the old and new heading (midpoint rule); heading 0 moves
            // along +Z, and positive angles move toward +X.
            float angle = (angles[n - 1] + angles[n]) * .5f;
            centers[n] = centers[n - 1] + new Vector3(Mathf.Sin(angle), 0, Mathf.Cos(angle)) * UnitsPerNative;
            // y is overwritten after the move: two heights of 50 with 2 units per step rise 50 *
            // 0.002 * 2 = 0.2.
            centers[n].y = centers[n - 1].y + (Data.height[n - 1] + Data.height[n]) * .5f * GradePerHill * UnitsPerNative;
        }
        // Before the start the road runs straight back along -Z with heading 0 and ignores the
        // turn data, though it still follows the heights.
        for (int n = Data.nativeStart - 1; n >= 0; n--)
        {
            angles[n] = 0;
            centers[n] = centers[n + 1] - Vector3.forward * UnitsPerNative;
            centers[n].y = centers[n + 1].y - (Data.height[n + 1] + Data.height[n]) * .5f * GradePerHill * UnitsPerNative;
        }
        Intersections = new float[Data.junctions.Length];
        for (int n = 0; n < Intersections.Length; n++)
            Intersections[n] = Distance((Data.junctions[n].start + Data.junctions[n].end) * .5f);
        return true;
    }
    /// <summary>
    /// Inverse of Index: nativeStart maps to StartDistance. With 2 units per step, native
    /// nativeStart + 10 is StartDistance + 20.
    /// </summary>
    public static float Distance(float native) => RashRaceState.StartDistance + (native - Data.nativeStart) * UnitsPerNative;
    static float Index(float distance) => Data.nativeStart + (distance - RashRaceState.StartDistance) / UnitsPerNative;
    public static Model FindModel(int id) => Array.Find(Data.models, m => m.id == id);
    public static float Heading(float distance)
    {
        if (Data == null) return 0;
        // Clamping holds the first or last heading for distances beyond the sampled road. The
        // value is interpolated linearly between samples and returned in degrees.
        float index = Mathf.Clamp(Index(distance), 0, angles.Length - 1);
        int low = Mathf.FloorToInt(index);
        return Mathf.Lerp(angles[low], angles[Mathf.Min(low + 1, angles.Length - 1)], index - low) * Mathf.Rad2Deg;
    }
    public static Vector3 Point(float distance, float lane = 0)
    {
        // With no course loaded the road is a flat straight line: x is the lane and z is the
        // distance.
        if (Data == null) return new Vector3(lane, 0, distance);
        float raw = Index(distance), index = Mathf.Clamp(raw, 0, centers.Length - 1);
        int low = Mathf.FloorToInt(index);
        Vector3 center = Vector3.Lerp(centers[low], centers[Mathf.Min(low + 1, centers.Length - 1)], index - low);
        float angle = Heading(distance) * Mathf.Deg2Rad;
        // Beyond either end, the point is pushed straight on along the end heading by the
        // overshoot (raw - index steps), so the road extends instead of stopping.
        if (raw != index) center += new Vector3(Mathf.Sin(angle), 0, Mathf.Cos(angle)) * (raw - index) * UnitsPerNative;
        // Lane offsets go along the right-hand perpendicular (cos, 0, -sin), which is +X at
        // heading 0.
        return center + new Vector3(Mathf.Cos(angle), 0, -Mathf.Sin(angle)) * lane;
    }
    /// <summary>
    /// World x of the lane-0 centreline, not a lateral offset.
    /// </summary>
    public static float Center(float distance) => Point(distance).x;
    public static float Elevation(float distance) => Point(distance).y;
    /// <summary>
    /// Radians of heading change per world unit: interpolated turn per step, converted to radians,
    /// divided by the step length.
    /// </summary>
    public static float Curvature(float distance)
    {
        if (Data == null) return 0;
        float index = Mathf.Clamp(Index(distance), 0, Data.turn.Length - 1);
        int low = Mathf.FloorToInt(index);
        return Mathf.Lerp(Data.turn[low], Data.turn[Mathf.Min(low + 1, Data.turn.Length - 1)], index - low) * DegreesPerTurn * Mathf.Deg2Rad / UnitsPerNative;
    }
    /// <summary>
    /// Empty until Select runs, so NearIntersection is false and cross traffic has no cars before a
    /// course is loaded.
    /// </summary>
    public static float[] Intersections = new float[0];
    /// <summary>
    /// True when z is strictly within margin of any junction midpoint.
    /// </summary>
    public static bool NearIntersection(float z, float margin = 14)
    {
        foreach (float crossing in Intersections) if (Mathf.Abs(z - crossing) < margin) return true;
        return false;
    }
}

/// <summary>
/// Tags a spawned prop with its model id and native position together with its converted race
/// distance and lane; it has no behaviour.
/// </summary>
public sealed class RashCourseProp : MonoBehaviour
{
    public int Model;
    public int NativeDistance;
    public float Distance, Lane;
}

public static class RashWheelie
{
    /// <summary>
    /// Zero at or below 0 mph and at or above 60 mph. It ramps up over 0..8 mph and down over
    /// 48..60 mph; SmoothStep clamps its input, so 30 mph gives 1 and 54 mph gives 0.5.
    /// </summary>
    public static float Amount(float mph) => mph <= 0 || mph >= 60
        ? 0 : Mathf.SmoothStep(0, 1, mph / 8) * Mathf.SmoothStep(0, 1, (60 - mph) / 12);
}

public sealed class RashCrashFlight
{
    /// <summary>
    /// Offset.y is negative for head-on crashes and positive for roof vaults, with a magnitude that
    /// grows with speed.
    /// </summary>
    public Vector2 Offset;
    public float Height;
    public bool Dazed;

    /// <summary>
    /// Example: speed 50 gives a pushback of 16, inside the 12..24 clamp.
    /// </summary>
    public static RashCrashFlight HeadOn(float speed) => new RashCrashFlight
    {
        Offset = new Vector2(1.5f, -Mathf.Clamp(speed * .32f, 12, 24)), Height = 2.2f, Dazed = true
    };

    public static RashCrashFlight OverRoof(float speed) => new RashCrashFlight
    {
        Offset = new Vector2(1.5f, Mathf.Clamp(speed * .28f, 12, 22)), Height = 4.6f, Dazed = false
    };

    /// <summary>
    /// contact is the fraction of the frame at which the hit happened. The car's position is
    /// interpolated to that moment, so riderZ is the rider's longitudinal offset from the car.
    /// </summary>
    public static RashCrashFlight Highway(RashTraffic.Car car, float speed,
        float beforeZ, float beforeLane, float hitZ, float hitLane, float contact)
    {
        float riderZ = hitZ - Mathf.Lerp(car.PreviousDistance, car.Distance, contact);
        // The rider vaults the roof when he started outside half the vehicle width and ended
        // within half its length, meaning he came over it rather than into it.
        bool overhead = Mathf.Abs(beforeLane - car.Lane) > RashTraffic.VehicleWidth * .5f &&
            Mathf.Abs(riderZ) < RashTraffic.VehicleLength * .5f;
        if (overhead) return OverRoof(speed);
        // Same-direction cars (Speed >= 0) give no flight. For oncoming cars the closing speed is
        // used: 40 against -30 gives 70, so the offset is 22 after clamping.
        return car.Speed >= 0 ? null : HeadOn(speed - car.Speed);
    }
}

public sealed class RashCrestMotion
{
    /// <summary>
    /// Downward acceleration in world units per second squared.
    /// </summary>
    public const float Gravity = 24;
    /// <summary>
    /// worldHeight is the absolute rider height, lastDistance is the previous step's end used to
    /// detect jumps, and cooldown blocks relaunch just after landing.
    /// </summary>
    float worldHeight, velocity, lastDistance, cooldown;
    bool initialized;

    public bool Airborne { get; private set; }
    public float Height { get; private set; }

    public void Reset()
    {
        initialized = Airborne = false;
        Height = velocity = cooldown = 0;
    }

    public static RashCrestMotion[] Create(int count)
    {
        // Fills every slot, so callers never see a null entry.
        RashCrestMotion[] result = new RashCrestMotion[count];
        for (int n = 0; n < count; n++) result[n] = new RashCrestMotion();
        return result;
    }

    /// <summary>
    /// from and to are this frame's start and end race distances. Disabling resets the state so the
    /// next enabled step starts on the ground.
    /// </summary>
    public void Step(float dt, float from, float to, float speed, bool enabled,
        Func<float, float> elevation = null)
    {
        if (!enabled) { Reset(); return; }
        if (dt <= 0) return;
        Func<float, float> height = elevation ?? RashCourse.Elevation;
        float oldGround = height(from), ground = height(to);
        // A gap of more than 6 units since the last step (a teleport or respawn) restarts the
        // state on the ground.
        if (!initialized || Mathf.Abs(lastDistance - from) > 6)
        {
            Reset();
            initialized = true;
            worldHeight = oldGround;
        }
        cooldown = Mathf.Max(0, cooldown - dt);
        lastDistance = to;
        if (!Airborne)
        {
            worldHeight = oldGround;
            // Backward-difference slope over 6 units, plus a second difference with 8-unit spacing
            // (divided by 8 squared) for the road's vertical curvature.
            float slope = (oldGround - height(from - 6)) / 6;
            float acceleration = (height(from + 8) - 2 * oldGround + height(from - 8)) / 64;
            velocity = slope * speed;
            // Launch needs no cooldown, at least 26 speed, a climb of at least 2.5%, and a crest
            // sharp enough that following the ground would need more than 1.05 g downward. For
            // example, curvature -0.04 at speed 30 gives -36, which is below -25.2. The ballistic
            // prediction must also clear the ground.
            bool leaves = cooldown <= 0 && speed >= 26 && slope >= .025f &&
                acceleration * speed * speed < -Gravity * 1.05f &&
                worldHeight + velocity * dt - .5f * Gravity * dt * dt > ground + .001f;
            if (!leaves) { worldHeight = ground; Height = 0; return; }
            Airborne = true;
        }
        // Constant-acceleration integration. Landing snaps to the ground and starts a 0.25 s
        // cooldown.
        worldHeight += velocity * dt - .5f * Gravity * dt * dt;
        velocity -= Gravity * dt;
        Height = Mathf.Max(0, worldHeight - ground);
        if (worldHeight <= ground)
        {
            Airborne = false;
            Height = 0;
            worldHeight = ground;
            cooldown = .25f;
        }
    }
}

public sealed class RashCrossTraffic
{
    public sealed class Car
    {
        /// <summary>
        /// Distance is the junction's race distance and Lane is the car's changing lateral position
        /// as it crosses.
        /// </summary>
        public float Distance, Lane, PreviousLane, Direction, TargetLane;
        public bool Active, Passed, Wrecked;
        public int NativeType;
    }
    public readonly List<Car> Cars = new List<Car>();
    public RashCrossTraffic() { Configure(); }
    public void Configure()
    {
        Cars.Clear();
        // One car for each even-indexed junction.
        for (int n = 0; n < RashCourse.Intersections.Length; n++)
        {
            if (n % 2 != 0) continue;
            Cars.Add(new Car
            {
                NativeType = (n * 7 + Mathf.Max(0, RashCourse.CountryIndex) * 3) & 15,
                Distance = RashCourse.Intersections[n],
                Direction = n % 4 == 0 ? 1 : -1,
                TargetLane = n % 3 == 0 ? 0 : n % 3 == 1 ? -4 : 4
            });
        }
        Reset();
    }
    public void Reset()
    {
        foreach (Car car in Cars)
        {
            // Each car starts 42 units off the road on the side opposite its direction of travel.
            car.Lane = car.PreviousLane = -car.Direction * 42;
            car.Active = car.Passed = car.Wrecked = false;
        }
    }
    public void Step(float dt, float distance, float playerSpeed = 58)
    {
        foreach (Car car in Cars)
        {
            car.PreviousLane = car.Lane;
            // Lookahead is the time the car needs to reach its target lane at 12 units/s,
            // multiplied by player speed and clamped to 70..260. Direction 1 with target 0 gives
            // 42 / 12 = 3.5 s, times 58 = 203.
            float entry = Mathf.Clamp(Mathf.Abs(-car.Direction * 42 - car.TargetLane) / 12 * Mathf.Max(20, playerSpeed), 70, 260);
            // Passed stops a car that has already crossed from reactivating.
            if (!car.Passed && distance > car.Distance - entry && distance < car.Distance + 30) car.Active = true;
            if (!car.Active || car.Wrecked) continue;
            car.Lane += car.Direction * 12 * dt;
            // A car is retired once it is more than 48 units off centre.
            if (Mathf.Abs(car.Lane) > 48) { car.Active = false; car.Passed = true; }
        }
    }
    public static bool Hits(Car car, float oldZ, float oldLane, float z, float lane)
    {
        return HitTime(car, oldZ, oldLane, z, lane, out _);
    }
    /// <summary>
    /// Swaps the axes so the forward-traffic sweep test can be reused: the car's lateral motion
    /// becomes its distance, the junction distance becomes its lane, and the player's lane and z
    /// are swapped to match.
    /// </summary>
    public static bool HitTime(Car car, float oldZ, float oldLane, float z, float lane, out float contact)
    {
        contact = 0;
        if (!car.Active) return false;
        return RashTraffic.HitTime(new RashTraffic.Car
        {
            PreviousDistance = car.PreviousLane, Distance = car.Lane, Lane = car.Distance
        }, oldLane, oldZ, lane, z, out contact);
    }
}

public sealed class RashDisplay : MonoBehaviour
{
    /// <summary>
    /// queued is set from the input event callback, so an Alt+Enter chord between frames is not
    /// lost.
    /// </summary>
    static bool queued;
    static bool enterHeld;
    static UnityEngine.InputSystem.Keyboard eventKeyboard;
    static float suppressEnterUntil;
    /// <summary>
    /// For 0.6 s after a fullscreen chord, or while Alt is held, Enter should not confirm menus.
    /// </summary>
    public static bool SuppressMenuEnter => Time.realtimeSinceStartup < suppressEnterUntil || AltHeld;
    static bool AltHeld => Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt) ||
        (UnityEngine.InputSystem.Keyboard.current != null &&
         (UnityEngine.InputSystem.Keyboard.current.leftAltKey.isPressed ||
          UnityEngine.InputSystem.Keyboard.current.rightAltKey.isPressed));

    /// <summary>
    /// Resets the statics, and removes the handler before adding it so it is registered only once.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    public static void InitializeShortcut()
    {
        queued = enterHeld = false;
        suppressEnterUntil = 0;
        eventKeyboard = null;
        UnityEngine.InputSystem.InputSystem.onEvent -= KeyboardEvent;
        UnityEngine.InputSystem.InputSystem.onEvent += KeyboardEvent;
    }

    static void KeyboardEvent(UnityEngine.InputSystem.LowLevel.InputEventPtr evt,
        UnityEngine.InputSystem.InputDevice device)
    {
        UnityEngine.InputSystem.Keyboard keyboard =
            device as UnityEngine.InputSystem.Keyboard;
        if (keyboard == null || !evt.IsA<UnityEngine.InputSystem.LowLevel.StateEvent>()) return;
        // Switching keyboards clears the held state so a stale Enter does not block the next
        // chord.
        if (!ReferenceEquals(eventKeyboard, keyboard)) { eventKeyboard = keyboard; enterHeld = false; }
        bool alt = keyboard.leftAltKey.ReadValueFromEvent(evt) > .5f ||
            keyboard.rightAltKey.ReadValueFromEvent(evt) > .5f;
        bool enter = keyboard.enterKey.ReadValueFromEvent(evt) > .5f ||
            keyboard.numpadEnterKey.ReadValueFromEvent(evt) > .5f;
        // Edge-triggered: the chord is queued only on the event where Enter goes down while Alt is
        // held.
        if (alt && enter && !enterHeld) queued = true;
        enterHeld = enter;
    }

    public static bool ConsumeFullscreenChord()
    {
        // Checks three sources: events queued between frames, polling through the new input
        // system, and the legacy Input API.
        bool value = queued || ShortcutPressed(UnityEngine.InputSystem.Keyboard.current) ||
            (AltHeld && (Input.GetKeyDown(KeyCode.Return) ||
                Input.GetKeyDown(KeyCode.KeypadEnter)));
        queued = false;
        if (value) suppressEnterUntil = Time.realtimeSinceStartup + .6f;
        return value;
    }

    public static void ConsumeGuiShortcut(Event evt)
    {
        // && binds tighter than ||, so this returns for a null event or for anything other than
        // KeyDown and KeyUp.
        if (evt == null || evt.type != UnityEngine.EventType.KeyDown &&
            evt.type != UnityEngine.EventType.KeyUp) return;
        if (evt.keyCode != KeyCode.Return && evt.keyCode != KeyCode.KeypadEnter) return;
        // Swallows Alt+Enter in IMGUI and extends the suppression window, so the chord does not
        // also press a button.
        if (evt.alt) { suppressEnterUntil = Time.realtimeSinceStartup + .6f; evt.Use(); }
        else if (SuppressMenuEnter) evt.Use();
    }

    /// <summary>
    /// Returns the largest centred 16:9 rectangle. A 1920×1200 screen gives 1920×1080 at y 60; a
    /// 1024×768 screen gives 1024×576 at y 96.
    /// </summary>
    public static Rect Viewport(float width, float height)
    {
        const float aspect = 16f / 9f;
        float usableWidth = Mathf.Min(width, height * aspect), usableHeight = usableWidth * 9f / 16f;
        return new Rect((width - usableWidth) * .5f, (height - usableHeight) * .5f, usableWidth, usableHeight);
    }

    public void LayoutNow()
    {
        // The cast needs a RectTransform on this object. Setting anchors as screen fractions with
        // zero offsets makes the UI fill exactly the letterbox.
        RectTransform rect = (RectTransform)transform;
        Rect v = Viewport(Screen.width, Screen.height);
        rect.anchorMin = new Vector2(v.x / Screen.width, v.y / Screen.height);
        rect.anchorMax = new Vector2(v.xMax / Screen.width, v.yMax / Screen.height);
        rect.offsetMin = rect.offsetMax = Vector2.zero;
    }

    void LateUpdate() => LayoutNow();

    /// <summary>
    /// Alt may be held or newly pressed, but Enter must go down this frame.
    /// </summary>
    public static bool ShortcutPressed(UnityEngine.InputSystem.Keyboard k) =>
        k != null && (k.leftAltKey.isPressed || k.rightAltKey.isPressed ||
            k.leftAltKey.wasPressedThisFrame || k.rightAltKey.wasPressedThisFrame) &&
            (k.enterKey.wasPressedThisFrame || k.numpadEnterKey.wasPressedThisFrame);

    public static bool FullscreenShortcut()
    {
        // F6 toggles fullscreen as well as Alt+Enter.
        if (!ConsumeFullscreenChord() && !Input.GetKeyDown(KeyCode.F6) &&
            !(UnityEngine.InputSystem.Keyboard.current?.f6Key.wasPressedThisFrame ?? false))
            return false;
        ToggleFullscreen();
        return true;
    }

    public static void ToggleFullscreen()
    {
        Debug.Log("RASH_DISPLAY_MODE: " + (Screen.fullScreen ? "WINDOWED" : "FULLSCREEN"));
        if (Screen.fullScreen)
        {
            // Windowed size is 16:9 with a height of at most 720 or 80% of the display height; a
            // 1080 display gives 1280×720. Otherwise the game goes borderless fullscreen at the
            // display resolution.
            int height = Mathf.Min(720, Mathf.FloorToInt(Screen.currentResolution.height * .8f)),
                width = Mathf.RoundToInt(height * 16f / 9f);
            Screen.SetResolution(width, height, FullScreenMode.Windowed);
        }
        else Screen.SetResolution(Screen.currentResolution.width, Screen.currentResolution.height, FullScreenMode.FullScreenWindow);
    }
}

public sealed class RashFinishScene : MonoBehaviour
{
    public enum Outcome { Win, Lose, Wreck, Arrest, LevelClear }
    /// <summary>
    /// category must equal an Outcome name. path is a Resources folder holding the frame textures
    /// and an optional "effects" audio clip.
    /// </summary>
    [Serializable] public class Clip
    {
        public string category, path;
        public int variant, frames;
        public float frameSeconds;
    }
    [Serializable] class Library { public Clip[] clips; }
    /// <summary>
    /// Remembers the last variant shown for each outcome so random picks avoid an immediate repeat.
    /// </summary>
    readonly Dictionary<Outcome, int> previous = new Dictionary<Outcome, int>();
    Library library;
    Texture2D[] frames;
    AudioSource effects;
    Clip clip;
    float elapsed;
    bool audioPaused;

    public int FrameCount => frames != null ? frames.Length : 0;
    public float Duration => clip != null ? FrameCount * clip.frameSeconds : 0;
    public bool Complete => elapsed >= Duration;
    public Outcome Category { get; private set; }
    public int Variant => clip != null ? clip.variant : -1;
    public AudioClip Effects => effects ? effects.clip : null;
    /// <summary>
    /// The frame index is elapsed / frameSeconds, clamped to the last frame: at 0.1 s per frame,
    /// 0.35 s shows frame 3.
    /// </summary>
    public Texture2D CurrentFrame => FrameCount == 0 ? null
        : frames[Mathf.Min(FrameCount - 1, (int)(elapsed / clip.frameSeconds))];

    /// <summary>
    /// A non-spatial child source plays the cutscene audio at a fixed volume.
    /// </summary>
    void Awake()
    {
        GameObject child = new GameObject("Original cutscene effects");
        child.transform.SetParent(transform, false);
        effects = child.AddComponent<AudioSource>();
        effects.playOnAwake = false;
        effects.spatialBlend = 0;
        effects.volume = .8f;
    }

    void LoadLibrary()
    {
        // Loaded once and cached. A missing asset gives an empty library, so every Begin then
        // shows nothing.
        if (library != null) return;
        TextAsset text = Resources.Load<TextAsset>("RoadRash3/Scenes/Native/ending_clips");
        library = text ? JsonUtility.FromJson<Library>(text.text) : new Library { clips = new Clip[0] };
    }

    public int VariantCount(Outcome category)
    {
        LoadLibrary();
        int count = 0;
        foreach (Clip item in library.clips) if (item.category == category.ToString()) count++;
        return count;
    }

    public void Begin(bool won) => Begin(won ? Outcome.Win : Outcome.Lose);

    public void Begin(Outcome category, int variant = -1)
    {
        // Clearing first unloads the previous scene's textures and audio.
        Clear();
        LoadLibrary();
        Category = category;
        var candidates = new List<Clip>();
        foreach (Clip item in library.clips) if (item.category == category.ToString()) candidates.Add(item);
        // With no clips, Category is still set but Duration is 0, so Complete is true at once.
        if (candidates.Count == 0) return;
        if (variant < 0)
        {
            int last = previous.TryGetValue(category, out int value) ? value : -1;
            // Excludes the last shown variant unless it is the only one.
            var eligible = candidates.FindAll(item => item.variant != last);
            if (eligible.Count == 0) eligible = candidates;
            clip = eligible[UnityEngine.Random.Range(0, eligible.Count)];
        }
        else clip = candidates.Find(item => item.variant == variant) ?? candidates[0];
        previous[category] = clip.variant;
        frames = Resources.LoadAll<Texture2D>(clip.path);
        // Ordinal sorting follows the frame file names, so names must be zero-padded to keep
        // numeric order ("10" sorts before "2").
        Array.Sort(frames, (a, b) => string.CompareOrdinal(a.name, b.name));
        foreach (Texture2D frame in frames)
            frame.filterMode = FilterMode.Point;
        effects.clip = Resources.Load<AudioClip>(clip.path + "/effects");
        if (effects.clip) effects.Play();
        elapsed = 0;
    }

    public void Step(float dt)
    {
        // Negative dt is ignored; the audio stops once the frames run out.
        elapsed += Mathf.Max(0, dt);
        if (Complete && effects) effects.Stop();
    }

    public void SetPaused(bool value)
    {
        // The guard avoids repeated Pause and UnPause calls on every frame.
        if (audioPaused == value) return;
        audioPaused = value;
        if (value) effects.Pause();
        else effects.UnPause();
    }

    public void Clear()
    {
        if (effects)
        {
            effects.Stop();
            if (effects.clip)
            {
                // The clip is detached from the source before it is unloaded; frames are unloaded
                // too, freeing memory between scenes.
                AudioClip loaded = effects.clip;
                effects.clip = null;
                Resources.UnloadAsset(loaded);
            }
        }
        if (frames != null)
            foreach (Texture2D frame in frames)
                if (frame) Resources.UnloadAsset(frame);
        frames = null;
        clip = null;
        elapsed = 0;
        audioPaused = false;
    }

    public void Draw(float width, float height, string continueHint = "ENTER / ESC - CONTINUE")
    {
        // Black fills the screen behind the frame and stands alone when there is no frame. The
        // hint's font scales with height, with a minimum of 12.
        GUI.DrawTexture(new Rect(0, 0, width, height), Texture2D.blackTexture);
        if (CurrentFrame) GUI.DrawTexture(new Rect(0, 0, width, height), CurrentFrame, ScaleMode.StretchToFill);
        GUI.Label(new Rect(width * .3f, height * .92f, width * .4f, height * .06f), continueHint,
            new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontSize = Mathf.Max(12, (int)(height * .026f)), normal = { textColor = Color.white } });
    }
}
