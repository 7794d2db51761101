using UnityEngine;

// Attaches to the music's AudioSource and scales the final music mix.
// Multiplier 1 is sample-identical passthrough.
public sealed class RashMusicGain : MonoBehaviour
{
    public volatile float Multiplier = 1f;

    /// <summary>
    /// Runs on the audio thread, so Multiplier is volatile to see main-thread writes.
    /// </summary>
    private void OnAudioFilterRead(float[] data, int channels)
    {
        Apply(data, Multiplier);
    }

    public static void Apply(float[] samples, float gain)
    {
        // Unity gain leaves the buffer untouched.
        if (gain == 1f) return;
        for (int i = 0; i < samples.Length; i++) samples[i] *= gain;
    }
}
