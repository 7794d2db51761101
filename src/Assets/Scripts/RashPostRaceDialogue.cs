/*
 * Lazily loads the dialogue library once from a JSON resource, maps the country name to its
 * catalog index, then returns a random entry that matches level, country and outcome.
 */
using System;
using UnityEngine;

// Picks a random post-race comment for a country, outcome and level.
public static class RashPostRaceDialogue
{
    private static Library library;
    public static Comment Select(string country, string outcome, int level = 1, int adviserGrudge = 0)
    {
        if (library == null)
            library = JsonUtility.FromJson<Library>(Resources.Load<TextAsset>("RoadRash3/Dialogue/comments").text);
        // Unmatched names fall back to index 0; if several match, the last one wins.
        int index = 0;
        for (int i = 0; i < 7; i++)
            if (string.Equals(RashCountryCatalog.Get(i).name, country, StringComparison.OrdinalIgnoreCase)) index = i;
        var pool = Array.FindAll(library.entries, c => c.level == level && c.country == index && c.outcome == outcome);
        // Returns null when no entry matches.
        if (pool.Length == 0) return null;
        var selected = pool[UnityEngine.Random.Range(0, pool.Length)];
        // With a grudge, this portrait is swapped for the first hostile_adviser entry at the same
        // level and country, which can be null.
        if (adviserGrudge > 0 && selected.portrait == "portrait_1dc146")
            return Array.Find(library.entries, c => c.level == level && c.country == index && c.outcome == "hostile_adviser");
        return selected;
    }

    [Serializable] private class Library { public Comment[] entries; }
    [Serializable] public class Comment
    {
        public int level, country, choice, table, message;
        public string outcome, portrait, name;
        public string[] lines;
    }
}
