// Stand-in for the Unity player (not a Unity API): boots the scene in code, feeds an input script and runs frames.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

public static class PlayerHost
{
    // One line of an input script: applied before the first frame whose time is at or after Time; Then (a tap's release) one frame later.
    public sealed class Cue { public double Time; public string Line; public Action Apply, Then; }

    public static int Errors { get; private set; }

    public static RashPrototype Boot(string prefsFile)
    {
        CultureInfo.DefaultThreadCurrentCulture = CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        EngineLoop.Reset();
        PlayerPrefs.FilePath = prefsFile ?? "prefs.json"; PlayerPrefs.Load();
        Errors = 0;
        Application.logMessageReceived += (text, stack, type) => { if (type == LogType.Error || type == LogType.Exception || type == LogType.Assert) Errors++; };
        var game = typeof(RashPrototype).Assembly;
        EngineLoop.RunInitializers(game, RuntimeInitializeLoadType.BeforeSceneLoad);
        RashPrototype boot = new GameObject("RashPrototype").AddComponent<RashPrototype>();
        EngineLoop.RunInitializers(game, RuntimeInitializeLoadType.AfterSceneLoad);
        return boot;
    }

    // <t> key down|up|tap <KeyCode> | <t> pad [tap] <control> [x [y]] | <t> pad remove | <t> joy [tap] <control> [x [y]] | <t> click <x> <y> | <t> quit
    public static List<Cue> Script(IEnumerable<string> lines)
    {
        var cues = new List<Cue>(); int number = 0;
        foreach (string raw in lines)
        {
            number++;
            string line = raw.Split('#')[0].Trim();
            if (line.Length == 0) continue;
            string[] w = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            float F(int i, float fallback) => w.Length > i ? float.Parse(w[i], CultureInfo.InvariantCulture) : fallback;
            try
            {
                var cue = new Cue { Time = double.Parse(w[0], CultureInfo.InvariantCulture), Line = line };
                switch (w[1])
                {
                    case "key":
                        var key = Enum.Parse<KeyCode>(w[3], true);
                        if (w[2] != "down" && w[2] != "up" && w[2] != "tap") throw new FormatException("key down|up|tap");
                        cue.Apply = () => InputFeed.Key(key, w[2] != "up");
                        if (w[2] == "tap") cue.Then = () => InputFeed.Key(key, false);
                        break;
                    case "pad" when w[2] == "remove": cue.Apply = InputFeed.PadRemove; break;
                    case "pad": case "joy":
                        Action<string, float, float> device = w[1] == "pad" ? InputFeed.Pad : InputFeed.Joystick;
                        if (w[2] == "tap") { string c = w[3]; cue.Apply = () => device(c, 1, 0); cue.Then = () => device(c, 0, 0); }
                        else { string c = w[2]; float x = F(3, 1), y = F(4, 0); cue.Apply = () => device(c, x, y); }
                        break;
                    case "click":
                        float cx = F(2, 0), cy = F(3, 0);
                        cue.Apply = () => InputFeed.Mouse(0, true, cx, cy); cue.Then = () => InputFeed.Mouse(0, false, cx, cy);
                        break;
                    case "quit": cue.Apply = () => Application.Quit(0); break;
                    default: throw new FormatException("unknown event '" + w[1] + "'");
                }
                cues.Add(cue);
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is IndexOutOfRangeException) { throw new FormatException("input line " + number + ": " + raw + " (" + e.Message + ")", e); }
        }
        return cues;
    }

    // Runs frames until Application.Quit, until `seconds`, or (without it) 3 s after the last cue; saves PlayerPrefs; returns the exit code.
    public static int Run(IList<Cue> script, double? seconds = null)
    {
        var cues = script.OrderBy(c => c.Time).ToList();
        double end = seconds ?? (cues.Count > 0 ? cues[^1].Time : 0) + 3;
        var later = new List<Action>(); int next = 0;
        while (EngineLoop.QuitCode == null)
        {
            double t = (Time.frameCount + 1) * (double)EngineLoop.FrameTime;
            if (t > end + 1e-9) break;
            foreach (Action a in later) a();
            later.Clear();
            for (; next < cues.Count && cues[next].Time <= t + 1e-9; next++) { cues[next].Apply(); if (cues[next].Then != null) later.Add(cues[next].Then); }
            if (EngineLoop.QuitCode != null) break;
            EngineLoop.Frame();
        }
        PlayerPrefs.Save();
        return EngineLoop.QuitCode ?? 0;
    }
}
