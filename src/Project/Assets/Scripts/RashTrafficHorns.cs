/*
 * Chooses traffic and crossing cars to sound horns on, keeping per-car encounter state keyed by
 * the car object. Each Step runs only while the race is running and the player is upright. It
 * considers every live car and keeps the selected, not-yet-honked one with the lowest weighted
 * distance. It then plays that car through the callback, marks it honked and starts the quiet
 * period.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

// Traffic horn routines. Each car/encounter decides once, when it first comes close,
// whether it will horn; a selected car horns at most once per encounter, and each horn
// is followed by a 1.8 or 3.5 second silence.
public sealed class RashTrafficHorns
{
    sealed class Encounter { public bool Entered, Selected, Honked; }
    readonly Dictionary<object, Encounter> encounters = new Dictionary<object, Encounter>();
    readonly Func<float> random;
    float quietUntil;
    /// <summary>
    /// Indexed by traffic family modulo 6; a value of 109 triggers the longer 3.5 s silence.
    /// </summary>
    public static readonly int[] Sequences = { 122, 109, 108, 110, 122, 109 };
    public float HornChance { get; private set; }
    /// <summary>
    /// The random source can be injected, and the chance is clamped to 0–1.
    /// </summary>
    public RashTrafficHorns(float chance = .35f, Func<float> randomValue = null) { HornChance = Mathf.Clamp01(chance); random = randomValue ?? (() => UnityEngine.Random.value); }
    public void Reset() { encounters.Clear(); quietUntil = 0; }
    /// <summary>
    /// Volume is 0.8 within 8 units and 0 beyond 110, with smoothstep in between; e.g. 59 gives
    /// 0.4.
    /// </summary>
    public static float Volume(float distance) => .8f * (1 - Mathf.SmoothStep(0, 1, Mathf.InverseLerp(8, 110, distance)));
    public void Step(RashRaceState race, RashTraffic traffic, RashCrossTraffic crossings, Action<object, int, float, float> play)
    {
        if (race.State != RashRaceState.Phase.Running || race.PlayerDown > 0) return;
        object soundingCar = null; int sound = 0; float score = float.MaxValue, dx = 0, dz = 0;
        for (int i = 0; i < traffic.Cars.Count; i++)
        {
            // A respawned car loses its encounter, so the recycled car decides afresh.
            var car = traffic.Cars[i]; if (car.Respawned) encounters.Remove(car);
            if (!car.Wrecked) Consider(car, car.Distance, car.Lane, RashTrafficCatalog.Family(car.NativeType), race, car.Speed >= 0, ref soundingCar, ref sound, ref score, ref dx, ref dz);
        }
        for (int i = 0; i < crossings.Cars.Count; i++)
        {
            var car = crossings.Cars[i]; if (!car.Active || car.Wrecked) encounters.Remove(car);
            else Consider(car, car.Distance, car.Lane, RashTrafficCatalog.Family(car.NativeType), race, false, ref soundingCar, ref sound, ref score, ref dx, ref dz);
        }
        // If nothing is chosen or the quiet period is still running, no car is marked honked, so
        // it can still honk on a later step.
        if (soundingCar == null || race.Elapsed < quietUntil) return;
        float distance = Mathf.Sqrt(dx * dx + dz * dz);
        play(soundingCar, sound, Volume(distance), Mathf.Clamp(dz / 14f, -.7f, .7f));
        encounters[soundingCar].Honked = true; quietUntil = race.Elapsed + (sound == 109 ? 3.5f : 1.8f);
    }
    void Consider(object car, float distance, float lane, int variant, RashRaceState race, bool sameDirection, ref object nearest, ref int sequence, ref float score, ref float dx, ref float dz)
    {
        Encounter state; if (!encounters.TryGetValue(car, out state)) encounters[car] = state = new Encounter();
        float deltaDistance = distance - race.PlayerDistance, deltaLane = lane - race.PlayerLane;
        // Leaving the 110 × 12 box resets the encounter, so a later approach counts as a new one.
        if (Mathf.Abs(deltaDistance) > 110 || Mathf.Abs(deltaLane) > 12) { state.Entered = state.Selected = state.Honked = false; return; }
        float closest = Mathf.Abs(deltaDistance);
        // For same-direction cars, nearby rivals within 5.5 lanes can also count as the closest
        // thing to the car.
        if (sameDirection) foreach (var rival in race.Rivals) if (rival.Down == 0 && !rival.Finished && Mathf.Abs(rival.Lane - lane) < 5.5f) closest = Mathf.Min(closest, Mathf.Abs(rival.Distance - distance));
        // The decision is deferred until the car is within 14 (same direction) or 78 (oncoming)
        // and within 5.5 laterally.
        if (closest > (sameDirection ? 14 : 78) || Mathf.Abs(deltaLane) > 5.5f) return;
        float chance = sameDirection ? Mathf.Min(HornChance, .25f) : HornChance;
        // The selection is rolled once per encounter; a chance of 1 always selects and a chance of
        // 0 never calls the random source.
        if (!state.Entered) { state.Entered = true; state.Selected = chance >= 1 || chance > 0 && random() < chance; }
        if (!state.Selected || state.Honked) return;
        // The lane gap is weighted as if doubled before squaring, so lateral distance counts more
        // than distance along the road.
        float value = deltaDistance * deltaDistance + deltaLane * deltaLane * 4;
        if (value >= score) return;
        nearest = car; sequence = Sequences[variant % Sequences.Length]; score = value; dx = deltaLane; dz = deltaDistance;
    }
}
