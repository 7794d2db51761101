/*
 * Drives game audio through child AudioSources. These are an intro-then-loop music pair with
 * adjustable gain, four looping action sounds, eight one-shot effect voices reused in rotation,
 * and three traffic horn voices that remember their owner. Initialize must run before the other
 * methods, since it creates every source they use. Per-frame callers feed race and police state
 * into Race and Police. Those compare counters against the values remembered at the previous call
 * or at ResetEffects, so each event fires its sound once. Every effect played is counted per
 * sequence and can be read through Count.
 */
using System.Collections.Generic;
using UnityEngine;

// Behaviour from the original RR3P.EXE music, MED/CNL/FX, effect and engine callbacks.
public sealed class RashAudio : MonoBehaviour
{
    public float MusicMultiplier { get; private set; } = 1f;
    public void SetMusicMultiplier(float value)
    {
        // The multiplier is held to 1..10, so it can never lower music below normal: 0.5 becomes 1
        // and 25 becomes 10. Gain components are updated only if they exist, so a call before
        // Initialize just stores the value, which Initialize applies later.
        MusicMultiplier = Mathf.Clamp(value, 1f, 10f);
        if (introGain) introGain.Multiplier = MusicMultiplier;
        if (loopGain) loopGain.Multiplier = MusicMultiplier;
    }
    int countryIndex;
    public void SetCountry(int index) { countryIndex = index; }
    RashMusicGain introGain, loopGain;
    AudioSource intro, loop, skid, steps, slide, siren;
    /// <summary>
    /// Horn voices are reused in rotation by hornCursor. Each remembers the car that sounded it, so
    /// UpdateTrafficHorns can follow that car's position.
    /// </summary>
    readonly HornVoice[] hornVoices = new HornVoice[3];
    int hornCursor;
    sealed class HornVoice { public AudioSource Source; public object Owner; }
    /// <summary>
    /// The effect voices are taken in rotation, so the ninth effect in a burst stops whatever the
    /// first voice was still playing.
    /// </summary>
    readonly AudioSource[] voices = new AudioSource[8];
    readonly Dictionary<int, AudioClip> effects = new Dictionary<int, AudioClip>();
    /// <summary>
    /// Play counts per sequence, raised by PlayClip and PlayTrafficHorn; Count reports 0 for
    /// sequences never played.
    /// </summary>
    readonly Dictionary<int, int> played = new Dictionary<int, int>();
    /// <summary>
    /// variant is one rotation counter shared by Hit, Person, RiderVoice and Race, so the take
    /// chosen depends on every earlier call. playerFalls and bumpSeen hold the race counters seen
    /// last, so increases can be detected.
    /// </summary>
    int cursor, variant, playerFalls, bumpSeen;
    Vector2 lastFoot;
    /// <summary>
    /// One remembered fall count per rival; ResetEffects and Race read race.Rivals up to this
    /// length of 14.
    /// </summary>
    readonly int[] rivalFalls = new int[14];

    public string ActiveMusic { get; private set; }
    public bool MusicScheduled { get; private set; }
    public int EffectCount { get; private set; }
    public int SuspensionCount { get; private set; }
    public bool Skidding => skid && skid.isPlaying;
    public bool Sirening => siren && siren.isPlaying;
    public int Count(int sequence) { return played.TryGetValue(sequence, out int value) ? value : 0; }

    public void Initialize(Camera camera)
    {
        // Every other listener in the scene is turned off, because Unity expects exactly one
        // active AudioListener.
        foreach (AudioListener listener in FindObjectsByType<AudioListener>(FindObjectsSortMode.None)) listener.enabled = false;
        AudioListener gameListener = camera.GetComponent<AudioListener>();
        if (!gameListener) gameListener = camera.gameObject.AddComponent<AudioListener>();
        gameListener.enabled = true;

        intro = Source("Original music intro", 0.6f);
        loop = Source("Original music loop", 0.6f);
        loop.loop = true;
        introGain = intro.gameObject.AddComponent<RashMusicGain>();
        loopGain = loop.gameObject.AddComponent<RashMusicGain>();
        // Applies a multiplier stored before the gain components existed.
        SetMusicMultiplier(MusicMultiplier);
        skid = Source("Original tire skid", 0.55f); skid.loop = true; skid.clip = Effect(115);
        steps = Source("Original footsteps", 0.45f); steps.loop = true; steps.clip = Effect(119);
        slide = Source("Original slide", 0.5f); slide.loop = true; slide.clip = Effect(123);
        siren = Source("Original police siren", 0.4f); siren.loop = true; siren.clip = Effect(100);
        for (int i = 0; i < voices.Length; i++) voices[i] = Source("Original effect voice " + i, 1);
        for (int i = 0; i < hornVoices.Length; i++) hornVoices[i] = new HornVoice { Source = Source("Original traffic horn " + i, 1) };
        // Menu music starts here; racing music comes from a later PlayMusic(true), using the index
        // given to SetCountry.
        PlayMusic(false);
    }

    /// <summary>
    /// Creates a child object with a 2D source (no spatial blend, no doppler), so only volume and
    /// panStereo place it. Names containing music get priority 0, the highest, so they are not
    /// culled when voices run short; all others get the default 128.
    /// </summary>
    AudioSource Source(string name, float volume)
    {
        GameObject host = new GameObject(name);
        host.transform.SetParent(transform, false);
        AudioSource source = host.AddComponent<AudioSource>();
        source.playOnAwake = false;
        source.spatialBlend = 0;
        source.volume = volume;
        source.dopplerLevel = 0;
        source.priority = name.Contains("music") ? 0 : 128;
        return source;
    }

    AudioClip Effect(int sequence)
    {
        // Clips are cached per sequence, including a null result for a missing asset, so a failed
        // load is not retried. The number is zero-padded to three digits: 7 loads seq_007.
        if (!effects.TryGetValue(sequence, out AudioClip clip)) { clip = Resources.Load<AudioClip>("RoadRash3/Audio/Effects/seq_" + sequence.ToString("000")); effects[sequence] = clip; }
        return clip;
    }

    public void PlayMusic(bool racing, bool restart = false)
    {
        string track = racing ? RashCountryCatalog.Get(countryIndex).key : "menu";
        // Returns early when the same track is already selected, unless restart is set, so
        // repeated calls do not restart the music.
        if (ActiveMusic == track && !restart) return;
        intro.Stop(); loop.Stop();
        intro.clip = Resources.Load<AudioClip>("RoadRash3/Audio/Music/" + track + "_intro");
        loop.clip = Resources.Load<AudioClip>("RoadRash3/Audio/Music/" + track + "_loop");
        // ActiveMusic is set even if loading then fails, so that track is not retried without
        // restart.
        ActiveMusic = track; MusicScheduled = false;
        if (!intro.clip || !loop.clip) { Debug.LogError("Original music asset missing: " + track); return; }
        // Scheduling 0.1 s ahead on the DSP clock lets the loop start exactly when the intro ends.
        // The loop is offset by the intro's length in seconds, samples over frequency: 441000
        // samples at 44100 Hz gives 10 s.
        double start = AudioSettings.dspTime + 0.1;
        intro.PlayScheduled(start);
        loop.PlayScheduled(start + (double)intro.clip.samples / intro.clip.frequency);
        MusicScheduled = true;
    }

    public void Play(int sequence, float volume = 1, float pan = 0)
    {
        PlayClip(sequence, Effect(sequence), volume, pan);
    }

    public void Suspension(bool landing, float volume = 1, float pan = 0)
    {
        SuspensionCount++;
        // Uses a dedicated clip but counts it under sequence 70. A landing plays at 70% of the
        // given volume and other knocks at 30%.
        PlayClip(70, Resources.Load<AudioClip>("RoadRash3/Audio/Effects/suspension_knock"), volume * (landing ? 0.7f : 0.3f), pan);
    }

    void PlayClip(int sequence, AudioClip clip, float volume, float pan)
    {
        // Missing clips are dropped without being counted. Volume is clamped to 0..1 and then
        // scaled by 0.85, and pan is held within ±0.7, so no effect sits hard left or right.
        if (!clip) return;
        AudioSource source = voices[cursor++ % voices.Length];
        source.Stop(); source.clip = clip; source.volume = Mathf.Clamp01(volume) * 0.85f; source.panStereo = Mathf.Clamp(pan, -0.7f, 0.7f); source.Play();
        EffectCount++; played[sequence] = Count(sequence) + 1;
    }

    public void PlayTrafficHorn(object owner, int sequence, float volume, float pan)
    {
        AudioClip clip = Effect(sequence);
        if (!clip) return;
        // The new owner replaces whoever held this voice, whose horn is cut off. From then on
        // TrafficHornVolume and UpdateTrafficHorns follow the new owner.
        HornVoice voice = hornVoices[hornCursor++ % hornVoices.Length];
        voice.Source.Stop();
        voice.Owner = owner;
        voice.Source.clip = clip;
        voice.Source.volume = Mathf.Clamp01(volume) * 0.85f;
        voice.Source.panStereo = Mathf.Clamp(pan, -0.7f, 0.7f);
        voice.Source.Play();
        EffectCount++; played[sequence] = Count(sequence) + 1;
    }

    public float TrafficHornVolume(object owner)
    {
        // Owners are compared by reference. Returns the current volume of the first matching
        // voice, or 0 when that owner has no horn.
        foreach (HornVoice voice in hornVoices) if (voice != null && voice.Owner == owner) return voice.Source.volume;
        return 0f;
    }

    public void UpdateTrafficHorns(float dt, float playerDistance, float playerLane)
    {
        foreach (HornVoice voice in hornVoices)
        {
            if (voice == null || voice.Owner == null) continue;
            float distance;
            float laneGap;
            // Only the two traffic car types have a position to track; a horn with any other owner
            // is stopped and released.
            if (voice.Owner is RashTraffic.Car followingCar)
            {
                distance = followingCar.Distance - playerDistance;
                laneGap = followingCar.Lane - playerLane;
            }
            else if (voice.Owner is RashCrossTraffic.Car crossingCar)
            {
                distance = crossingCar.Distance - playerDistance;
                laneGap = crossingCar.Lane - playerLane;
            }
            else
            {
                voice.Source.Stop();
                voice.Owner = null;
                continue;
            }
            // Separation combines track distance and lane gap: 30 ahead with a lane gap of 4 gives
            // about 30.3. Volume moves toward its target at 2.5 per second and negative dt counts
            // as zero, so horns fade rather than jump.
            float separation = Mathf.Sqrt(distance * distance + laneGap * laneGap);
            float target = RashTrafficHorns.Volume(separation) * 0.85f;
            voice.Source.volume = Mathf.MoveTowards(voice.Source.volume, target, Mathf.Max(0f, dt) * 2.5f);
            // Pan is the lane gap over 14, held within ±0.7 (a gap of 7 gives 0.5), and it moves
            // at 2 per second.
            voice.Source.panStereo = Mathf.MoveTowards(voice.Source.panStereo, Mathf.Clamp(laneGap / 14f, -0.7f, 0.7f), Mathf.Max(0f, dt) * 2f);
        }
    }

    public void Hit(RashWeapon weapon, float volume = 1, float pan = 0)
    {
        // Oil cans make no hit sound. take cycles 0, 1, 2 across calls, so crowbar, club and the
        // fallback each choose among three consecutive sequences. The chain indexes its four-entry
        // table with the already incremented variant.
        if (weapon == RashWeapon.OilCan) return;
        int take = variant++ % 3;
        int sequence = weapon == RashWeapon.CattleProd ? 51 : weapon == RashWeapon.Crowbar ? 97 + take : weapon == RashWeapon.Chain ? new[] { 64, 65, 66, 65 }[variant % 4] : weapon == RashWeapon.Club ? 67 + take : 85 + take;
        Play(sequence, volume, pan);
    }

    public void Person(RashRoadActors.Kind kind)
    {
        // Kinds not listed here play nothing. Only the branches that alternate takes advance the
        // shared variant.
        if (kind == RashRoadActors.Kind.Pedestrian) Play(new[] { 18, 20, 23 }[variant++ % 3]);
        else if (kind == RashRoadActors.Kind.FlagGirl) Play(9 + (variant++ % 3));
        else if (kind == RashRoadActors.Kind.SmallAnimal) Play(37);
        else if (kind == RashRoadActors.Kind.LargeAnimal) Play(variant++ % 2 == 0 ? 30 : 29);
    }

    public void Person(RashRoadActors.Actor actor)
    {
        // A NativeSounds array plays its entries in rotation, and an empty array plays nothing.
        // Without an array, a positive NativeSound plays directly, zero falls back to the sound
        // for the actor's kind, and a negative value stays silent.
        if (actor.NativeSounds != null) { if (actor.NativeSounds.Length > 0) Play(actor.NativeSounds[variant++ % actor.NativeSounds.Length]); }
        else if (actor.NativeSound > 0) Play(actor.NativeSound);
        else if (actor.NativeSound >= 0) Person(actor.Type);
    }
    /// <summary>
    /// Picks one of eight consecutive sequences, starting at 9 for female or 17 for male. For
    /// example, variant 10 with a male voice gives 17 + 2 = 19.
    /// </summary>
    public void RiderVoice(bool female = false, float volume = 0.65f, float pan = 0) { Play((female ? 9 : 17) + variant++ % 8, volume, pan); }
    public void CombatHit(RashWeapon weapon, float pan = 0, bool female = false)
    {
        Hit(weapon, 1, pan);
        // Hit advances variant before the voice does, so the voice take also depends on the weapon
        // chosen.
        RiderVoice(female, 0.65f, pan);
    }

    public void ResetEffects(RashRaceState race)
    {
        // Snapshots the race counters, so Race does not replay falls or bumps that happened before
        // the reset.
        StopActions();
        foreach (AudioSource source in voices) if (source) source.Stop();
        playerFalls = race.PlayerFalls;
        lastFoot = race.FootPosition;
        bumpSeen = race.BumpEventVersion;
        for (int i = 0; i < rivalFalls.Length; i++) rivalFalls[i] = race.Rivals[i].Falls;
    }

    public void StopActions()
    {
        if (skid) skid.Stop();
        if (steps) steps.Stop();
        if (slide) slide.Stop();
        if (siren) siren.Stop();
        // Clearing owners stops UpdateTrafficHorns from adjusting these voices.
        foreach (HornVoice voice in hornVoices) if (voice != null) { voice.Source.Stop(); voice.Owner = null; }
    }

    public void Police(RashPolice police, RashRaceState race, bool paused)
    {
        float distance = Mathf.Abs(police.Rider.Distance - race.PlayerDistance);
        // The siren runs only in an unpaused running race while a chasing, upright policeman is
        // within 180 units. Volume falls linearly to 0 at 180 (90 away gives 0.2), and pan is the
        // lane gap over 12, held within ±0.7.
        bool active = !paused && race.State == RashRaceState.Phase.Running && police.Active && police.Chasing && police.Rider.Down == 0 && distance < 180f;
        siren.volume = 0.4f * Mathf.Clamp01(1f - distance / 180f);
        siren.panStereo = Mathf.Clamp((police.Rider.Lane - race.PlayerLane) / 12f, -0.7f, 0.7f);
        Action(siren, active);
    }

    static void Action(AudioSource source, bool active)
    {
        // Starting only a source that is not already playing keeps looped sounds from restarting
        // every frame.
        if (active) { if (!source.isPlaying) source.Play(); }
        else if (source.isPlaying) source.Stop();
    }

    public void Race(RashRaceState race, bool smoking, bool paused)
    {
        bool running = race.State == RashRaceState.Phase.Running && !paused;
        // Bumps are tracked by version number, so several bumps between calls play one sound.
        // bumpSeen is updated even when not running, so bumps during a pause are skipped rather
        // than queued.
        if (running && race.BumpEventVersion > bumpSeen) Play(70 + (variant++ % 3), 0.45f, race.BumpPan);
        bumpSeen = race.BumpEventVersion;
        // Player falls are sounded whatever the pause state or phase.
        if (race.PlayerFalls > playerFalls) { Play(70 + (variant++ % 3)); RiderVoice(); }
        playerFalls = race.PlayerFalls;
        for (int i = 0; i < rivalFalls.Length; i++)
        {
            // Rival falls are heard only within 65 units. Volume runs from 0.5 at zero distance to
            // 0.05 at 65 (32.5 away gives 0.275), and pan is the lane gap over 8, which PlayClip
            // clamps later.
            if (race.Rivals[i].Falls > rivalFalls[i] && Mathf.Abs(race.Rivals[i].Distance - race.PlayerDistance) < 65f)
            {
                float distance = Mathf.Abs(race.Rivals[i].Distance - race.PlayerDistance);
                float volume = Mathf.Lerp(0.5f, 0.05f, distance / 65f);
                float pan = (race.Rivals[i].Lane - race.PlayerLane) / 8f;
                Play(70 + (variant++ % 3), volume, pan); RiderVoice(RashCombat.FemaleVoice(race.Rivals[i].Name), volume, pan);
            }
            rivalFalls[i] = race.Rivals[i].Falls;
        }
        Action(skid, running && smoking);
        // Footsteps loop only while the player is running on foot and the foot position moved
        // since the previous call.
        Action(steps, running && race.PlayerRecovery == RashRaceState.Recovery.Running && Vector2.Distance(lastFoot, race.FootPosition) > 0.0001f);
        // The slide loop begins 0.35 s into the thrown recovery phase.
        Action(slide, running && race.PlayerRecovery == RashRaceState.Recovery.Thrown && race.RecoveryPhaseTime > 0.35f);
        lastFoot = race.FootPosition;
    }
}
