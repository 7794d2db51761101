/*
 * Drives gamepad rumble from short pulses. Pulse merges requests, keeping the strongest level per
 * motor and the longest duration, with durations clamped to 0.02–0.35 s. Step is called each
 * frame: it counts the time down and sends the levels to the current pad. Switching pads silences
 * the old one, and a disallowed or removed pad stops everything.
 */
using UnityEngine;
using UnityEngine.InputSystem;


public sealed class RashHaptics
{
    private Gamepad device;
    private float remaining, low, high;

    public bool Active => remaining > 0 && device != null;
    public float Low { get; private set; }
    public float High { get; private set; }

    public void Pulse(float lowMotor, float highMotor, float duration)
    {
        low = Mathf.Max(low, Mathf.Clamp01(lowMotor));
        high = Mathf.Max(high, Mathf.Clamp01(highMotor));
        remaining = Mathf.Max(remaining, Mathf.Clamp(duration, 0.02f, 0.35f));
    }

    public void Step(Gamepad pad, float dt, bool allowed)
    {
        if (device != pad)
        {
            // added is false once the device has been removed, so a detached pad is not addressed.
            if (device != null && device.added) device.SetMotorSpeeds(0, 0);
            device = pad;
        }
        if (!allowed || pad == null || !pad.added)
        {
            Stop();
            return;
        }
        remaining = Mathf.Max(0, remaining - Mathf.Max(0, dt));
        Low = remaining > 0 ? low : 0;
        High = remaining > 0 ? high : 0;
        // If the motor call throws, rumble is stopped and the state cleared.
        try { pad.SetMotorSpeeds(Low, High); }
        catch (System.InvalidOperationException) { Stop(); }
        // Once a pulse runs out, the stored levels are cleared so the next Pulse does not inherit
        // stronger old values.
        if (remaining == 0) low = high = 0;
    }

    public void Stop()
    {
        if (device != null && device.added)
            try { device.SetMotorSpeeds(0, 0); }
            catch (System.InvalidOperationException) { }
        Low = High = low = high = remaining = 0;
    }
}
