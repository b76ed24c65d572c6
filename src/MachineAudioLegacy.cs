/*
 * Builds four sound clips procedurally at construction and plays them through two 3D audio sources
 * added to the given object. Each clip samples a wave function of time and white noise, tapers its
 * ends, then scales to a common peak. The looping motor source is preloaded with the spin clip,
 * while short cues go through the effects source via Play. Dispose stops both sources and destroys
 * the clips.
 */
using System;
using UnityEngine;

namespace Nagrodomad;

// 44.1kHz synthesis owns the audible motor, token cues, and reward sting, so
// installations never depend on a sound pack being present.
internal sealed class MachineAudio : IDisposable
{
    private const int Rate = 44100;
    /// <summary>
    /// Motor loops a single clip while Effects layers one-shot cues, so a cue does not replace the
    /// motor sound.
    /// </summary>
    internal readonly AudioSource Motor, Effects;
    internal readonly AudioClip Spin, Coin, Pull, Win;

    internal MachineAudio(GameObject root)
    {
        Motor = Source(root); Motor.loop = true;
        Effects = Source(root);
        Spin = Make("Prize-O-Matic mechanical draw", 1.0f, (t, noise) =>
        {
            // A bright pulse eighteen times per second over a low hum.
            double phase = t * 18.0 % 1.0;
            double pulse = Math.Exp(-phase * 24.0) * (Math.Sin(t * Math.PI * 2.0 * 1350.0) * .55 + noise * .45);
            return Math.Sin(t * Math.PI * 2.0 * 88.0) * .24 + Math.Sin(t * Math.PI * 2.0 * 176.0) * .12 + pulse * .62;
        });
        Coin = Make("Prize-O-Matic token clink", .42f, (t, noise) =>
            (Math.Sin(t * Math.PI * 2.0 * 2150.0) + Math.Sin(t * Math.PI * 2.0 * 3280.0) * .6) * Math.Exp(-t * 15.0) * .45
            + noise * Math.Exp(-t * 75.0) * .55);
        Pull = Make("Prize-O-Matic lever ratchet", .72f, (t, noise) =>
        {
            // Ratchet steps at thirteen per second precede the snap.
            double phase = t * 13.0 % 1.0;
            double step = Math.Exp(-phase * 35.0) * (noise * .65 + Math.Sin(t * Math.PI * 2.0 * 450.0) * .35);
            double snap = Math.Exp(-Math.Max(0, t - .54) * 26.0) * (Math.Sin(t * Math.PI * 2.0 * 105.0) * .65 + noise * .30);
            // Before 0.54 s only ratchet steps sound; the snap's envelope equals 1 at 0.54 s and
            // decays from there.
            return t < .54 ? step * .7 : snap;
        });
        Win = Make("Prize-O-Matic reward fanfare", 1.65f, (t, noise) =>
        {
            double song = 0, sparkle = 0; var notes = Notes;
            for (int n = 0; n < notes.Length; n++)
            {
                // Each note starts 0.15 s after the previous one, so the fourth enters at 0.45 s.
                double local = t - n * .15;
                if (local < 0) continue;
                // The attack reaches full level after 1/140 s; the last note decays at rate 3
                // instead of 7, so it rings longest.
                double env = Math.Min(1, local * 140) * Math.Exp(-local * (n == 3 ? 3 : 7));
                song += (Math.Sin(local * Math.PI * 2 * notes[n]) + Math.Sin(local * Math.PI * 4 * notes[n]) * .22) * env * .32;
            }
            sparkle = noise * Math.Exp(-t * 30) * .12;
            return song + sparkle;
        });
        Motor.clip = Spin;
    }

    private static AudioSource Source(GameObject root)
    {
        var source = root.AddComponent<AudioSource>();
        source.playOnAwake = false; source.spatialBlend = 1.0f;
        // With linear rolloff the sound is at full level within 4 units and fades to silence at
        // 32.
        source.minDistance = 4; source.maxDistance = 32;
        source.rolloffMode = AudioRolloffMode.Linear;
        source.dopplerLevel = 0; source.priority = 80;
        return source;
    }

    private static AudioClip Make(string name, float seconds, Func<double, double, double> wave)
    {
        // One second yields 44100 samples; the 1.65 s fanfare yields 72765.
        var samples = new float[(int)(seconds * Rate)];
        // A fixed seed gives each clip the same noise sequence on every run.
        var rng = new System.Random(14893);
        double peak = 0;
        for (int i = 0; i < samples.Length; i++)
        {
            // Fade edges avoid clicks at the start and end of each clip.
            double t = i / (double)Rate, noise = rng.NextDouble() * 2.0 - 1.0;
            // Ramps up over the first 80 samples and down over the last 220, reaching zero at the
            // final sample.
            double envelope = Math.Min(1, i / 80.0) * Math.Min(1, (samples.Length - 1 - i) / 220.0);
            samples[i] = (float)(wave(t, noise) * envelope);
            peak = Math.Max(peak, Math.Abs(samples[i]));
        }
        // Normalise every synthetic cue to the same peak level before any
        // item-specific volume control is applied.
        float gain = peak > 0 ? (float)(0.92 / peak) : 1f;
        for (int i = 0; i < samples.Length; i++) samples[i] *= gain;
        var clip = AudioClip.Create(name, samples.Length, 1, Rate, false);
        clip.SetData(samples, 0); return clip;
    }

    /// <summary>
    /// Volume is set on the shared source, so it also changes earlier cues still playing.
    /// </summary>
    internal void Play(AudioClip clip, float volume) { Effects.volume = volume; Effects.PlayOneShot(clip); }

    public void Dispose()
    {
        // Unity's object test skips sources already destroyed along with their object.
        if (Motor) Motor.Stop();
        if (Effects) Effects.Stop();
        foreach (var clip in new[] { Spin, Coin, Pull, Win }) if (clip) UnityEngine.Object.Destroy(clip);
    }

    /// <summary>
    /// Frequencies in hertz for the fanfare's four notes, played in ascending order.
    /// </summary>
    private static readonly double[] Notes = { 523.251, 659.255, 783.991, 1046.502 };
}
