/*
 * Replaces the race's primitive bikes, scenery, traffic and roadside actors with sprites made from
 * bitmaps loaded through Resources under "RoadRash3/". It keeps both sets and switches which one
 * is active. The Register methods add each sprite they create to a list, along with any primitives
 * it replaces. RefreshVisibility then shows the sprites only while the art is enabled, and for
 * scenery and skies only when the track is the course country. Per-bike components are stored in
 * dictionaries keyed by the bike's root Transform, so the per-bike Set and Play calls do nothing
 * for roots that were never registered. Each camera gets its own panorama on its own layer, and
 * LateUpdate scrolls it by accumulated yaw plus steering parallax.
 */
using System.Collections.Generic;
using UnityEngine;

// Renders the original bitmaps as crisp billboards in the 3D race, and draws
// its own native-sprite HUD over the race screen.
public sealed class RashOriginalArt : MonoBehaviour {
    /// <summary>
    /// World height of a rider sprite. SpriteObject uses texture.height / height as pixels per
    /// unit, so a 76-pixel-tall frame gets 20 pixels per unit and stands 3.8 units tall.
    /// </summary>
    public const float RiderHeight = 3.8f;
    /// <summary>
    /// Share of the screen height above the HUD strip. In a 224-line frame this is 152 lines, which
    /// leaves 72 lines for the HUD at the bottom.
    /// </summary>
    public const float RoadViewFraction = 0.6785714f;
    /// <summary>
    /// Textures that DrawHud mirrors into the HUD's rear-view slots. RightRearView may be unset, in
    /// which case both slots show RearView.
    /// </summary>
    public Texture RearView, RightRearView;
    private Transform courseRoot;
    /// <summary>
    /// Each original list is kept active exactly when its matching sprite list is inactive (see
    /// RefreshVisibility).
    /// </summary>
    private readonly List<GameObject> originalBikes = new List<GameObject>();
    private readonly List<GameObject> spriteBikes = new List<GameObject>();
    private readonly List<GameObject> originalScenery = new List<GameObject>();
    private readonly List<GameObject> spriteScenery = new List<GameObject>();
    /// <summary>
    /// Transforms that LateUpdate turns to the camera's yaw every frame. Signs and road actors are
    /// taken out of this list so they keep their own orientation.
    /// </summary>
    private readonly List<Transform> billboards = new List<Transform>();
    /// <summary>
    /// courseSprites holds only the scenery sprites, which ClearCourseScenery destroys.
    /// ownedSprites holds every sprite and is freed in OnDestroy. Rider sprites pass scenery=false,
    /// so they survive course clears.
    /// </summary>
    private readonly List<Sprite> courseSprites = new List<Sprite>(), ownedSprites = new List<Sprite>();
    private readonly List<Material> ownedMaterials = new List<Material>();
    private readonly Dictionary<Transform, RashRiderPixels> bikePixels = new Dictionary<Transform, RashRiderPixels>();
    private readonly List<RashBikeView> bikeViews = new List<RashBikeView>();
    /// <summary>
    /// Caches failed loads as null as well, so a missing bitmap is requested from Resources only
    /// once.
    /// </summary>
    private readonly Dictionary<string, Texture2D> textures = new Dictionary<string, Texture2D>();
    /// <summary>
    /// Per-camera panorama state: the two strip materials, the cloud strip's base height, and an
    /// unwrapped heading.
    /// </summary>
    private sealed class CameraSky {
        public Camera Camera;
        public GameObject Root;
        public Material Horizon, Clouds;
        public float CloudBaseY;
        /// <summary>
        /// Heading adds up DeltaAngle steps from PreviousYaw instead of reading eulerAngles.y
        /// directly. Turning from 359° to 1° therefore moves the sky by 2° instead of jumping back
        /// a full texture width.
        /// </summary>
        public float PreviousYaw, Heading;
    }
    private readonly List<CameraSky> skies = new List<CameraSky>();
    private Material mirrorRiderMaterial;
    private Camera worldCamera;
    private GameObject backdrop;
    private Material horizonMaterial, cloudsMaterial;
    /// <summary>
    /// Eased toward the steering target by AdvanceSky and added to both sky texture offsets.
    /// </summary>
    private float steeringParallax;
    private bool enabledArt = true;
    /// <summary>
    /// True only when the current track index equals RashCourse.CountryIndex. Without it, scenery
    /// sprites and skies stay hidden.
    /// </summary>
    private bool countryMatches;
    /// <summary>
    /// Layers 27, 28 and 29 are for the main camera and the left and right mirror cameras. Each
    /// camera culls all three and then re-adds only its own, so it never draws another camera's
    /// panorama.
    /// </summary>
    private const int SkyMask = 1 << 27 | 1 << 28 | 1 << 29;
    private Transform playerSprite;
    private RashRiderAnimation riderAnimation;
    private readonly Dictionary<Transform, RashRiderAnimation> bikeAnimations =
        new Dictionary<Transform, RashRiderAnimation>();
    private readonly Dictionary<Transform, SpriteRenderer> bikeImages =
        new Dictionary<Transform, SpriteRenderer>();
    private readonly Dictionary<Transform, RashWeaponVisual> bikeWeapons =
        new Dictionary<Transform, RashWeaponVisual>();
    private readonly List<RashFlagAnimation> flags = new List<RashFlagAnimation>();
    private float launchWheelie;
    private RashHudGraphics nativeHud;
    /// <summary>
    /// Unscaled time at which DrawHud may rebuild the HUD texture again.
    /// </summary>
    private float nextHudUpdate;

    /// <summary>
    /// True only while the art is enabled and the HUD base bitmap could be loaded.
    /// </summary>
    public bool HasHud {
        get { return enabledArt && Texture("hud_base") != null; }
    }
    /// <summary>
    /// Loads "RoadRash3/"+name once and sets point filtering so enlarged pixel art keeps hard
    /// edges. The null result of a failed load is cached too.
    /// </summary>
    private Texture2D Texture(string name) {
        Texture2D texture;
        if (!textures.TryGetValue(name, out texture)) {
            texture = Resources.Load<Texture2D>("RoadRash3/" + name);
            if (texture) texture.filterMode = FilterMode.Point;
            textures[name] = texture;
        }
        return texture;
    }
    /// <summary>
    /// Pivots at the bottom centre, so position is where the sprite's base touches the ground.
    /// Every sprite is added to billboards. Only scenery sprites are added to courseSprites, so
    /// they are destroyed when the course is cleared.
    /// </summary>
    private GameObject SpriteObject(string name, Texture2D texture, float height,
            Vector3 position, bool scenery = true) {
        GameObject go = new GameObject(name);
        Sprite sprite = Sprite.Create(texture,
            new Rect(0, 0, texture.width, texture.height),
            new Vector2(0.5f, 0f), texture.height / height);
        ownedSprites.Add(sprite);
        if (scenery) courseSprites.Add(sprite);
        SpriteRenderer renderer = go.AddComponent<SpriteRenderer>();
        renderer.sprite = sprite;
        go.transform.position = position;
        billboards.Add(go.transform);
        return go;
    }
    public void RegisterBike(Transform root, bool isPlayer) {
        Texture2D straight = Texture("rider_straight");
        // Without the straight frame, the bike keeps its primitive children and no dictionary
        // entry is made, so every later per-bike call is ignored for it.
        if (!straight) return;
        // The children are collected before the sprite is parented under root, so the sprite
        // itself is never put in originalBikes and hidden with the primitives.
        foreach (Transform child in root) originalBikes.Add(child.gameObject);
        var sprite = SpriteObject("Original rider - straight frame", straight,
            RiderHeight, root.position, false);
        sprite.transform.SetParent(root, false);
        sprite.transform.localPosition = Vector3.zero;
        spriteBikes.Add(sprite);
        var animation = sprite.AddComponent<RashRiderAnimation>();
        animation.Initialize(RiderHeight);
        // The swing sound plays only within 120 units of the camera. Its volume falls off linearly
        // toward 140 units: a swing at 70 units plays at 0.65 × 0.5 = 0.325, and a ready cue is
        // quieter at the base level of 0.32.
        animation.SwingSound += delegate(RashWeapon weapon, bool ready) {
            RashAudio audio = GetComponent<RashAudio>();
            if (!audio || !worldCamera) return;
            float distance = Vector3.Distance(root.position, worldCamera.transform.position);
            if (distance < 120f) audio.Play(92, (ready ? 0.32f : 0.65f) *
                Mathf.Clamp01(1f - distance / 140f), 0f);
        };
        bikeAnimations[root] = animation;
        bikeImages[root] = sprite.GetComponent<SpriteRenderer>();
        RashRiderPixels pixels = sprite.AddComponent<RashRiderPixels>();
        // The opponent palette is requested for every non-player bike except the one whose root is
        // named "Brazil police". The rival appearance is then chosen by the root name's position
        // in RashCombat.Names.
        pixels.Initialize(!isPlayer && root.name != "Brazil police");
        bikePixels[root] = pixels;
        if (pixels.OpponentPalette) pixels.SetAppearance(RashRiderAppearance.ForRival(
            System.Array.IndexOf(RashCombat.Names, root.name)));
        bikeWeapons[root] = sprite.AddComponent<RashWeaponVisual>();
        bikeWeapons[root].SizeScale = 1f;
        // One mirror material is shared by all bike views. It is created on first use and listed
        // for destruction.
        if (!mirrorRiderMaterial) {
            mirrorRiderMaterial = new Material(Shader.Find("Rash/MirrorRider"));
            ownedMaterials.Add(mirrorRiderMaterial);
        }
        RashBikeView view = sprite.AddComponent<RashBikeView>();
        view.Initialize(root, mirrorRiderMaterial);
        bikeViews.Add(view);
        // The player's sprite and animation are kept separately so SetLaunchWheelie and PlayAttack
        // can reach them without a root lookup.
        if (isPlayer) {
            playerSprite = sprite.transform;
            riderAnimation = animation;
        }
        // Applies the current toggle to the new bike at once.
        RefreshVisibility();
    }
    public void RegisterScenery(GameObject original, Vector3 position, float height, bool hut) {
        // Places sit in 12-unit cells along z, and every third cell gets a bush instead of a palm.
        // For example, z=36 gives cell 3, whose remainder 0 means a bush, while z=48 gives cell 4
        // and a palm.
        bool bush = !hut && Mathf.RoundToInt(position.z / 12f) % 3 == 0;
        Texture2D texture = Texture(hut ? BuildingName(position.z) : bush ? "tree_brazil" : "palm");
        // If the bitmap is missing, nothing is recorded, so the original stays visible.
        if (!texture) return;
        originalScenery.Add(original);
        GameObject sprite = SpriteObject(hut ? "Original roadside hut" :
            bush ? "Original Brazil bush" : "Original palm", texture, height, position);
        // Parents under the course root when there is one, so ClearCourseScenery can find the
        // sprite later. worldPositionStays keeps the placed position.
        sprite.transform.SetParent(courseRoot ? courseRoot : transform, true);
        spriteScenery.Add(sprite);
    }
    public float SceneryHalfWidth(float z, float height, bool hut) {
        // Huts choose any of three building models from this same cell
        // crossing; they are not restricted to the cottage texture.
        Texture2D t = Texture(hut ? BuildingName(z) : Mathf.RoundToInt(
            z / 12f) % 3 == 0 ? "tree_brazil" : "palm");
        return t ? height * t.width / t.height * 0.5f : height;
    }
    /// <summary>
    /// Groups 13 consecutive 12-unit cells into a block and cycles hut, villa, cottage by block.
    /// For example, z=312 gives cell 26, block 2 and a cottage. Negative z gives negative
    /// remainders, which fall to the default case and so give a cottage.
    /// </summary>
    private static string BuildingName(float z) {
        switch (Mathf.RoundToInt(z / 12f) / 13 % 3) {
            case 1: return "building_villa";
            case 0: return "hut";
            default: return "building_cottage";
        }
    }
    /// <summary>
    /// Hides the traffic primitives unconditionally. The car sprite is drawn by RashTrafficVisual
    /// instead of SpriteObject, so it is neither a billboard nor in courseSprites.
    /// </summary>
    public void RegisterTraffic(Transform root, bool crossStreet = false, int variant = 0) {
        foreach (Transform child in root) originalScenery.Add(child.gameObject);
        GameObject sprite = new GameObject("Original traffic-car front/rear sprites",
            typeof(SpriteRenderer));
        sprite.transform.SetParent(root, false);
        spriteScenery.Add(sprite);
        RashTrafficVisual visual = sprite.AddComponent<RashTrafficVisual>();
        visual.Initialize(root, variant);
        visual.SideViewOnly = crossStreet;
    }
    // Bottom-centred native scenery/prop sprite. Returns the billboard, or
    // null until the original assets are present; callers then keep their
    // existing primitive.
    public GameObject RegisterProp(GameObject original, string textureName,
            float height, Vector3 position, bool flip = false) {
        Texture2D texture = Texture(textureName);
        if (!texture) return null;
        originalScenery.Add(original);
        GameObject sprite = SpriteObject(textureName, texture, height, position);
        // Mirrors the bitmap horizontally only when flip is set.
        sprite.GetComponent<SpriteRenderer>().flipX = flip;
        sprite.transform.SetParent(courseRoot ? courseRoot : transform, true);
        spriteScenery.Add(sprite);
        return sprite;
    }
    // Native Scenery/model_### art, not the RashRoadActors population
    // placeholders. Pivots come from the model's own pixel coordinates.
    public GameObject RegisterCourseProp(GameObject fallback, RashCourse.Model model,
            float height, Vector3 position, bool flip) {
        // The four listed model ids share the branding billboard bitmap. All other models load
        // their own Scenery/model_ file.
        string texture = model.id == 145 || model.id == 146 || model.id == 147 ||
            model.id == 441 ? "Branding/cyclone_billboard" :
            RashCourse.AssetRoot + "/Scenery/model_" + model.id;
        // RegisterProp first makes a bottom-centred sprite. That sprite stays in ownedSprites and
        // courseSprites, so it is still freed with the course even after being replaced below.
        GameObject sprite = RegisterProp(fallback, texture, height, position, flip);
        if (!sprite) return null;
        SpriteRenderer renderer = sprite.GetComponent<SpriteRenderer>();
        Texture2D texture2d = renderer.sprite.texture;
        // Unity measures the pivot as a fraction from the bottom-left, while pivotY counts down
        // from the top, hence 1 - y/h. For a 64×80 bitmap, a pivot of (32, 80) becomes (0.5, 0),
        // the bottom centre.
        Sprite pivoted = Sprite.Create(texture2d,
            new Rect(0, 0, texture2d.width, texture2d.height),
            new Vector2(model.pivotX / (float)texture2d.width,
            1f - model.pivotY / (float)texture2d.height), texture2d.height / height);
        ownedSprites.Add(pivoted);
        courseSprites.Add(pivoted);
        renderer.sprite = pivoted;
        // Renames by category to the same names that RegisterScenery uses. Any category other than
        // building, tree or sign is named as a bush.
        sprite.name = model.category == "building" ? "Original roadside hut" :
            model.category == "tree" ? "Original palm" :
            model.category == "sign" ? "Original course sign" : "Original Brazil bush";
        // Signs keep a fixed facing instead of turning toward the camera.
        if (model.category == "sign") billboards.Remove(sprite.transform);
        return sprite;
    }
    // Keep the fallback sign's waypoint logic as the behavioural fallback,
    // but freeze the visible native sign's orientation once it decodes.
    public void RegisterRoadSign(GameObject fallback, string texture, float height,
            Vector3 position, RashRoadObstacle obstacle, bool flip = false) {
        // When the bitmap is missing, only the fallback gets a sign visual.
        GameObject native = RegisterProp(fallback, texture, height, position, flip);
        if (native) {
            billboards.Remove(native.transform);
            native.AddComponent<RashRoadSignVisual>().Initialize(obstacle, position, true);
        }
        fallback.AddComponent<RashRoadSignVisual>().Initialize(obstacle, position, false);
    }
    /// <summary>
    /// The first registered flag follows start, and all later ones follow finish and receive true
    /// as their third argument. A flag whose actor visual reports IsDown is not stepped.
    /// </summary>
    public void AdvanceFlags(float dt, bool start, bool finish) {
        for (int i = 0; i < flags.Count; i++) {
            RashRoadActorVisual actor = flags[i].GetComponent<RashRoadActorVisual>();
            if (!actor || !actor.IsDown)
                flags[i].Step(dt, i == 0 ? start : finish, i > 0);
        }
    }
    /// <summary>
    /// A flag girl tied to an actor keeps yaw geometry and is driven by RashRoadActorVisual instead
    /// of billboarding.
    /// </summary>
    public GameObject RegisterFlagGirl(Vector3 position, RashRoadActors.Actor actor = null) {
        Texture2D texture = Texture("flag_girl"); if (!texture) return null;
        GameObject sprite = SpriteObject("Original flag girl", texture, 3.4f, position);
        sprite.transform.SetParent(courseRoot ? courseRoot : transform, true);
        spriteScenery.Add(sprite);
        var animation = sprite.AddComponent<RashFlagAnimation>();
        animation.Initialize();
        flags.Add(animation);
        if (actor != null) {
            billboards.Remove(sprite.transform);
            sprite.AddComponent<RashRoadActorVisual>().Initialize(actor);
        }
        return sprite;
    }
    public GameObject RegisterRoadActor(RashRoadActors.Actor actor, Vector3 position) {
        if (actor.Type == RashRoadActors.Kind.FlagGirl)
            return RegisterFlagGirl(position, actor);
        string name = "Population/" +
            (actor.Type == RashRoadActors.Kind.Pedestrian ?
                "pedestrian_" + actor.Variant :
                actor.Type == RashRoadActors.Kind.SmallAnimal ?
                    "animal_small" : "animal_large") + "_idle";
        // Default world heights per kind. A positive WorldHeight overrides them, and NativeIdle
        // overrides the bitmap path while the object keeps the computed name.
        float height = actor.Type == RashRoadActors.Kind.Pedestrian ? 2.97f :
            actor.Type == RashRoadActors.Kind.SmallAnimal ? 1.4f : 2.8f;
        if (actor.WorldHeight > 0f) height = actor.WorldHeight;
        Texture2D texture = Texture(actor.NativeIdle ?? name);
        if (!texture) return null;
        GameObject sprite = SpriteObject(name, texture, height, position);
        sprite.transform.SetParent(courseRoot ? courseRoot : transform, true);
        spriteScenery.Add(sprite);
        // The native actor sprites are four-way views of the same pedestrian/
        // animal assets. Keep yaw geometry rather than a Y-axis billboard.
        billboards.Remove(sprite.transform);
        sprite.AddComponent<RashRoadActorVisual>().Initialize(actor);
        return sprite;
    }
    /// <summary>
    /// The main camera's panorama uses layer 27. backdrop and the material fields change only if
    /// the panorama could be built.
    /// </summary>
    public void SetCamera(Camera camera) {
        worldCamera = camera;
        var sky = RegisterSky(camera, 27);
        if (sky != null) { backdrop = sky.Root; horizonMaterial = sky.Horizon; cloudsMaterial = sky.Clouds; }
        RefreshVisibility();
    }
    // Stereo-mirror cameras are separate render targets, but must receive
    // exactly the same original sky textures and yaw-following placement.
    public void SetMirrorCameras(Camera left, Camera right) {
        foreach (RashBikeView view in bikeViews) view.SetMirrors(left, right);
        // Layers 28 and 29 keep each mirror's panorama out of the other mirror and out of the main
        // camera.
        RegisterSky(left, 28); RegisterSky(right, 29);
        RefreshVisibility();
    }
    // Unity field of view is vertical; scale both sky layers by the ratio of
    // the camera's half-height to that of a 65-degree reference view.
    private CameraSky RegisterSky(Camera camera, int layer) {
        // Returns null, building nothing, if "horizon_brazil" is missing, even though the strips
        // use the PacingSkies bitmaps.
        Texture2D t = Texture("horizon_brazil");
        if (!t) return null;
        var sky = new CameraSky {
            Camera = camera,
            Root = new GameObject("Original Brazil panorama"),
            PreviousYaw = camera.transform.eulerAngles.y, Heading = camera.transform.eulerAngles.y
        };
        // Parented to the camera, so the strips move and turn with it. The sense of turning comes
        // only from texture offsets in LateUpdate.
        sky.Root.transform.SetParent(camera.transform, false);
        sky.Root.layer = layer;
        camera.cullingMask = (camera.cullingMask & ~SkyMask) | (1 << layer);
        // Keeps the strips inside the far plane: a far plane of 200 puts them at 176 instead of
        // the 280-unit reference.
        float distance = Mathf.Min(280f, camera.farClipPlane * 0.88f);
        float scale = Mathf.Tan(camera.fieldOfView * 0.5f * Mathf.Deg2Rad) /
            Mathf.Tan(65f * 0.5f * Mathf.Deg2Rad);
        const float HorizonY = 42f, HorizonHeight = 106.25f;
        sky.Horizon = BackdropStrip(sky.Root.transform, layer, distance,
            "Horizon", Texture("PacingSkies/horizon_brazil"), HorizonY * scale, HorizonHeight * scale);
        float cloudHeight = 210.9375f * scale;
        // Sets the clouds just under the view's top edge at the reference distance. At 65° that is
        // 280 × 0.637 × 1.08 − 0.35 × 210.94, about 119 units.
        float cloudY = 280f * Mathf.Tan(camera.fieldOfView * 0.5f * Mathf.Deg2Rad) * 1.08f -
            cloudHeight * 0.35f;
        sky.Clouds = BackdropStrip(sky.Root.transform, layer, distance, "Clouds",
            Texture("PacingSkies/clouds_brazil"), cloudY, cloudHeight);
        // Scaled by distance/280 the same way BackdropStrip scales y, so the value matches the
        // strip's actual local y.
        sky.CloudBaseY = cloudY * distance / 280f;
        skies.Add(sky);
        return sky;
    }
    /// <summary>
    /// Moves toward 0.035 of a texture width per unit of steering, at most 0.06 per second. Full
    /// lock is reached in about 0.58 s.
    /// </summary>
    public void AdvanceSky(float dt, float steering) {
        steeringParallax = Mathf.MoveTowards(steeringParallax,
            Mathf.Clamp(steering, -1f, 1f) * 0.035f, dt * 0.06f);
    }
    /// <summary>
    /// Builds a camera-facing quad at the given distance, scaled from the 280-unit reference and
    /// the field-of-view ratio. The collider is removed so the sky never takes part in physics.
    /// </summary>
    private Material BackdropStrip(Transform parent, int layer, float distance, string name,
            Texture2D texture, float y, float height) {
        GameObject go = GameObject.CreatePrimitive(PrimitiveType.Quad);
        go.name = name;
        Destroy(go.GetComponent<Collider>());
        go.layer = layer;
        go.transform.SetParent(parent, false);
        float scale = distance / 280f;
        go.transform.localPosition = new Vector3(0f, y * scale, distance);
        // The horizon is 1700 units wide and the clouds 2700 at the reference distance and a 65°
        // view. GetComponentInParent finds the camera because parent is the camera's child.
        go.transform.localScale = new Vector3((name == "Horizon" ? 1700f : 2700f) * scale *
            Mathf.Tan(parent.GetComponentInParent<Camera>().fieldOfView * 0.5f * Mathf.Deg2Rad) /
            Mathf.Tan(65f * 0.5f * Mathf.Deg2Rad), height * scale, 1f);
        Material mat = new Material(Shader.Find("Rash/OriginalBackdrop"));
        mat.mainTexture = texture;
        mat.SetFloat("_CloudRepeat", name == "Clouds" ? 1f : 0f);
        // Repeat wrapping lets the ever-growing offsets from LateUpdate tile the panorama instead
        // of clamping at the edge.
        if (texture) texture.wrapMode = TextureWrapMode.Repeat;
        go.GetComponent<MeshRenderer>().sharedMaterial = mat;
        ownedMaterials.Add(mat);
        return mat;
    }
    /// <summary>
    /// When the track is not the course country, the skies keep their textures and
    /// RefreshVisibility hides them together with the scenery sprites.
    /// </summary>
    public void SetTrack(int trackIndex) {
        countryMatches = trackIndex == RashCourse.CountryIndex;
        if (countryMatches) {
            foreach (var sky in skies) {
                sky.Horizon.mainTexture = Texture("PacingSkies/horizon_" +
                    RashCountryCatalog.Get(trackIndex).key);
                sky.Clouds.mainTexture = Texture("PacingSkies/clouds_" +
                    RashCountryCatalog.Get(trackIndex).key);
                // Found by the name given in BackdropStrip. The cloud height is reset to
                // CloudBaseY before any lift, so repeated calls don't stack.
                Transform c = sky.Root.transform.Find("Clouds");
                Vector3 p = c.localPosition;
                p.y = sky.CloudBaseY +
                    (trackIndex == 4 ? p.z * Mathf.Tan(
                        sky.Camera.fieldOfView * 0.5f * Mathf.Deg2Rad) * 0.44f : 0f);
                c.localPosition = p;
                if (sky.Horizon.mainTexture) sky.Horizon.mainTexture.wrapMode = TextureWrapMode.Repeat;
                if (sky.Clouds.mainTexture) sky.Clouds.mainTexture.wrapMode = TextureWrapMode.Repeat;
                sky.Root.name = "Original " + RashCountryCatalog.Get(trackIndex).name + " panorama";
            }
        }
        RefreshVisibility();
    }
    public void SetCourseRoot(Transform root) { courseRoot = root; }
    public void ClearCourseScenery() {
        // Also matches destroyed objects, so RemoveAll purges them. Course sprites are
        // deactivated, not destroyed. Originals under the root are only dropped from the list and
        // keep whatever active state they had.
        System.Predicate<GameObject> course = go => !go || go.transform.IsChildOf(courseRoot);
        foreach (GameObject actor in spriteScenery) if (actor && course(actor)) {
            billboards.Remove(actor.transform); actor.SetActive(false);
        }
        // Each course sprite is taken out of ownedSprites before being destroyed, so OnDestroy
        // does not handle it a second time.
        foreach (var sprite in courseSprites) if (sprite) { ownedSprites.Remove(sprite); Destroy(sprite); }
        courseSprites.Clear(); spriteScenery.RemoveAll(course); originalScenery.RemoveAll(course);
        flags.Clear();
    }
    public void Toggle() { enabledArt = !enabledArt; RefreshVisibility(); }
    /// <summary>
    /// Bike sprites depend only on the toggle, while scenery and skies also need countryMatches.
    /// Each original is shown exactly when its sprite is hidden.
    /// </summary>
    private void RefreshVisibility() {
        foreach (var go in originalBikes) if (go) go.SetActive(!enabledArt);
        foreach (var go in spriteBikes) if (go) go.SetActive(enabledArt);
        foreach (var go in originalScenery) if (go) go.SetActive(!enabledArt || !countryMatches);
        foreach (var go in spriteScenery) if (go) go.SetActive(enabledArt && countryMatches);
        foreach (var sky in skies)
            if (sky.Root) sky.Root.SetActive(enabledArt && countryMatches);
    }
    /// <summary>
    /// Stored clamped to 0..1 and applied at once to the player's animation.
    /// </summary>
    public void SetLaunchWheelie(float amount) {
        launchWheelie = Mathf.Clamp01(amount);
        if (riderAnimation) riderAnimation.SetWheelie(launchWheelie);
    }
    public void PlayAttack(string name, bool left) {
        if (riderAnimation && enabledArt) riderAnimation.Play(name, left);
    }
    /// <summary>
    /// Nothing steps while the art is off, so rider and weapon animations freeze where they are.
    /// </summary>
    public void AdvanceRiderAnimation(float dt) {
        if (enabledArt) foreach (var animation in bikeAnimations.Values) if (animation) animation.Step(dt);
        if (enabledArt) foreach (var weapon in bikeWeapons.Values) if (weapon) weapon.Step(dt);
    }
    public void StepBikeMotion(Transform root, float dt, float speed, bool riding) {
        RashRiderPixels pixels;
        if (bikePixels.TryGetValue(root, out pixels) && pixels) {
            pixels.Step(dt, speed, riding);
        }
    }
    /// <summary>
    /// Stepping each pixel component with zero time and speed and not riding returns it to a
    /// standstill frame.
    /// </summary>
    public void ResetRiderAnimation() {
        steeringParallax = 0f;
        foreach (var pixels in bikePixels.Values) if (pixels) pixels.Step(0f, 0f, false);
        foreach (var animation in bikeAnimations.Values) if (animation) animation.ResetPose();
        foreach (var weapon in bikeWeapons.Values) if (weapon) weapon.StopSwing();
        foreach (var animation in flags) animation.ResetPose();
    }
    /// <summary>
    /// An armed attack goes through PlayArmedAttack. An unarmed one plays the "punch" clip, and
    /// only while the art is enabled.
    /// </summary>
    public void PlayRivalAttack(Transform root, bool left, RashWeapon weapon = RashWeapon.None) {
        if (weapon != RashWeapon.None) { PlayArmedAttack(root, weapon, left); return; }
        RashRiderAnimation animation;
        if (enabledArt && bikeAnimations.TryGetValue(root, out animation)) animation.Play("punch", left);
    }
    public void PlayWeaponReady(Transform root, RashWeapon weapon, bool left) {
        RashRiderAnimation animation;
        if (enabledArt && bikeAnimations.TryGetValue(root, out animation))
            animation.PlayReady(weapon, left);
    }
    public void PlayArmedAttack(Transform root, RashWeapon weapon, bool left) {
        RashRiderAnimation animation;
        if (enabledArt && bikeAnimations.TryGetValue(root, out animation))
            animation.PlayWeapon(weapon, left);
        // The weapon swing runs even when the art is disabled.
        SwingWeapon(root, weapon, left);
    }
    /// <summary>
    /// These setters are not gated by the toggle, so the pose is current when the art is switched
    /// back on.
    /// </summary>
    public void SetBikeLean(Transform root, float amount) {
        RashRiderAnimation animation;
        if (bikeAnimations.TryGetValue(root, out animation)) animation.SetLean(amount);
    }
    public void SetBikeRampFlight(Transform root, float remaining) {
        RashRiderAnimation animation;
        if (bikeAnimations.TryGetValue(root, out animation)) animation.SetRampFlight(remaining);
    }
    public void SetBikeWheelie(Transform root, float amount) {
        RashRiderAnimation animation;
        if (bikeAnimations.TryGetValue(root, out animation)) animation.SetWheelie(amount);
    }
    public void SetBikeCelebration(Transform root, bool active, float time) {
        RashRiderAnimation animation;
        if (bikeAnimations.TryGetValue(root, out animation))
            animation.SetCelebrating(active, time);
    }
    public void SetBikeStun(Transform root, float remaining) {
        RashRiderAnimation animation;
        if (bikeAnimations.TryGetValue(root, out animation)) animation.SetStunned(remaining);
        RashWeaponVisual weapon;
        // Stun cancels any weapon swing, and only a positive remaining time counts as stun.
        if (remaining > 0f && bikeWeapons.TryGetValue(root, out weapon)) weapon.StopSwing();
    }
    public void SwingWeapon(Transform root, RashWeapon weapon, bool left) {
        RashWeaponVisual visual;
        if (bikeWeapons.TryGetValue(root, out visual)) { visual.SetWeapon(weapon); visual.PlaySwing(left); }
    }
    public bool WeaponSwinging(Transform root) {
        RashWeaponVisual visual;
        return bikeWeapons.TryGetValue(root, out visual) && visual.Swinging;
    }
    public void StopBikeAnimation(Transform root) {
        RashRiderAnimation animation;
        if (bikeAnimations.TryGetValue(root, out animation)) animation.ResetPose();
        RashWeaponVisual weapon;
        if (bikeWeapons.TryGetValue(root, out weapon)) weapon.StopSwing();
    }
    public void SetBikeHitFlash(Transform root, float strength) {
        SpriteRenderer renderer;
        // Tints from white toward red-orange. A strength of 0.5 gives about (1, 0.725, 0.675), and
        // values above 1 are clamped.
        if (bikeImages.TryGetValue(root, out renderer)) renderer.color = Color.Lerp(
            Color.white, new Color(1f, 0.45f, 0.35f), Mathf.Clamp01(strength));
    }
    public void SetBikeWeapon(Transform root, RashWeapon weapon) {
        RashWeaponVisual visual;
        if (bikeWeapons.TryGetValue(root, out visual)) visual.SetWeapon(weapon);
    }
    public void SetBikeDown(Transform root, bool down, float remaining) {
        RashRiderAnimation animation;
        if (bikeAnimations.TryGetValue(root, out animation)) {
            animation.SetDown(down);
            // p rises from 0 to 1 over the first half-second after the fall as remaining counts
            // down. The sprite slides 1.5 units along x and z on an arc up to 1.1 high; at 0.25 s
            // it sits at (0.75, 1.1, 0.75). When not down, the offset is reset to zero.
            float p = down ? Mathf.Clamp01((RashRaceState.PlayerFallBeforeRunning - remaining) / 0.5f) : 0f;
            animation.transform.localPosition = new Vector3(p * 1.5f,
                down ? Mathf.Sin(p * Mathf.PI) * 1.1f : 0f, p * 1.5f);
        }
    }
    /// <summary>
    /// Runs after movement, so facing uses this frame's final camera yaw. Bikes also copy their
    /// root's z roll, which keeps the lean visible.
    /// </summary>
    private void LateUpdate() {
        if (!worldCamera) return;
        foreach (Transform billboard in billboards) if (billboard)
            billboard.rotation = Quaternion.Euler(0f,
                worldCamera.transform.eulerAngles.y, 0f);
        foreach (var bike in spriteBikes) if (bike)
            bike.transform.rotation = Quaternion.Euler(0f,
                worldCamera.transform.eulerAngles.y,
                bike.transform.parent.eulerAngles.z);
        foreach (var sky in skies) {
            float heading = sky.Camera.transform.eulerAngles.y;
            sky.Heading += Mathf.DeltaAngle(sky.PreviousYaw, heading);
            sky.PreviousYaw = heading;
            // -0.34 sets the starting panorama position, and one full turn scrolls one texture
            // width; a heading of 90° gives -0.09. The clouds scroll at 0.8 of that and take 1.35
            // times the steering parallax.
            sky.Horizon.mainTextureOffset = new Vector2(-0.34f + sky.Heading / 360f +
                steeringParallax, 0f);
            sky.Clouds.mainTextureOffset = new Vector2(-0.34f +
                sky.Heading / 360f * 0.8f + steeringParallax * 1.35f, 0f);
        }
    }
    /// <summary>
    /// The HUD builder is created on first use and disposed in OnDestroy.
    /// </summary>
    public Texture2D BuildNativeHud(float speed, float elapsed, int place, float health,
            float bikeHealth, float miles, RashRaceState.Rival nearest, int nitro = -1,
            bool boosting = false, string playerName = "PLAYER A", float maxSpeed = 58f) {
        if (nativeHud == null) nativeHud = new RashHudGraphics();
        return nativeHud.Build(speed, elapsed, place, health, bikeHealth, miles, nearest, nitro,
            boosting, playerName, maxSpeed);
    }
    public void DrawHud(float width, float height, float speed, float elapsed, int place,
            float health, float bikeHealth, float miles, RashRaceState.Rival nearest,
            int nitro = -1, bool boosting = false, string playerName = "PLAYER A",
            float maxSpeed = 58f) {
        // Rebuilds at most 30 times per unscaled second, so it keeps updating while time is
        // paused.
        if (nativeHud == null || Time.unscaledTime >= nextHudUpdate) {
            BuildNativeHud(speed, elapsed, place, health, bikeHealth, miles, nearest,
                nitro, boosting, playerName, maxSpeed);
            nextHudUpdate = Time.unscaledTime + 1f / 30f;
        }
        float y = height * RoadViewFraction;
        // Scales from a 320×224 reference frame. At 1280×896, sx=sy=4, the HUD starts at y=608,
        // and each rear-view rect is 256×140 starting at y=628.
        float sx = width / 320f;
        float sy = height / 224f;
        GUI.DrawTexture(new Rect(0, y, width, height - y), nativeHud.Texture, ScaleMode.StretchToFill);
        // The mirrored rear-view bitmaps sit in the frame's rear-view slots at
        // x=0 and x=256; the right slot falls back to the left view.
        if (RearView) {
            // The texture coordinates (1, 0, -1, 1) flip the image horizontally, like a mirror.
            GUI.DrawTextureWithTexCoords(new Rect(
                0f, y + 5f * sy, 64f * sx, 35f * sy),
                RearView, new Rect(1, 0, -1, 1));
            GUI.DrawTextureWithTexCoords(new Rect(
                256f * sx, y + 5f * sy, 64f * sx, 35f * sy),
                RightRearView ? RightRearView : RearView, new Rect(1, 0, -1, 1));
        }
    }
    /// <summary>
    /// Frees the HUD texture, every sprite still in ownedSprites and every material created here.
    /// </summary>
    private void OnDestroy() {
        if (nativeHud != null) nativeHud.Dispose();
        foreach (var sprite in ownedSprites) if (sprite) Destroy(sprite);
        foreach (var material in ownedMaterials) if (material) Destroy(material);
    }
}
