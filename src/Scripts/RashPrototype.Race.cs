/*
 * Builds the racing scene and runs one racing frame at a time. BuildWorld creates the cameras,
 * rider bikes, highway cars and oil-can pool once, and then calls BuildCourse to lay the road,
 * scenery, obstacles, actors and crossing cars for the selected country and level. StartRace
 * rebuilds the course, resets every subsystem and zeroes the player's fields. Race is called each
 * frame: it moves the player's bike from input, steps the race state, police, traffic and actors,
 * and then calls Collide, Combat and Present in that order. The player's speed, lane and distance
 * are local copies that are re-synced from the race state when the player remounts and after
 * collisions.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

// The course world, the start of a race and one racing frame.
public sealed partial class RashPrototype {
    /// <summary>
    /// HalfRoad is half the road width. OffRoad is the absolute lane beyond which Race applies
    /// off-road drag to the player.
    /// </summary>
    const float HalfRoad = RashRaceState.RoadWidth * .5f, OffRoad = 6.934375f;
    /// <summary>
    /// These subsystems are created once in BuildWorld and reset in StartRace. Race and Collide
    /// step them each frame.
    /// </summary>
    RashRaceState race; RashPolice police; RashTraffic traffic; RashCrossTraffic cross; RashRoadActors actors; RashOilCans oilCans; RashTrafficHorns horns;
    RashNitro nitro; RashJumpAudio jumpAudio; RashCrestMotion[] crests; RashHazardMotion playerHazards; RashTireSmoke tireSmoke; RashCockpitUnderlay underlay;
    /// <summary>
    /// rivals[i] is the bike for race.Rivals[i]. Every per-rider loop relies on this shared index.
    /// </summary>
    RawImage roadView; Material solid; Camera[] mirrors; Transform player, policeRoot, courseRoot; readonly Transform[] rivals = new Transform[RashRaceState.RivalCount];
    /// <summary>
    /// Slot 0 is the player, slots 1 to RivalCount are the rivals and the last slot is the police,
    /// matching Bike's slot argument. A slot stays null when its bike has no RashRiderAnimation.
    /// </summary>
    readonly RashPlayerRecovery[] recoveries = new RashPlayerRecovery[RashRaceState.RivalCount + 2];
    /// <summary>
    /// cars[i] mirrors traffic.Cars[i], crossCars[i] mirrors cross.Cars[i] and actorSprites[i]
    /// mirrors actors.Actors[i], where an entry may be null. cans is a fixed pool of
    /// RashOilCans.Capacity transforms.
    /// </summary>
    readonly List<Transform> cars = new List<Transform>(), crossCars = new List<Transform>(), actorSprites = new List<Transform>(), cans = new List<Transform>();
    /// <summary>
    /// Holds the meshes and materials made for the current course so that BuildCourse can destroy
    /// them before building the next one.
    /// </summary>
    readonly List<RashRoadObstacle> obstacles = new List<RashRoadObstacle>(); readonly List<Object> surfaceAssets = new List<Object>();
    /// <summary>
    /// jumps[i] is 1 while rival i is airborne and 0 otherwise, which makes Collide skip that
    /// rival. rivalDistance and rivalLane keep each rival's position from before race.Step, so hits
    /// are tested along the segment moved this frame.
    /// </summary>
    readonly float[] jumps = new float[RashRaceState.RivalCount], rivalDistance = new float[RashRaceState.RivalCount], rivalLane = new float[RashRaceState.RivalCount];
    /// <summary>
    /// distance and lane locate the player on the course. launch allows the launch wheelie.
    /// wasRiding detects a remount. raceId grows by one each start and keeps the settle key unique.
    /// weaponSeen is the last race.WeaponEventVersion that was handled.
    /// </summary>
    float speed, lane, distance, laneVelocity, rampTime, endTime, weaponMessageTime, policeDistance, policeLane; bool launch, wasRiding; int raceId, weaponSeen;
    /// <summary>
    /// Set by garage.Settle in EndRace and cleared to null in StartRace.
    /// </summary>
    RashGarage.Receipt receipt;

    /// <summary>
    /// The order of steps matters here. The road camera must exist before audio and art are given
    /// it, the course is selected before RashRaceState reads FinishDistance, and traffic is
    /// constructed before one visual is made per car.
    /// </summary>
    void BuildWorld(Transform ui) {
        solid = Resources.Load<Material>("RoadRash3/runtime_solid");
        // The road camera draws into a 320 by 152 texture that roadView shows on the UI, and it
        // culls objects beyond 600 units.
        roadCamera = View("Road camera", 320, 152); roadCamera.farClipPlane = 600;
        // Each mirror renders into its own 64 by 35 texture, and those textures are handed to art
        // as the rear views.
        mirrors = new[] { View("Left mirror", 64, 35), View("Right mirror", 64, 35) }; var left = mirrors[0]; var right = mirrors[1];
        roadView = new GameObject("Road view", typeof(RectTransform), typeof(RawImage)).GetComponent<RawImage>();
        // roadView stays hidden until StartRace turns it on.
        roadView.transform.SetParent(ui, false); roadView.texture = roadCamera.targetTexture; roadView.enabled = false;
        audio.Initialize(roadCamera); art.SetCamera(roadCamera); art.RearView = left.targetTexture; art.RightRearView = right.targetTexture;
        (underlay = gameObject.AddComponent<RashCockpitUnderlay>()).Initialize(roadCamera, roadView); underlay.SetVisible(false);
        (tireSmoke = gameObject.AddComponent<RashTireSmoke>()).Initialize();
        // The course must be selected first because the RashRaceState constructor reads
        // RashCourse.FinishDistance.
        RashCourse.Select(country, level);
        race = new RashRaceState(RashCourse.FinishDistance, inventory); police = new RashPolice(); traffic = new RashTraffic(); cross = new RashCrossTraffic(); actors = new RashRoadActors();
        // There is one crest tracker per rider: index 0 for the player, 1 to RivalCount for the
        // rivals and the last for the police.
        oilCans = new RashOilCans(); horns = new RashTrafficHorns(); nitro = new RashNitro(); jumpAudio = new RashJumpAudio(); crests = RashCrestMotion.Create(RashRaceState.RivalCount + 2); playerHazards = new RashHazardMotion();
        // The slot numbers are 0 for the player, i + 1 for rival i and RivalCount + 1 for the
        // police, the same indexing used by recoveries and crests.
        player = Bike("Player", true, 0);
        for (int i = 0; i < rivals.Length; i++) rivals[i] = Bike(RashCombat.Names[i], false, i + 1);
        policeRoot = Bike("Brazil police", false, rivals.Length + 1);
        // The null-conditional call skips the idle override when the police bike has no rider
        // animation.
        policeRoot.GetComponentInChildren<RashRiderAnimation>()?.OverrideIdle("police_idle");
        art.SetMirrorCameras(left, right); Recolour();
        // Makes one visual per traffic car at the same index, so traffic.Cars must already be
        // populated.
        for (int i = 0; i < traffic.Cars.Count; i++) cars.Add(Car("Traffic car " + i, false, i));
        // Fills the pool once to capacity. Present then shows only as many cans as oilCans
        // currently holds.
        for (int i = 0; i < RashOilCans.Capacity; i++) cans.Add(Solid("Oil can", PrimitiveType.Cylinder, null, new Vector3(.5f, .35f, .5f)).transform);
        BuildCourse();
    }
    /// <summary>
    /// Each camera gets its own RenderTexture with a 16-bit depth buffer and a 65 degree field of
    /// view.
    /// </summary>
    Camera View(string name, int width, int height) {
        var camera = new GameObject(name).AddComponent<Camera>(); camera.targetTexture = new RenderTexture(width, height, 16); camera.fieldOfView = 65; return camera;
    }
    /// <summary>
    /// Makes a primitive with the shared solid material. A null parent falls back to this
    /// component's transform.
    /// </summary>
    GameObject Solid(string name, PrimitiveType type, Transform parent, Vector3 scale) {
        var go = GameObject.CreatePrimitive(type); go.name = name; go.GetComponent<Renderer>().sharedMaterial = solid;
        go.transform.SetParent(parent ? parent : transform, false); go.transform.localScale = scale; return go;
    }
    // A rider: a plain bike that the original art replaces, with its fall shown by a RashPlayerRecovery.
    Transform Bike(string name, bool isPlayer, int slot) {
        // The root sits under this component and persists across course rebuilds.
        var root = new GameObject(name).transform; root.SetParent(transform, false);
        // The 1.6-tall cube is raised by half its height (0.8) so that its base rests on the road.
        Solid("Bike", PrimitiveType.Cube, root, new Vector3(.6f, 1.6f, 2f)).transform.localPosition = Vector3.up * .8f;
        art.RegisterBike(root, isPlayer);
        var animation = root.GetComponentInChildren<RashRiderAnimation>();
        // A recovery component is added only when a rider animation was found. Otherwise the slot
        // stays null, and Present and Rider check for that before use.
        if (animation) (recoveries[slot] = root.gameObject.AddComponent<RashPlayerRecovery>()).Initialize(animation, RashOriginalArt.RiderHeight, true);
        return root;
    }
    /// <summary>
    /// Crossing cars are parented to courseRoot so they are destroyed with the course. Highway cars
    /// hang under this transform and survive rebuilds.
    /// </summary>
    Transform Car(string name, bool crossStreet, int variant) {
        var root = new GameObject(name).transform; root.SetParent(crossStreet ? courseRoot : transform, false);
        // The 2.4-tall body is raised by 1.2 so it stands on the road.
        Solid("Body", PrimitiveType.Cube, root, new Vector3(RashTraffic.VehicleWidth, 2.4f, RashTraffic.VehicleLength)).transform.localPosition = Vector3.up * 1.2f;
        art.RegisterTraffic(root, crossStreet, variant); return root;
    }
    /// <summary>
    /// Each surface gets a new copy of the solid material in its own colour. The mesh and material
    /// are both recorded in surfaceAssets for later destruction.
    /// </summary>
    void Surface(string name, Mesh mesh, Color color) {
        var go = new GameObject(name); go.transform.SetParent(courseRoot, false);
        go.AddComponent<MeshFilter>().sharedMesh = mesh; surfaceAssets.Add(mesh); surfaceAssets.Add(go.AddComponent<MeshRenderer>().sharedMaterial = new Material(solid) { color = color });
    }

    // The course of the selected country and level: road, scenery, road props, actors, flag girls and crossing cars.
    void BuildCourse() {
        // When Select returns false and a course already exists, the current course is kept.
        // Because StartRace calls this every race, an unchanged course is not rebuilt, while the
        // first call always builds.
        if (!RashCourse.Select(country, level) && courseRoot) return;
        // Destroying the root removes all course objects. The meshes and materials created at
        // runtime are Unity assets that a GameObject's destruction does not free, so they are
        // destroyed explicitly.
        if (courseRoot) { art.ClearCourseScenery(); Destroy(courseRoot.gameObject); foreach (var asset in surfaceAssets) Destroy(asset); surfaceAssets.Clear(); }
        courseRoot = new GameObject("Course").transform; courseRoot.SetParent(transform, false); art.SetCourseRoot(courseRoot);
        // These lists restart empty so that their indices line up with the new course. The highway
        // cars list is kept.
        obstacles.Clear(); actors.Actors.Clear(); actorSprites.Clear(); crossCars.Clear();
        // The road strips run 240 units past the finish line.
        float length = RashCourse.FinishDistance + 240;
        // The asphalt lies at height 0, the verges 0.02 below it and the markings 0.02 above it,
        // so no two surfaces share a plane.
        var asphalt = RashRoadGeometry.Strip("Asphalt", length, -HalfRoad, HalfRoad, 0);
        Surface("Asphalt", asphalt, new Color(.35f, .35f, .38f));
        Surface("Left verge", RashRoadGeometry.Strip("Left verge", length, -RashRoadGeometry.Landscape, -HalfRoad, -.02f, verge: true), new Color(.3f, .55f, .2f));
        Surface("Right verge", RashRoadGeometry.Strip("Right verge", length, HalfRoad, RashRoadGeometry.Landscape, -.02f, verge: true), new Color(.3f, .55f, .2f));
        // The edge lines are 0.3 wide inside each road edge. The centre line is 0.3 wide and
        // dashed.
        Surface("Left edge", RashRoadGeometry.Strip("Left edge", length, -HalfRoad, -HalfRoad + .3f, .02f, edge: true), Color.white);
        Surface("Right edge", RashRoadGeometry.Strip("Right edge", length, HalfRoad - .3f, HalfRoad, .02f, edge: true), Color.white);
        Surface("Centre line", RashRoadGeometry.Strip("Centre line", length, -.15f, .15f, .02f, dashed: true), Color.white);
        // Each junction gets a cross street and dashes every 12 units from -60 to 60. Only dashes
        // beyond HalfRoad + 3 are kept, so none are drawn across the main road, including at side
        // 0.
        foreach (float junction in RashCourse.Intersections) {
            var street = RashRoadGeometry.Intersection(junction); Surface("Cross street", street, new Color(.35f, .35f, .38f));
            for (float side = -60; side <= 60; side += 12) if (Mathf.Abs(side) > HalfRoad + 3) Surface("Cross dash", RashRoadGeometry.CrossDash(street, junction, side), Color.white);
        }
        var data = RashCourse.Data; string key = RashCountryCatalog.Get(country).key;
        // Each placement's native distance and lateral offset are converted to course units. A 2
        // by 4 by 2 fallback cube is raised 2 so that it sits on the ground.
        foreach (var p in data.placements) {
            float d = RashCourse.Distance(p.nativeDistance), l = Side(p.side, p.lateral); var model = RashCourse.FindModel(p.model);
            var fallback = Solid("Course prop", PrimitiveType.Cube, courseRoot, new Vector3(2, 4, 2)); fallback.transform.position = RashCourse.Point(d, l) + Vector3.up * 2;
            // The tag keeps both the native and the converted position of the prop.
            var tag = fallback.AddComponent<RashCourseProp>(); tag.Model = p.model; tag.NativeDistance = p.nativeDistance; tag.Distance = d; tag.Lane = l;
            // The height is the model's height, or 96 when there is no model, divided by 16 and
            // multiplied by a positive scale. For example, no model and scale 0 gives 96 / 16 * 1
            // = 6, and a model height of 64 with scale 2 gives 8.
            float height = (model != null ? model.height : 96) / 16f * (p.scale > 0 ? p.scale : 1);
            // A known model goes through RegisterCourseProp. Otherwise art loads the prop by a
            // path built from the asset root and the model id.
            if (model != null) art.RegisterCourseProp(fallback, model, height, RashCourse.Point(d, l), p.flip);
            else art.RegisterProp(fallback, RashCourse.AssetRoot + "/Scenery/model_" + p.model, height, RashCourse.Point(d, l), p.flip);
        }
        // Generated scenery is placed every 90 units from z = 60. For z = 60, round(0.67) = 1 is
        // odd, giving a 10-tall palm on side round(0.33) = 0, so 0 * 2 - 1 = -1 (left). For z =
        // 150, round(1.67) = 2 gives a 7-tall hut on side round(0.83) = 1 (right).
        for (float z = 60; z < length; z += 90) {
            bool hut = Mathf.RoundToInt(z / 90) % 2 == 0; float height = hut ? 7 : 10, l = (Mathf.RoundToInt(z / 180) % 2 * 2 - 1) * (HalfRoad + 3 + art.SceneryHalfWidth(z, height, hut));
            // Scenery is skipped within HalfJunction + 10 of an intersection so it does not stand
            // on a cross street.
            if (RashCourse.NearIntersection(z, RashRoadGeometry.HalfJunction + 10)) continue;
            var fallback = Solid(hut ? "Hut" : "Palm", PrimitiveType.Cube, courseRoot, new Vector3(3, height, 3)); fallback.transform.position = RashCourse.Point(z, l) + Vector3.up * height / 2;
            // Model is set to -1 for these generated pieces, which have no placement model.
            var detail = fallback.AddComponent<RashSceneryDetail>(); detail.Model = -1; detail.Distance = z; detail.Lane = l;
            art.RegisterScenery(fallback, RashCourse.Point(z, l), height, hut);
        }
        // Passing side 0 to Side keeps the lateral sign as given. Road props flagged as a person
        // become pedestrian actors, and the rest become obstacles.
        foreach (var p in data.roadProps) {
            float d = RashCourse.Distance(p.nativeDistance), l = Side(0, p.lateral);
            if (p.person) { Actor(RashRoadActors.Kind.Pedestrian, d, l, p.type, true); continue; }
            // The model is matched by its nativeProp. NativeModel is -1 when no model matches.
            var model = System.Array.Find(data.models, m => m.nativeProp == p.type);
            var o = new RashRoadObstacle { Effect = RashRoadObstacle.NativeEffect(p.type), Distance = d, Lane = l, Radius = 1, NativeType = p.type, NativeModel = model != null ? model.id : -1 };
            // Only solid obstacles that are not pylons can break. The name is the effect's enum
            // text.
            o.Breakable = o.Effect == RashRoadObstacle.EffectKind.Solid && !o.Pylon; o.Name = o.Effect.ToString(); obstacles.Add(o);
            // A solid obstacle is a 1 by 2 by 0.3 cube raised 1. Any other effect is a 3 by 2 quad
            // raised only 0.03 above the asphalt.
            var fallback = Solid(o.Name, o.Effect == RashRoadObstacle.EffectKind.Solid ? PrimitiveType.Cube : PrimitiveType.Quad, courseRoot, o.Effect == RashRoadObstacle.EffectKind.Solid ? new Vector3(1, 2, .3f) : new Vector3(3, 2, 1));
            fallback.transform.position = RashCourse.Point(d, l) + Vector3.up * (o.Effect == RashRoadObstacle.EffectKind.Solid ? 1 : .03f);
            // Solid obstacles become road signs of height 3. The other effects are rotated to the
            // course heading, tilted 60 degrees for a ramp or 90 degrees for a flat hazard, and a
            // ramp also gets a RashRampVisual.
            if (o.Effect == RashRoadObstacle.EffectKind.Solid) art.RegisterRoadSign(fallback, RashCourse.AssetRoot + "/Scenery/model_" + o.NativeModel, 3, RashCourse.Point(d, l), o);
            else { fallback.transform.rotation = Quaternion.Euler(o.Effect == RashRoadObstacle.EffectKind.Ramp ? 60 : 90, RashCourse.Heading(d), 0); if (o.Effect == RashRoadObstacle.EffectKind.Ramp) (o.RampVisual = fallback.AddComponent<RashRampVisual>()).Initialize(); }
        }
        // An actor is a pedestrian when flagged as a person, a large animal when its model's kind
        // is 2, and a small animal otherwise. The road argument is false here but true for
        // road-prop pedestrians.
        foreach (var a in data.roadActors) {
            var model = RashCourse.FindModel(a.type);
            Actor(a.person ? RashRoadActors.Kind.Pedestrian : model != null && model.kind == 2 ? RashRoadActors.Kind.LargeAnimal : RashRoadActors.Kind.SmallAnimal, RashCourse.Distance(a.nativeDistance), Side(0, a.lateral), a.type, false);
        }
        // There are two flag girls, 6 units past the start and at the finish, each standing 1.5
        // beyond the left road edge. Neither can be moved.
        foreach (float d in new[] { RashRaceState.StartDistance + 6, RashCourse.FinishDistance }) {
            var flagGirl = actors.Add(RashRoadActors.Kind.FlagGirl, d, -HalfRoad - 1.5f); flagGirl.Immovable = true;
            actorSprites.Add(art.RegisterFlagGirl(RashCourse.Point(d, flagGirl.Lane), flagGirl)?.transform);
        }
        // Configure runs before the visuals are made, so crossCars has one entry per configured
        // car, parented to the new courseRoot.
        cross.Configure();
        for (int i = 0; i < cross.Cars.Count; i++) crossCars.Add(Car("Crossing car " + i, true, i));
        traffic.SetCountry(country); police.ConfigureCoursePatrol(country, RashCourse.FinishDistance); art.SetTrack(country); audio.SetCountry(country);
    }
    /// <summary>
    /// A negative side places the prop on the left. The lateral value is divided by 8, so side -1
    /// with lateral 24 gives -3, and side 0 with lateral -16 gives -2.
    /// </summary>
    static float Side(int side, int lateral) => (side < 0 ? -1 : 1) * lateral / 8f;
    /// <summary>
    /// The fourth argument to Add is true only for pedestrians. The idle and hit clip names are set
    /// only when the native entry has hitVerified.
    /// </summary>
    void Actor(RashRoadActors.Kind kind, float d, float l, int id, bool road) {
        var a = actors.Add(kind, d, l, kind == RashRoadActors.Kind.Pedestrian); a.NativeModel = id; a.NativeSounds = RashActorSounds.For(id, road);
        var native = RashNativeActors.Get(RashCountryCatalog.Get(country).key, id);
        if (native != null && native.hitVerified) { a.NativeIdle = native.hitRoot + "_idle"; a.NativeHit = native.hitRoot + "_hit"; }
        // The sprite is added even when it is null, which keeps actorSprites[i] paired with
        // actors.Actors[i] for Present.
        actorSprites.Add(art.RegisterRoadActor(a, RashCourse.Point(d, l))?.transform);
    }

    /// <summary>
    /// The course is rebuilt first, so the obstacle, actor and crossing-car lists match before
    /// anything is reset.
    /// </summary>
    void StartRace() {
        BuildCourse();
        race.SetStageLevel(level); race.SetCourseLength(RashCourse.FinishDistance); race.LifetimeStats = profile.stats; race.BikeCrashDamageScale = garage.CrashDamageScale;
        police.SetStageLevel(level); police.Reset(); traffic.Reset(); cross.Reset(); actors.Reset(); oilCans.Reset(); horns.Reset();
        nitro.Reset(garage.Bike.nitro); jumpAudio.Reset(); foreach (var crest in crests) crest.Reset(); playerHazards.Reset(); tireSmoke.ResetPuffs();
        // Obstacles broken in the previous race come back whole, and ramp visuals return to their
        // rest pose.
        foreach (var o in obstacles) { o.Broken = false; o.FallTime = 0; if (o.RampVisual) o.RampVisual.ResetPose(); }
        // Highway visuals take the native type of their same-index car in the current country.
        for (int i = 0; i < cars.Count; i++) cars[i].GetComponentInChildren<RashTrafficVisual>()?.SetNativeType(traffic.Cars[i].NativeType, country);
        for (int i = 0; i < crossCars.Count; i++) crossCars[i].GetComponentInChildren<RashTrafficVisual>()?.SetNativeType(cross.Cars[i].NativeType, country);
        art.ResetRiderAnimation(); audio.ResetEffects(race); audio.PlayMusic(true); titleIntro.Stop(); fade.FromBlack();
        // The player starts at StartDistance, stopped and with the launch wheelie armed. The new
        // raceId keeps this race's settle key distinct.
        speed = lane = laneVelocity = rampTime = endTime = weaponMessageTime = 0; distance = RashRaceState.StartDistance; launch = wasRiding = true; weaponSeen = 0; receipt = null; raceId++;
        // Present with a zero step places every object before the first racing frame runs.
        paused = false; roadView.enabled = true; underlay.SetVisible(true); screen = Mode.Racing; Present(0, true);
    }

    /// <summary>
    /// The per-frame step. Positions from before this frame are kept so that Collide can test the
    /// path swept during it.
    /// </summary>
    void Race(float dt) {
        var stats = garage.Stats; var running = RashRaceState.Phase.Running;
        if (race.State == RashRaceState.Phase.Countdown) race.AdvanceCountdown(dt);
        // riding requires the Running phase. mounted also covers the Finished phase while the
        // player is still on the bike, so the bike keeps rolling after the finish line.
        bool riding = race.State == running && race.PlayerRecovery == RashRaceState.Recovery.Riding, mounted = riding || race.State == RashRaceState.Phase.Finished && race.PlayerRecovery == RashRaceState.Recovery.Riding;
        // On remounting after a fall, the bike resumes from the race state's position at rest,
        // with the launch wheelie re-armed.
        if (riding && !wasRiding) { distance = race.PlayerDistance; lane = race.PlayerLane; speed = laneVelocity = 0; launch = true; }
        wasRiding = mounted;
        // Steering input is ignored unless mounted.
        float oldD = distance, oldL = lane, steer = mounted ? input.Movement.x : 0;
        nitro.Step(dt, input.Down(KeyCode.S), input.Held(KeyCode.S), input.Held(KeyCode.A), riding);
        if (mounted) {
            // The player's riding: the owned bike's engine and handling, off-road drag, bends that push out, hazards that slide.
            float top = stats.MaxSpeed * (nitro.Remaining > 0 ? 1.3f : 1);
            // Holding A brakes at 45 per second, for example from 20 to 15.5 over 0.1 s. Holding S
            // while riding accelerates toward top, twice as fast with nitro. Otherwise the bike
            // coasts down at 6 per second, and after the finish S no longer accelerates.
            speed = input.Held(KeyCode.A) ? Mathf.MoveTowards(speed, 0, 45 * dt) : riding && input.Held(KeyCode.S) ? Mathf.MoveTowards(speed, top, stats.Acceleration(speed) * (nitro.Remaining > 0 ? 2 : 1) * dt) : Mathf.MoveTowards(speed, 0, 6 * dt);
            // When nitro runs out and top falls below the current speed, the speed eases down at
            // 12 per second rather than snapping.
            if (speed > top) speed = Mathf.MoveTowards(speed, top, 12 * dt);
            if (Mathf.Abs(lane) > OffRoad) speed = RashOffRoad.Step(speed, dt);
            // The steering target grows with speed up to 12: at speed 6 it is half, and at rest it
            // is zero. Hazard grip scales it down.
            float target = steer * stats.Steering * 9 * Mathf.Clamp01(speed / 12) * playerHazards.Grip;
            // The lateral velocity moves toward the target at the Response rate while steering and
            // at the Centering rate when released.
            laneVelocity = Mathf.MoveTowards(laneVelocity, target, (steer != 0 ? stats.Response : stats.Centering) * 40 * dt);
            // Bends push the bike outward in proportion to the speed squared and the bike's Slip.
            laneVelocity -= RashCourse.Curvature(distance) * speed * speed * stats.Slip * .5f * dt;
            // Hazard slide is added to the lane, and the result is clamped to ±17.
            lane = Mathf.Clamp(lane + laneVelocity * dt + playerHazards.Step(dt, speed), -17, 17);
            distance += speed * dt;
            // The wheelie is re-armed below 0.5 and ends once speed * 2.1 reaches 60, that is,
            // once the speed reaches about 28.6.
            if (speed < .5f) launch = true; if (speed * 2.1f >= 60) launch = false;
        }
        else { race.WalkInput = input.Movement; laneVelocity = speed = 0; }
        // The wheelie amount is derived from the scaled speed, and only while launch is set and
        // the player is mounted.
        art.SetLaunchWheelie(launch && mounted ? RashWheelie.Amount(speed * 2.1f) : 0);
        // While rampTime is positive the player counts as airborne, and crest jumps are held off.
        rampTime = Mathf.Max(0, rampTime - dt);
        crests[0].Step(dt, oldD, distance, speed, mounted && rampTime <= 0);
        bool airborne = rampTime > 0 || crests[0].Airborne;
        // Rival and police positions are saved before race.Step and police.Step move them, giving
        // Collide each rider's start of frame.
        for (int i = 0; i < rivals.Length; i++) { rivalDistance[i] = race.Rivals[i].Distance; rivalLane[i] = race.Rivals[i].Lane; }
        policeDistance = police.Rider.Distance; policeLane = police.Rider.Lane;
        traffic.PlanAvoidance(race);
        race.Step(dt, distance, lane, speed, RashCourse.Curvature);
        if (race.State != running && race.State != RashRaceState.Phase.Countdown) { race.StepFinishedRiders(dt); race.StepTerminalFall(dt); }
        bool policeOut = !police.Active; police.Step(dt, race, speed, traffic.Cars);
        // When the police first appear this frame, their start of frame is set to their spawn
        // point so the sweep does not begin from a stale position.
        if (policeOut && police.Active) { policeDistance = police.Rider.Distance; policeLane = police.Rider.Lane; }
        traffic.Step(dt, race.PlayerDistance); cross.Step(dt, race.PlayerDistance, speed); actors.Step(dt, race.PlayerDistance);
        // Only a rival that is not down can crest-jump. jumps[i] records whether it is airborne
        // for Collide and the rider contacts.
        for (int i = 0; i < rivals.Length; i++) { var r = race.Rivals[i]; crests[i + 1].Step(dt, rivalDistance[i], r.Distance, r.Speed, r.Down == 0); jumps[i] = crests[i + 1].Airborne ? 1 : 0; }
        crests[rivals.Length + 1].Step(dt, policeDistance, police.Rider.Distance, police.Rider.Speed, police.Active && police.Rider.Down == 0);
        // A respawned car may have a new native type, so its visual is refreshed.
        for (int i = 0; i < cars.Count; i++) if (traffic.Cars[i].Respawned) cars[i].GetComponentInChildren<RashTrafficVisual>()?.SetNativeType(traffic.Cars[i].NativeType, country);
        Collide(dt, oldD, oldL, mounted, airborne);
        // A crash can move the rider inside the race state, so the local copies are taken from it
        // afterwards.
        if (riding) { lane = race.PlayerLane; distance = race.PlayerDistance; }
        Combat(dt, riding, airborne);
        horns.Step(race, traffic, cross, audio.PlayTrafficHorn); audio.UpdateTrafficHorns(dt, race.PlayerDistance, race.PlayerLane);
        // Tyre smoke needs a mounted speed above 15 plus one of these: a hazard slide, braking, or
        // lateral speed above 6.
        bool smoking = mounted && speed > 15 && (playerHazards.Remaining > 0 || input.Held(KeyCode.A) || Mathf.Abs(laneVelocity) > 6);
        audio.Race(race, smoking, false); audio.Police(police, race, false);
        jumpAudio.Step(airborne, mounted, landing => audio.Suspension(landing));
        Present(dt, mounted); art.SetBikeLean(player, steer); art.AdvanceSky(dt, steer); tireSmoke.Step(dt, smoking, player, speed, steer);
        // While running or counting down, the fade steps normally. Afterwards endTime accumulates
        // during a rollout, and EndRace runs once it reaches 4 seconds.
        if (race.State == running || race.State == RashRaceState.Phase.Countdown) fade.Step(dt);
        else if ((endTime += dt) >= 4) EndRace(); else fade.Rollout(endTime);
    }

    /// <summary>
    /// The riding parameter receives mounted. The player's hits are swept from oldD/oldL to the
    /// current position, and airborne riders skip road contacts.
    /// </summary>
    void Collide(float dt, float oldD, float oldL, bool riding, bool airborne) {
        bool finished = race.State == RashRaceState.Phase.Finished;
        foreach (var car in traffic.Cars) {
            if (riding && !airborne && RashTraffic.HitTime(car, oldD, oldL, distance, lane, out float c)) {
                // The contact point is interpolated at the hit fraction c. Impact is the speed
                // difference with a minimum of 1, so speed 30 against a car at 22 gives 8, and
                // equal speeds give 1.
                float d = Mathf.Lerp(oldD, distance, c), l = Mathf.Lerp(oldL, lane, c), impact = Mathf.Max(Mathf.Abs(speed - car.Speed), 1); var flight = RashCrashFlight.Highway(car, speed, oldD, oldL, d, l, c);
                // After the finish, crashes go through CrashAfterFinish. Crashed runs only when
                // the race state accepts the crash.
                if (finished ? race.CrashAfterFinish(impact, d, l, flight) : race.CrashPlayer(impact, d, l, flight)) Crashed();
            }
            for (int i = 0; i < rivals.Length; i++) {
                var r = race.Rivals[i];
                // Rivals that are down, finished or airborne are skipped.
                if (r.Down == 0 && !r.Finished && jumps[i] == 0 && RashTraffic.HitTime(car, rivalDistance[i], rivalLane[i], r.Distance, r.Lane, out float cc))
                    race.CrashRival(i, r.Distance, r.Lane, RashCrashFlight.Highway(car, r.Speed, rivalDistance[i], rivalLane[i], r.Distance, r.Lane, cc));
            }
            if (police.Active && police.Rider.Down == 0 && RashTraffic.HitTime(car, policeDistance, policeLane, police.Rider.Distance, police.Rider.Lane, out float pc))
                race.CrashAuxiliaryRider(police.Rider, RashCrashFlight.Highway(car, police.Rider.Speed, policeDistance, policeLane, police.Rider.Distance, police.Rider.Lane, pc));
        }
        // For a crossing car, the player's impact is the full speed with an over-roof flight.
        // Rivals are tested with Hits and crash without a contact position.
        foreach (var car in cross.Cars) {
            if (riding && !airborne && RashCrossTraffic.HitTime(car, oldD, oldL, distance, lane, out float c) && (finished ? race.CrashAfterFinish(speed, distance, lane) : race.CrashPlayer(speed, distance, lane, RashCrashFlight.OverRoof(speed)))) Crashed();
            for (int i = 0; i < rivals.Length; i++) if (race.Rivals[i].Down == 0 && !race.Rivals[i].Finished && RashCrossTraffic.Hits(car, rivalDistance[i], rivalLane[i], race.Rivals[i].Distance, race.Rivals[i].Lane)) race.CrashRival(i, null, null, RashCrashFlight.OverRoof(race.Rivals[i].Speed));
        }
        // Resolves car-to-car contacts and plays a sound when any occurred.
        if (RashVehicleContacts.Resolve(traffic, cross, race.PlayerDistance) > 0) audio.Play(70, .6f);
        RashRiderContacts.Resolve(race, police, airborne, jumps, crests[rivals.Length + 1].Airborne, laneVelocity);
        // FallTime accumulates only on broken obstacles.
        foreach (var o in obstacles) {
            if (o.Broken) o.FallTime += dt;
            if (o.RampVisual) o.RampVisual.Step(dt);
            if (riding && !airborne && o.Intersects(oldD, oldL, distance, lane)) {
                // Touching a ramp starts rampTime and launches its visual, but only when
                // playerHazards.Touch accepts the contact. A solid obstacle breaks only when the
                // crash is accepted.
                if (o.Effect != RashRoadObstacle.EffectKind.Solid) { if (playerHazards.Touch(o, lane) && o.Effect == RashRoadObstacle.EffectKind.Ramp) { rampTime = RashRoadActors.RampDuration; o.RampVisual?.Launch(); } }
                else if (finished ? race.CrashAfterFinish(speed, distance, lane) : race.CrashPlayer(speed, distance, lane)) { o.Break(); Crashed(); }
            }
            for (int i = 0; i < rivals.Length; i++) {
                var r = race.Rivals[i];
                // A rival always crashes on a solid obstacle and breaks it. Any other effect
                // applies to the rival's own hazard motion.
                if (r.Down == 0 && !r.Finished && jumps[i] == 0 && o.Intersects(rivalDistance[i], rivalLane[i], r.Distance, r.Lane)) { if (o.Effect == RashRoadObstacle.EffectKind.Solid) { race.CrashRival(i); o.Break(); } else r.Hazards.Touch(o, r.Lane); }
            }
        }
        // Only actors that are standing (Down <= 0) are struck by the player, and only large
        // animals crash the bike. Traffic cars hit actors using half the vehicle width.
        foreach (var a in actors.Actors) {
            if (riding && !airborne && a.Down <= 0 && actors.Hit(a, oldD, oldL, distance, lane)) { audio.Person(a); if (a.Type == RashRoadActors.Kind.LargeAnimal && race.CrashPlayer(speed, distance, lane)) Crashed(); }
            foreach (var car in traffic.Cars) if (actors.VehicleHit(a, car.PreviousDistance, car.Lane, car.Distance, car.Lane, RashTraffic.VehicleWidth * .5f)) audio.Person(a);
        }
        for (int i = 0; i < rivals.Length; i++) {
            var r = race.Rivals[i];
            // The player rides over a fallen rival within 1.5 along and 1 across the rival's foot
            // position.
            if (riding && r.Down > 0 && Mathf.Abs(r.FootPosition.y - distance) < 1.5f && Mathf.Abs(r.FootPosition.x - lane) < 1 && race.RunOverRider(r)) audio.Play(70, .5f);
            // After the finish, bumping a finished rival within 2 along and 1.2 across crashes
            // that rival and may crash the player too.
            if (riding && finished && r.Finished && r.Down == 0 && Mathf.Abs(r.Distance - distance) < 2 && Mathf.Abs(r.Lane - lane) < 1.2f) { race.CrashFinishedRival(i); if (race.CrashAfterFinish(speed, distance, lane)) Crashed(); }
        }
    }
    /// <summary>
    /// Only the local speed is zeroed here, and a strong haptic pulse is sent.
    /// </summary>
    void Crashed() { speed = 0; laneVelocity = 0; haptics.Pulse(1, 1, .35f); }

    // D punches, Down+D kicks, Up+D backhands or readies a held weapon, D with a weapon swings it.
    bool weaponReady;
    /// <summary>
    /// The nearest rival is chosen by lane, and left records which side it is on. A new attack can
    /// start only once the previous windup has run out.
    /// </summary>
    void Combat(float dt, bool riding, bool airborne) {
        var weapon = inventory.HeldWeapon; int near = race.ClosestRival(lane); bool left = near >= 0 && race.Rivals[near].Lane < lane;
        if (riding && race.PlayerAttackWindup <= 0 && input.Down(KeyCode.D)) {
            float y = input.Movement.y;
            // Up with a weapon readies it on the first press. The next D press then attacks,
            // because weaponReady is true.
            if (y > 0 && weapon != RashWeapon.None && !weaponReady) { weaponReady = true; art.PlayWeaponReady(player, weapon, left); }
            else {
                // Down kicks. Up without a weapon backhands. Any held weapon swings, including
                // from up once it is ready. Otherwise the player punches.
                race.PlayerAttackKind = y < 0 ? RashStrike.Kick : y > 0 && weapon == RashWeapon.None ? RashStrike.Backhand : weapon != RashWeapon.None ? RashStrike.Weapon : RashStrike.Punch;
                race.PlayerAttackWindup = RashCombat.WeaponImpactTime; weaponReady = false;
                if (race.PlayerAttackKind == RashStrike.Weapon) art.PlayArmedAttack(player, weapon, left);
                else art.PlayAttack(race.PlayerAttackKind == RashStrike.Kick ? "kick" : race.PlayerAttackKind == RashStrike.Backhand ? "backhand" : "punch", left);
            }
        }
        // The hit is resolved on the frame the windup reaches zero, and only while riding.
        if (race.PlayerAttackWindup > 0 && (race.PlayerAttackWindup = Mathf.Max(0, race.PlayerAttackWindup - dt)) == 0 && riding) {
            var strike = race.PlayerAttackKind; var strikeWeapon = strike == RashStrike.Weapon ? weapon : RashWeapon.None;
            // A hit lands within 3.2 along and 2.3 across the nearest rival. The strike direction
            // is -1 toward a rival on the left.
            if (near >= 0 && Mathf.Abs(race.Rivals[near].Distance - race.PlayerDistance) < 3.2f && Mathf.Abs(race.Rivals[near].Lane - lane) < 2.3f && race.StrikeRival(near, strike, left ? -1 : 1)) {
                // The sound is panned by the lane difference divided by 8, so a rival 4 lanes to
                // the right pans at 0.5.
                audio.CombatHit(strikeWeapon, (race.Rivals[near].Lane - lane) / 8, RashCombat.FemaleVoice(race.Rivals[near].Name)); haptics.Pulse(.4f, .6f, .12f);
            }
            // The police and the actors are checked against the same 3.2 by 2.3 box.
            if (police.Active && Mathf.Abs(police.Rider.Distance - race.PlayerDistance) < 3.2f && Mathf.Abs(police.Rider.Lane - lane) < 2.3f) { police.Hit(race, strike, strikeWeapon); audio.CombatHit(strikeWeapon); }
            foreach (var a in actors.Actors) if (Mathf.Abs(a.Distance - race.PlayerDistance) < 3.2f && Mathf.Abs(a.Lane - lane) < 2.3f && actors.Punch(a)) audio.Person(a);
        }
        for (int i = 0; i < rivals.Length; i++) {
            var r = race.Rivals[i];
            if (r.AttackStarted) art.PlayRivalAttack(rivals[i], r.Lane > race.PlayerLane, r.Weapon);
            // An oil can is thrown once, when a rival's oil-can windup reaches zero. OilReleased
            // prevents repeated throws.
            if (r.Weapon == RashWeapon.OilCan && !r.OilReleased && r.AttackWindup == 0) { oilCans.Throw(i, r.Distance, r.Lane, r.Speed, r.Lane > race.PlayerLane); r.OilReleased = true; }
        }
        if (police.Rider.AttackStarted) art.PlayRivalAttack(policeRoot, police.Rider.Lane > race.PlayerLane, police.Rider.Weapon);
        if (race.PlayerAttacker != -1) { audio.CombatHit(race.PlayerHitWeapon); haptics.Pulse(.8f, .5f, .2f); }
        // Each new weapon event shows the weapon message for 2.5 seconds.
        if (race.WeaponEventVersion != weaponSeen) { weaponSeen = race.WeaponEventVersion; weaponMessageTime = 2.5f; }
        weaponMessageTime = Mathf.Max(0, weaponMessageTime - dt);
        if (oilCans.Step(dt, race, playerHazards, airborne, jumps) > 0) audio.Play(71, .4f);
    }

    // Every rider, car, actor, can and camera on the course.
    void Present(float dt, bool mounted) {
        // riding drives the down pose, while mounted decides between the bike position and the
        // walking foot position.
        bool riding = race.PlayerRecovery == RashRaceState.Recovery.Riding;
        // The player's height adds the crest height to the ramp jump height.
        Place(player, mounted ? new Vector2(lane, distance) : race.FootPosition, crests[0].Height + RashRoadActors.JumpHeight(rampTime, true), 0);
        if (recoveries[0]) recoveries[0].Present(race);
        art.SetBikeRampFlight(player, rampTime); art.SetBikeDown(player, !riding, RashRaceState.PlayerFallBeforeRunning - race.RecoveryTime); art.SetBikeWeapon(player, inventory.HeldWeapon);
        art.StepBikeMotion(player, dt, speed, riding); art.SetBikeCelebration(player, race.State == RashRaceState.Phase.Finished, endTime);
        for (int i = 0; i < rivals.Length; i++) Rider(rivals[i], race.Rivals[i], recoveries[i + 1], crests[i + 1].Height, dt);
        policeRoot.gameObject.SetActive(police.Active);
        if (police.Active) { Rider(policeRoot, police.Rider, recoveries[rivals.Length + 1], crests[rivals.Length + 1].Height, dt); policeRoot.GetComponentInChildren<RashRiderAnimation>()?.SetPoliceReaction(police.Rider.Reaction); }
        // A car with a negative FacingSpeed is turned 180 degrees.
        for (int i = 0; i < cars.Count; i++) Place(cars[i], new Vector2(traffic.Cars[i].Lane, traffic.Cars[i].Distance), 0, traffic.Cars[i].FacingSpeed < 0 ? 180 : 0);
        for (int i = 0; i < crossCars.Count; i++) {
            var car = cross.Cars[i]; crossCars[i].gameObject.SetActive(car.Active);
            // Crossing cars face across the road at the heading plus 90 degrees times their
            // Direction.
            crossCars[i].position = RashCourse.Point(car.Distance, car.Lane); crossCars[i].rotation = Quaternion.Euler(0, RashCourse.Heading(car.Distance) + 90 * car.Direction, 0);
        }
        // Null sprites are skipped, and each sprite follows the actor at the same index.
        for (int i = 0; i < actorSprites.Count; i++) if (actorSprites[i]) { var a = actors.Actors[i]; actorSprites[i].gameObject.SetActive(a.Enabled); actorSprites[i].position = RashCourse.Point(a.Distance, a.Lane); }
        for (int i = 0; i < cans.Count; i++) {
            // The first oilCans.Cans.Count pool entries are shown, 0.2 above each can's height,
            // and the rest are hidden.
            bool shown = i < oilCans.Cans.Count; cans[i].gameObject.SetActive(shown);
            if (shown) cans[i].position = RashCourse.Point(oilCans.Cans[i].Distance, oilCans.Cans[i].Lane) + Vector3.up * (oilCans.Cans[i].Height + .2f);
        }
        art.AdvanceRiderAnimation(dt); art.AdvanceFlags(dt, race.State == RashRaceState.Phase.Countdown, race.State == RashRaceState.Phase.Finished);
        // The camera sits 10 behind the player at 0.8 of the lane and 5.5 up, pitched down 10
        // degrees. A lane of 5 puts it at lateral 4.
        Vector2 at = mounted ? new Vector2(lane, distance) : race.FootPosition; float view = at.y - 10;
        roadCamera.transform.position = RashCourse.Point(view, at.x * .8f) + Vector3.up * 5.5f;
        roadCamera.transform.rotation = Quaternion.Euler(10, RashCourse.Heading(view), 0);
        // Mirror 0 sits 0.6 to the left and mirror 1 0.6 to the right, 2.5 up, each facing
        // backward along the course.
        for (int i = 0; i < 2; i++) { mirrors[i].transform.position = RashCourse.Point(at.y, at.x + (i * 2 - 1) * .6f) + Vector3.up * 2.5f; mirrors[i].transform.rotation = Quaternion.Euler(5, RashCourse.Heading(at.y) + 180, 0); }
    }
    /// <summary>
    /// at.x is the lane and at.y is the course distance. The yaw is added to the course heading.
    /// </summary>
    void Place(Transform root, Vector2 at, float height, float yaw) {
        root.position = RashCourse.Point(at.y, at.x) + Vector3.up * height; root.rotation = Quaternion.Euler(0, RashCourse.Heading(at.y) + yaw, 0);
    }
    /// <summary>
    /// Used for the rivals and the police. A downed rider is placed at its foot position and rolled
    /// by the kick-slide angle.
    /// </summary>
    void Rider(Transform root, RashRaceState.Rival r, RashPlayerRecovery recovery, float height, float dt) {
        Place(root, r.Down > 0 ? r.FootPosition : new Vector2(r.Lane, r.Distance), height, 0);
        root.rotation *= Quaternion.Euler(0, 0, RashRaceState.KickSlideRoll(r));
        if (recovery) recovery.PresentRival(r);
        // The lean follows the gap between target and current lane, clamped to ±1.
        art.SetBikeLean(root, Mathf.Clamp(r.TargetLane - r.Lane, -1, 1)); art.SetBikeWheelie(root, r.WheelieAmount); art.SetBikeStun(root, r.Stun); art.SetBikeHitFlash(root, r.Reaction);
        art.SetBikeWeapon(root, r.Weapon); art.SetBikeDown(root, r.Down > 0, RashRaceState.PlayerFallBeforeRunning - r.RecoveryTime); art.StepBikeMotion(root, dt, r.Speed, r.Down == 0);
        // The celebration time counts from the rider's own finish.
        art.SetBikeCelebration(root, r.Finished, race.Elapsed - r.FinishTime);
    }

    // Once after the rollout: the bill, the standings, the profile and the save slot; then the finish scene.
    void EndRace() {
        bool finished = race.State == RashRaceState.Phase.Finished;
        receipt = garage.Settle(country + "/" + level + "/" + raceId + "/" + Time.frameCount, race.Place, level, finished, race.GameOverReason);
        if (finished) progress.Record(level, country, race.Place);
        progress.RecordAdviserContact(race.AdviserProvoked); profile.Save(Persist); WriteSave();
        // An unfinished race ends in arrest when the reason is BUSTED and in a wreck otherwise. A
        // finished race is a win for places 1 to 3 and a loss otherwise.
        finishScene.Begin(!finished ? race.GameOverReason == "BUSTED" ? RashFinishScene.Outcome.Arrest : RashFinishScene.Outcome.Wreck : race.Place <= 3 ? RashFinishScene.Outcome.Win : RashFinishScene.Outcome.Lose);
        audio.StopActions(); audio.PlayMusic(false); fade.FromBlack(.3f); roadView.enabled = false; underlay.SetVisible(false); screen = Mode.Finish;
    }
}
