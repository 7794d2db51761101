/*
 * Encode serialises a Snapshot to JSON and wraps it in an envelope with a base64 SHA-256 digest of
 * that text. Decode reverses this and returns false with value null if the envelope, version or
 * digest does not match, parsing throws ArgumentException, or a field is out of range.
 */
using System;
using System.Text;
using UnityEngine;

public static class RashSaveGame
{
    [Serializable] public sealed class Snapshot
    {
        public int version = 1;
        public int level = 1;
        public int country;
        public int weapon;
        public RashGarage.SaveData garage;
        public RashPlayerProfile player;
        public int[] qualifications;
        public int adviserGrudge;
        public int completedScenes;
    }
    [Serializable] private sealed class Envelope
    {
        public int version;
        public string payload;
        public string sha256;
    }
    public const string Key = "RASH_MANUAL_SAVE_V1";
    private static string Digest(string value)
    {
        // Hashes the UTF-8 bytes of the exact payload text, so any change to it changes the
        // digest.
        using (var h = System.Security.Cryptography.SHA256.Create()) return Convert.ToBase64String(h.ComputeHash(Encoding.UTF8.GetBytes(value)));
    }
    public static string Encode(Snapshot value)
    {
        string payload = JsonUtility.ToJson(value);
        return JsonUtility.ToJson(new Envelope { version = 1, payload = payload, sha256 = Digest(payload) });
    }
    public static bool Decode(string json, out Snapshot value)
    {
        value = null;
        try
        {
            var e = JsonUtility.FromJson<Envelope>(json);
            // The stored digest is compared with one recomputed from the stored payload before the
            // payload is parsed.
            if (e == null || e.version != 1 || string.IsNullOrEmpty(e.payload) || e.sha256 != Digest(e.payload)) return false;
            value = JsonUtility.FromJson<Snapshot>(e.payload);
        }
        catch (ArgumentException) { return false; }
        // Accepts bike 0..14, upgrades 0..15, country 0..6, level 1..5 and weapon below
        // RashCombat.WeaponCount.
        if (value == null || value.version != 1 || value.garage == null || value.garage.version != 1
            || value.garage.cash < 0 || value.garage.cash > RashGarage.MaxCash || value.garage.bike < 0 || value.garage.bike > 14
            || value.garage.upgrades < 0 || value.garage.upgrades > 15 || value.player == null
            || value.country < 0 || value.country > 6 || value.level < 1 || value.level > 5 || value.weapon < 0 || value.weapon >= RashCombat.WeaponCount) { value = null; return false; }
        // The player profile is normalised rather than rejected.
        value.player.Validate();
        return true;
    }
}
