/*
 * Holds the profile and its lifetime stats and stores them as JSON in PlayerPrefs under AutoKey.
 * Read falls back to a default profile when persist is false, the key is absent or parsing throws
 * ArgumentException. Both Read and Save pass through Validate, which cleans the name and clamps
 * the colours and stats.
 */
using System;
using UnityEngine;

/// Cumulative lifetime records kept in the player profile.
[Serializable] public sealed class RashLifetimeStats
{
    public double milesDriven;
    public int racesCompleted, hitsLanded, hitsReceived, wrecks, busted;
    public void Validate()
    {
        // NaN and infinity are reset first, since Math.Max would pass NaN through.
        if (double.IsNaN(milesDriven) || double.IsInfinity(milesDriven)) milesDriven = 0;
        milesDriven = Math.Max(0, milesDriven);
        racesCompleted = Math.Max(0, racesCompleted);
        hitsLanded = Math.Max(0, hitsLanded);
        hitsReceived = Math.Max(0, hitsReceived);
        wrecks = Math.Max(0, wrecks);
        busted = Math.Max(0, busted);
    }
}

/// Player profile with a ten-character editable name, colours, vibration and lifetime stats.
[Serializable] public sealed class RashPlayerProfile
{
    public string name = "PLAYER A";
    public int riderColor;
    public int bikeColor;
    public bool vibrationDisabled;
    public RashLifetimeStats stats = new RashLifetimeStats();
    public const string AutoKey = "RASH_PLAYER_V1";
    public const string NameCharacters = " ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789-.!?+";
    public static string CleanName(string value)
    {
        string result = "";
        string text = (value ?? "").ToUpperInvariant();
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            // Characters outside the set are dropped and only the first ten kept: "joe smith!!"
            // becomes "JOE SMITH!".
            if (NameCharacters.IndexOf(c) >= 0 && result.Length < 10) result += c;
        }
        // A blank result falls back to the default name; TrimEnd removes the padding added while
        // editing.
        return string.IsNullOrWhiteSpace(result) ? "PLAYER A" : result.TrimEnd();
    }
    public void Validate()
    {
        name = CleanName(name);
        // 0..6 matches the seven entries in RashOptions.Colors.
        riderColor = Mathf.Clamp(riderColor, 0, 6); bikeColor = Mathf.Clamp(bikeColor, 0, 6);
        if (stats == null) stats = new RashLifetimeStats();
        stats.Validate();
    }
    public static RashPlayerProfile Read(bool persist)
    {
        RashPlayerProfile p = null;
        try
        {
            // With persist false, stored data is ignored and the defaults are used.
            if (persist && PlayerPrefs.HasKey(AutoKey)) p = JsonUtility.FromJson<RashPlayerProfile>(PlayerPrefs.GetString(AutoKey));
        }
        catch (ArgumentException) { }
        p = p ?? new RashPlayerProfile();
        p.Validate();
        return p;
    }
    public void Save(bool persist)
    {
        Validate();
        if (persist)
        {
            PlayerPrefs.SetString(AutoKey, JsonUtility.ToJson(this));
            PlayerPrefs.Save();
        }
    }
}
