// Stand-in for Unity's audio clips, sources and listener.
using System;
using System.Collections.Generic;

namespace UnityEngine;

public enum AudioType
{
    UNKNOWN,
    MPEG,
    OGGVORBIS,
    WAV
}

public enum AudioRolloffMode
{
    Linear = 1
}

public class AudioClip : Object
{
    // Interleaved samples, channels per frame.
    private float[] data;

    public int samples { get; private set; }

    public int channels { get; private set; }

    public int frequency { get; private set; }

    public float length => (float)samples / frequency;

    /// <summary>
    /// The stream argument is ignored in this stub, and every clip keeps its whole sample buffer in
    /// memory, while in Unity it decides whether the clip is streamed.
    /// </summary>
    public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
    {
        return new AudioClip
        {
            name = name ?? "",
            samples = lengthSamples,
            channels = channels,
            frequency = frequency,
            data = new float[(long)lengthSamples * channels]
        };
    }

    public bool SetData(float[] data, int offsetSamples)
    {
        if (data == null || offsetSamples < 0 || offsetSamples >= samples) return false;
        int start = offsetSamples * channels;
        Array.Copy(data, 0, this.data, start, Math.Min(data.Length, this.data.Length - start));
        return true;
    }
}

public class AudioSource : Behaviour
{
    public AudioClip clip;
    public float volume = 1f;
    public float pitch = 1f;
    public bool loop;
    public bool playOnAwake = true;
    public float spatialBlend;
    public AudioRolloffMode rolloffMode;
    public float minDistance = 1f;
    public float maxDistance = 500f;
    public float dopplerLevel = 1f;

    private float position;
    private bool playing;

    // Stand-in only: what PlayOneShot was asked to play, for tests to read.
    public List<(AudioClip clip, float volumeScale)> oneShots { get; } = new();

    public float time
    {
        get => position;
        set => position = clip == null ? Math.Max(0f, value) : Math.Clamp(value, 0f, clip.length);
    }

    public bool isPlaying => playing && clip != null;

    public void Play()
    {
        if (clip == null) return;
        if (position >= clip.length) position = 0f;
        playing = true;
    }

    public void Stop()
    {
        playing = false;
        position = 0f;
    }

    /// <summary>
    /// Unlike Unity, which plays the clip once at volumeScale, nothing plays here: the clip and
    /// scale are only added to oneShots, and isPlaying and time stay as they were.
    /// </summary>
    public void PlayOneShot(AudioClip clip, float volumeScale = 1f)
    {
        if (clip == null) return;
        oneShots.Add((clip, volumeScale));
    }

    private void OnEnable()
    {
        if (playOnAwake && clip != null) Play();
    }

    private void OnDisable() => Stop();

    private void Update()
    {
        if (!isPlaying) return;
        float length = clip.length;
        position += Time.deltaTime * pitch;
        if (position >= 0f && position < length) return;
        if (loop)
        {
            position %= length;
            if (position < 0f) position += length;
        }
        else
        {
            Stop();
        }
    }
}

// Only marks where the listener is.
public class AudioListener : Behaviour
{
}
