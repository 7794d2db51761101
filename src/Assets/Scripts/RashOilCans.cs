/*
 * Throw adds a can beside the thrower, and Step advances each can's flight. When a can lands, Step
 * turns it into a slippery obstacle and applies it to the player and to any rival within 1.5 in
 * both distance and lane. Step also drops expired cans. Reset clears the shared list.
 */
using System.Collections.Generic;
using UnityEngine;

/// A weapon thrown sideways into a bounded ring of cans. An arc passes through the road,
/// then leaves a `Slippery` obstacle.
public sealed class RashOilCans
{
    public sealed class Can
    {
        public int Owner;
        public float Distance;
        public float Lane;
        public float Age;
        public float Speed;
        public float Height;
        public bool Landed;
        public RashRoadObstacle Slick;
    }
    public readonly List<Can> Cans = new List<Can>();
    public const int Capacity = 8;
    public const float FlightTime = 0.7f;
    public void Reset() { Cans.Clear(); }
    public Can Throw(int owner, float distance, float lane, float speed, bool left)
    {
        // When the list is full the oldest can, at index 0, is dropped first.
        if (Cans.Count >= Capacity) Cans.RemoveAt(0);
        // Lands one lane to the chosen side, clamped to -17..17, and flies at 80% of the thrower's
        // speed: 50 gives 40, and a negative speed gives 0.
        Can c = new Can { Owner = owner, Distance = distance, Lane = Mathf.Clamp(lane + (left ? -1 : 1), -17, 17), Speed = Mathf.Max(0, speed) * 0.8f, Height = 1.3f };
        Cans.Add(c);
        return c;
    }
    public int Step(float dt, RashRaceState race, RashHazardMotion player, bool playerAirborne = false, float[] rivalAir = null)
    {
        int landings = 0;
        foreach (Can c in Cans)
        {
            float start = c.Age;
            c.Age += Mathf.Max(0, dt);
            if (!c.Landed)
            {
                // Only the flight time that remains moves the can forward: at age 0.6 with dt 0.2
                // it flies 0.1.
                float flown = Mathf.Min(dt, Mathf.Max(0, FlightTime - start));
                c.Distance += c.Speed * flown;
                // At age 0.7 this gives about -0.0006, which is clamped to 0, so the arc meets the
                // road at FlightTime.
                c.Height = Mathf.Max(0, 1.3f + 3 * c.Age - 13.88f / 2 * c.Age * c.Age);
                if (c.Age >= FlightTime)
                {
                    c.Landed = true; c.Height = 0;
                    c.Slick = new RashRoadObstacle
                    {
                        Distance = c.Distance, Lane = c.Lane, Radius = 1.1f,
                        Effect = RashRoadObstacle.EffectKind.Slippery, NativeType = 0, Name = "THROWN OIL"
                    };
                    landings++;
                }
            }
            if (c.Landed)
            {
                // Touch is called on every step while an upright, grounded bike overlaps the
                // slick; rivalAir is indexed like race.Rivals.
                if (!playerAirborne && race.PlayerDown == 0 && Mathf.Abs(race.PlayerDistance - c.Distance) < 1.5f && Mathf.Abs(race.PlayerLane - c.Lane) < 1.5f)
                { player.Touch(c.Slick, race.PlayerLane); }
                for (int ri = 0; ri < race.Rivals.Length; ri++)
                {
                    var r = race.Rivals[ri];
                    if ((rivalAir == null || rivalAir[ri] <= 0) && r.Down == 0 && Mathf.Abs(r.Distance - c.Distance) < 1.5f && Mathf.Abs(r.Lane - c.Lane) < 1.5f) r.Hazards.Touch(c.Slick, r.Lane);
                }
            }
        }
        // A can is dropped once it is older than 25 seconds or more than 200 behind the player.
        Cans.RemoveAll(c => c.Age > 25 || c.Distance < race.PlayerDistance - 200);
        return landings;
    }
}
