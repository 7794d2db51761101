/*
 * Simulates six traffic cars along the road and tests them for contact. Step advances each car and
 * saves its previous distance. A car that falls 190 behind the player is respawned at least 1000
 * ahead and spaced 280 from the others. HitTime sweeps the player's move against a car's move in
 * relative coordinates, which relies on the PreviousDistance set by Step. PlanAvoidance steers
 * rivals that are closing on a car.
 */
using System.Collections.Generic; using UnityEngine;

// Single-lane native traffic relationships test a 2.54 half-width cutoff. The finite
// rectangle also contributes a 4.63 half-length and integrates movement, not only
// endpoints, so fast movement cannot tunnel through a car.
public sealed class RashTraffic {
    /// <summary>
    /// FacingSpeed reports the pre-crash speed for wrecked cars, which Step no longer moves.
    /// </summary>
    public sealed class Car { public float Distance, PreviousDistance, Lane, Speed, PreCrashSpeed; public bool Respawned, Wrecked; public int NativeType; public float FacingSpeed => Wrecked ? PreCrashSpeed : Speed; }
    public readonly List<Car> Cars = new List<Car>();
    public const float VehicleScale = .95f;
    public const float VehicleWidth = 4.18f, VehicleLength = 8.36f, PlayerRadius = .45f;
    bool leftTraffic; int country, typeSequence;
    public RashTraffic() { for (int i = 0; i < 6; i++) Cars.Add(new Car()); Reset(); }
    public void SetCountry(int index) { country = index; leftTraffic = RashCountryCatalog.Get(index).leftTraffic; Reset(); }
    public void Reset() {
        typeSequence = country * 3 + 6;
        for (int i = 0; i < Cars.Count; i++) {
            var car = Cars[i];
            car.NativeType = i % 16;
            // Cars start at 230, 530, 830 and so on; even indices drive at +3.515625 lane with
            // speeds 16, 20, 18, and odd ones at the opposite lane with -23, -21, -25.
            car.Distance = car.PreviousDistance = 230 + i * 300;
            car.Lane = i % 2 == 0 ? 3.515625f : -3.515625f;
            car.Speed = i % 2 == 0 ? 16 + (i % 3) * 2 : -21 - (i % 3) * 2;
            car.Lane *= leftTraffic ? -1 : 1;
            car.Respawned = car.Wrecked = false;
        }
    }
    public void Step(float dt, float playerDistance) {
        foreach (var car in Cars) {
            car.PreviousDistance = car.Distance;
            car.Distance += car.Wrecked ? 0 : car.Speed * dt; car.Respawned = false;
            // Keep respawns ahead even when the player is climbing or stationary. Reusing
            // the native player-relative distance from recycled traffic created a chase pack.
            if (car.Distance < playerDistance - 190)
            {
                // The base respawn point is 1000 ahead of the player plus 150 per car index.
                float replacement = playerDistance + 1000f + Cars.IndexOf(car) * 150;
                for (int attempt = 0; attempt < Cars.Count; attempt++)  // bounded scan
                {
                    bool clear = true;
                    // A candidate within 280 of another car is pushed to 280 past that car and the
                    // scan repeats; after Cars.Count attempts the latest value is kept.
                    foreach (var other in Cars) if (other != car && Mathf.Abs(replacement - other.Distance) < 280) { replacement = other.Distance + 280; clear = false; break; }
                    if (clear) break;
                }
                car.Distance = replacement;
                // Because 7 is odd, any 16 consecutive sequence values map to all 16 types; e.g.
                // sequence 6 gives 42 & 15 = 10.
                car.NativeType = (typeSequence++ * 7) & 15;
                // Setting PreviousDistance equal to the new distance stops a sweep from the old
                // spot, and the speed follows the same index pattern as Reset.
                car.PreviousDistance = car.Distance; car.Respawned = true; car.Wrecked = false; car.Speed = Cars.IndexOf(car) % 2 == 0 ? 16 + Cars.IndexOf(car) % 3 * 2 : -21 - Cars.IndexOf(car) % 3 * 2;
            }
        }
    }
    public static bool Hits(Car car, float oldDistance, float oldLane, float distance, float lane) => HitTime(car, oldDistance, oldLane, distance, lane, out _);
    public static bool HitTime(Car car, float oldDistance, float oldLane, float distance, float lane, out float contact)
    {
        contact = 0;
        if (car.Respawned) return false;
        // The car's lane is treated as fixed, so rx is only the player's lateral move, while ra is
        // the change in along-road separation.
        float dx = oldLane - car.Lane, da = oldDistance - car.PreviousDistance;  // player minus traffic
        float rx = lane - oldLane, ra = distance - car.Distance - da;
        float enter = 0, exit = 1;
        // Each axis narrows the [0,1] step interval with half-extents of 2.54 and 4.63; e.g. da =
        // -10 and ra = 10 give an entry at 0.537, returned as contact.
        bool hit = Clip(dx, rx, VehicleWidth * .5f + PlayerRadius, ref enter, ref exit) && Clip(da, ra, VehicleLength * .5f + PlayerRadius, ref enter, ref exit);
        contact = enter;
        return hit;
    }
    static bool Clip(float start, float delta, float extent, ref float enter, ref float exit)
    {
        // When there is almost no motion on an axis, it overlaps only if the start already lies
        // within the extent, and the interval is left unchanged.
        if (Mathf.Abs(delta) < .00001f) return Mathf.Abs(start) <= extent;
        float a = (-extent - start) / delta, b = (extent - start) / delta;
        enter = Mathf.Max(enter, Mathf.Min(a, b)); exit = Mathf.Min(exit, Mathf.Max(a, b));
        return enter <= exit;
    }
    // Rivals closing on a car in their lane steer back towards the centre.
    public void PlanAvoidance(RashRaceState race)
    {
        foreach (var rival in race.Rivals)
        {
            // Rivals that are down, stunned, finished or recovering from a shove are not
            // redirected.
            if (rival.Down > 0 || rival.Stun > 0 || rival.Finished || rival.ShoveRecovery > 0) continue;
            foreach (var car in Cars)
            {
                float gap = car.Distance - rival.Distance, closing = rival.Speed - car.Speed;  // preserve traffic sign
                // The look-ahead is the larger of 25 and two seconds of closing; e.g. closing at
                // 20 checks 40 ahead. Oncoming cars with negative speed close faster.
                if (closing > 0 && gap > 0 && gap < Mathf.Max(25, closing * 2) && (Mathf.Abs(rival.Lane - car.Lane) < 2.94f || Mathf.Abs(rival.TargetLane - car.Lane) < 2.94f)) { rival.TargetLane = 0; rival.DecisionTime = Mathf.Max(rival.DecisionTime, .2f); }
            }
        }
    }
}
