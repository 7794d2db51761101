/*
 * Get parses the actors JSON resource into a static cache on its first call. It then finds the
 * country by exact name and the model by id, and returns null when either one is missing.
 */
using System;
using UnityEngine;

/// Actor model records per country, loaded from the expansion actors resource.
public static class RashNativeActors
{
    [Serializable] private sealed class Library { public Country[] countries; }
    [Serializable] private sealed class Country { public string country; public Model[] models; }
    [Serializable] public sealed class Model { public int id; public bool hitVerified; public string hitRoot; }
    private static Library data;

    public static Model Get(string country, int id)
    {
        if (data == null) data = JsonUtility.FromJson<Library>(Resources.Load<TextAsset>("RoadRash3/Expansion/actors").text);
        var c = Array.Find(data.countries, v => v.country == country);
        return c == null ? null : Array.Find(c.models, m => m.id == id);
    }
}
