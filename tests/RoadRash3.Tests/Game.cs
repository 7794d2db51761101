using System;
using System.IO;
using System.Reflection;
using UnityEngine;

// Boots the game as the player does (PlayerHost), feeds input lines, and reads RashPrototype's state.
sealed class Game : IDisposable {
    public readonly RashPrototype Prototype; public readonly string Prefs = Path.GetTempFileName();
    public Game(RashSaveGame.Snapshot save = null) {
        // GetTempFileName creates an empty file. Deleting it makes Boot start with no prefs file
        // rather than an empty one.
        File.Delete(Prefs); Prototype = PlayerHost.Boot(Prefs);
        // Written after Boot, so it goes into the prefs Boot has just opened.
        if (save != null) PlayerPrefs.SetString(RashSaveGame.Key, RashSaveGame.Encode(save));
    }
    // Runs frames up to `seconds` from boot, feeding the lines ("<t> key tap Return", ...) on the way.
    public Game Run(double seconds, params string[] lines) { PlayerHost.Run(PlayerHost.Script(lines), seconds); return this; }
    // Runs frames until `done` or `seconds` from boot. Riding holds gas and keeps to the centre line with the arrows, as a player watching the road would.
    public Game Until(double seconds, Func<bool> done, bool ride = false) {
        if (ride) InputFeed.Key(KeyCode.S, true);
        // Left is held only while lane > .3 and right only while lane < -.3, so the rider does not
        // oscillate inside that band.
        for (float lane; Now < seconds && EngineLoop.QuitCode == null && !done(); EngineLoop.Frame()) if (ride) { lane = Get<float>("lane"); InputFeed.Key(KeyCode.LeftArrow, lane > .3f); InputFeed.Key(KeyCode.RightArrow, lane < -.3f); }
        // Releases every key this ride held, so the next Run or Until does not start with gas or
        // steering still down.
        if (ride) { InputFeed.Key(KeyCode.S, false); InputFeed.Key(KeyCode.LeftArrow, false); InputFeed.Key(KeyCode.RightArrow, false); }
        return this;
    }
    public Game Ride(double seconds, Func<bool> done = null) => Until(seconds, done ?? (() => false), true);
    // Stands a traffic car a few lengths ahead in the player's lane.
    public Game CarAhead() {
        // PreviousDistance is moved together with Distance, and Speed 0 keeps the car standing
        // where it was put.
        var car = Get<RashTraffic>("traffic").Cars[0]; car.Distance = car.PreviousDistance = Race.PlayerDistance + 30; car.Lane = Get<float>("lane"); car.Speed = 0; return this;
    }
    // Starts the game again on this game's prefs and chooses CONTINUE.
    public Game Restart() { var next = new Game(); File.Copy(Prefs, next.Prefs, true); PlayerPrefs.Load(); return next.Run(6, "5.2 key tap DownArrow", "5.5 key tap Return"); }
    public void Dispose() => File.Delete(Prefs);
    /// <summary>
    /// Simulated time: frames run times the fixed frame time, not wall-clock time.
    /// </summary>
    public double Now => Time.frameCount * (double)EngineLoop.FrameTime;
    /// <summary>
    /// Invariant culture keeps the decimal point as '.', matching the "&lt;t&gt;" the scripts use.
    /// </summary>
    public string At(double offset, string line) => (Now + offset).ToString(System.Globalization.CultureInfo.InvariantCulture) + " " + line;
    /// <summary>
    /// Reads a private instance field by name. A renamed field makes GetField return null, and this
    /// throws.
    /// </summary>
    public T Get<T>(string name) => (T)typeof(RashPrototype).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Prototype);
    public string Screen => Get<object>("screen").ToString();
    public RashRaceState Race => Get<RashRaceState>("race");
    public RashGarage Garage => Get<RashGarage>("garage");
    // New game, RACE, the track's first country: the countdown starts.
    public Game StartRace() => Run(6.5, "5.2 key tap Return", "5.6 key tap Return", "6.0 key tap Return");
    public static RashSaveGame.Snapshot Save(int level = 1, int country = 0, int cash = 1000, int bike = 0, int[] qualifications = null) =>
        new RashSaveGame.Snapshot { level = level, country = country, garage = new RashGarage.SaveData { cash = cash, bike = bike }, player = new RashPlayerProfile(), qualifications = qualifications };
}
