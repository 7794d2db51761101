/*
 * Detects a double tap of gas and spends nitro charges on 5-second boosts. Step runs each frame: a
 * press while gas is held, within 0.3 s of the previous press, starts a boost. Started is true
 * only on the frame a boost begins. Braking or not riding cancels any boost and forgets the
 * pending tap.
 */
using UnityEngine;


public sealed class RashNitro
{
    /// <summary>
    /// -100 ensures the first press can never count as the second half of a double tap.
    /// </summary>
    private float lastTap = -100, clock;

    public int Charges { get; private set; }
    public float Remaining { get; private set; }
    public bool Started { get; private set; }

    public void Reset(int charges)
    {
        Charges = charges;
        Remaining = clock = 0;
        lastTap = -100;
        Started = false;
    }

    public void Step(float dt, bool pressed, bool gas, bool brake, bool riding)
    {
        clock += Mathf.Max(0, dt);
        Started = false;
        Remaining = Mathf.Max(0, Remaining - dt);
        if (!riding || brake) { Remaining = 0; lastTap = -100; return; }
        // Presses during a running boost are ignored and do not arm a new tap.
        if (!pressed || !gas || Remaining > 0) return;
        if (clock - lastTap <= 0.3f && Charges > 0)
        {
            Charges--;
            Remaining = 5f;
            Started = true;
            // Clearing lastTap means a third quick press cannot chain into another boost.
            lastTap = -100;
        }
        else lastTap = clock;
    }
}
