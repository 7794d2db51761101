/*
 * Holds the whole state of one race between the player and fourteen rivals, and moves it from a
 * three-second countdown, through the race, to a finish or game over. The caller runs
 * AdvanceCountdown first and then calls Step once per frame with the player's motion. Step counts
 * down timers, advances the player's crash-recovery state machine, updates every rival's lane
 * choice, pacing, rubber-banding and attacks, and finally records the player's position and checks
 * for the finish. Crash, strike, bump and bust methods are called from outside between steps to
 * change this shared state. Reset rebuilds the starting grid, and both SetStageLevel and
 * SetCourseLength call it.
 */
using System;
using UnityEngine;

/// <summary>
/// Positions are Vector2 values with x as the lateral lane and y as the distance along the course,
/// so the lane and distance fields and the foot and bike positions can be swapped in directly.
/// </summary>
public sealed class RashRaceState
{
    /// <summary>
    /// Countdown becomes Running in AdvanceCountdown. Running becomes Finished when Step sees the
    /// player reach FinishDistance. It becomes GameOver through BustPlayer, or when an Exploding
    /// recovery completes.
    /// </summary>
    public enum Phase { Countdown, Running, Finished, GameOver }
    /// <summary>
    /// The player passes through Thrown, Prone, GettingUp, Dazed and Running, then Pickup (or
    /// Exploding if the bike has no health left), then Riding. A rival skips Prone and GettingUp,
    /// and enters Dazed only when its crash flight asked for it.
    /// </summary>
    public enum Recovery { Riding, Thrown, Running, Pickup, Exploding, Dazed, Prone, GettingUp }
    /// <summary>
    /// A mutable per-rider record. Besides the fourteen grid slots it is also passed in for extra
    /// riders, such as the officer in StrikePlayerFromPolice and the riders handled by
    /// CrashAuxiliaryRider.
    /// </summary>
    public sealed class Rival
    {
        /// <summary>
        /// Lane is kept within ±17 by every method here that moves it. Balance runs from 0 to 100.
        /// The cooldown and recovery timers are counted down toward zero in Step. Down greater than
        /// zero means the rider is off the bike.
        /// </summary>
        public float Distance, Lane, Speed, Balance, Stun, Recoil, Down, HitCooldown, ShoveRecovery, KickSlideTime, BodyShoveCooldown;
        public bool Contender;
        public float Health => Balance;
        public float AttackCooldown, DecisionTime, TargetLane, AttackWindup, Reaction;
        /// <summary>
        /// FinishTime is −1 until the rider crosses the line, so any non-negative value marks a
        /// finished rider.
        /// </summary>
        public bool Finished => FinishTime >= 0f;
        public string Name;
        public int NativePerformanceClass;
        public RashWeapon Weapon;
        /// <summary>
        /// Set to false when an attack begins, and back to true by Reset and by a crash.
        /// </summary>
        public bool OilReleased = true;
        public bool AttackStarted;
        public float ProvokedFor;
        public bool Opportunist;
        public float RubberBand, CatchupDelay;
        public float FinishTime = -1f;
        public float HitSide = 1f;
        public int Falls;
        public readonly RashCoastingBike Coast = new();
        public Recovery RecoveryState = Recovery.Riding;
        /// <summary>
        /// RecoveryTime covers the whole recovery, while RecoveryPhaseTime restarts at zero on
        /// every state change.
        /// </summary>
        public float RecoveryTime, RecoveryPhaseTime, ThrowHeight = 0.9f;
        public float CrashGrace;
        public Vector2 FootPosition, BikePosition, ThrowOrigin, ThrowDisplacement;
        public readonly RashHazardMotion Hazards = new();
        public bool CollisionDaze;
        public float RunOverCooldown;
        public bool LaunchWheelie;
        public float WheelieAmount;
    }
    /// <summary>
    /// Distances are in course units, with 1609.344 units per mile. The default finish is therefore
    /// 18 + 5.5 × 1609.344 = 8869.392 units.
    /// </summary>
    public const int RivalCount = 14;
    public const float StartDistance = 18f, UnitsPerMile = 1609.344f;
    public const float TestRaceMiles = 5.5f, DefaultFinishDistance = StartDistance + TestRaceMiles * UnitsPerMile;
    public int StageLevel { get; private set; } = 1;
    /// <summary>
    /// Levels outside 1 to 5 are clamped. The grid is rebuilt at once because rider names, weapons
    /// and pacing come from the stage level.
    /// </summary>
    public void SetStageLevel(int level) { StageLevel = Mathf.Clamp(level, 1, 5); Reset(); }
    private const float AggressionRate = 1f, OpponentPace = .972f;
    public const float RoadScale = 1.125f, RoadWidth = 13.75f * RoadScale, ThrowDuration = 1f, PickupDuration = .9f;
    /// <summary>
    /// While on foot the player cannot get farther than BikeLeash from the bike. If they do, the
    /// bike is dragged along behind them instead.
    /// </summary>
    public const float FootSpeed = 5f, PlayerReturnSpeed = 10f, BikeLeash = 30.48f;
    public const float KnockoutDazeDuration = 1f, ProneDuration = .5f, GetUpDuration = .3f;
    public const float PlayerFallBeforeRunning = 2.8f;
    /// <summary>
    /// The default throw moves a fallen rider 3.8 lanes sideways and 1.5 units forward, spread over
    /// ThrowDuration.
    /// </summary>
    static readonly Vector2 ThrowOffset = new Vector2(3.8f, 1.5f);
    const float ThrowHeight = .9f, GridLaneSpacing = 2.8f;
    public Recovery PlayerRecovery { get; private set; } = Recovery.Riding;
    public float RecoveryTime { get; private set; }
    public bool HasBeenKnockedOut { get; private set; }
    /// <summary>
    /// After the first stamina knockout in a race, stamina is capped at 75 until Reset.
    /// </summary>
    public float PlayerStaminaLimit => HasBeenKnockedOut ? 75f : 100f;
    public Vector2 PlayerThrowOffset { get; private set; }
    public Vector2 FootPosition { get; private set; }
    public Vector2 BikePosition { get; private set; }
    public float RecoveryPhaseTime { get; private set; }
    public float PlayerLane { get; private set; }
    public float PlayerThrowHeight { get; private set; } = .9f;
    public string GameOverReason { get; private set; }
    public float FinishDistance { get; private set; }
    /// <summary>
    /// Forcing at least one unit past the start keeps the span used by Progress from being zero.
    /// </summary>
    public void SetCourseLength(float distance) { FinishDistance = Mathf.Max(StartDistance + 1f, distance); Reset(); }
    public Vector2 WalkInput;
    /// <summary>
    /// True while the current fall was caused by stamina reaching zero. When the player gets back
    /// on the bike, balance then comes back at 25 instead of the stamina limit.
    /// </summary>
    private bool knockoutFall;
    readonly RashInventory inventory;
    /// <summary>
    /// The weapon is stored in the inventory, which may be shared with other objects through the
    /// constructor.
    /// </summary>
    public RashWeapon PlayerWeapon => inventory.HeldWeapon;
    /// <summary>
    /// Every steal writes new text and raises the version, so a reader can spot a new event even
    /// when the text repeats.
    /// </summary>
    public string WeaponEvent { get; private set; }
    public int WeaponEventVersion { get; private set; }
    public RashStrike PlayerAttackKind;
    public float PlayerAttackWindup;
    public float PlayerReaction { get; private set; }
    public float PlayerHealth => PlayerBalance;
    public float BikeHealth { get; private set; }
    public float BikeCrashDamageScale { get; set; } = 1f;
    public RashLifetimeStats LifetimeStats { get; set; }
    public float MilesRemaining => (FinishDistance - PlayerDistance) / UnitsPerMile;
    public Phase State { get; private set; }
    public float Countdown { get; private set; }
    public float Elapsed { get; private set; }
    public float PlayerDistance { get; private set; }
    public float PlayerBalance { get; private set; }
    public float PlayerStun { get; private set; }
    public float PlayerDown { get; private set; }
    public float PlayerFinishTime { get; private set; }
    public int PlayerFalls { get; private set; }
    /// <summary>
    /// Holds the rival index that struck the player during this step, −2 for a police strike, and
    /// −1 otherwise. Step clears it at the start of each step.
    /// </summary>
    public int PlayerAttacker { get; private set; }
    public string PlayerAttackerName { get; private set; }
    public RashWeapon PlayerHitWeapon { get; private set; }
    public float PlayerHealthBeforeHit { get; private set; }
    public float PlayerLastDamage { get; private set; }
    public int Knockdowns { get; private set; }
    public int AdviserProvoked { get; private set; }
    public int BumpEventVersion { get; private set; }
    public float BumpPan { get; private set; }
    /// <summary>
    /// Ignored unless the race is running and the player is on the bike. Both positions move with
    /// the lane so they stay together.
    /// </summary>
    public void DisplacePlayer(float amount)
    {
        if (State != Phase.Running || PlayerDown > 0f) return;
        PlayerLane = Mathf.Clamp(PlayerLane + amount, -17f, 17f);
        BikePosition = FootPosition = new Vector2(PlayerLane, PlayerDistance);
    }
    /// <summary>
    /// At most one bump event is raised per 0.55 seconds. The pan is limited to ±0.7.
    /// </summary>
    public void RegisterBump(float pan)
    {
        if (bumpCooldown > 0f || PlayerDown > 0f || State != Phase.Running) return;
        BumpEventVersion++; BumpPan = Mathf.Clamp(pan, -.7f, .7f); bumpCooldown = .55f;
    }
    /// <summary>
    /// Runs from 0 at StartDistance to 1 at FinishDistance.
    /// </summary>
    public float Progress => Mathf.InverseLerp(StartDistance, FinishDistance, PlayerDistance);
    /// <summary>
    /// During the race the place counts rivals that have finished or are strictly ahead, so with
    /// three rivals ahead it is 4. Once the player has finished, it counts only rivals with an
    /// earlier finish time.
    /// </summary>
    public int Place
    {
        get
        {
            int place = 1;
            foreach (var r in Rivals)
                if (State == Phase.Finished ? r.Finished && r.FinishTime < PlayerFinishTime : r.Finished || r.Distance > PlayerDistance) place++;
            return place;
        }
    }
    public readonly Rival[] Rivals = new Rival[RivalCount];
    public readonly RashCoastingBike PlayerCoast = new();
    /// <summary>
    /// obstacleGrace blocks CrashPlayer. nextRivalAttackTime spaces out attacks across all rivals.
    /// playerHitCooldown blocks rival and police strikes.
    /// </summary>
    float playerHitCooldown, obstacleGrace, nextRivalAttackTime, bumpCooldown;
    /// <summary>
    /// Unlike SetCourseLength, the constructor does not clamp finishDistance. Without a shared
    /// inventory, a private one is created.
    /// </summary>
    public RashRaceState(float finishDistance, RashInventory sharedInventory = null)
    {
        FinishDistance = finishDistance;
        inventory = sharedInventory ?? new RashInventory();
        for (int i = 0; i < RivalCount; i++) Rivals[i] = new Rival();
        Reset();
    }
    /// <summary>
    /// Records the player's speed at the last step on the bike. A stamina knockout uses it to set
    /// the riderless bike coasting.
    /// </summary>
    float lastRidingSpeed;
    Vector2 playerThrowOrigin;
    public void Reset()
    {
        PlayerCoast.Reset(); lastRidingSpeed = 0f; State = Phase.Countdown; Countdown = 3f; Elapsed = 0f; AdviserProvoked = 0;
        PlayerDistance = StartDistance; PlayerBalance = 100f; PlayerDown = PlayerStun = 0f; HasBeenKnockedOut = knockoutFall = false; PlayerThrowOffset = ThrowOffset; PlayerThrowHeight = ThrowHeight;
        bumpCooldown = 0f; BumpEventVersion = 0; BumpPan = 0f; BikeHealth = 100f; PlayerRecovery = Recovery.Riding;
        RecoveryPhaseTime = RecoveryTime = 0f; WalkInput = Vector2.zero; GameOverReason = null; PlayerLane = 0; BikePosition = FootPosition = new Vector2(0, StartDistance); obstacleGrace = 0f; PlayerFinishTime = -1f; PlayerFalls = Knockdowns = 0; playerHitCooldown = 0f;
        PlayerAttacker = -1;
        PlayerHitWeapon = RashWeapon.None;
        PlayerAttackerName = null;
        PlayerLastDamage = PlayerHealthBeforeHit = 0f;
        nextRivalAttackTime = 0f; PlayerReaction = 0f; PlayerAttackWindup = 0f; WeaponEvent = null; WeaponEventVersion = 0;
        for (int i = 0; i < RivalCount; i++) { var r = Rivals[i];
            r.Coast.Reset();
            // Rivals form rows of three. Row i/3 starts at 26 + (4 − row) × 8, so riders 0–2 start
            // at 58 and riders 12–13 at 26, all ahead of the player at 18. The lanes are −3.15, 0
            // and 3.15, matching LaneChoices.
            r.Distance = 26f + (4 - i / 3) * 8; r.Lane = (i % 3 - 1) * GridLaneSpacing * RoadScale; r.TargetLane = r.Lane;
            r.Speed = r.Stun = r.Recoil = r.Down = r.HitCooldown = r.ShoveRecovery = r.KickSlideTime = r.BodyShoveCooldown = 0f; r.Contender = false; r.OilReleased = true; r.Balance = 100f; r.Falls = 0; r.FinishTime = -1f; r.HitSide = 1f;
            // First attacks are held back for 12 seconds plus half a second per slot. Lane
            // decisions are staggered by 0.03 seconds per slot. Riders with either of the two
            // named strings are marked as opportunists.
            var rider = RashCampaignRules.ForSlot(StageLevel, i); r.Name = rider.name; r.Weapon = RashCampaignRules.Weapon(rider.weapon); r.NativePerformanceClass = rider.performance; r.Reaction = 0f; r.AttackCooldown = (12f + i * .5f) / AggressionRate; r.DecisionTime = i * .03f; r.AttackWindup = 0f; r.AttackStarted = false; r.ProvokedFor = 0f; r.Opportunist = r.Name == "SCAB BOY" || r.Name == "AXLE"; r.RubberBand = 0f; r.CatchupDelay = 4f; r.RecoveryState = Recovery.Riding; r.CrashGrace = r.RecoveryPhaseTime = r.RecoveryTime = 0f;
            r.FootPosition = r.BikePosition = new Vector2(r.Lane, r.Distance); r.ThrowOrigin = r.FootPosition; r.ThrowDisplacement = ThrowOffset; r.ThrowHeight = ThrowHeight; r.CollisionDaze = false; r.RunOverCooldown = 0f; r.LaunchWheelie = true; r.WheelieAmount = 0f; r.Hazards.Reset(); }
    }
    /// <summary>
    /// Negative dt is treated as zero, so the countdown never runs backward.
    /// </summary>
    public void AdvanceCountdown(float dt)
    {
        if (State != Phase.Countdown) return;
        Countdown = Mathf.Max(0f, Countdown - Mathf.Max(0f, dt));
        if (Countdown <= 0f) State = Phase.Running;
    }

    public bool HitRival(int index, bool kick, float side) => StrikeRival(index, kick ? RashStrike.Kick : RashStrike.Punch, side);
    /// <summary>
    /// A crash is refused while the race is not running, while the player is already down, during
    /// the 4.3-second grace after the last crash, or below an impact speed of 1.
    /// </summary>
    public bool CrashPlayer(float impactSpeed, float? impactDistance = null, float? impactLane = null, RashCrashFlight flight = null)
    {
        if (State != Phase.Running || PlayerDown > 0f || obstacleGrace > 0f || impactSpeed < 1f) return false;
        if (impactDistance.HasValue) PlayerDistance = Mathf.Clamp(impactDistance.Value, StartDistance, FinishDistance);
        if (impactLane.HasValue) PlayerLane = impactLane.Value;
        // Bike damage is the impact speed × 0.28, clamped to 6–18, then scaled. An impact at 10
        // does 6, one at 40 does 11.2, and one at 100 does 18.
        BikeHealth = Mathf.Max(0f, BikeHealth - Mathf.Clamp(impactSpeed * .28f, 6f, 18f) * BikeCrashDamageScale);
        BeginPlayerFall();
        ApplyPlayerFlight(flight);
        obstacleGrace = 4.3f; return true;
    }
    /// <summary>
    /// This path applies only after the finish and only while the player is on the bike. It sets no
    /// grace time.
    /// </summary>
    public bool CrashAfterFinish(float impactSpeed, float distance, float lane, RashCrashFlight flight = null)
    {
        if (State != Phase.Finished || PlayerRecovery != Recovery.Riding ||
            impactSpeed < 1f) return false;
        BikeHealth = Mathf.Max(0f, BikeHealth - Mathf.Clamp(impactSpeed * .28f, 6f, 18f) * BikeCrashDamageScale);
        PlayerLane = lane;
        BeginPlayerFall();
        ApplyPlayerFlight(flight);
        // Positions are set after BeginPlayerFall because that method places the throw origin at
        // PlayerDistance. Here the crash point comes from the distance argument.
        BikePosition = FootPosition = playerThrowOrigin = new Vector2(lane, distance);
        return true;
    }
    /// <summary>
    /// With countWreck false, as in a bust, the fall is not counted in lifetime wrecks. The
    /// recovery state machine in StepRecovery takes over from the Thrown state set here.
    /// </summary>
    void BeginPlayerFall(bool staminaKnockout = false, bool countWreck = true)
    {
        if (countWreck && LifetimeStats != null) LifetimeStats.wrecks++;
        knockoutFall = staminaKnockout; PlayerThrowOffset = ThrowOffset; PlayerThrowHeight = ThrowHeight;
        if (staminaKnockout) HasBeenKnockedOut = true;
        PlayerRecovery = Recovery.Thrown; RecoveryTime = RecoveryPhaseTime = 0f;
        BikePosition = FootPosition = playerThrowOrigin = new Vector2(PlayerLane, PlayerDistance);
        // Only a stamina knockout leaves the bike coasting on at the last riding speed. After an
        // obstacle crash the bike stays where the fall began.
        PlayerCoast.Reset(); if (staminaKnockout) PlayerCoast.Begin(BikePosition, lastRidingSpeed);
        PlayerDown = 1f; PlayerStun = 0f; PlayerReaction = 0f; PlayerFalls++; PlayerAttackWindup = 0f;
        playerHitCooldown = 3.5f;
    }
    /// A crash animation may outlive the finish; finished and busted states
    /// keep playing the player's fling.
    public void StepTerminalFall(float dt)
    {
        if ((State != Phase.GameOver && State != Phase.Finished) || PlayerRecovery != Recovery.Thrown || dt <= 0f) return;
        // Phase time is capped at 0.75 of a one-second throw, so the fling stops three quarters of
        // the way along the offset and never moves on to Prone.
        float step = Mathf.Min(dt, Mathf.Max(0f, .75f - RecoveryPhaseTime));
        RecoveryTime += step; RecoveryPhaseTime += step;
        FootPosition = playerThrowOrigin + PlayerThrowOffset * Mathf.Clamp01(RecoveryPhaseTime / ThrowDuration);
    }
    /// <summary>
    /// There is no race-state check here, but downed, finished or recently recovered rivals are
    /// left alone.
    /// </summary>
    public void CrashRival(int index, float? impactDistance = null, float? impactLane = null, RashCrashFlight flight = null)
    {
        var r = Rivals[index];
        if (r.Down > 0f || r.Finished || r.CrashGrace > 0f) return;
        if (impactDistance.HasValue) r.Distance = impactDistance.Value;
        if (impactLane.HasValue) r.Lane = impactLane.Value;
        BeginRivalRecovery(r); ApplyRivalFlight(r, flight);
    }
    void BeginRivalRecovery(Rival rival, bool coast = false)
    {
        // The speed is saved before it is zeroed, so a coasting bike keeps the pre-crash speed.
        var previousSpeed = rival.Speed; rival.Coast.Reset();
        rival.Down = 1f; rival.Speed = rival.Stun = rival.AttackWindup = rival.RubberBand = 0f;
        rival.CatchupDelay = 5f; rival.Recoil = rival.ShoveRecovery = rival.KickSlideTime = rival.BodyShoveCooldown = 0f; rival.Contender = false; rival.OilReleased = true;
        rival.Falls++;
        rival.RecoveryState = Recovery.Thrown; rival.RecoveryTime = rival.RecoveryPhaseTime = 0f;
        rival.FootPosition = rival.BikePosition = new Vector2(rival.Lane, rival.Distance);
        rival.ThrowOrigin = rival.FootPosition; rival.ThrowDisplacement = ThrowOffset; rival.ThrowHeight = ThrowHeight; rival.CollisionDaze = false;
        // Only knockouts from a strike pass coast as true. Other crashes leave the bike at the
        // crash point.
        if (coast) rival.Coast.Begin(rival.BikePosition, previousSpeed);
        rival.LaunchWheelie = true; rival.WheelieAmount = 0f; rival.Hazards.Reset();
    }
    /// <summary>
    /// Both Down and CrashGrace must be exactly zero for the crash to take effect.
    /// </summary>
    public void CrashAuxiliaryRider(Rival rider, RashCrashFlight flight = null, bool coast = false)
    {
        if (rider.Down == 0f && rider.CrashGrace == 0f) { BeginRivalRecovery(rider, coast); ApplyRivalFlight(rider, flight); }
    }
    void ApplyPlayerFlight(RashCrashFlight flight)
    {
        if (flight == null) return;
        PlayerThrowOffset = flight.Offset;
        PlayerThrowHeight = flight.Height;
    }
    static void ApplyRivalFlight(Rival rider, RashCrashFlight flight)
    {
        if (flight == null) return;
        rider.ThrowDisplacement = flight.Offset;
        rider.ThrowHeight = flight.Height;
        rider.CollisionDaze = flight.Dazed;
    }
    public void StepAuxiliaryRecovery(Rival rider, float dt) => StepRivalRecovery(rider, dt);
    /// <summary>
    /// Throws a rider who is already down again from their current foot position, restarting the
    /// Thrown phase. The bike and any coasting are left as they are, and a 1.4-second cooldown
    /// stops repeated hits.
    /// </summary>
    public bool RunOverRider(Rival rider)
    {
        if (State != Phase.Running || rider.Down <= 0f || rider.RunOverCooldown > 0f) return false;
        rider.Hazards.Reset(); rider.ThrowOrigin = rider.FootPosition; rider.ThrowDisplacement = ThrowOffset; rider.ThrowHeight = ThrowHeight;
        rider.CollisionDaze = false; rider.RecoveryState = Recovery.Thrown; rider.RecoveryTime = rider.RecoveryPhaseTime = 0f;
        rider.RunOverCooldown = 1.4f; rider.Falls++; return true;
    }
    /// <summary>
    /// If the player is still riding, a fall starts without counting a wreck. The game then ends at
    /// once, and StepTerminalFall carries on the fling.
    /// </summary>
    public void BustPlayer()
    {
        if (State != Phase.Running) return;
        if (PlayerRecovery == Recovery.Riding) BeginPlayerFall(false, false);
        if (LifetimeStats != null) LifetimeStats.busted++;
        State = Phase.GameOver; GameOverReason = "BUSTED"; PlayerAttackWindup = 0f;
    }
    /// <summary>
    /// A hit is refused if the race is not running or the rival has finished, is down, or is inside
    /// its 0.65-second hit cooldown.
    /// </summary>
    public bool StrikeRival(int index, RashStrike strike, float side)
    {
        var r = Rivals[index];
        if (State != Phase.Running || r.Finished || r.Down > 0f || r.HitCooldown > 0f) return false;
        if (LifetimeStats != null) LifetimeStats.hitsLanded++;
        RashWeapon playerWeapon = strike == RashStrike.Weapon ? PlayerWeapon : RashWeapon.None;
        // An unarmed punch or backhand that lands while an armed rival's windup is within the
        // steal window takes that rival's weapon.
        if  ((strike==RashStrike.Punch || strike==RashStrike.Backhand) && PlayerWeapon == RashWeapon.None && r.Weapon != RashWeapon.None &&
            r.AttackWindup>0f && r.AttackWindup<=RashCombat.StealWindow) {
            inventory.HeldWeapon = r.Weapon; r.Weapon = RashWeapon.None; WeaponEvent = "STOLE " + RashCombat.WeaponName(PlayerWeapon) + " FROM " + r.Name; WeaponEventVersion++; }
        if (r.Name == "NATASHA") AdviserProvoked = 3;
        r.ProvokedFor = 20f;
        // Provoking a rival brings its next attack within 1.2 to 2 seconds. A cooldown of 14
        // becomes 2, and one of 0.5 becomes 1.2.
        r.AttackCooldown = Mathf.Max(1.2f,
            Mathf.Min(r.AttackCooldown, 2f));
        r.HitSide = side < 0f ? -1 : 1;
        // Damage uses the player's weapon only for weapon strikes, so fists always deal unarmed
        // damage even if a weapon was just stolen.
        r.Balance = Mathf.Max(0, r.Balance - RashCombat.StrikeDamage(strike, playerWeapon)); r.Reaction = .55f;
        // A kick also shoves the rival sideways, and a cattle prod stuns it for 3 seconds.
        if (strike==RashStrike.Kick) ShoveRider(r, side); if (playerWeapon == RashWeapon.CattleProd) r.Stun = 3f;
        r.HitCooldown = .65f;
        // A knocked-out rival's bike coasts on, and the knockdown is counted for the race.
        r.AttackWindup = 0f; if (r.Balance == 0) { BeginRivalRecovery(r, true); Knockdowns++; }
        return true;
    }
    /// <summary>
    /// Distance is the squared distance over lane and course distance. Downed rivals still count,
    /// finished ones do not, and −1 means every rival has finished.
    /// </summary>
    public int ClosestRival(float playerLane)
    {
        int found = -1; float best = float.MaxValue;
        for (int i = 0; i < RivalCount; i++) { var r = Rivals[i]; if (r.Finished) continue;
            float ahead = r.Distance - PlayerDistance, side = r.Lane - playerLane, distance = ahead * ahead + side * side;
            if (distance < best) { best = distance; found = i; } }
        return found;
    }
    void StrikePlayer(int index) => ReceiveStrike(Rivals[index], index);
    /// <summary>
    /// Uses the same hit rules as a rival strike, with −2 recorded as the attacker.
    /// </summary>
    public bool StrikePlayerFromPolice(Rival officer)
    {
        if (State != Phase.Running || PlayerDown > 0f || playerHitCooldown > 0f) return false;
        ReceiveStrike(officer, -2); return true;
    }
    /// <summary>
    /// The caller must already have checked that the player can be hit.
    /// </summary>
    void ReceiveStrike(Rival rival, int attackerIndex)
    {
        var weapon = rival.Weapon; if (LifetimeStats != null) LifetimeStats.hitsReceived++;
        // Works the other way round from StrikeRival: an unarmed attacker that lands while the
        // player's weapon swing is within the steal window takes that weapon.
        PlayerHitWeapon = weapon; if (weapon == RashWeapon.None && PlayerWeapon != RashWeapon.None && PlayerAttackKind == RashStrike.Weapon && PlayerAttackWindup>0f && PlayerAttackWindup<=RashCombat.StealWindow) { rival.Weapon = PlayerWeapon; inventory.HeldWeapon = RashWeapon.None; WeaponEvent = rival.Name + " STOLE YOUR " + RashCombat.WeaponName(rival.Weapon); WeaponEventVersion++; }
        PlayerAttacker = attackerIndex; PlayerAttackerName = rival.Name; PlayerHealthBeforeHit = PlayerBalance;
        // Damage comes from the weapon captured before any steal, so a weapon the rival just stole
        // does not add to this hit.
        PlayerLastDamage = RashCombat.Damage(weapon);
        PlayerBalance = Mathf.Max(0, PlayerBalance - PlayerLastDamage);
        PlayerReaction = .5f;
        playerHitCooldown = 1.2f; if (weapon == RashWeapon.CattleProd) PlayerStun = 3f;
        // Reaching zero balance is a stamina knockout. It raises HasBeenKnockedOut, which lowers
        // the stamina limit, and the bike coasts on.
        if (PlayerBalance == 0) { BeginPlayerFall(true); PlayerStun = 0; PlayerAttackWindup = 0; }
    }
    /// <summary>
    /// Moves the rider one lane unit at once toward the hit side, then leaves Recoil at 16 for
    /// StepShove to wear down. New lane decisions are held off for at least 1.5 seconds.
    /// </summary>
    public static void ShoveRider(Rival rival, float side)
    {
        rival.HitSide = side < 0f ? -1 : 1;
        rival.Lane = Mathf.Clamp(rival.Lane + rival.HitSide * 1f, -17f, 17f);
        // KickSlideTime lasts one second, which drives the KickSlideRoll curve.
        rival.Recoil = rival.HitSide * 16f; rival.KickSlideTime = 1f;
        rival.TargetLane = rival.Lane; rival.ShoveRecovery = 1.5f;
        rival.DecisionTime = Mathf.Max(rival.DecisionTime, 1.5f);
    }
    /// <summary>
    /// Returns zero once the rider is down or the slide has ended.
    /// </summary>
    public static float KickSlideRoll(Rival rival)
    {
        if (rival.Down > 0f || rival.KickSlideTime <= 0f) return 0f;
        // p runs from 0 to 1 as KickSlideTime falls from 1 to 0.
        float p = 1f - Mathf.Clamp01(rival.KickSlideTime);
        // The result is the curve times HitSide. At p = 0.5 it is 36; at p = 0.25 it is 36 × 0.707
        // − 8 ≈ 17.5.
        return rival.HitSide * (36f * Mathf.Sin(Mathf.PI * p)
            - 8f * Mathf.Sin(2f * Mathf.PI * p));
    }
    /// <summary>
    /// Recoil falls at 16 per second, and the lane moves by the average of the old and new recoil
    /// over the part of dt before recoil reaches zero. Starting from 16, the full slide adds 8 lane
    /// units on top of the instant 1 in ShoveRider, still clamped to ±17.
    /// </summary>
    public static void StepShove(Rival rival, float dt)
    {
        float previous = rival.Recoil;
        float current = Mathf.MoveTowards(previous, 0f, dt * 16f);
        float active = Mathf.Min(dt, Mathf.Abs(previous) / 16f);
        rival.Lane = Mathf.Clamp(rival.Lane + (previous + current) * .5f * active,
            -17f, 17f);
        // Moving TargetLane along with the slide stops the rider steering back toward its old
        // lane.
        if (Mathf.Abs(previous) > .001f) rival.TargetLane = rival.Lane;
        rival.Recoil = current;
        rival.ShoveRecovery = Mathf.Max(0f, rival.ShoveRecovery - dt);
        rival.KickSlideTime = Mathf.Max(0f, rival.KickSlideTime - dt);
        rival.BodyShoveCooldown = Mathf.Max(0f, rival.BodyShoveCooldown - dt);
    }
    /// <summary>
    /// A single call can pass through several states, because each phase uses up only part of dt
    /// and any time left over carries into the next state.
    /// </summary>
    void StepRecovery(float dt)
    {
        if (PlayerRecovery == Recovery.Riding) return;
        if (PlayerCoast.Active) BikePosition = PlayerCoast.Step(dt);
        // With no input and a bike that is standing still, a fall takes 1 + 0.5 + 0.3 + 1 = 2.8
        // seconds to reach Running, the same value as PlayerFallBeforeRunning.
        for (float remaining = dt; remaining > 0f && PlayerRecovery != Recovery.Riding;)
        {
            // Moving the walk input during Pickup cancels the pickup and the player runs again.
            if (PlayerRecovery == Recovery.Pickup && WalkInput.sqrMagnitude > .0001f)
            { PlayerRecovery = Recovery.Running; RecoveryPhaseTime = 0; }
            if (PlayerRecovery == Recovery.Running)
            {
                // With input, the player is steered on foot and this uses up all remaining time.
                // Lateral position is clamped to ±100 and distance to the course.
                if (WalkInput.sqrMagnitude > .0001f)
                {
                    FootPosition += Vector2.ClampMagnitude(WalkInput,1f) * FootSpeed * remaining;
                    FootPosition = new Vector2(Mathf.Clamp(FootPosition.x,-100f,100f),
                        Mathf.Clamp(FootPosition.y,StartDistance,FinishDistance));
                    Vector2 offset = BikePosition - FootPosition;
                    if (offset.magnitude > BikeLeash) BikePosition = FootPosition + offset.normalized * BikeLeash;
                    RecoveryTime += remaining; RecoveryPhaseTime += remaining; remaining = 0f;
                    continue;
                }
                // Without input, the player jogs back to the bike automatically at
                // PlayerReturnSpeed.
                float walkTime = Vector2.Distance(FootPosition, BikePosition) / PlayerReturnSpeed;
                float step = Mathf.Min(remaining, walkTime);
                FootPosition = Vector2.MoveTowards(FootPosition, BikePosition, PlayerReturnSpeed * step);
                RecoveryTime += step; RecoveryPhaseTime += step; remaining -= step;
                // The bike has not been reached yet, so the player stays in Running until the next
                // step.
                if (step < walkTime) break;
                FootPosition = BikePosition;
                // A bike with no health left goes to Exploding instead of Pickup.
                PlayerRecovery = BikeHealth <= 0f ? Recovery.Exploding : Recovery.Pickup; RecoveryPhaseTime = 0;
                continue;
            }
            // Exploding is the only state that falls through to the 1.2-second default.
            float duration = PlayerRecovery == Recovery.Thrown ? ThrowDuration : PlayerRecovery == Recovery.Prone ? ProneDuration :
                PlayerRecovery == Recovery.GettingUp ? GetUpDuration : PlayerRecovery == Recovery.Pickup ? PickupDuration :
                PlayerRecovery == Recovery.Dazed ? KnockoutDazeDuration : 1.2f;
            float phaseStep = Mathf.Min(remaining, Mathf.Max(0f, duration - RecoveryPhaseTime));
            RecoveryTime += phaseStep; RecoveryPhaseTime += phaseStep; remaining -= phaseStep;
            if (PlayerRecovery == Recovery.Thrown || PlayerRecovery == Recovery.Exploding)
                FootPosition = playerThrowOrigin + PlayerThrowOffset * Mathf.Clamp01(RecoveryPhaseTime / ThrowDuration);
            // The small tolerance lets float rounding complete a phase. Finishing Pickup returns
            // the player to riding, with balance at 25 after a knockout or otherwise at the
            // stamina limit. Crash grace then runs for 1.5 seconds minus the leftover time.
            if (RecoveryPhaseTime + .000001f < duration) break;
            if (PlayerRecovery == Recovery.Thrown) { PlayerRecovery = Recovery.Prone; RecoveryPhaseTime = 0; }
            else if (PlayerRecovery == Recovery.Prone) { PlayerRecovery = Recovery.GettingUp; RecoveryPhaseTime = 0; }
            else if (PlayerRecovery == Recovery.GettingUp) { PlayerRecovery = Recovery.Dazed; RecoveryPhaseTime = 0; }
            else if (PlayerRecovery == Recovery.Dazed) { PlayerRecovery = Recovery.Running; RecoveryPhaseTime = 0; }
            else if (PlayerRecovery == Recovery.Exploding) { State = Phase.GameOver; GameOverReason = "BIKE DESTROYED"; break; }
            else { PlayerRecovery = Recovery.Riding; PlayerCoast.Reset(); PlayerDown = 0f; PlayerBalance = knockoutFall ? 25f : PlayerStaminaLimit; knockoutFall = false; obstacleGrace = Mathf.Max(0f, 1.5f - remaining); }
        }
        // PlayerDown stays at 1 for as long as any recovery state is active.
        if (PlayerRecovery != Recovery.Riding) PlayerDown = 1f;
        // The hit cooldown is at least 0.5 seconds while down and 1.5 seconds just after getting
        // back on the bike.
        playerHitCooldown = Mathf.Max(playerHitCooldown, PlayerDown > 0 ? .5f : 1.5f);
    }
    /// <summary>
    /// A contender trails the player (or is level) by at most 320 units and is neither down nor
    /// finished. At most five riders qualify: the closest ones behind the player, with ties going
    /// to the lower index.
    /// </summary>
    public bool IsCloseContender(int index, float playerDistance)
    {
        var r = Rivals[index]; float distance = playerDistance - r.Distance;
        if (r.Down>0 || r.Finished || distance<0 || distance>320f) return false;
        int ahead = 0;
        for (int i=0;i<Rivals.Length;i++) { var o=Rivals[i]; float d=playerDistance-o.Distance;
            if (i!=index && o.Down==0 && !o.Finished && d>=0 && (d<distance || (d==distance && i<index))) ahead++; }
        return ahead<5;
    }
    /// <summary>
    /// These three lanes match the grid columns: 2.8 × 1.125 = 3.15.
    /// </summary>
    static readonly float[] LaneChoices = {-3.15f, 0f, 3.15f};
    /// <summary>
    /// Each candidate lane gets a score and the best one becomes TargetLane. Because the comparison
    /// is strict, ties keep the first lane in order.
    /// </summary>
    void ChooseLane(int index, float playerLane)
    {
        var r = Rivals[index];
        float bestScore = float.NegativeInfinity;
        foreach (float lane in LaneChoices)
        {
            // Headway is capped at 70. Any rider within 1.7 of the lane and no more than 3 units
            // behind cuts it down to the gap ahead, counted as zero when they are level or behind.
            float headway = 70f;
            foreach (var other in Rivals)
                if (other!=r && !other.Finished && Mathf.Abs(other.Lane - lane) < 1.7f && other.Distance > r.Distance - 3f)
                    headway = Mathf.Min(headway, Mathf.Max(0f, other.Distance - r.Distance));
            if (Mathf.Abs(playerLane - lane) < 1.7f && PlayerDistance > r.Distance - 3f) headway = Mathf.Min(headway, Mathf.Max(0f, PlayerDistance - r.Distance));
            // Each unit of lane change costs 2. For a rider in lane 0 with clear road everywhere,
            // lane 0 scores 70 and each side lane scores 63.7.
            float score = headway - Mathf.Abs(lane - r.Lane) * 2f;
            // A contender within 35 units of the player gets up to 8 extra points for lanes near
            // the player, which draws it alongside.
            if (r.Contender && Mathf.Abs(r.Distance - PlayerDistance) < 35f) score += Mathf.Max(0f, 8f - Mathf.Abs(lane - playerLane) * 2f);
            if (score > bestScore) { bestScore = score; r.TargetLane = lane; }
        }
    }
    /// <summary>
    /// Works like the player's StepRecovery, but runs to the bike automatically without input.
    /// </summary>
    void StepRivalRecovery(Rival rival, float dt)
    {
        // A coasting bike keeps moving while the rider is thrown and running after it.
        if (rival.Coast.Active) rival.BikePosition = rival.Coast.Step(dt);
        for (float remaining = dt; remaining > 0f && rival.RecoveryState != Recovery.Riding;)
        {
            if (rival.RecoveryState == Recovery.Running)
            {
                // A rider chasing a coasting bike runs at the faster return speed.
                float speed = rival.Coast.Started ? PlayerReturnSpeed : FootSpeed;
                float walkTime = Vector2.Distance(rival.FootPosition, rival.BikePosition) / speed;
                float step = Mathf.Min(remaining, walkTime);
                rival.FootPosition = Vector2.MoveTowards(rival.FootPosition, rival.BikePosition, speed * step);
                rival.RecoveryTime += step; rival.RecoveryPhaseTime += step; remaining -= step;
                if (step < walkTime) break;
                rival.FootPosition = rival.BikePosition;
                rival.RecoveryState = Recovery.Pickup; rival.RecoveryPhaseTime = 0f;
                continue;
            }
            // Pickup is the only other state reached here, so it supplies the default duration.
            float duration = rival.RecoveryState == Recovery.Thrown ? ThrowDuration : rival.RecoveryState == Recovery.Dazed ? KnockoutDazeDuration : PickupDuration;
            float phaseStep = Mathf.Min(remaining, Mathf.Max(0f, duration - rival.RecoveryPhaseTime));
            rival.RecoveryTime += phaseStep; rival.RecoveryPhaseTime += phaseStep; remaining -= phaseStep;
            if (rival.RecoveryState == Recovery.Thrown)
                rival.FootPosition = rival.ThrowOrigin + rival.ThrowDisplacement * Mathf.Clamp01(rival.RecoveryPhaseTime / ThrowDuration);
            // Unlike the player path there is no rounding tolerance here, so a phase ends only
            // when its time is fully used.
            if (rival.RecoveryPhaseTime < duration) break;
            // Dazed follows only when the crash flight asked for it.
            if (rival.RecoveryState == Recovery.Thrown) { rival.RecoveryState = rival.CollisionDaze ? Recovery.Dazed : Recovery.Running; rival.RecoveryPhaseTime = 0f; }
            else if (rival.RecoveryState == Recovery.Dazed) { rival.RecoveryState = Recovery.Running; rival.CollisionDaze = false; rival.RecoveryPhaseTime = 0f; }
            else
            {
                // The rider resumes riding from wherever the bike ended up, and 1.5 seconds minus
                // the leftover time of crash grace follows.
                rival.Distance = rival.BikePosition.y; rival.Lane = rival.TargetLane = rival.BikePosition.x;
                rival.RecoveryState = Recovery.Riding; rival.Coast.Reset(); rival.Down = 0f; rival.Balance = 100f; rival.Reaction = .6f;
                rival.CrashGrace = Mathf.Max(0f, 1.5f - remaining);
            }
        }
    }
    /// <summary>
    /// Only finished riders who are still upright can be crashed this way.
    /// </summary>
    public void CrashFinishedRival(int index)
    {
        var rival = Rivals[index]; if (!rival.Finished || rival.Down>0f) return;
        BeginRivalRecovery(rival);
    }
    /// <summary>
    /// Step passes finished rivals to StepFinishedRider itself but returns early outside the
    /// Running phase. This method lets them keep moving after the race ends.
    /// </summary>
    public void StepFinishedRiders(float dt)
    {
        for (int i=0;i<Rivals.Length;i++) if (Rivals[i].Finished) StepFinishedRider(Rivals[i],i,dt);
    }
    /// <summary>
    /// A downed finished rider only advances its recovery. Otherwise it brakes to a stop past the
    /// line.
    /// </summary>
    void StepFinishedRider(Rival rival, int index, float dt)
    {
        if (rival.Down>0f) { StepRivalRecovery(rival,dt); return; }
        // Braking is 60 per second, and the distance uses the average speed over the time before
        // stopping. A rider at zero speed does not move.
        float previous=rival.Speed; rival.Speed=Mathf.MoveTowards(previous,0f,dt*60f);
        // Each row parks 5 units farther past the line. For example, index 7 is in row 2, so it
        // parks at FinishDistance + 20.
        float limit=FinishDistance+10f+index/3*5;
        rival.Distance=Mathf.Min(limit,rival.Distance+(previous+rival.Speed)*.5f*Mathf.Min(dt,previous/60f));
        if (rival.Distance>=limit) rival.Speed=0f;
        // Riders drift back to their grid column at 2 lanes per second.
        rival.Lane=Mathf.MoveTowards(rival.Lane,(index%3-1)*GridLaneSpacing*RoadScale,dt*2f);
    }
    /// <summary>
    /// The caller supplies the player's distance, lane and speed. curvature is sampled ahead of
    /// each rival to slow it for bends. The order matters: timers first, then player recovery,
    /// which may end the game, then contenders, then rivals, then the player's final position and
    /// the finish check.
    /// </summary>
    public void Step(float dt, float playerDistance, float playerLane, float playerSpeed, Func<float, float> curvature)
    {
        if (State != Phase.Running || dt <= 0) return;
        // The riding speed is recorded only while the player is on the bike, so a knockout coasts
        // at the last real speed.
        if (PlayerDown<=0f) lastRidingSpeed=playerSpeed;
        if (PlayerDown<=0f && LifetimeStats != null) LifetimeStats.milesDriven += Math.Max(0f, playerSpeed)*dt/UnitsPerMile;
        // The elapsed time at the start of the step is used to place finish times within the
        // frame.
        float elapsedAtStep = Elapsed; Elapsed += dt;
        bumpCooldown = Mathf.Max(0f, bumpCooldown - dt);
        PlayerAttacker = -1; obstacleGrace = Mathf.Max(0f, obstacleGrace-dt);playerHitCooldown=Mathf.Max(0,playerHitCooldown-dt);PlayerStun=Mathf.Max(0,PlayerStun-dt);PlayerReaction=Mathf.Max(0,PlayerReaction-dt);
        bool playerRecovering = PlayerRecovery != Recovery.Riding;
        // Stamina regenerates only while riding with some balance left, and never above the
        // current limit.
        if (!playerRecovering && PlayerBalance>0) PlayerBalance = Mathf.Min(PlayerStaminaLimit, PlayerBalance + RashCombat.StaminaRecoveryPerSecond * dt);
        // An Exploding recovery can end the game inside StepRecovery, so no rival update follows
        // it.
        StepRecovery(dt); if (State != Phase.Running) return;
        // While the player is on foot, rivals aim at and measure gaps against the player's feet
        // instead of the reported bike.
        if (playerRecovering) { playerDistance=FootPosition.y; playerLane=FootPosition.x; }
        for (int i = 0; i < RivalCount; i++) Rivals[i].Contender = IsCloseContender(i, playerDistance);
        for (int i = 0; i < RivalCount; i++)
        {
            var r = Rivals[i]; r.AttackStarted = false;
            // Finished rivals only brake and park.
            if (r.Finished) { StepFinishedRider(r,i,dt); continue; }
            r.HitCooldown = Mathf.Max(0,r.HitCooldown-dt);r.RunOverCooldown=Mathf.Max(0,r.RunOverCooldown-dt);r.Stun=Mathf.Max(0,r.Stun-dt);r.Reaction=Mathf.Max(0,r.Reaction-dt);r.AttackCooldown=Mathf.Max(0,r.AttackCooldown-dt);r.ProvokedFor=Mathf.Max(0,r.ProvokedFor-dt);r.CatchupDelay=Mathf.Max(0,r.CatchupDelay-dt);r.CrashGrace=Mathf.Max(0,r.CrashGrace-dt);
            if (r.Down > 0)
            {
                r.Speed = 0;
                // A downed rival outside any recovery state counts Down to zero and then gets full
                // balance back.
                if (r.RecoveryState != Recovery.Riding) StepRivalRecovery(r,dt);
                else { r.Down = Mathf.Max(0f, r.Down - dt); if (r.Down == 0f) { r.Balance = 100f; r.Reaction = .6f; } }
                continue;
            }
            // Hazards add lateral drift that depends on the rider's speed.
            r.Lane = Mathf.Clamp(r.Lane + r.Hazards.Step(dt, r.Speed), -17f, 17f);
            // Only the short settling interval locks out fresh lane decisions.
            bool shoved = Mathf.Abs(r.Recoil) > .001f || r.ShoveRecovery > 0f; StepShove(r,dt); r.DecisionTime -= dt;
            // Lane decisions repeat every 0.45, 0.53 or 0.61 seconds, depending on the grid
            // column.
            if (r.DecisionTime <= 0 && r.Stun == 0 && !shoved) { ChooseLane(i, playerLane); r.DecisionTime = .45f + (i % 3) * .08f; }
            if (r.Stun == 0 && !shoved) r.Lane = Mathf.MoveTowards(r.Lane, r.TargetLane, dt*2.4f*r.Hazards.Grip);
            // The road is sampled 16 units ahead, and sharp bends lower the target speed by up to
            // 8.
            float road = Mathf.Abs(curvature(r.Distance + 16f));
            float campaignPace = RashCampaignRules.PaceRatio(StageLevel, i);
            // The base pace spreads riders by ((i × 7) mod 11) × 0.8. For i = 3 that is 10 × 0.8,
            // giving 63.5 before the pace ratios and the bend penalty.
            float target = (55.5f + i * 7 % 11 * .8f) * OpponentPace * campaignPace - Mathf.Clamp(road * 3400f, 0f, 8f);
            // A positive playerGap means the player is ahead of this rival.
            float playerGap = playerDistance - r.Distance; float chase=0;
            // Rubber-banding is active only once the catch-up delay has passed, while the rival is
            // not stunned, the player is riding, and the player's speed is above 20.
            if (r.CatchupDelay==0 && r.Stun==0 && PlayerDown==0 && playerSpeed>20) { float maxExtra = Mathf.Max(6.5f, target-playerSpeed+2f);
                // Beyond 30 units behind, the rival gains up to the smaller of 8 × pace and its
                // top-speed difference, ramping in from 30 to 190 units. When the rival is ahead,
                // it eases off by up to maxExtra over 4 to 150 units.
                chase = playerGap>30f?Mathf.Min(8f*campaignPace,RashCampaignRules.Top(r.NativePerformanceClass,true)-RashCampaignRules.Top(r.NativePerformanceClass,false))*OpponentPace*Mathf.InverseLerp(30f,190f,playerGap):-maxExtra*Mathf.InverseLerp(4f,150f,-playerGap);
                // On stage 1, a rival more than 4 units ahead of a player going faster than 50 is
                // held to 2.8 below the player's speed.
                if (playerGap<-4f && playerSpeed>50f && StageLevel==1) chase = Mathf.Min(chase,playerSpeed-2.8f-target);
            }
            // On stage 1 after 8 seconds, a contender paces off the player. It matches the
            // player's speed plus 0.18 per unit of gap beyond a desired gap, clamped to −2 to 6.5.
            // The desired gap is −2 when provoked, 2 for opportunists, and otherwise 8 + column ×
            // 4. At 20 units behind with a desired gap of 8, the rival runs 2.16 faster than the
            // player.
            if (StageLevel==1 && r.Contender && Elapsed>8f && r.CatchupDelay==0 && r.Stun==0 && PlayerDown==0 && playerSpeed>20f)
                chase = playerSpeed + Mathf.Clamp((playerGap-(r.ProvokedFor>0f
                ?-2f:r.Opportunist?2f
                :8f+(i%3)*4f))
                    * .18f,
                    -2f, 6.5f) - target;
            // The band moves toward the chase value at 2.2 per second when the rival leads and 1.5
            // when it trails, so changes in pace stay smooth.
            float rate=dt*(playerGap<0?2.2f:1.5f)*OpponentPace;r.RubberBand=Mathf.MoveTowards(r.RubberBand,chase,rate);
            float caughtTarget = target + r.RubberBand;
            // Too far from the road's centre line, the speed is capped at the off-road floor.
            if (Mathf.Abs(r.Lane)>6.934375f) caughtTarget = Mathf.Min(caughtTarget,RashOffRoad.SpeedFloor);
            // A rider within 7 units ahead and 1.25 lanes across caps this rival at that rider's
            // speed minus 3, so it does not ride into them.
            foreach (var o in Rivals) if (o!=r && !o.Finished && o.Distance>r.Distance && o.Distance-r.Distance < 7f && Mathf.Abs(o.Lane-r.Lane) < 1.25f) caughtTarget = Mathf.Min(caughtTarget,Mathf.Max(0f,o.Speed-3f));
            // The same gap rule is applied to the player.
            if (playerDistance>r.Distance && playerGap<7f && Mathf.Abs(playerLane-r.Lane)<1.25f) caughtTarget=Mathf.Min(caughtTarget,Mathf.Max(0,playerSpeed-3f));
            // Acceleration eases from 22 + i mod 4 down to 14 + i mod 4 between 3 and 7 seconds
            // into the race, giving a strong launch.
            float acceleration = Mathf.Lerp(22f+i%4,14f+i%4,Mathf.InverseLerp(3f,7f,Elapsed))*OpponentPace*RashBikeCatalog.AccelerationPacing*RashCampaignRules.AccelerationRatio(StageLevel,i,r.Speed);
            // The off-road deceleration is used only when the cap is the off-road floor itself.
            // Any lower target brakes at 30.
            float deceleration = Mathf.Abs(r.Lane)>6.934375f&&caughtTarget>=RashOffRoad.SpeedFloor?RashOffRoad.Deceleration:30f;
            r.Speed = Mathf.MoveTowards(r.Speed, Mathf.Max(0f, caughtTarget), dt * (caughtTarget<r.Speed?deceleration:acceleration));
            // A launch wheelie is re-armed whenever the rider almost stops.
            if (r.Speed<.5f) r.LaunchWheelie=true;
            float estimatedMph=r.Speed*2.1f;
            // Once the estimated speed, 2.1 × Speed, reaches 60, the wheelie is dropped until the
            // rider nearly stops again.
            if (estimatedMph>=60f) r.LaunchWheelie=false;
            float rivalTarget=r.LaunchWheelie?RashWheelie.Amount(estimatedMph):0f;
            r.WheelieAmount=Mathf.MoveTowards(r.WheelieAmount,rivalTarget,dt*5f);
            // The distance is capped at the finish line.
            float previous=r.Distance; r.Distance = Mathf.Min(FinishDistance, r.Distance + r.Speed * dt);
            // The crossing is placed within the frame. Starting 5 short with Speed × dt = 10 gives
            // a fraction of 0.5, so FinishTime = elapsedAtStep + dt / 2. Attack handling is
            // skipped on the frame a rival finishes.
            if (r.Distance>=FinishDistance) r.FinishTime=elapsedAtStep+dt*Mathf.Clamp01((FinishDistance-previous)/Mathf.Max(.001f,r.Speed*dt));
            else if (r.AttackWindup > 0) {
                // A wound-up attack lands only at the moment the windup reaches zero, and only if
                // the player is still within 3.2 units along and 2.3 lanes across and can be hit.
                r.AttackWindup = Mathf.Max(0, r.AttackWindup - dt);
                if (r.AttackWindup == 0 && PlayerDown == 0 && playerHitCooldown == 0 && r.Stun == 0 &&
                    Mathf.Abs(r.Distance - playerDistance) < 3.2f && Mathf.Abs(r.Lane - playerLane) < 2.3f)
                {
                    // An oil can never strikes the player directly.
                    if (r.Weapon!=RashWeapon.OilCan) StrikePlayer(i);
                    if (State==Phase.GameOver) return;
                }
            } else if (PlayerDown==0 && r.Stun==0 && r.AttackCooldown==0 && Elapsed>=nextRivalAttackTime &&
                (r.ProvokedFor>0 || (r.Opportunist && Elapsed>=12f || r.Contender && Elapsed>=24f || r.Weapon==RashWeapon.OilCan && Elapsed>=16f))) {
                // Reached only when no windup is running. Attacks across all rivals are at least
                // 2.75 seconds apart. A provoked rider may attack at any time, opportunists after
                // 12 seconds, oil-can carriers after 16, and contenders after 24.
                float range=r.Weapon==RashWeapon.OilCan?32f:3.2f;
                float laneRange=r.Weapon==RashWeapon.OilCan?5f:2.3f;
                if (Mathf.Abs(r.Distance-playerDistance)<range && Mathf.Abs(r.Lane-playerLane)<laneRange) {
                    // Provoked riders come back in 6 + column × 1.25 seconds, others in 18 +
                    // column × 3. Bare-handed attacks wind up for 0.24 seconds.
                    r.AttackCooldown=(r.ProvokedFor>0?6f+(i%3)*1.25f:18f+(i%3)*3f)/AggressionRate; nextRivalAttackTime=Elapsed+2.75f; r.AttackWindup=r.Weapon==RashWeapon.None?.24f:RashCombat.WeaponImpactTime; r.AttackStarted=true;r.OilReleased=false; }
            }
        }
        // The previous distance and the raw, unclamped new distance place the player's finish
        // within the frame.
        float previousPlayer=PlayerDistance;
        PlayerDistance = Mathf.Clamp(playerDistance, StartDistance, FinishDistance); PlayerLane = playerLane;
        // While the player is recovering, StepRecovery owns the foot and bike positions, so they
        // are not overwritten here.
        if (PlayerRecovery == Recovery.Riding) BikePosition = FootPosition = new Vector2(PlayerLane, PlayerDistance);
        // A player whose bike is exploding cannot finish the race.
        if (PlayerDistance>=FinishDistance && PlayerRecovery!=Recovery.Exploding) {
            PlayerFinishTime=elapsedAtStep+dt*Mathf.Clamp01((FinishDistance-previousPlayer)/Mathf.Max(.001f,playerDistance-previousPlayer));
            // Elapsed is snapped to the finish time, so the race clock stops exactly at the
            // crossing.
            Elapsed = PlayerFinishTime;
            State=Phase.Finished; if (LifetimeStats != null) LifetimeStats.racesCompleted++;
        }
    }
}
