/*
 * Simulates one police rider, reused across encounters, that either waits at a patrol point or
 * spawns behind a player who falls behind. A schedule is set by the constructor,
 * ConfigureEncounters or ConfigureCoursePatrol, and Reset must follow it: Reset rolls whether
 * patrol encounters happen and puts Rider back at the first patrol point. Each frame Step either
 * decides whether to activate or runs the chase: speed matching, lane choice around rivals and
 * traffic, club attacks, the arrest timer and the leash that ends the encounter. Hit applies the
 * player's strikes to Rider. Downing, strikes and arrest all go through the RashRaceState passed
 * in.
 */
using UnityEngine;

// A police rider that patrols a course sector or pursues a player who
// falls behind.
public sealed class RashPolice
{
    public const float StragglerGrace = 45f;
    public const float StragglerGap = 350f;
    private bool nativeEncounter;
    private bool courseSchedule;

    /// <summary>
    /// Picks one patrol point at random between 42% and 70% of the finish (finish 10000 gives 4200
    /// to 7000) and parks the unit on the left or right shoulder according to the country's traffic
    /// side.
    /// </summary>
    public void ConfigureCoursePatrol(int country, float finish)
    {
        // A schedule that ConfigureEncounters or the constructor set with points is kept; one set
        // by an earlier call here is replaced.
        if (PatrolPoints.Length > 0 && !courseSchedule) return;
        courseSchedule = true;
        PatrolPoints = new[] { Mathf.Lerp(finish * 0.42f, finish * 0.7f, Random.value) };
        EncounterChance = 0.4f;
        NativePursuitEnabled = true;
        patrolSide = RashCountryCatalog.Get(country).leftTraffic ? -1f : 1f;
    }

    public static readonly int[] NativeBenchmarks = { 6000, 8000, 9000, 10000, 11000 };
    public int StageLevel { get; private set; } = 1;
    private float patrolSide = 1f;

    public void SetStageLevel(int level) { StageLevel = Mathf.Clamp(level, 1, 5); }

    /// <summary>
    /// Returns false for the first 60 s; after that, elapsed × 60 − 3600 counts up from zero.
    /// Example at level 1 and 70 s: 6000 × 600 = 3,600,000. A native distance of 60 gives 44 ×
    /// 65536 = 2,883,584, so the trigger fires; a distance of 80 gives 4,194,304, so it does not.
    /// Higher levels use larger benchmarks and fire at greater distances.
    /// </summary>
    public static bool NativeProgressTrigger(float elapsed, float nativeDistance, int level = 1)
    {
        if (elapsed < 60f) return false;
        return NativeBenchmarks[Mathf.Clamp(level, 1, 5) - 1] * (elapsed * 60f - 3600f)
            >= Mathf.Max(0f, nativeDistance - 16f) * 65536f;
    }
    private float encounterOrigin;
    private int patrol;
    private float chaseTime;
    private float attackSide = 1f;
    private bool passingRider;
    private const float StopSpeed = 1f;

    public float[] PatrolPoints { get; private set; }
    public float EncounterChance { get; private set; }
    public bool EncounterEnabled { get; private set; }
    public bool NativePursuitEnabled { get; private set; }
    public bool NativePursuitSpawned { get; private set; }
    public bool StragglerPursuitSpawned { get; private set; }

    public static bool StragglerTrigger(RashRaceState race)
    {
        if (race.State != RashRaceState.Phase.Running || race.Elapsed < StragglerGrace
            || race.Place != 15 || race.PlayerDistance < 118f) return false;
        float gap = float.PositiveInfinity;
        // The gap is to the rival nearest in distance; any rival behind the player makes it
        // negative and blocks the trigger. With no rivals it stays infinite and the trigger
        // passes.
        foreach (var rival in race.Rivals) gap = Mathf.Min(gap, rival.Distance - race.PlayerDistance);
        return gap >= StragglerGap;
    }

    public bool Active { get; private set; }
    public bool Chasing { get; private set; }
    public float ArrestProgress { get; private set; }
    public readonly RashRaceState.Rival Rider = new RashRaceState.Rival { Name = "GALLEGO", Weapon = RashWeapon.Club };

    // Real courses replace this schedule through ConfigureCoursePatrol.
    public RashPolice(float[] patrolPoints = null, float encounterChance = 0f)
    {
        ConfigureEncounters(patrolPoints ?? new float[0], encounterChance, patrolPoints == null);
    }

    public void ConfigureEncounters(float[] patrolPoints, float encounterChance, bool nativePursuit = false)
    {
        courseSchedule = false;
        // Cloning keeps later changes to the caller's array out of the schedule.
        PatrolPoints = (float[])patrolPoints.Clone();
        EncounterChance = Mathf.Clamp01(encounterChance);
        NativePursuitEnabled = nativePursuit;
    }

    public void Reset()
    {
        // The encounter roll happens once per Reset: a chance of 1 or more always succeeds and 0
        // never does, and with no patrol points it always fails.
        EncounterEnabled = PatrolPoints.Length > 0 && (EncounterChance >= 1f || (EncounterChance > 0f && Random.value < EncounterChance));
        NativePursuitSpawned = StragglerPursuitSpawned = nativeEncounter = false;
        encounterOrigin = 0f;
        Rider.Coast.Reset();
        Rider.Hazards.Reset();
        patrol = 0;
        Active = Chasing = false;
        ArrestProgress = chaseTime = 0f;
        attackSide = 1f;
        passingRider = false;
        Rider.Weapon = RashWeapon.Club;
        Rider.Distance = PatrolPoints.Length > 0 ? PatrolPoints[0] : 0f;
        // Reset reads patrolSide, so ConfigureCoursePatrol must come before it for the shoulder to
        // match the country.
        Rider.Lane = 8.459375f * patrolSide;
        Rider.Speed = Rider.Down = 0f;
        Rider.TargetLane = Rider.Lane;
        Rider.Balance = 100f;
        Rider.RecoveryState = RashRaceState.Recovery.Riding;
        Rider.FinishTime = -1f;
        Rider.Falls = 0;
        Rider.HitCooldown = Rider.CrashGrace = Rider.Reaction = Rider.RecoveryTime = Rider.RecoveryPhaseTime = 0f;
        Rider.AttackWindup = Rider.Recoil = Rider.Stun = Rider.ShoveRecovery = Rider.KickSlideTime = 0f;
        // A starting cooldown keeps the unit from swinging during its first 2 s.
        Rider.AttackCooldown = 2f;
        Rider.AttackStarted = false;
        Rider.FootPosition = Rider.BikePosition = new Vector2(Rider.Lane, Rider.Distance);
        Rider.ThrowOrigin = Rider.FootPosition;
        Rider.RunOverCooldown = 0f;
    }

    // A chase starts once the player comes within 32 units. While the player
    // is stopped or down the unit closes in and holds beside the machine.
    public void Step(float dt, RashRaceState race, float playerSpeed, System.Collections.Generic.List<RashTraffic.Car> traffic = null)
    {
        // Cleared each step, so AttackStarted is true only for the step in which a windup began.
        Rider.AttackStarted = false;
        if (race.State != RashRaceState.Phase.Running) return;
        if (!Active)
        {
            while (patrol < PatrolPoints.Length && race.PlayerDistance > PatrolPoints[patrol] + 160f) patrol++;
            float unitsPerNative = RashCourse.UnitsPerNative > 0f ? RashCourse.UnitsPerNative : 4.836826f;
            float nativeDistance = (RashCourse.Data != null ? RashCourse.Data.nativeStart : 8)
                + (race.PlayerDistance - RashRaceState.StartDistance) / unitsPerNative;
            bool nativePursuit = NativePursuitEnabled && !NativePursuitSpawned
                && NativeProgressTrigger(race.Elapsed, nativeDistance, StageLevel);
            bool stragglerPursuit = NativePursuitEnabled && !StragglerPursuitSpawned
                && StragglerTrigger(race);
            if (nativePursuit || stragglerPursuit)
            {
                // Each kind of pursuit spawns at most once per Reset. When both trigger together,
                // only the native flag is set.
                if (nativePursuit) NativePursuitSpawned = true;
                else StragglerPursuitSpawned = true;
                nativeEncounter = true;
                Active = Chasing = true;
                attackSide = 1f;
                // A native pursuit starts 16 native units behind at a fixed speed; a straggler
                // pursuit starts 90 units behind at the player's speed plus 8, kept within 20 to
                // 72.
                Rider.Distance = Mathf.Max(0f, race.PlayerDistance - (nativePursuit ? 16f * unitsPerNative : 90f));
                Rider.Lane = Mathf.Clamp(race.PlayerLane + 1.65f, -6.534375f, 6.534375f);
                Rider.Speed = nativePursuit ? 7.3242188f * unitsPerNative
                    : Mathf.Clamp(playerSpeed + 8f, 20f, 72f);
            }
            else if (EncounterEnabled && patrol < PatrolPoints.Length
                && race.PlayerDistance >= PatrolPoints[patrol] - 180f)
            {
                nativeEncounter = false;
                Active = true;
                Rider.Distance = PatrolPoints[patrol];
                Rider.Lane = 8.459375f * patrolSide;
                Rider.Speed = 0f;
            }
            else return;
            // encounterOrigin anchors the 1200-unit leash below.
            encounterOrigin = Rider.Distance;
        }
        Rider.CrashGrace = Mathf.Max(0f, Rider.CrashGrace - dt);
        Rider.HitCooldown = Mathf.Max(0f, Rider.HitCooldown - dt);
        Rider.RunOverCooldown = Mathf.Max(0f, Rider.RunOverCooldown - dt);
        Rider.AttackCooldown = Mathf.Max(0f, Rider.AttackCooldown - dt);
        Rider.Stun = Mathf.Max(0f, Rider.Stun - dt);
        Rider.Reaction = Mathf.Max(0f, Rider.Reaction - dt);
        if (Rider.Down > 0f)
        {
            // While Rider is down, recovery belongs to the race and any arrest progress is lost.
            race.StepAuxiliaryRecovery(Rider, dt);
            ArrestProgress = 0f;
            return;
        }
        if (!Chasing && race.PlayerDistance > Rider.Distance - 32f)
        {
            Chasing = true;
            // The unit attacks from the side of the player it is already on.
            attackSide = Rider.Lane >= race.PlayerLane ? 1f : -1f;
        }
        if (!Chasing) return;

        chaseTime += dt;
        float gap = race.PlayerDistance - Rider.Distance;
        // futureGap predicts the gap after the unit moves at the player's speed for one step, less
        // a 0.5 margin. Example: speed 40, gap 10, dt 0.02 gives 10 − 0.5 − 0.8 = 8.7; doubled to
        // 17.4 and capped at 14, so the target is 54.
        float futureGap = race.PlayerDistance - 0.5f
            - (Rider.Distance + playerSpeed * dt);
        float targetSpeed = Mathf.Clamp(playerSpeed + Mathf.Clamp(futureGap * 2f, -18f, 14f), 0f, 72f);
        if (race.PlayerDown > 0f || playerSpeed < StopSpeed)
            targetSpeed = Mathf.Clamp(gap * 3f, 0f, 50f);
        // Speed rises at up to 30 units/s² and falls at up to 55.
        Rider.Speed = Mathf.MoveTowards(Rider.Speed, targetSpeed, dt * (targetSpeed < Rider.Speed ? 55f : 30f));
        float before = Rider.Distance;
        Rider.Distance += Rider.Speed * dt;
        if (race.PlayerDown > 0f || playerSpeed < StopSpeed)
        {
            // Next to a stopped or downed player the unit holds position within 4 units, or snaps
            // to 1.5 units behind if this step would carry it past that point.
            if (Mathf.Abs(before - race.PlayerDistance) < 4f)
            {
                Rider.Distance = before;
                Rider.Speed = 0f;
            }
            else if (before <= race.PlayerDistance - 1.5f && Rider.Distance >= race.PlayerDistance - 1.5f)
            {
                Rider.Distance = race.PlayerDistance - 1.5f;
                Rider.Speed = 0f;
            }
        }
        // Near either edge the unit attacks from the side toward the road centre.
        if (race.PlayerLane > 4.5f) attackSide = -1f;
        else if (race.PlayerLane < -4.5f) attackSide = 1f;
        // Shift laterally before touching the player's stopped machine;
        // if both adjacent lanes are occupied, the chase clips through.
        float lane = race.PlayerLane + (race.PlayerDown > 0f || playerSpeed < StopSpeed ? 0f : attackSide * 1.55f);
        float other = race.PlayerLane - attackSide * 1.55f;
        if (OccupiedByRider(lane, race) && !OccupiedByRider(other, race))
        {
            attackSide = -attackSide;
            lane = other;
            passingRider = true;
        }
        // Traffic ahead in the chosen lane sends the unit to the player's
        // other side or, failing that, to the road centre.
        if (traffic != null && race.PlayerDown == 0f && playerSpeed >= StopSpeed && !ClearLane(lane, traffic))
        {
            float alternative = race.PlayerLane - attackSide * 1.55f;
            if (ClearLane(alternative, traffic)) { attackSide = -attackSide; lane = alternative; }
            else if (ClearLane(0f, traffic)) lane = 0f;
        }
        Rider.TargetLane = lane;
        Rider.Lane = Mathf.Clamp(Rider.Lane + Rider.Hazards.Step(dt, Rider.Speed), -17f, 17f);
        // Recoil is sampled before StepShove, so steering stays off for the step in which a recoil
        // or shove recovery was under way.
        bool recoilActive = Mathf.Abs(Rider.Recoil) > 0.001f || Rider.ShoveRecovery > 0f;
        RashRaceState.StepShove(Rider, dt);
        if (!recoilActive && Rider.Stun == 0f)
            Rider.Lane = Mathf.MoveTowards(Rider.Lane, lane, dt * 4f * Rider.Hazards.Grip);
        if (passingRider && Mathf.Abs(Rider.Lane - lane) < 0.2f) passingRider = false;
        // Two boxes: a looser one (4 by 2) for arrest progress and a tighter, wider one (3.2 by
        // 2.3) for starting and landing a swing.
        bool striking = Mathf.Abs(Rider.Distance - race.PlayerDistance) < 4f
            && Mathf.Abs(Rider.Lane - race.PlayerLane) < 2f;
        bool attackReach = Mathf.Abs(Rider.Distance - race.PlayerDistance) < 3.2f
            && Mathf.Abs(Rider.Lane - race.PlayerLane) < 2.3f;
        if (Rider.Stun > 0f)
            Rider.AttackWindup = 0f;
        else if (Rider.AttackWindup > 0f)
        {
            Rider.AttackWindup = Mathf.Max(0f, Rider.AttackWindup - dt);
            // The blow lands only if the player is still in reach when the 25/60 s windup ends;
            // stun cancels the windup.
            if (Rider.AttackWindup == 0f && attackReach)
                race.StrikePlayerFromPolice(Rider);
        }
        else if (attackReach && Rider.AttackCooldown == 0f && race.PlayerDown == 0f)
        {
            Rider.AttackStarted = true;
            Rider.AttackWindup = 25f / 60f;
            Rider.AttackCooldown = 6f;
        }
        // Arrest builds at 1 per second in the striking box while the player is stopped or down,
        // and drains at 2 per second otherwise; reaching 2 busts the player.
        ArrestProgress = striking && (race.PlayerDown > 0f || playerSpeed < StopSpeed)
            ? ArrestProgress + dt : Mathf.Max(0f, ArrestProgress - dt * 2f);
        if (ArrestProgress >= 2f) race.BustPlayer();
        // The chase ends when the unit is over 180 behind after 20 s of chasing, or when the
        // player is 1200 past where the encounter began and over 70 ahead. Only patrol encounters
        // move on to the next patrol point.
        if ((gap > 180f && chaseTime > 20f) || (race.PlayerDistance > encounterOrigin + 1200f && gap > 70f))
        {
            if (!nativeEncounter) patrol++;
            Active = Chasing = false;
            ArrestProgress = chaseTime = 0f;
        }
    }

    private bool OccupiedByRider(float lane, RashRaceState race)
    {
        // Only upright, unfinished rivals within 4 units of the police rider's distance and 1.5 of
        // the lane count.
        foreach (var rival in race.Rivals)
            if (rival.Down == 0f && !rival.Finished
                && Mathf.Abs(rival.Distance - Rider.Distance) < 4f
                && Mathf.Abs(rival.Lane - lane) < 1.5f)
                return true;
        return false;
    }

    private bool ClearLane(float lane, System.Collections.Generic.List<RashTraffic.Car> traffic)
    {
        foreach (var car in traffic)
        {
            float gap = car.Distance - Rider.Distance;
            // Look-ahead is the closing speed kept within 12 to 45: a unit at 60 behind a car at
            // 30 looks 30 units ahead, and cars up to 6 behind also block.
            float lookahead = Mathf.Clamp(Rider.Speed - car.Speed, 12f, 45f);
            if (gap > -6f && gap < lookahead && Mathf.Abs(car.Lane - lane) < 2.79f) return false;
        }
        return true;
    }

    public void Hit(RashRaceState race, RashStrike strike, RashWeapon weapon)
    {
        // Hits are ignored while inactive, down or within 0.65 s of the previous hit.
        if (!Active || Rider.Down > 0f || Rider.HitCooldown > 0f) return;
        if (race.LifetimeStats != null) race.LifetimeStats.hitsLanded++;
        Rider.Balance = Mathf.Max(0f, Rider.Balance - RashCombat.StrikeDamage(strike, weapon));
        Rider.HitCooldown = 0.65f;
        // Any accepted hit starts a chase, resets the arrest timer and cancels a windup.
        Chasing = true;
        ArrestProgress = 0f;
        Rider.AttackWindup = 0f;
        Rider.AttackCooldown = Mathf.Max(Rider.AttackCooldown, 1.2f);
        Rider.Reaction = 0.55f;
        // A kick shoves Rider away from the player's side.
        if (strike == RashStrike.Kick) RashRaceState.ShoveRider(Rider, Rider.Lane < race.PlayerLane ? -1 : 1);
        if (weapon == RashWeapon.CattleProd) Rider.Stun = 3f;
        // Zero balance crashes Rider through the race with its bike left coasting.
        if (Rider.Balance == 0f) race.CrashAuxiliaryRider(Rider, null, coast: true);
    }
}
