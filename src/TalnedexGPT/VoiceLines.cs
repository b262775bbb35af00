using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;

namespace ElriRio.TalnedexGPT;

/// <summary>
/// Audio files under the plugin folder whose names start with "lucky" or "unlucky", or that sit
/// in a folder of that name (VoiceLines/lucky/ and VoiceLines/unlucky/ are created), are
/// loaded as TalnedexGPT's lucky and unlucky voice lines.
/// </summary>
public static class VoiceLines
{
    public static readonly List<AudioClip> Lucky = new();
    public static readonly List<AudioClip> Unlucky = new();

    public static void LoadAll(MonoBehaviour host, string pluginDir)
    {
        // Created so players have somewhere to drop files, even before any exist.
        Directory.CreateDirectory(Path.Combine(pluginDir, "VoiceLines", "lucky"));
        Directory.CreateDirectory(Path.Combine(pluginDir, "VoiceLines", "unlucky"));

        var luckyFiles = new List<string>();
        var unluckyFiles = new List<string>();
        // Searches the whole plugin folder. A lucky* or unlucky* file anywhere under it is picked
        // up.
        foreach (var file in Directory.GetFiles(pluginDir, "*", SearchOption.AllDirectories))
        {
            var name = Path.GetFileName(file).ToLowerInvariant();
            // Only the immediate folder's name counts, not any folder above it.
            var folder = Path.GetFileName(Path.GetDirectoryName(file)).ToLowerInvariant();
            // "unlucky" first, so a file matching both counts as unlucky
            if (name.StartsWith("unlucky") || folder == "unlucky")
                unluckyFiles.Add(file);
            else if (name.StartsWith("lucky") || folder == "lucky")
                luckyFiles.Add(file);
        }

        // Both load over several frames, so the lists may still be filling when Play is first
        // called.
        host.StartCoroutine(LoadFiles("lucky", luckyFiles, Lucky));
        host.StartCoroutine(LoadFiles("unlucky", unluckyFiles, Unlucky));
    }

    private static IEnumerator LoadFiles(string kind, List<string> files, List<AudioClip> into)
    {
        // Sorted lowercase and ordinal, so clips load in a fixed order whatever the file system
        // returns.
        files.Sort((x, y) => string.CompareOrdinal(
            Path.GetFileName(x).ToLowerInvariant(), Path.GetFileName(y).ToLowerInvariant()));

        foreach (var file in files)
        {
            AudioType type = Path.GetExtension(file).ToLowerInvariant() switch
            {
                ".ogg" => AudioType.OGGVORBIS,
                ".wav" => AudioType.WAV,
                ".mp3" => AudioType.MPEG,
                _ => AudioType.UNKNOWN
            };
            // Other file types are skipped without a warning.
            if (type == AudioType.UNKNOWN) continue;

            // Windows backslashes become forward slashes to form a file URL.
            using var req = UnityWebRequestMultimedia.GetAudioClip("file:///" + file.Replace('\\', '/'), type);
            yield return req.SendWebRequest();
            if (req.result != UnityWebRequest.Result.Success)
            {
                Plugin.Log.LogWarning($"Couldn't load voice line {file}: {req.error}");
                continue;
            }
            var clip = DownloadHandlerAudioClip.GetContent(req);
            clip.name = Path.GetFileNameWithoutExtension(file);
            into.Add(clip);
        }

        Plugin.Log.LogInfo($"Loaded {into.Count} {kind} voice line(s).");
    }

    /// <summary>Plays one at random from here, returning how long it is so the caller can hold its line that long.</summary>
    public static float Play(AudioSource? source, List<AudioClip> clips, System.Random rng)
    {
        // Returns 0 when there is nothing to play, so the caller holds for no time.
        if (source == null || clips.Count == 0) return 0f;
        var clip = clips[rng.Next(clips.Count)];
        source.PlayOneShot(clip);
        // and over any walkie-talkie in range
        WalkieTalkie.TransmitOneShotAudio(source, clip, 1f);
        return clip.length;
    }
}
