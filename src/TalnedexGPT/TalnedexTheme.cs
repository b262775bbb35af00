using System;
using GameNetcodeStuff;
using UnityEngine;

namespace ElriRio.TalnedexGPT;

/// <summary>
/// A short chiptune loop generated in code: a square-wave lead with a triangle an octave
/// under it, a triangle bass and a ticking blip.
/// </summary>
public static class TalnedexTheme
{
    private const int SampleRate = 44100;
    private const float Pi = Mathf.PI;
    private const float TwoPi = Pi * 2f;

    private static AudioClip? clip;
    /// <summary>
    /// Built on first use, then cached.
    /// </summary>
    public static AudioClip Clip => clip != null ? clip : (clip = Build());

    private static float Square(float phase) => Mathf.Sin(phase) >= 0f ? 1f : -1f;

    /// <summary>A triangle wave with a peak of 1.</summary>
    private static float Triangle(float phase) => (2f / Mathf.PI) * Mathf.Asin(Mathf.Sin(phase));

    /// <summary>Equal temperament from A4.</summary>
    private static float Note(int semitonesFromA4) => 440f * Mathf.Pow(2f, semitonesFromA4 / 12f);

    private static AudioClip Build()
    {
        // One entry per step. Both arrays must hold 32 entries to match the 32 in the data length
        // and the cap of 31.
        int[] melody = { -9, -6, -2, 1, -2, -6, -9, -6, -4, -1, 3, 6, 3, -1, -4, -1,
                         -9, -6, -2, 1, 3, 1, -2, -6, -4, -1, 3, -1, -6, -4, -6, -9 };
        int[] bass =   { -21, -21, -21, -21, -21, -21, -21, -21, -16, -16, -16, -16, -16, -16, -16, -16,
                         -21, -21, -21, -21, -14, -14, -14, -14, -16, -16, -16, -16, -21, -21, -21, -21 };

        const float step = 0.25f;
        // 44100 × 0.25 × 32 = 352800 samples, an 8-second loop.
        float[] data = new float[(int)(SampleRate * step * 32)];

        for (int i = 0; i < data.Length; i++)
        {
            float t = i / (float)SampleRate;
            // Clamped so float rounding on the last samples can't index past 31.
            int note = Math.Min(31, (int)(t / step));
            float tn = t % step;

            // each lead note starts bright and settles
            float env = 0.78f + 0.22f * Mathf.Exp(-8f * tn);

            float melodyHz = Note(melody[note]);
            float bassHz = Note(bass[note]);

            // the lead, with a triangle an octave down under it
            float lead = Square(TwoPi * melodyHz * t) * 0.11f + Triangle(TwoPi * melodyHz * 0.5f * t) * 0.06f;
            float under = Triangle(TwoPi * bassHz * t) * 0.12f;

            // a short blip on every second step
            float bt = t % (step * 2f);
            float tick = Mathf.Exp(-18f * bt) * Mathf.Sin(TwoPi * 78f * bt) * 0.045f;

            // Peaks add up to about 0.335, so the clamp is only a guard.
            data[i] = Mathf.Clamp(env * lead + under + tick, -1f, 1f);
        }

        // Mono, with the samples set once.
        var result = AudioClip.Create("TalnedexChatTheme", data.Length, 1, SampleRate, false);
        result.SetData(data, 0);
        return result;
    }
}

/// <summary>
/// Plays the theme from TalnedexGPT while he chases or holds someone, louder the closer the
/// listener is, and winds it down when he dies.
/// </summary>
public class TalnedexThemePlayer : MonoBehaviour
{
    public TalnedexGPTAI ai = null!;
    private AudioSource source = null!;
    private bool wasHunting;

    private const float MasterGain = 0.45f;

    private void Start()
    {
        source = gameObject.AddComponent<AudioSource>();
        source.clip = TalnedexTheme.Clip;
        source.loop = true;
        source.playOnAwake = false;
        source.dopplerLevel = 0f;
        source.rolloffMode = AudioRolloffMode.Linear;
        source.minDistance = 1f;
        source.maxDistance = 500f;
        // Plays all the time at zero volume. Audibility is driven only by volume.
        source.volume = 0f;
        // 8 s is the clip's length, so any point in the loop can come up.
        source.time = UnityEngine.Random.Range(0f, 8f); // start somewhere in the loop
        source.Play();
    }

    private void Update()
    {
        if (source == null) return;

        var listener = StartOfRound.Instance != null && StartOfRound.Instance.audioListener != null
            ? StartOfRound.Instance.audioListener.transform
            : null;
        if (listener == null) { source.volume = 0f; return; }

        if (ai.isEnemyDead) // the track slows down and stops with him
        {
            // Falls 0.5 per second from 1. It stops at 0.05, after about 1.9 s.
            dyingPitch = Mathf.MoveTowards(dyingPitch, 0f, Time.deltaTime * 0.5f); // about 2s
            source.pitch = Mathf.Max(dyingPitch, 0.01f);
            if (dyingPitch <= 0.05f) source.Stop();
            return;
        }

        bool hunting = ai.currentBehaviourStateIndex == TalnedexGPTAI.StateChase || ai.currentBehaviourStateIndex == TalnedexGPTAI.StateHolding;
        // Rewinds only when already silent, so a hunt resumed mid-fade keeps its place.
        if (hunting && !wasHunting && source.volume < 0.01f)
            source.time = 0f; // a fresh hunt starts the loop from the top
        wasHunting = hunting;

        float distance = Vector3.Distance(listener.position, transform.position);
        float volume = Plugin.ThemeVolume.Value * MasterGain;
        float radius = Plugin.ThemeHearDistance.Value;
        float target;
        if (!hunting || distance > radius)
            target = 0f;
        else if (distance > 8f)
            target = Mathf.Lerp(0.35f, 0.06f, Mathf.InverseLerp(8f, radius, distance));
        else // close by
            target = Mathf.Lerp(0.8f, 0.35f, Mathf.InverseLerp(1.5f, 8f, distance));

        // while he holds someone nearby, play at full volume
        bool onTop = ai.inSpecialAnimationWithPlayer != null;
        bool holder = onTop && ai.inSpecialAnimationWithPlayer == GameNetworkManager.Instance.localPlayerController;
        if (hunting && onTop && distance < 15f) target = 1f;

        // for the player being held the track goes 2D
        source.spatialBlend = Mathf.MoveTowards(source.spatialBlend, holder ? 0f : 0.75f, Time.deltaTime * 2f);
        // Rises at 1.5 per second while hunting and falls at 0.6 per second otherwise.
        source.volume = Mathf.MoveTowards(source.volume, target * volume, Time.deltaTime * (hunting ? 1.5f : 0.6f));
    }

    private float dyingPitch = 1f;
}
