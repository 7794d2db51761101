/*
 * Animates a riderless bike for 1.3 s after Begin. Step advances its age and returns a position
 * that weaves sideways while travelling forward. Roll blends a growing wobble into a 75-degree
 * fall over the last 0.3 s.
 */
using UnityEngine;

// FORCEBK.C keeps a separately-animated bike after its rider leaves.
public sealed class RashCoastingBike
{
    public const float Duration = 1.3f;
    public bool Active => speed > 0f && age < Duration;
    public bool Started => speed > 0f;

    Vector2 origin;
    float speed, age;
    public float Fall => Mathf.InverseLerp(1f, Duration, age);

    public float Roll
    {
        get
        {
            if (!Started) return 0f;
            float wheelie = Mathf.Sin(age * 18f) * Mathf.Lerp(3f, 22f, age / Duration);
            return Mathf.Lerp(wheelie, 75f, Fall);
        }
    }
    public void Reset() { speed = age = 0f; }
    public void Begin(Vector2 position, float ridingSpeed)
    {
        origin = position;
        // A speed of 1 or less leaves the bike inactive. Otherwise 40 becomes 40 * 1.35 + 16 = 70,
        // capped at 120.
        speed = ridingSpeed > 1f ? Mathf.Min(120f, ridingSpeed * 1.35f + 16f) : 0f;
        age = 0;
    }

    float Travel(float time)
    {
        // Full speed for the first 0.35 s, then decelerating; travel stops growing after 1 s.
        float seconds = Mathf.Min(1f, time);
        if (seconds <= 0.35f) return speed * seconds;
        float after = seconds - 0.35f;
        return speed * (0.35f + after - after * after / Duration);
    }
    public Vector2 Step(float dt)
    {
        age = Mathf.Min(Duration, age + Mathf.Max(0, dt));
        float fall = age / Duration;
        return origin + new Vector2(Mathf.Sin(age * 9f) * 0.24f * Mathf.Sin(fall * Mathf.PI), Travel(age));
    }
}
