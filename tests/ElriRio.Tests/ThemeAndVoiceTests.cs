/*
 * Tests the chase theme's volume, spatial blend and wind-down, the name tag's lighting and facing,
 * the speech bubble, and the loading and playback of voice lines. WriteVoiceLines is called before
 * the plugin loads and creates the audio files it will find: silent WAV, MP3 and Ogg data built
 * byte by byte by Wav, Mp3 and Ogg, with Vorbis packing header fields and Page framing and
 * checksumming Ogg pages. Spawn places TalnedexGPT with his agent off, so his distance to each
 * player is set by the test alone. Grab and StepUntil step frames until a roll ends.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using ElriRio.Example;
using ElriRio.TalnedexGPT;
using TMPro;
using UnityEngine;
using UnityEngine.AI;
using Xunit;
using Logger = BepInEx.Logging.Logger;

namespace ElriRio.Tests;

/// <summary>Jobs 6, 7 and 8: the chase theme, the name tag and bubble, and the voice lines.</summary>
public class ThemeAndVoiceTests : GameTest
{
    private Round round;

    public override void Dispose()
    {
        // Tests set the volume to 0 and 1, so the default is put back.
        Plugin.ThemeVolume.Value = Plugin.ThemeVolume.DefaultValue;
        base.Dispose();
    }

    /// <summary>
    /// Voice lines for the fixture's plugin folder before the load: each format among the lucky
    /// ones, unlucky ones by name and by folder, a text file and a broken one. VoiceLines/unlucky
    /// is left for the plugin to create.
    /// </summary>
    internal static void WriteVoiceLines(string dir)
    {
        // The lengths follow from the builders: a.ogg 4000 / 8000 = 0.5 s, Lucky_b.wav 12000 /
        // 8000 = 1.5 s, 10 MP3 frames 10 × 1152 / 32000 = 0.36 s, unlucky.wav 2400 / 8000 = 0.3 s.
        foreach (var (file, bytes) in new[] { ("VoiceLines/lucky/a.ogg", Ogg(4000)), ("Lucky_b.wav", Wav(12000)), ("lucky_c.mp3", Mp3(10)),
                     ("unlucky.wav", Wav(2400)), ("Mine/Unlucky/b.mp3", Mp3(10)), ("unlucky_broken.wav", Ascii("no audio")), ("lucky.txt", Ascii("text")) })
        {
            // Nested paths need their folders created before writing.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(dir, file)));
            File.WriteAllBytes(Path.Combine(dir, file), bytes);
        }
    }

    [Fact]
    public void ThemePlaysLouderNearerWhileHeHuntsAndWindsDownWhenHeDies()
    {
        var ai = Spawn(6101);
        var theme = ai.GetComponent<AudioSource>();
        Engine.Run(1f);
        // The loop is 352800 / 44100 = 8 s long. While he roams in state 0 it plays on at volume
        // 0.
        Assert.Equal((352800, 44100, true, true), (theme.clip.samples, theme.clip.frequency, theme.loop, theme.isPlaying));
        Assert.Equal((0, 0f), (ai.currentBehaviourStateIndex, theme.volume));

        Plugin.ThemeVolume.Value = 0f;
        // Hunting is forced by setting a target and switching state, with no need for him to see
        // anyone.
        ai.SetMovingTowardsTargetPlayer(round.Players[1]);
        ai.SwitchToBehaviourState(TalnedexGPTAI.StateChase);
        Engine.Step();
        // The loop restarts at zero when a hunt begins, not where the silent roam had reached.
        Assert.True(theme.time < 0.05f, "a fresh hunt starts the loop from the top");
        Assert.Equal(0f, VolumeAt(5f));
        Plugin.ThemeVolume.Value = 1f;
        // Volume falls with distance and is 0 past ThemeHearDistance.
        float near = VolumeAt(5f), mid = VolumeAt(20f), far = VolumeAt(40f), beyond = VolumeAt(Plugin.ThemeHearDistance.Value + 5f);
        Assert.True(near > mid && mid > far && far > 0f && beyond == 0f, $"{near} {mid} {far} {beyond}");
        Assert.Equal(0.75f, theme.spatialBlend);

        ai.SwitchToBehaviourState(TalnedexGPTAI.StateHolding);
        ai.inSpecialAnimationWithPlayer = round.Local;
        Engine.Run(1f);
        // While he holds the local player, the theme plays flat (spatial blend 0) at 0.45.
        Assert.Equal((0.45f, 0f), (theme.volume, theme.spatialBlend));

        // A hit worth his full health kills him at once.
        ai.HitEnemy(Plugin.TalnedexGPTHealth.Value, round.Players[1]);
        Engine.Run(1f);
        // A second after death it still plays with the pitch near 0.5; a second later it has
        // stopped.
        Assert.True(ai.isEnemyDead && theme.isPlaying && Math.Abs(theme.pitch - 0.5f) < 0.03f, $"pitch {theme.pitch}");
        Engine.Run(1f);
        Assert.False(theme.isPlaying);

        // Places the local player beside him on the x axis and runs a second so the volume can
        // settle before it is read.
        float VolumeAt(float meters)
        {
            round.Local.transform.position = ai.transform.position + Vector3.right * meters;
            Engine.Run(1f);
            return theme.volume;
        }
    }

    [Fact]
    public void NameTagFadesInWithTheLightReachingItAndTurnsToTheCamera()
    {
        var lamp = new GameObject("Lamp").AddComponent<Light>();
        lamp.enabled = false; // listed when the tag first looks for lights, but off
        // No HUD font yet, so the tag must stay fontless until the chat text gets one.
        var ai = Spawn(6102, hudFont: false);
        var tag = ai.GetComponentInChildren<LitByScene>().text;
        // Three metres in front of the tag, within the light's range of 10 m.
        lamp.transform.position = tag.transform.position + Vector3.forward * 3f;
        Assert.Equal(0f, Alpha());
        Assert.Null(tag.font);

        // The tag picks up the chat font once there is one.
        var font = round.Hud.chatText.font = ScriptableObject.CreateInstance<TMP_FontAsset>();
        lamp.enabled = true;
        // Fades in: at the first visible frame the alpha is partway, and half a second later it is
        // full.
        StepUntil(() => tag.color.a > 0f);
        Assert.InRange(tag.color.a, 0.01f, 0.5f);
        Assert.Equal(1f, Alpha());
        // Lit by (1 - 3 / 10)² × 1.6 of full light.
        Assert.Equal(0.94f * 0.784f, tag.color.g, 3);
        Assert.Same(font, tag.font);
        Assert.True(FacesCamera(tag.transform));

        // A wall on the Room layer halfway between lamp and tag blocks the light.
        var wall = new GameObject("Wall") { layer = LayerMask.NameToLayer("Room") }.AddComponent<BoxCollider>();
        (wall.transform.position, wall.size) = (tag.transform.position + Vector3.forward * 1.5f, new Vector3(3f, 3f, 0.2f));
        Assert.Equal(0f, Alpha());
        UnityEngine.Object.Destroy(wall.gameObject);
        // A range of 1 m cannot reach the tag 3 m away.
        lamp.range = 1f;
        Assert.Equal(0f, Alpha());
        (lamp.range, lamp.type, lamp.spotAngle) = (10f, LightType.Spot, 60f);
        // The spot points away from the tag, so the tag sits outside its 60° cone; turned back, it
        // lights the tag.
        lamp.transform.rotation = Quaternion.LookRotation(Vector3.forward);
        Assert.Equal(0f, Alpha());
        lamp.transform.rotation = Quaternion.LookRotation(Vector3.back);
        Assert.Equal(1f, Alpha());

        // Half a second of frames, enough for the fade to finish, then the alpha.
        float Alpha()
        {
            Engine.Run(0.5f);
            return tag.color.a;
        }
    }

    [Fact]
    public void BubbleShowsALineForItsTimeAndARemotePlayersRoll()
    {
        var ai = Spawn(6103);
        var text = ai.bubble.text;
        ai.HitEnemy(1, round.Local);
        // The bubble is still up at 3.4 s and gone by 3.6 s.
        Engine.Run(3.4f);
        Assert.True(text.gameObject.activeSelf);
        Assert.Equal("<color=#7CF0B4>TalnedexGPT</color>: <color=#FF5A5A>Ow!</color>", text.text);
        Assert.Same(round.Hud.chatText.font, text.font);
        Engine.Run(0.2f);
        Assert.False(text.gameObject.activeSelf);

        // The die is the first draw in the frame of the touch.
        UnityEngine.Random.InitState(7);
        int roll = UnityEngine.Random.Range(1, 7);
        UnityEngine.Random.InitState(7);
        var shown = new List<string>();
        Grab(() => shown.Add(text.text));
        // Picks the face out of each "rolling..." frame; at least three different faces must show
        // before the result.
        var faces = shown.Select(s => Regex.Match(s, @"rolling\.\.\. <b>\[(\d)\]</b>")).Where(m => m.Success).Select(m => m.Groups[1].Value);
        Assert.True(faces.Distinct().Count() >= 3, string.Join(" ", faces));
        Assert.Contains($"<color=#7CF0B4>TalnedexGPT</color>: rolled a <b>{roll}</b>", shown);
        Assert.True(FacesCamera(ai.bubble.transform));
    }

    [Fact]
    public void VoiceLinesLoadInNameOrderAndARollPlaysOneOfItsKindForItsLength()
    {
        var ai = Spawn(6104);
        // A walkie-talkie in the scene must get every voice line too, in the same order.
        var walkie = new GameObject("Walkie").AddComponent<WalkieTalkie>().gameObject.AddComponent<AudioSource>();
        Engine.Run(0.2f);
        Assert.Contains("[Info:ElriRio] Loaded 3 lucky voice line(s).", Logger.Lines);
        Assert.Contains("[Info:ElriRio] Loaded 2 unlucky voice line(s).", Logger.Lines);
        // Exactly one warning, for the file that is not audio; the .txt is skipped without a word.
        var warning = Assert.Single(Logger.Lines, l => l.StartsWith("[Warning:ElriRio] Couldn't load voice line"));
        Assert.Contains("unlucky_broken.wav: Cannot decode", warning);
        Assert.DoesNotContain(Logger.Lines, l => l.Contains("lucky.txt"));
        // Names sort without regard to case: a, Lucky_b, lucky_c. In ordinal order Lucky_b would
        // come first. Files count by name prefix or by folder, as b from Mine/Unlucky shows.
        Assert.Equal(new[] { ("a", 0.5f), ("Lucky_b", 1.5f), ("lucky_c", 0.36f) }, VoiceLines.Lucky.Select(c => (c.name, c.length)));
        Assert.Equal(new[] { ("b", 0.36f), ("unlucky", 0.3f) }, VoiceLines.Unlucky.Select(c => (c.name, c.length)));
        // The plugin creates the empty unlucky folder the fixture left out.
        Assert.True(Directory.Exists(Path.Combine(Root, "BepInEx", "plugins", "ElriRio", "VoiceLines", "unlucky")));

        UnityEngine.Random.InitState(8);
        var rolls = new List<(bool lucky, AudioClip clip, float hold)>();
        // Until an unlucky roll and a lucky one with the clip long enough to hold past the minimum.
        bool Seen() => rolls.Any(r => !r.lucky) && rolls.Any(r => r.lucky && r.clip.length > 1.3f);
        // Twenty rolls at most; the final assertion shows the loop ended because both kinds had
        // been seen.
        while (rolls.Count < 20 && !Seen())
        {
            float playedAt = 0f;
            int before = ai.creatureVoice.oneShots.Count;
            // Records the time of the first new one-shot during the grab; the hold runs from then
            // until the release.
            Grab(() => playedAt = ai.creatureVoice.oneShots.Count > before && playedAt == 0f ? Time.time : playedAt);
            rolls.Add((ai.bubble.text.text.EndsWith("lucky..."), ai.creatureVoice.oneShots[^1].clip, Time.time - playedAt));
        }
        foreach (var (lucky, clip, hold) in rolls)
        {
            Assert.Contains(clip, lucky ? VoiceLines.Lucky : VoiceLines.Unlucky);
            // Lucky holds clamp the clip length + 0.1 to 1.4–4 s, so Lucky_b gives 1.6 and lucky_c
            // gives 1.4. Unlucky holds clamp to 0.8–4 and add 0.3, so unlucky.wav gives 0.8 + 0.3
            // = 1.1.
            float expected = lucky ? Mathf.Clamp(clip.length + 0.1f, 1.4f, 4f) : Mathf.Clamp(clip.length + 0.1f, 0.8f, 4f) + 0.3f;
            // The slack allows for the frame on which the release lands.
            Assert.InRange(hold - expected, -0.001f, 0.041f);
        }
        Assert.True(Seen());
        Assert.Equal(rolls.Select(r => r.clip), walkie.oneShots.Select(o => o.clip));
    }

    /// <summary>A round, and TalnedexGPT at (0, 0, 10) facing away from the players, his agent off so he stays put.</summary>
    private TalnedexGPTAI Spawn(int seed, bool hudFont = true)
    {
        round = Round.Build(seed);
        if (!hudFont) round.Hud.chatText.font = null;
        round.Manager.SpawnEnemyGameObject(new Vector3(0f, 0f, 10f), 0f, -1, TalnedexGPTBuilder.EnemyType);
        var ai = UnityEngine.Object.FindObjectOfType<TalnedexGPTAI>();
        // With the agent off he cannot move, so tests place players relative to him.
        ai.GetComponent<NavMeshAgent>().enabled = false;
        Engine.Step();
        return ai;
    }

    /// <summary>Player 1 walks into him; steps until the roll is over and he has let go, calling each frame back.</summary>
    private void Grab(Action eachFrame)
    {
        var ai = UnityEngine.Object.FindObjectOfType<TalnedexGPTAI>();
        // Back to roaming so that contact starts a grab.
        ai.SwitchToBehaviourState(TalnedexGPTAI.StateRoam);
        round.Players[1].transform.position = ai.transform.position;
        Engine.Step();
        // Player 1 must be held after a single frame.
        Assert.Equal(round.Players[1], ai.inSpecialAnimationWithPlayer);
        StepUntil(() => { eachFrame(); return ai.inSpecialAnimationWithPlayer == null; });
    }

    /// <summary>
    /// True when the transform's forward runs from the camera through it, to within half a degree.
    /// </summary>
    private bool FacesCamera(Transform t) => Vector3.Angle(t.forward, t.position - round.Start.activeCamera.transform.position) < 0.5f;

    private static void StepUntil(Func<bool> done)
    {
        // At most 1000 frames, then the condition must hold.
        for (int i = 0; i < 1000 && !done(); i++) Engine.Step();
        Assert.True(done());
    }

    private static byte[] Ascii(string text) => Encoding.ASCII.GetBytes(text);

    /// <summary>
    /// The first size bytes of the value's eight, little-endian on a little-endian host.
    /// </summary>
    private static byte[] Le(long value, int size) => BitConverter.GetBytes(value)[..size];

    // 16-bit PCM silence, mono at 8 kHz.
    private static byte[] Wav(int samples) => [.. Ascii("RIFF"), .. Le(36 + samples * 2, 4), .. Ascii("WAVEfmt "), .. Le(16, 4), .. Le(1, 2),
        .. Le(1, 2), .. Le(8000, 4), .. Le(16000, 4), .. Le(2, 2), .. Le(16, 2), .. Ascii("data"), .. Le(samples * 2, 4), .. new byte[samples * 2]];

    // Silent MPEG-1 layer III frames, 32 kbit/s at 32 kHz mono: 144 bytes and 1152 samples each.
    private static byte[] Mp3(int frames) =>
        Enumerable.Repeat(new byte[] { 0xFF, 0xFB, 0x18, 0xC0 }.Concat(new byte[140]), frames).SelectMany(f => f).ToArray();

    // A minimal Ogg Vorbis stream at 8 kHz: one codebook, and audio packets whose floor is unused (silence).
    private static byte[] Ogg(int samples)
    {
        var id = Vorbis(1, (0, 32), (1, 8), (8000, 32), (0, 96), (0x88, 8), (1, 1));
        var comment = Vorbis(3, (0, 64), (1, 1));
        var setup = Vorbis(5, (0, 8), (0x564342, 24), (1, 16), (2, 24), (0, 16), (0, 6), (0, 16), (0, 6), (1, 16), (0, 7),
            (8, 4), (0, 6), (0, 16), (0, 72), (0, 18), (0, 6), (0, 16), (0, 28), (0, 47), (1, 1));
        // The first page, flag 2, carries the identification header alone; the second carries the
        // comment and setup headers. The last, flag 4, holds samples / 128 + 2 one-byte audio
        // packets, 33 for 4000, and its granule of 4000 samples sets the 0.5 s length.
        return [.. Page(2, 0, 0, id), .. Page(0, 0, 1, comment, setup), .. Page(4, samples, 2, Enumerable.Repeat(new byte[1], samples / 128 + 2).ToArray())];
    }

    // A Vorbis header packet: its type, "vorbis", then the fields packed from the lowest bit up.
    private static byte[] Vorbis(int type, params (long value, int bits)[] fields) =>
        "vorbis".Select(c => ((long)c, 8)).Prepend((type, 8)).Concat(fields)
            .SelectMany(f => Enumerable.Range(0, f.Item2).Select(i => (f.Item1 >> i & 1) != 0))
            .Chunk(8).Select(b => (byte)b.Select((set, i) => set ? 1 << i : 0).Sum()).ToArray();

    // An Ogg page of packets each under 255 bytes, with its checksum.
    private static byte[] Page(byte flags, long granule, int sequence, params byte[][] packets)
    {
        // The checksum field is zero while the sum is taken, and the segment table has one lacing
        // byte per packet, which is why each packet must stay under 255 bytes.
        byte[] page = [.. Ascii("OggS"), 0, flags, .. Le(granule, 8), .. Le(1, 4), .. Le(sequence, 4), .. Le(0, 4), (byte)packets.Length,
            .. packets.Select(p => (byte)p.Length), .. packets.SelectMany(p => p)];
        uint crc = 0;
        // The Ogg CRC-32, taken most significant bit first over the whole page, with no initial or
        // final inversion.
        foreach (var b in page)
        {
            crc ^= (uint)b << 24;
            for (int i = 0; i < 8; i++) crc = (crc & 0x80000000) != 0 ? crc << 1 ^ 0x04C11DB7 : crc << 1;
        }
        // Offset 22 follows the 4-byte tag, version, flags, 8-byte granule, serial and sequence.
        BitConverter.GetBytes(crc).CopyTo(page, 22);
        return page;
    }
}
