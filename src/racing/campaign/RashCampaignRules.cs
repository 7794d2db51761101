/*
 * Loads campaign tables from a JSON resource on first use and answers lookups on them: stage
 * definitions per level, engine curves per performance id, and weapon codes. Rider pace and
 * acceleration at higher levels are expressed as ratios against the level-1 rider in the same
 * slot. Both ratios are derived from the engine curves.
 */
using System;
using UnityEngine;

// The unedited CONTROL, ECYCLE, STARTING and ORDER arrays are copied to JSON.
public static class RashCampaignRules
{
    [Serializable] private sealed class Library { public Stage[] levels; public Engine[] engines; }
    [Serializable] public sealed class Stage { public int level; public int[] countries; public Rider police; public Rider[] riders; }
    [Serializable] public sealed class Engine { public int id; public int[] front, behind; }
    [Serializable] public sealed class Rider { public string name; public int performance, weapon, tier, behavior, voice, benchmark, address; }

    static Library data;
    static Library Data => data ?? (data = JsonUtility.FromJson<Library>(Resources.Load<TextAsset>("RoadRash3/Campaign/rules").text));
    /// <summary>
    /// Levels are clamped to 1..5 and engine ids to 1..19, so out-of-range values reuse the nearest
    /// entry.
    /// </summary>
    public static Stage Get(int level) { return Data.levels[Mathf.Clamp(level - 1, 0, 4)]; }
    public static Engine Performance(int id) { return Data.engines[Mathf.Clamp(id - 1, 0, 18)]; }
    public static float Top(int id, bool behind = false)
    {
        Engine profile = Performance(id);
        int[] curve = behind ? profile.behind : profile.front;
        // curve[0] bounds the thresholds that GearAcceleration walks from index 7. Top reads the
        // entry at 7 + curve[0] and scales it by 58/12100, the inverse of the speed conversion
        // used there.
        return curve[7 + curve[0]] * 58f / 12100f;
    }
    public static RashWeapon Weapon(int id) { switch (id) { case 7: return RashWeapon.CattleProd; case 5: case 3: return RashWeapon.Crowbar; case 2: return RashWeapon.Chain; case 1: return RashWeapon.Club; case 6: return RashWeapon.OilCan; default: return RashWeapon.None; } }
    static Rider[] levelOneGrid;
    public static Rider ForSlot(int level, int slot)
    {
        Rider[] lineup = Get(level).riders;
        if (level == 1)
        {
            // The level-1 grid is built once, placing each rider whose name matches
            // RashCombat.Names at that name's index. A slot with no match falls back to the lineup
            // entry at the same index.
            if (levelOneGrid == null)
            {
                levelOneGrid = new Rider[14];
                for (int identity = 0; identity < levelOneGrid.Length; identity++)
                    foreach (Rider candidate in lineup) if (candidate.name == RashCombat.Names[identity]) { levelOneGrid[identity] = candidate; break; }
            }
            return levelOneGrid[slot] ?? lineup[slot];
        }
        return lineup[slot];
    }

    // RIDERDAT moves the BIKE19.EXE pointer between performance tables; it is
    // handling, not equipment, and survives a policeman knocking them down.
    // Compare each field rider with a Level 1 rider occupying the same slot.
    public static float PaceRatio(int level, int slot)
    {
        // Level 1 and below are the baseline, so the ratio is 1.
        if (level <= 1) return 1f;
        int baseline = ForSlot(1, slot).performance;
        return Top(ForSlot(level, slot).performance) / Top(baseline);
    }

    public static float AccelerationRatio(int level, int slot, float speed)
    {
        if (level <= 1) return 1f;
        return GearAcceleration(ForSlot(level, slot).performance, speed) / GearAcceleration(ForSlot(1, slot).performance, speed);
    }
    static float GearAcceleration(int performance, float speed)
    {
        int[] profile = Performance(performance).front;
        float ecycleSpeed = speed * 12100f / 58f;
        // Converts speed to curve units and counts the thresholds passed: past two thresholds, the
        // result reads profile[3]. The result is at least 1, so AccelerationRatio never divides by
        // zero.
        int gear = 0;
        while (gear < profile[0] && ecycleSpeed >= profile[7 + gear]) gear++;
        return Mathf.Max(1, profile[1 + gear]);
    }
}
