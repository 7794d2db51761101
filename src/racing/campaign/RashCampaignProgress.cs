/*
 * Keeps the best finishing place for each of 5 levels and 7 countries, where 0 means no result,
 * together with a bitmask of level-clear scenes already shown and an adviser grudge value. A
 * country counts as qualified with a best place from 1 to 3, and the country lists for each level
 * come from RashCampaignRules. Version increases on most changes so callers can notice updates.
 * Export and Restore convert the grid to and from a flat 35-entry array, indexed stage * 7 +
 * country.
 */
using System;

// PGS.C keeps seven positions for each of five levels while the machine stays on.
public sealed class RashCampaignProgress
{
    public int Version { get; private set; }
    public int AdviserGrudge { get; private set; }
    public int CompletedScenes { get; private set; }
    /// <summary>
    /// The level is clamped to 1..5 and tests bit level-1: level 3 tests bit 2, value 4.
    /// </summary>
    public bool ClearSceneShown(int level) { return (CompletedScenes & (1 << (Math.Clamp(level, 1, 5) - 1))) != 0; }
    public void MarkClearScene(int level) { CompletedScenes |= 1 << (Math.Clamp(level, 1, 5) - 1); Version++; }
    /// <summary>
    /// Each contact lowers the grudge by one, not below 0, then ORs in the provoked bits; it does
    /// not change Version.
    /// </summary>
    public void RecordAdviserContact(int provoked) { AdviserGrudge = Math.Max(AdviserGrudge - 1, 0) | provoked; }
    static readonly int[] TestOrder = { 0, 1, 2, 3, 4, 6, 5 };
    readonly int[,] best = new int[5, 7];

    public bool Qualified(int level, int country) { return best[Math.Clamp(level - 1, 0, 4), country] > 0 && best[Math.Clamp(level - 1, 0, 4), country] <= 3; }
    public void Record(int level, int country, int place)
    {
        // Places outside 1..16 are ignored, and a stored place is only replaced by a better one.
        if (place < 1 || place > 16) return;
        int stage = Math.Clamp(level - 1, 0, 4);
        if (best[stage, country] == 0 || place < best[stage, country]) { best[stage, country] = place; Version++; }
    }

    public int[] Export()
    {
        int[] values = new int[35];
        for (int stage = 0; stage < 5; stage++)
            for (int country = 0; country < 7; country++)
                values[stage * 7 + country] = best[stage, country];
        return values;
    }
    public void Restore(int[] values, int grudge = 0, int completedScenes = 0)
    {
        for (int stage = 0; stage < 5; stage++)
            for (int country = 0; country < 7; country++)
            {
                // A null or wrongly sized array clears every entry, and out-of-range places become
                // 0.
                int value = values != null && values.Length == 35 ? values[stage * 7 + country] : 0;
                best[stage, country] = value >= 1 && value <= 16 ? value : 0;
            }
        AdviserGrudge = Math.Clamp(grudge, 0, 3);
        // Only the five scene bits are kept.
        CompletedScenes = completedScenes & 31;
        Version++;
    }
    public bool Complete(int level)
    {
        foreach (int country in RashCampaignRules.Get(level).countries) if (!Qualified(level, country)) return false;
        return true;
    }
    public bool WorldTourComplete => Complete(5);
    public static bool Available(int country, int level) { return Array.IndexOf(RashCampaignRules.Get(level).countries, country) >= 0; }
    public int FirstUnqualified(int level) { foreach (int country in RashCampaignRules.Get(level).countries) if (!Qualified(level, country)) return country; return RashCampaignRules.Get(level).countries[0]; }
    public int NextUnqualified(int country, int level)
    {
        int[] countries = RashCampaignRules.Get(level).countries;
        int origin = Array.IndexOf(countries, country);
        for (int offset = 1; offset <= countries.Length; offset++)
        {
            // The scan starts just after the current country and wraps around. An unlisted country
            // has origin -1, so scanning starts at index 0. If every country qualifies, it falls
            // back to the next country in the list.
            int candidate = countries[(Math.Max(origin, -1) + offset) % countries.Length];
            if (!Qualified(level, candidate)) return candidate;
        }
        return Next(country, level);
    }

    public static int Next(int country, int level, int direction = 1)
    {
        int[] countries = RashCampaignRules.Get(level).countries;
        int index = Array.IndexOf(countries, country);
        // An unlisted country maps to the first. Adding the list length before the modulo keeps
        // direction -1 non-negative: index 0 with 7 countries gives 6.
        return index < 0 ? countries[0] : countries[(index + direction + countries.Length) % countries.Length];
    }
    /// <summary>
    /// Steps through TestOrder, which visits 6 before 5. An unknown country gives index -1 + 1 = 0,
    /// so it returns country 0.
    /// </summary>
    public static int Next(int country) { return TestOrder[(Array.IndexOf(TestOrder, country) + 1) % TestOrder.Length]; }
}
