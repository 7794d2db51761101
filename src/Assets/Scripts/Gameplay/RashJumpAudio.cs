using System;

/// <summary>
/// Plays a rider line only when the wheels leave or rejoin the track.
/// </summary>
public sealed class RashJumpAudio
{
    private bool airborne;

    public void Reset() => airborne = false;

    public void Step(bool now, bool riding, Action<bool> play)
    {
        if (!riding)
        {
            // Clearing this while not riding means an airborne first frame after remounting plays
            // the takeoff line.
            airborne = false;
            return;
        }
        // play(true) means landing and play(false) means leaving the track.
        if (now != airborne) play(!now);
        airborne = now;
    }
}
