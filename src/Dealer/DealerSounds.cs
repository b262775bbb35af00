using UnityEngine;

namespace ElriRio.Dealer;

/// <summary>
/// The table's own sounds, synthesized the first time each is asked for: a
/// win, a push, a lose, a bust, a thud and a card.
/// </summary>
public static class DealerSounds {
    private const int SampleRate = 44100;
    /// <summary>
    /// Each clip is built on first use and cached. Unity's != also treats a destroyed clip as
    /// missing, so it is rebuilt.
    /// </summary>
    private static AudioClip win, lose, push, bust, thud, card;
    public static AudioClip Win => win != null ? win : (win = Chime("DealerWin", new float[] { 523.25f, 659.25f, 783.99f, 1046.5f }, 0.09f)); // C E G C, up
    public static AudioClip Push => push != null ? push : (push = Chime("DealerPush", new float[] { 440f, 440f }, 0.14f));                     // A A
    public static AudioClip Lose => lose != null ? lose : (lose = Chime("DealerLose", new float[] { 392f, 311.13f, 233.08f }, 0.17f));          // G Eb Bb, down
    public static AudioClip Bust => bust != null ? bust : (bust = Chime("DealerBust", new float[] { 466.16f, 329.63f, 233.08f, 155.56f, 110f }, 0.15f));
    // A low decaying sine under the noise, for a drop.
    public static AudioClip Thud => thud != null ? thud : (thud = Noise("DealerThud", 0.45f, 55f, 9f, 0.9f));
    // A short burst of noise.
    public static AudioClip Card => card != null ? card : (card = Noise("DealerCard", 0.07f, 0f, 60f, 0.35f));

    /// <summary>One note after another, each with its own quick attack and
    /// decay, plus a quiet octave above.</summary>
    internal static AudioClip Chime(string name, float[] notes, float noteLength) {
        const float tail = 0.25f;
        // Every note's start plus a 0.25 s tail. Win: 4 × 0.09 + 0.25 = 0.61 s, 26,901 samples.
        var samples = new float[(int)((noteLength * notes.Length + tail) * SampleRate)];
        for (int s = 0; s < samples.Length; s++) {
            float t = s / (float)SampleRate, v = 0f;
            for (int n = 0; n < notes.Length; n++) {
                float local = t - n * noteLength;
                if (local < 0f) continue;
                // Full volume after 1/180 s, about 5.6 ms, then a fall of e^(-9t), to about 1% by
                // 0.5 s.
                float envelope = Mathf.Min(1f, local * 180f) * Mathf.Exp(-9f * local);
                v += envelope * (Mathf.Sin(2f * Mathf.PI * notes[n] * local) * 0.8f
                    + Mathf.Sin(2f * Mathf.PI * notes[n] * 2f * local) * 0.12f);
            }
            // Notes overlap as they ring, so the sum is scaled by 0.6 and clamped to [-1, 1].
            samples[s] = Mathf.Clamp(v * 0.6f, -1f, 1f);
        }
        return Clip(name, samples);
    }

    /// <summary>Decaying noise, smoothed and laid under a sine when a tone is
    /// given. The noise comes from a fixed-seed generator, so each clip is the
    /// same every time.</summary>
    internal static AudioClip Noise(string name, float seconds, float toneHz, float decay, float level) {
        var samples = new float[(int)(seconds * SampleRate)];
        // Seeded anew on every call, so each clip comes out the same.
        uint state = 12345u;
        float smoothed = 0f;
        for (int s = 0; s < samples.Length; s++) {
            float time = s / (float)SampleRate;
            // Linear congruential step; uint arithmetic wraps modulo 2^32.
            state = state * 1664525u + 1013904223u;
            // The top 24 bits, mapped from 0 to 16,777,215 onto -1 to 1.
            float noise = ((state >> 8) & 0xFFFFFFu) / 16777215f * 2f - 1f;
            // Smoothed only under a tone; Card's toneHz of 0 leaves the noise raw.
            smoothed = toneHz > 0f ? Mathf.Lerp(smoothed, noise, 0.08f) : noise;
            float tone = toneHz > 0f ? Mathf.Sin(2f * Mathf.PI * toneHz * time) * 0.9f : 0f;
            samples[s] = Mathf.Clamp((tone + smoothed * (toneHz > 0f ? 1.2f : 0.6f)) * Mathf.Exp(-decay * time) * level, -1f, 1f);
        }
        return Clip(name, samples);
    }

    private static AudioClip Clip(string name, float[] samples) {
        var clip = AudioClip.Create(name, samples.Length, 1, SampleRate, false);
        clip.SetData(samples, 0);
        return clip;
    }
}
