// Stand-in for Unity: audio measured on the frame clock. AudioSettings.dspTime is the frame clock; a source's position follows it
// from its (scheduled) start; each frame EngineLoop hands the block of the clip's samples just played to OnAudioFilterRead.
using System;

namespace UnityEngine
{
    public static class AudioSettings
    {
        public static double dspTime => EngineLoop.clock;
    }

    public sealed class AudioClip : Object
    {
        float[] data = new float[0];
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;
        /// <summary>
        /// Always true in this stub, since FromWav already holds every sample in memory.
        /// </summary>
        public bool LoadAudioData() => true;
        public bool GetData(float[] buffer, int offsetSamples)
        {
            for (int i = 0; i < buffer.Length; i++) buffer[i] = data.Length == 0 ? 0 : data[(offsetSamples * channels + i) % data.Length];
            return true;
        }

        // PCM 8/16/24/32-bit or IEEE float 32-bit RIFF WAVE.
        internal static AudioClip FromWav(byte[] b)
        {
            if (b.Length < 12 || BitConverter.ToInt32(b, 0) != 0x46464952 || BitConverter.ToInt32(b, 8) != 0x45564157) return null;
            int format = 1, channels = 1, rate = 44100, bits = 16;
            for (int p = 12; p + 8 <= b.Length;)
            {
                int id = BitConverter.ToInt32(b, p), size = BitConverter.ToInt32(b, p + 4), at = p + 8;
                if (id == 0x20746d66) { format = BitConverter.ToUInt16(b, at); channels = BitConverter.ToUInt16(b, at + 2); rate = BitConverter.ToInt32(b, at + 4); bits = BitConverter.ToUInt16(b, at + 14); if (format == 0xFFFE) format = BitConverter.ToUInt16(b, at + 24); }
                else if (id == 0x61746164)
                {
                    int step = bits / 8, count = Math.Min(size, b.Length - at) / step;
                    var d = new float[count / channels * channels];
                    for (int i = 0; i < d.Length; i++)
                    {
                        int o = at + i * step;
                        d[i] = format == 3 ? BitConverter.ToSingle(b, o) : bits switch
                        {
                            8 => (b[o] - 128) / 128f, 16 => BitConverter.ToInt16(b, o) / 32768f,
                            24 => (b[o] << 8 | b[o + 1] << 16 | b[o + 2] << 24) / 2147483648f, _ => BitConverter.ToInt32(b, o) / 2147483648f
                        };
                    }
                    return new AudioClip { data = d, channels = channels, frequency = rate, samples = d.Length / channels };
                }
                p = at + size + (size & 1);
            }
            return null;
        }
    }

    public sealed class AudioListener : Behaviour { }

    public sealed class AudioSource : Behaviour
    {
        AudioClip audioClip;
        bool playing, paused;
        double t0;  // dsp time at which sample s0 plays (a scheduled start may lie ahead)
        long s0;    // position at t0, or the position kept while stopped/paused
        /// <summary>
        /// volume, panStereo, spatialBlend, dopplerLevel and priority are stored but change nothing
        /// in this stub, and playOnAwake is never read. So a source does not start on its own when
        /// woken, as Unity's does when playOnAwake is set.
        /// </summary>
        public float volume = 1, panStereo, spatialBlend, dopplerLevel = 1;
        public int priority = 128;
        public bool loop, playOnAwake = true;
        public AudioClip clip { get => audioClip; set { if (!ReferenceEquals(value, audioClip)) { audioClip = value; playing = paused = false; s0 = 0; } } }

        static double Now => AudioSettings.dspTime;
        long Played(double dsp) => dsp <= t0 ? 0 : (long)Math.Floor((dsp - t0) * audioClip.frequency + 1e-6);
        bool Ended(double dsp) => !loop && s0 + Played(dsp) >= audioClip.samples;
        void Check() { if (playing && !paused && (!audioClip || Ended(Now))) { playing = false; s0 = 0; } }

        public bool isPlaying { get { Check(); return playing && !paused; } }
        public int timeSamples
        {
            get { Check(); if (!playing || paused || !audioClip) return (int)s0; long p = s0 + Played(Now); return (int)(loop && audioClip.samples > 0 ? p % audioClip.samples : p); }
            set { Check(); if (playing && !paused && Now > t0) t0 = Now; s0 = Math.Max(0, value); }
        }
        public void Play() { if (!audioClip) return; if (isPlaying || paused) s0 = 0; t0 = Now; playing = true; paused = false; }
        public void PlayScheduled(double time) { if (!audioClip) return; if (isPlaying) s0 = 0; t0 = Math.Max(time, Now); playing = true; paused = false; }
        public void Stop() { playing = paused = false; s0 = 0; }
        public void Pause() { if (!isPlaying) return; s0 += Played(Now); t0 = Now; paused = true; }
        public void UnPause() { if (!paused) return; t0 = Now; paused = false; }

        // The block of samples played between the previous frame and this one, through the OnAudioFilterRead chain of the GameObject.
        internal void Mix()
        {
            if (!playing || paused || !audioClip || audioClip.samples == 0) return;
            long from = s0 + Played(Now - EngineLoop.FrameTime), to = s0 + Played(Now);
            if (!loop) to = Math.Min(to, audioClip.samples);
            if (to > from)
            {
                var filters = Array.FindAll(gameObject.GetComponents<MonoBehaviour>(), b => b.isActiveAndEnabled && EngineLoop.Has(b, EngineLoop.Msg.OnAudioFilterRead));
                if (filters.Length > 0)
                {
                    var block = new float[(to - from) * audioClip.channels];
                    audioClip.GetData(block, (int)(from % audioClip.samples));
                    foreach (MonoBehaviour f in filters) EngineLoop.Message(f, EngineLoop.Msg.OnAudioFilterRead, block, audioClip.channels);
                }
            }
            Check();
        }
    }
}
