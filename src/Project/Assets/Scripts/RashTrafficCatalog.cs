/*
 * Lazily parses the vehicle rules JSON from Resources on first access and caches it, then serves a
 * traffic family for types clamped to 0–15 and a country palette for indices clamped to 0–6.
 */
using System;
using UnityEngine;

public static class RashTrafficCatalog {
    [Serializable] sealed class Rules { public int[] nativeTypeToFamily; public CountryPalette[] countries; }
    static Rules data;
    static Rules Data => data ?? (data = JsonUtility.FromJson<Rules>(Resources.Load<TextAsset>("RoadRash3/Vehicles/native_stage_rules").text));
    public static int Family(int nativeType) => Data.nativeTypeToFamily[Mathf.Clamp(nativeType, 0, 15)];
    public static CountryPalette Country(int index) => Data.countries[Mathf.Clamp(index, 0, 6)];
    [Serializable] public sealed class CountryPalette { public string key, assetRoot; public bool leftTraffic; }
}
