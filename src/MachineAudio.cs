/*
 * Synthesizes seven mono clips once, in the constructor, and plays them from two 3D sources added
 * to the given root object. Each clip comes from Make, which samples a wave function with shared
 * noise, smooths the start and end, and normalizes the peak. The looping Motor source is preset
 * with the spin clip, while one-shot effects go through Play on the Effects source. Dispose stops
 * both sources, disposes the voice and destroys every generated clip, so it should run only once
 * playback is finished.
 */
using System;
using UnityEngine;

namespace Nagrodomad;

internal sealed class MachineAudio : IDisposable
{
    private const int Rate = 44100;
    /// <summary>
    /// Frequencies in hertz, started one after another in the win fanfare.
    /// </summary>
    private static readonly double[] Notes = { 523.251, 659.255, 783.991, 1046.502 };
    /// <summary>
    /// Motor is for the looping spin clip, and Effects plays overlapping one-shots.
    /// </summary>
    internal readonly AudioSource Motor, Effects;
    internal readonly AudioClip Spin, Coin, Pull, Win, Approval, Printer, Knock;
    internal readonly CorporateVoice Voice;
    internal MachineAudio(GameObject root)
    {
        Motor = Source(root);
        Motor.loop = true;
        Effects = Source(root);
        Spin = Make("Prize-O-Matic mechanical draw", 1.0f, (t, noise) =>
        {
            const double ratePerSecond = 18;
            // The modulo restarts a sharp decaying click 18 times per second, which sits over a
            // low 88 Hz hum.
            var tick = Math.Exp(-(t * ratePerSecond % 1) * 24) * (Math.Sin(t * Math.PI * 2 * 1350) * 0.55 + noise * 0.45);
            return Math.Sin(t * Math.PI * 2 * 88) * 0.24 +
                   Math.Sin(t * Math.PI * 2 * 176) * 0.12 + tick * 0.62;
        });
        Coin = Make("Prize-O-Matic token clink", 0.42f, (t, noise) =>
        {
            var metal = (Math.Sin(t * Math.PI * 2 * 2150) + Math.Sin(t * Math.PI * 2 * 3280) * 0.6) *
                   Math.Exp(-t * 15) * 0.45;
            return metal + noise * Math.Exp(-t * 75) * 0.55;
        });
        Pull = Make("Prize-O-Matic lever ratchet", 0.72f, (t, noise) =>
        {
            const double ratePerSecond = 13;
            var clicks = Math.Exp(-(t * ratePerSecond % 1) * 35) *
                         (noise * 0.65 + Math.Sin(t * Math.PI * 2 * 450) * 0.35);
            var thud = Math.Exp(-Math.Max(0, t - 0.54) * 26) *
                       (Math.Sin(t * Math.PI * 2 * 105) * 0.65 + noise * 0.3);
            // The ratchet clicks sound until 0.54 s, and after that only the decaying thud plays.
            return t < .54 ? clicks * 0.7 : thud;
        });
        Win = Make("Prize-O-Matic reward fanfare", 1.65f, (t, noise) =>
        {
            double song = 0;
            for (var i = 0; i < Notes.Length; i++)
            {
                // Note i enters at i times 0.15 s, so the four notes start at 0, 0.15, 0.30 and
                // 0.45 s.
                var onset = t - i * 0.15;
                if (onset < 0) continue;
                // There is a fast rise of about 7 ms, then decay, with the last note (i == 3)
                // fading more slowly than the others.
                var envelope = Math.Min(1, onset * 140) * Math.Exp(-onset * (i == 3 ? 3 : 7));
                song += (Math.Sin(onset * Math.PI * 2 * Notes[i]) +
                         Math.Sin(onset * Math.PI * 4 * Notes[i]) * 0.22) * envelope * 0.32;
            }
            return song + noise * Math.Exp(-t * 30) * 0.12;
        });
        Motor.clip = Spin;
        Approval = Make("Prize-O-Matic restricted approval", 1.55f, (t, noise) => {
            var flap = Math.Exp(-t * 8) * (Math.Sin(t * Math.PI * 2 * 74) * 0.8);
            // The second tone is silent until 0.18 s and then decays from that point.
            var authenticity = Math.Exp(-Math.Max(0, t - .18) * 2.7) *
                               (Math.Sin(t * Math.PI * 2 * 148) * (t > .18 ? .27 : 0));
            return flap + authenticity + noise * Math.Exp(-t * 32) * 0.25;
        });
        Printer = Make("Prize-O-Matic thermal printer", 2.9f, (t, noise) => {
            var motor = Math.Sin(t * Math.PI * 2 * 165) * 0.19 + noise * 0.22;
            // This swings between 0.25 and 1 with a period of about 0.108 s (pi / 29).
            var rasterTeeth = .25 + .75 * Math.Abs(Math.Sin(t * 29));
            var stepAdvance = Math.Exp(-(t * 15 % 1) * 35) * noise * 0.27;
            return motor * rasterTeeth + stepAdvance;
        });
        Knock = Make("Prize-O-Matic internal relay", 0.32f, (t, noise) =>
            (Math.Sin(t * Math.PI * 2 * 97) * 0.6 + noise * 0.3) * Math.Exp(-t * 18));
        Voice = new(root.transform);
    }
    static AudioSource Source(GameObject root)
    {
        var source = root.AddComponent<AudioSource>();
        source.playOnAwake = false;
        // The source is fully 3D, with linear rolloff holding full volume within 4 units and
        // fading to silence by 32.
        source.spatialBlend = 1;
        source.minDistance = 4;
        source.maxDistance = 32;
        source.rolloffMode = AudioRolloffMode.Linear;
        source.dopplerLevel = 0;
        source.priority = 80;
        return source;
    }
    private static AudioClip Make(string name, float seconds,
        Func<double, double, double> wave)
    {
        // For example, the 0.42 s coin clip gives 18522 samples.
        var samples = new float[(int)(seconds * Rate)];
        // A fixed seed makes the noise the same in every clip and on every run.
        var random = new System.Random(0x3A2D);
        var peak = 0.0;
        for (var i = 0; i < samples.Length; i++)
        {
            var t = i / (double)Rate;
            // Ramps over the first 80 and last 220 samples avoid clicks at the clip edges.
            var attack = Math.Min(1, i / 80.0);
            var release = Math.Min(1, (samples.Length - 1 - i) / 220.0);
            samples[i] = (float)(wave(t, random.NextDouble() * 2 - 1) * attack * release);
            peak = Math.Max(peak, Math.Abs(samples[i]));
        }
        // This scales the loudest sample to 0.92. A silent clip keeps gain 1, which avoids
        // dividing by zero.
        var gain = peak > 0 ? (float)(.92 / peak) : 1;
        for (var i = 0; i < samples.Length; i++) samples[i] *= gain;
        var clip = AudioClip.Create(name, samples.Length, 1, Rate, false);
        clip.SetData(samples, 0);
        return clip;
    }
    internal void Play(AudioClip clip, float volume) =>
        Effects.PlayOneShot(clip, Mathf.Clamp01(volume));
    public void Dispose()
    {
        // The Unity bool checks skip components that are already destroyed.
        if (Motor) Motor.Stop();
        if (Effects) Effects.Stop();
        Voice.Dispose();
        foreach (var clip in new[] { Spin, Coin, Pull, Win, Approval, Printer, Knock })
            if (clip) UnityEngine.Object.Destroy(clip);
    }
}
