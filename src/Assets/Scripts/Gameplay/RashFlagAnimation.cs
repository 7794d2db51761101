/*
 * Animates a flag sprite on this object's SpriteRenderer from a JSON manifest of frame texture
 * names. Initialize must run first: it builds one sprite per main frame and per optional wave
 * frame, then shows frame 0. Step advances a shared timer. Waving loops the main frames, waving
 * while finishing loops the wave frames, and not waving holds the last main frame. CurrentFrame
 * mirrors the name of the shown frame, and OnDestroy frees the created sprites.
 */
using System;
using UnityEngine;



public sealed class RashFlagAnimation : MonoBehaviour
{
    [Serializable] public class Clip
    {
        public string[] frames;
        public string[] waveFrames;
        public float frameDuration;
        public float pixelsPerUnit;
        public float pivotX;
        public float pivotY;
    }
    private Clip clip;
    private Sprite[] frames, waveFrames;
    private bool finishing;
    private SpriteRenderer image;
    private float elapsed;
    public string CurrentFrame { get; private set; }
    public void Initialize()
    {
        image = GetComponent<SpriteRenderer>();
        TextAsset manifest = Resources.Load<TextAsset>("RoadRash3/Flags/flag_clips");
        // If the manifest is missing, frames stays null, so Step and Show return without drawing.
        if (manifest == null) return;
        clip = JsonUtility.FromJson<Clip>(manifest.text);
        frames = new Sprite[clip.frames.Length];
        for (int i = 0; i < frames.Length; i++)
        {
            Texture2D texture = Resources.Load<Texture2D>("RoadRash3/Flags/" + clip.frames[i]);
            frames[i] = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height),
                new Vector2(clip.pivotX, clip.pivotY), clip.pixelsPerUnit);
        }
        // A manifest without waveFrames gets an empty array, so a finishing wave in Step falls
        // through to looping the main frames.
        waveFrames = new Sprite[clip.waveFrames == null ? 0 : clip.waveFrames.Length];
        for (int i = 0; i < waveFrames.Length; i++)
        {
            Texture2D texture = Resources.Load<Texture2D>("RoadRash3/Flags/" + clip.waveFrames[i]);
            waveFrames[i] = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height),
                new Vector2(clip.pivotX, clip.pivotY), clip.pixelsPerUnit);
        }
        ResetPose();
    }
    public void ResetPose() { elapsed = 0; finishing = false; Show(0); }
    public void Step(float dt, bool wave, bool finish = false)
    {
        if (frames == null || frames.Length == 0) return;
        // A change of mode restarts the timer, so the new sequence begins at its first frame.
        if (finishing != finish) { elapsed = 0; finishing = finish; }
        if (wave && finish && waveFrames.Length > 0)
        {
            elapsed += dt;
            // With frameDuration 0.1 and elapsed 0.35, the frame is 3 modulo the number of wave
            // frames.
            int frame = Mathf.FloorToInt(elapsed / clip.frameDuration) % waveFrames.Length;
            image.sprite = waveFrames[frame];
            CurrentFrame = clip.waveFrames[frame];
        }
        else if (wave)
        {
            elapsed += dt;
            Show(Mathf.FloorToInt(elapsed / clip.frameDuration) % frames.Length);
        }
        else Show(frames.Length - 1);
    }
    private void Show(int i)
    {
        if (frames == null) return;
        image.sprite = frames[i];
        CurrentFrame = clip.frames[i];
    }
    private void OnDestroy()
    {
        // These sprites were made with Sprite.Create in Initialize and belong to this component.
        // The textures came from Resources and are not destroyed here.
        if (frames != null) foreach (Sprite frame in frames)
            if (frame != null) Destroy(frame);
        if (waveFrames != null) foreach (Sprite frame in waveFrames)
            if (frame != null) Destroy(frame);
    }
}
