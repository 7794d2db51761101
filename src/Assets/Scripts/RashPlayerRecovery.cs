/*
 * Draws a crashed rider's sprite, a separate fallen bike, three circling daze birds and an
 * optional spark burst, all driven by the recovery phase and timers of either the player (Present)
 * or one rival (PresentRival). Initialize must run first: it loads the sprites, builds the hidden
 * child renderers and hooks Prepare to every camera's pre-cull. Present or PresentRival records
 * which source is current and poses once. Prepare then poses again from that same source before
 * each camera culls, passing the camera so walking direction and billboard rotations follow it.
 */
using UnityEngine;

// Sprite presentation of a fallen rider (player or rival) over the simulation in RashRaceState.
public sealed class RashPlayerRecovery : MonoBehaviour
{
    private RashRiderAnimation riderAnimation;
    private SpriteRenderer body;
    private SpriteRenderer bike;
    private Sprite bikeSprite;
    /// <summary>
    /// Slots stay null when a crash-frame texture is missing; PresentPose then falls back to
    /// bikeSprite.
    /// </summary>
    private readonly Sprite[] crashBikes = new Sprite[4];
    private readonly Sprite[] birdFrames = new Sprite[2];
    /// <summary>
    /// Empty until Initialize, so before then DazeVisible reads false and the loops over it do
    /// nothing.
    /// </summary>
    private SpriteRenderer[] daze = new SpriteRenderer[0];
    private Sprite pixelSprite;
    /// <summary>
    /// Stays empty when Initialize gets withExplosion false, so no burst is ever drawn.
    /// </summary>
    private SpriteRenderer[] sparks = new SpriteRenderer[0];
    /// <summary>
    /// After Present or PresentRival exactly one of state and rivalState is set; PresentPose and
    /// Prepare read positions, throw height and coasting from whichever is non-null.
    /// </summary>
    private RashRaceState state;
    private RashRaceState.Rival rivalState;
    public bool DazeVisible { get { return daze.Length > 0 && daze[0] && daze[0].enabled; } }

    public void Initialize(RashRiderAnimation animator, float height = 3.8f, bool withExplosion = true)
    {
        riderAnimation = animator;
        body = animator.GetComponent<SpriteRenderer>();
        string prefix = animator.IsPolice ? "police_" : string.Empty;
        Texture2D bikeTex = Resources.Load<Texture2D>("RoadRash3/Combat/" + prefix + "bike_fallen");
        // Pixels per unit is 64 / height, so 64 texels span height units: with the default 3.8 the
        // 80-texel-tall frame stands 4.75 units high, pivoted near its bottom edge.
        bikeSprite = Sprite.Create(bikeTex, new Rect(0, 0, 96, 80), new Vector2(0.5f, 0.05f), 64f / height);
        // An independent authored crash sequence: any masked residue from
        // the rider's upright pose must not follow the crashed motorcycle.
        for (int frame = 0; frame < crashBikes.Length; frame++)
        {
            Texture2D tex = Resources.Load<Texture2D>("RoadRash3/Combat/" + prefix + "bike_crash_0" + frame);
            if (tex) crashBikes[frame] = Sprite.Create(tex, new Rect(0, 0, 96, 80), new Vector2(0.5f, 0.05f), 64f / height);
        }
        // The bike is its own child renderer so Prepare can place it at the bike's course
        // position, apart from the rider's body.
        bike = new GameObject("Separated fallen bike").AddComponent<SpriteRenderer>();
        bike.transform.SetParent(transform, false);
        bike.transform.localScale = RashRiderAnimation.Proportions;
        bike.sprite = bikeSprite;
        bike.enabled = false;
        // The bike gets its own RashRiderPixels with the rider's opponent palette and, when one is
        // set, the rider's appearance.
        RashRiderPixels riderPixels = body.GetComponent<RashRiderPixels>();
        if (riderPixels)
        {
            RashRiderPixels bikePixels = bike.gameObject.AddComponent<RashRiderPixels>();
            bikePixels.Initialize(riderPixels.OpponentPalette);
            if (riderPixels.HasCustomAppearance) bikePixels.SetAppearance(riderPixels.Appearance);
        }
        // A 1×1 white sprite at one pixel per unit is one world unit wide, so each spark's size
        // comes from its scale and its colour from tinting.
        pixelSprite = Sprite.Create(Texture2D.whiteTexture, new Rect(0, 0, 1, 1), new Vector2(0.5f, 0.5f), 1f);
        if (withExplosion) sparks = new SpriteRenderer[24];
        // The loaded pair of daze bird frames alternates while individual
        // birds circulate beside the stunned rider.
        for (int frame = 0; frame < birdFrames.Length; frame++)
        {
            Texture2D tex = Resources.Load<Texture2D>("RoadRash3/Combat/daze_bird_0" + frame);
            birdFrames[frame] = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height),
                new Vector2(0.5f, 0.5f), 28f);
        }
        daze = new SpriteRenderer[3];
        for (int i = 0; i < daze.Length; i++)
        {
            daze[i] = new GameObject("Dazed orbit " + i).AddComponent<SpriteRenderer>();
            daze[i].sprite = birdFrames[0];
            daze[i].transform.SetParent(transform, false);
            daze[i].enabled = false;
        }
        for (int i = 0; i < sparks.Length; i++)
        {
            sparks[i] = new GameObject("Bike burst pixel").AddComponent<SpriteRenderer>();
            sparks[i].sprite = pixelSprite;
            sparks[i].transform.SetParent(transform, false);
            sparks[i].enabled = false;
            sparks[i].sortingOrder = 4;
        }
        // OnDestroy removes this handler; otherwise the static event would keep calling Prepare on
        // a destroyed component.
        Camera.onPreCull += Prepare;
    }

    public void Present(RashRaceState race)
    {
        state = race;
        rivalState = null;
        PresentPose(race.PlayerRecovery, race.RecoveryTime, race.RecoveryPhaseTime);
    }

    public void PresentRival(RashRaceState.Rival rival)
    {
        rivalState = rival;
        state = null;
        PresentPose(rival.RecoveryState, rival.RecoveryTime, rival.RecoveryPhaseTime);
    }

    private void PresentPose(RashRaceState.Recovery phase, float t, float phaseTime, Camera camera = null)
    {
        if (!riderAnimation) return;
        bool fallen = phase != RashRaceState.Recovery.Riding;
        bool visible = body.gameObject.activeInHierarchy;
        // Shown for every fallen phase except Pickup, and only while the rider's body is active.
        bike.enabled = fallen && visible && phase != RashRaceState.Recovery.Pickup;
        // Cleared on every call; only the Exploding branch below turns them back on.
        foreach (SpriteRenderer spark in sparks) spark.enabled = false;
        for (int i = 0; i < daze.Length; i++)
        {
            // Birds circle a dazed rival, and the player only while the race runs.
            bool active = visible && phase == RashRaceState.Recovery.Dazed
                && (rivalState != null || (state != null && state.State == RashRaceState.Phase.Running));
            daze[i].enabled = active;
            if (active)
            {
                // Birds turn at 7 rad/s, a third of a turn apart. Example: phaseTime 0.5 and i 1
                // give angle ≈ 5.59 with sine ≈ -0.64, so that bird is flipped, sorted one behind
                // the body and shows frame (4 + 1) % 2 = 1.
                float angle = phaseTime * 7f + i * Mathf.PI * 2f / 3f;
                daze[i].transform.localPosition = new Vector3(
                    Mathf.Cos(angle) * 0.62f,
                    3.75f + Mathf.Sin(angle) * 0.1f,
                    Mathf.Sin(angle) * 0.18f);
                daze[i].sprite = birdFrames[(Mathf.FloorToInt(phaseTime * 8f) + i) % 2];
                daze[i].flipX = Mathf.Sin(angle) < 0f;
                daze[i].sortingOrder = body.sortingOrder + (Mathf.Sin(angle) > 0f ? 1 : -1);
            }
        }
        if (!fallen)
        {
            // An upright rider is put back at the parent's origin, clearing any height left over
            // from a throw.
            riderAnimation.transform.localPosition = Vector3.zero;
            return;
        }
        bool throwing = phase == RashRaceState.Recovery.Thrown || phase == RashRaceState.Recovery.Exploding;
        // Staged arc: the first part is the near-vertical hurl, the rest
        // stays on the ground.
        float arcT = throwing ? Mathf.Clamp01(phaseTime) : 0f;
        float vertical = state != null ? state.PlayerThrowHeight : rivalState.ThrowHeight;
        // Higher throws stay airborne for 85% of the first second, lower ones for half. Example:
        // vertical 2 and arcT 0.425 give sin(π/2) × 2 = 2 units, the peak; from arcT 0.85 on the
        // rider is on the ground.
        float split = vertical > 1f ? 0.85f : 0.5f;
        riderAnimation.transform.localPosition = Vector3.up
            * (throwing && arcT < split ? Mathf.Sin(Mathf.PI * arcT / split) * vertical : 0f);
        RashCoastingBike coast = state != null ? state.PlayerCoast : rivalState.Coast;
        // Coasting picks a crash frame from coast.Fall in quarters, capped at 3 (Fall 0.6 gives
        // frame 2). A Thrown bike that has not begun coasting uses arcT the same way.
        bike.sprite = coast.Active
            ? (crashBikes[Mathf.Min(3, Mathf.FloorToInt(coast.Fall * 4f))] ?? bikeSprite)
            : phase == RashRaceState.Recovery.Thrown && !coast.Started
                ? (crashBikes[Mathf.Min(3, Mathf.FloorToInt(arcT * 4f))] ?? bikeSprite)
                : bikeSprite;
        if (throwing)
        {
            // The player's Thrown pose stops at the third throw frame; other throws run through
            // all six by arcT bands. Once the race stops running, the player's throw settles on
            // fallen_static from arcT 0.5.
            int first = arcT < 0.18f ? 0 : arcT < 0.5f ? 1 : 2;
            int frame = arcT < 0.18f ? 0 : arcT < 0.5f ? 1 : arcT < 0.62f ? 2 : arcT < 0.76f ? 3 : arcT < 0.88f ? 4 : 5;
            if (state != null && phase == RashRaceState.Recovery.Thrown)
            {
                if (state.State != RashRaceState.Phase.Running && arcT >= 0.5f)
                    riderAnimation.ShowRecovery("fallen_static", hold: false);
                else
                    riderAnimation.ShowRecovery("throw_0" + first, hold: false);
            }
            else
                riderAnimation.ShowRecovery("throw_0" + frame, hold: false);
        }
        else if (phase == RashRaceState.Recovery.Prone)
            riderAnimation.ShowRecovery("fallen_static", hold: false);
        else if (phase == RashRaceState.Recovery.GettingUp)
            riderAnimation.ShowRecovery(phaseTime < 0.15f ? "throw_04" : "throw_05", hold: false);
        else if (phase == RashRaceState.Recovery.Dazed)
            riderAnimation.ShowRecovery("run_01", hold: false);
        else if (phase == RashRaceState.Recovery.Pickup)
            riderAnimation.ShowRecovery(phaseTime < 0.4f ? "pickup_00" : "pickup_01", hold: false);
        else
        {
            // Sprite-set dispatch on the walking direction relative to the
            // camera: away => rear, towards => front, otherwise side.
            Vector2 foot = state != null ? state.FootPosition : rivalState.FootPosition;
            // Walk input wins when it is not negligible; otherwise the rider heads from foot to
            // bike. Vectors hold lane in x and distance in y, matching the (distance, lane)
            // argument order of RashCourse.Point.
            Vector2 walk = state != null && state.WalkInput.sqrMagnitude > 0.001f
                ? state.WalkInput : (state != null ? state.BikePosition : rivalState.BikePosition) - foot;
            float worldX = walk.x;
            float worldZ = walk.y;
            if (camera && walk.sqrMagnitude > 0.001f)
            {
                Vector3 world = RashCourse.Point(foot.y + walk.y, foot.x + walk.x)
                    - RashCourse.Point(foot.y, foot.x);
                // Before culling the animator has already been moved off
                // its parent's transform. Project a displacement instead of
                // subtracting yaw-aligned endpoint coordinates.
                worldX = Vector3.Dot(world, camera.transform.right);
                worldZ = Vector3.Dot(world, camera.transform.forward);
            }
            // Side is chosen when lateral motion exceeds 1.3 times the forward part (x 2, z 1
            // gives side, mirrored when x is negative). Frames cycle 0 to 2 at ten per second of
            // RecoveryTime.
            string dir = Mathf.Abs(worldX) > Mathf.Abs(worldZ) * 1.3f ? "side"
                : worldZ >= 0f ? "rear" : "front";
            riderAnimation.ShowRecovery("run_" + dir + "_0" + Mathf.FloorToInt(t * 10f) % 3,
                dir == "side" && worldX < 0f);
        }
        if (phase == RashRaceState.Recovery.Exploding)
        {
            // The burst lasts 1.2 s: the bike vanishes at k 0.2 (0.24 s) and the sparks at k 0.98
            // (about 1.18 s).
            float k = Mathf.Clamp01(phaseTime / 1.2f);
            bike.enabled = visible && k < 0.2f;
            Vector2 at = state != null ? state.BikePosition : rivalState.BikePosition;
            Vector3 center = RashCourse.Point(at.y, at.x);
            for (int i = 0; i < sparks.Length; i++)
            {
                SpriteRenderer spark = sparks[i];
                spark.enabled = visible && k < 0.98f;
                float angle = i * 2.39996f;
                // Sparks spread to 4 units across and 2 in depth and height as k grows, plus an
                // arch of sin(kπ) × 2 that peaks at k 0.5, all turned by this object's rotation
                // about the bike's course point.
                spark.transform.position = center + transform.rotation * new Vector3(
                    Mathf.Cos(angle) * k * 4f, 0.8f + Mathf.Sin(angle) * k * 2f + Mathf.Sin(k * Mathf.PI) * 2f,
                    Mathf.Sin(angle) * k * 2f);
                // Sparks shrink as the burst spreads.
                spark.transform.localScale = Vector3.one * Mathf.Lerp(0.9f, 0.15f, k)
                    * (i % 3 == 0 ? 1.3f : 1f);
                // Yellow or orange fading to a transparent dark smoke.
                spark.color = Color.Lerp(i % 2 == 0 ? Color.yellow : new Color(1f, 0.2f, 0f),
                    new Color(0.2f, 0.15f, 0.15f, 0f), k);
            }
        }
    }

    private void Prepare(Camera camera)
    {
        // Nothing is posed before Initialize has created the bike or before a source has been
        // presented.
        if (!bike || (state == null && rivalState == null)) return;
        if (state != null) PresentPose(state.PlayerRecovery, state.RecoveryTime, state.RecoveryPhaseTime, camera);
        else PresentPose(rivalState.RecoveryState, rivalState.RecoveryTime, rivalState.RecoveryPhaseTime, camera);
        Vector2 at = state != null ? state.BikePosition : rivalState.BikePosition;
        bike.transform.position = RashCourse.Point(at.y, at.x);
        RashCoastingBike coast = state != null ? state.PlayerCoast : rivalState.Coast;
        bike.transform.rotation = Quaternion.Euler(0f, camera.transform.eulerAngles.y, coast.Active ? coast.Roll : 0f);
        // The body is turned to the camera's yaw only while fallen; a riding body's rotation is
        // left untouched.
        if ((state != null ? state.PlayerRecovery : rivalState.RecoveryState) != RashRaceState.Recovery.Riding)
            body.transform.rotation = Quaternion.Euler(0f, camera.transform.eulerAngles.y, 0f);
        // Sparks and birds take the full camera rotation, so they face it squarely, while the bike
        // and body only follow its yaw.
        foreach (SpriteRenderer spark in sparks) spark.transform.rotation = camera.transform.rotation;
        foreach (SpriteRenderer d in daze) d.transform.rotation = camera.transform.rotation;
    }
    private void OnDestroy()
    {
        Camera.onPreCull -= Prepare;
        // Only sprites made by Sprite.Create are destroyed; the textures loaded from Resources are
        // not.
        if (bikeSprite) Destroy(bikeSprite);
        if (pixelSprite) Destroy(pixelSprite);
        foreach (Sprite s in birdFrames) if (s) Destroy(s);
        foreach (Sprite s in crashBikes) if (s) Destroy(s);
    }
}
