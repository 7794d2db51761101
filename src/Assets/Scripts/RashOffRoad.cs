using UnityEngine;

/// Once off-road, a bike decelerates towards the stored speed floor.
public static class RashOffRoad
{
    public const float SpeedFloor = 34.761906f;
    public const float Deceleration = 18.75f;
    public static float Step(float speed, float dt)
    {
        // Speeds at or below the floor, and NaN, pass through unchanged. Negative dt counts as
        // zero. E.g. 40 with dt 0.1 gives 38.125.
        return !(speed > SpeedFloor) ? speed : Mathf.MoveTowards(speed, SpeedFloor, Mathf.Max(0f, dt) * Deceleration);
    }
}
