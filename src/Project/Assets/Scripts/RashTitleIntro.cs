using UnityEngine;
using System;

// Common native Intro-Anim renderer: 12 frames per second, repeating from frame 68
// once the sequence has been shown. The action effects cue is scheduled on the audio
// clock, and that clock drives which frame is displayed.
public sealed class RashTitleIntro : MonoBehaviour {
    Texture2D[] frames;
    AudioSource effects;
    float elapsed;
    float scheduledCursor;
    double clockOrigin;
    bool paused, running;
    public const float MenuTime = 4.95f;
    public bool MenuReady => elapsed >= MenuTime;
    public int FrameIndex => frames != null && frames.Length > 0 ? elapsed * 12 >= frames.Length ? 68 + (((int)(elapsed * 12) - frames.Length) % (frames.Length - 68)) : (int)(elapsed * 12) : 0;
    public Texture2D CurrentFrame => frames != null && frames.Length > 0 ? frames[FrameIndex] : null;
    public void Begin() {
        if (frames == null) {
            frames = Resources.LoadAll<Texture2D>("RoadRash3/Menus/Intro");
            Array.Sort(frames, (a, b) => string.CompareOrdinal(a.name, b.name));
        }
        if (!effects) {
            effects = new GameObject("Title action effects").AddComponent<AudioSource>();
            effects.transform.SetParent(transform, false); effects.playOnAwake = false; effects.spatialBlend = 0; effects.volume = .75f;
            effects.clip = Resources.Load<AudioClip>("RoadRash3/Menus/Intro/effects");
        }
        if (effects.clip) effects.clip.LoadAudioData();
        elapsed = 0; paused = false; running = true;
        // A short future start avoids Unity missing the very first scheduled sample when the
        // intro is created directly from a click/update boundary.
        ScheduleFromCursor();
    }
    void ScheduleFromCursor() {
        bool hasTail = effects && effects.clip && elapsed < effects.clip.length;
        // AudioSource.time rounds the PCM16 cue down to 43 ms chunks. timeSamples is the
        // locally decoded equivalent and preserves the required one-frame alignment.
        double start = AudioSettings.dspTime + (hasTail ? .1 : 0);
        scheduledCursor = elapsed; clockOrigin = start - elapsed;
        if (hasTail) { effects.Stop(); effects.timeSamples = Math.Min(effects.clip.samples - 1, (int)(elapsed * effects.clip.frequency)); effects.PlayScheduled(start); }
    }
    public void Step(float dt) {
        // The visual clock is the audio DSP clock, independent of framerate.
        // AudioSource.time is chunk-rounded, so AudioSettings.dspTime is used instead.
        if (running && !paused) elapsed = Mathf.Max(scheduledCursor, (float)Math.Max(0, AudioSettings.dspTime - clockOrigin));
    }
    public void Skip() { elapsed = Mathf.Max(elapsed, 6); scheduledCursor = elapsed; clockOrigin = AudioSettings.dspTime - elapsed; if (effects) effects.Stop(); }
    public void Stop() { running = false; if (effects) effects.Stop(); }
    public void SetPaused(bool value) {
        if (paused == value) return;
        if (value) { Step(0); paused = true; if (effects) effects.Stop(); } // freeze at the exact visible frame
        else { paused = false; if (running) ScheduleFromCursor(); } // realign the action cue
    }
    void OnDisable() => Stop();
}
