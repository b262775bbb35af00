// Stand-in for Unity's web requests, limited to loading audio files from file:// URLs.
using System;
using System.Collections.Generic;
using System.IO;
using NAudio.Wave;
using NLayer;
using NVorbis;

namespace UnityEngine.Networking;

public class UnityWebRequest : IDisposable
{
    public enum Result
    {
        InProgress,
        Success,
        ConnectionError,
        DataProcessingError
    }

    public Result result { get; private set; }

    public string error { get; private set; }

    public string url { get; set; }

    public DownloadHandler downloadHandler { get; set; }

    internal UnityWebRequest(string url, DownloadHandler downloadHandler)
    {
        this.url = url;
        this.downloadHandler = downloadHandler;
    }

    // There is no network here, so the whole request runs at once and the operation is done.
    public UnityWebRequestAsyncOperation SendWebRequest()
    {
        // Unity throws if a request is sent a second time; here a second call skips Run and again
        // reports the operation as done.
        if (result == Result.InProgress) Run();
        return new UnityWebRequestAsyncOperation { isDone = true };
    }

    private void Run()
    {
        byte[] bytes;
        try
        {
            bytes = File.ReadAllBytes(LocalPath(url));
        }
        catch (Exception e)
        {
            (result, error) = (Result.ConnectionError, $"Cannot read {url}: {e.Message}");
            return;
        }
        try
        {
            downloadHandler?.Receive(bytes);
            result = Result.Success;
        }
        catch (Exception e)
        {
            (result, error) = (Result.DataProcessingError, $"Cannot decode {url}: {e.Message}");
        }
    }

    // Not Uri.LocalPath: "file:///" + "/abs/path" gives four slashes, which Uri reads as a network share.
    private static string LocalPath(string url)
    {
        if (url == null || !url.StartsWith("file:", StringComparison.OrdinalIgnoreCase))
        {
            throw new NotSupportedException("Only file:// URLs can be loaded here.");
        }
        string path = Uri.UnescapeDataString(url.Substring(5)).TrimStart('/');
        return OperatingSystem.IsWindows() ? path : "/" + path;
    }

    /// <summary>
    /// Unity frees the request's native resources on Dispose; nothing is held here, so the body is
    /// empty.
    /// </summary>
    public void Dispose()
    {
    }
}

public class UnityWebRequestAsyncOperation : AsyncOperation
{
}

public static class UnityWebRequestMultimedia
{
    public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) =>
        new(uri, new DownloadHandlerAudioClip(uri, audioType));
}

public class DownloadHandler
{
    internal virtual void Receive(byte[] bytes)
    {
    }
}

public class DownloadHandlerAudioClip : DownloadHandler
{
    private readonly AudioType audioType;
    private AudioClip clip;

    internal DownloadHandlerAudioClip(string uri, AudioType audioType) => this.audioType = audioType;

    public static AudioClip GetContent(UnityWebRequest www) => (www?.downloadHandler as DownloadHandlerAudioClip)?.clip;

    internal override void Receive(byte[] bytes)
    {
        var stream = new MemoryStream(bytes, false);
        switch (audioType)
        {
            case AudioType.WAV:
                using (var wav = new WaveFileReader(stream))
                {
                    var provider = wav.ToSampleProvider();
                    clip = Collect(wav.WaveFormat.Channels, wav.WaveFormat.SampleRate, (b, o, n) => provider.Read(b.AsSpan(o, n)));
                }
                break;
            case AudioType.OGGVORBIS:
                using (var vorbis = new VorbisReader(stream, true))
                {
                    clip = Collect(vorbis.Channels, vorbis.SampleRate, (b, o, n) => vorbis.ReadSamples(b, o, n));
                }
                break;
            case AudioType.MPEG:
                // The decoder would find stray frame syncs in any data, so the start must look like MPEG.
                bool id3 = bytes.Length > 3 && bytes[0] == 'I' && bytes[1] == 'D' && bytes[2] == '3';
                if (!id3 && !(bytes.Length > 1 && bytes[0] == 0xFF && (bytes[1] & 0xE0) == 0xE0))
                {
                    throw new InvalidDataException("The file starts with neither an ID3 tag nor an MPEG frame.");
                }
                using (var mpeg = new MpegFile(stream))
                {
                    clip = Collect(mpeg.Channels, mpeg.SampleRate, mpeg.ReadSamples);
                }
                break;
            default:
                throw new NotSupportedException($"Audio type {audioType} is not supported.");
        }
    }

    private static AudioClip Collect(int channels, int frequency, Func<float[], int, int, int> read)
    {
        var all = new List<float>();
        var buffer = new float[4096 * channels];
        int n;
        while ((n = read(buffer, 0, buffer.Length)) > 0) all.AddRange(buffer.AsSpan(0, n));
        int frames = all.Count / channels;
        if (frames == 0) throw new InvalidDataException("The file holds no audio samples.");
        var clip = AudioClip.Create("", frames, channels, frequency, false);
        clip.SetData(all.ToArray(), 0);
        return clip;
    }
}
