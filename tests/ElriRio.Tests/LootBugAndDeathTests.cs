/*
 * Checks the photo face added to Hoarding bugs and two rules of KillPlayer. SpawnBug builds a bare
 * Hoarding bug prefab with body, skin and radar renderers and spawns it through the round manager,
 * so the plugin's code decides whether a face is attached. The photo and its setting are static
 * state that tests replace: the constructor keeps the built-in photo, and Dispose restores it and
 * turns the setting back on.
 */
using System;
using System.IO;
using System.Linq;
using ElriRio.Example;
using ElriRio.LootBug;
using UnityEngine;
using Xunit;

namespace ElriRio.Tests;

/// <summary>Jobs 17 and 18: the Hoarding bug wears the photo, and the cause of death is kept.</summary>
public class LootBugAndDeathTests : GameTest
{
    // Read once the base class has loaded the plugin.
    private readonly Texture2D builtInPhoto;

    /// <summary>
    /// xUnit builds a new instance for each test, so this captures the photo before that test
    /// touches it.
    /// </summary>
    public LootBugAndDeathTests() => builtInPhoto = LootBugPhoto.Photo;

    public override void Dispose()
    {
        Plugin.LootBugPhotoOn.Value = true;
        // Set through reflection on the static property, with null as the target.
        typeof(LootBugPhoto).GetProperty(nameof(LootBugPhoto.Photo)).SetValue(null, builtInPhoto);
        base.Dispose();
    }

    [Fact]
    public void HoardingBugWearsThePhotoFacingTheCamera()
    {
        var round = Round.Build();
        var bug = SpawnBug(round, 2f);
        var face = bug.transform.Cast<Transform>().Single(t => t.name == "PhotoFace");
        var mesh = face.GetComponent<MeshFilter>().sharedMesh;
        // 240 triangle indices make 80 triangles over 82 vertices.
        Assert.Equal((82, 240), (mesh.vertices.Length, mesh.triangles.Length));
        var photo = face.GetComponent<MeshRenderer>().sharedMaterial.mainTexture;
        Assert.Same(LootBugPhoto.Photo, photo);
        Assert.Equal((32, 32), (photo.width, photo.height));
        // Inactive renderers are included: the body and skin are hidden, while the radar icon and
        // the photo face still draw.
        Assert.Equal(new[] { ("Body", true), ("Skin", true), ("Radar", false), ("PhotoFace", false) },
            bug.GetComponentsInChildren<Renderer>(true).Select(r => (r.gameObject.name, r.forceRenderingOff)));
        // At twice the size the face still stands 0.75 m up at the same world size.
        Near(new Vector3(0f, 0.75f, 4f), face.position);
        // (0.9, 1.15, 1) in world units, the same as on a bug at scale 1.
        Near(new Vector3(0.9f, 1.15f, 1f), face.lossyScale);
        Near(Vector3.back, face.forward);

        // With the player level with the bug on its +x side, the face's forward turns to +x, so
        // the face follows the local player each frame.
        round.Local.transform.position = new Vector3(6f, 0f, 4f);
        Engine.Step();
        Near(Vector3.right, face.forward);

        bug.KillEnemy();
        Engine.Step();
        // Once the bug is dead, the face drops to 0.06 m and lies flat, its forward pointing up.
        Near(new Vector3(0f, 0.06f, 4f), face.position);
        Near(Vector3.up, face.forward);
    }

    [Fact]
    public void PhotoNextToTheDllWinsAndWithoutPhotoOrSettingTheBugKeepsItsLook()
    {
        // A fresh folder for each run, so the only file read is the one written here.
        var dir = Path.Combine(Root, "lootbug" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        // A 3x2 red PNG.
        File.WriteAllBytes(Path.Combine(dir, "lootbug.png"), Convert.FromBase64String(
            "iVBORw0KGgoAAAANSUhEUgAAAAMAAAACCAYAAACddGYaAAAAEUlEQVR4nGP4z8DwH4YZkDkAm34L9XKwuTwAAAAASUVORK5CYII="));
        LootBugPhoto.Load(dir);
        // The image is all red; (2, 1) is the last pixel, the top-right one, since rows are stored
        // bottom first.
        Assert.Equal((3, 2, Color.red), (LootBugPhoto.Photo.width, LootBugPhoto.Photo.height, LootBugPhoto.Photo.GetPixel(2, 1)));

        var round = Round.Build();
        // With the setting off, a bug spawned in the same round gets no face even though a photo
        // is loaded.
        Plugin.LootBugPhotoOn.Value = false;
        AssertKeepsItsLook(SpawnBug(round, 1f));

        // As at the first load, before any photo was read.
        Plugin.LootBugPhotoOn.Value = true;
        // Clears the photo as it is before any load, so the failed read below cannot fall back to
        // an earlier photo.
        typeof(LootBugPhoto).GetProperty(nameof(LootBugPhoto.Photo)).SetValue(null, null);
        // This text has neither the PNG nor the JPEG signature, so LoadImage rejects it and Load
        // logs a warning instead.
        File.WriteAllText(Path.Combine(dir, "lootbug.png"), "not an image");
        LootBugPhoto.Load(dir);
        Assert.Equal("[Warning:ElriRio] Couldn't read the loot bug photo.", BepInEx.Logging.Logger.Lines.Last());
        AssertKeepsItsLook(SpawnBug(round, 1f));
    }

    [Fact]
    public void KillPlayerKeepsTheCauseOfDeath()
    {
        var round = Round.Build();
        round.Local.KillPlayer(Vector3.zero, true, CauseOfDeath.Crushing);
        Assert.Equal((true, CauseOfDeath.Crushing), (round.Local.isPlayerDead, round.Local.causeOfDeath));
    }

    [Fact]
    public void KillPlayerLeavesDeadAndRemotePlayersAlone()
    {
        var round = Round.Build();
        round.Local.KillPlayer(Vector3.zero, true, CauseOfDeath.Crushing);
        // A second kill of a player who is already dead leaves the first cause.
        round.Local.KillPlayer(Vector3.zero, true, CauseOfDeath.Mauling);
        Assert.Equal(CauseOfDeath.Crushing, round.Local.causeOfDeath);

        var remote = round.Players[1];
        // KillPlayer on a player other than the local one does nothing: the player stays alive and
        // the cause stays Unknown.
        remote.KillPlayer(Vector3.zero, true, CauseOfDeath.Crushing);
        Assert.Equal((false, CauseOfDeath.Unknown), (remote.isPlayerDead, remote.causeOfDeath));
    }

    /// <summary>
    /// The game's Hoarding bug: its body's mesh, its skinned mesh and its radar icon, spawned at
    /// (0, 0, 4) at the given scale; its Start and then the face's run over two frames.
    /// </summary>
    private static HoarderBugAI SpawnBug(Round round, float scale)
    {
        var prefab = LethalLib.Modules.NetworkPrefabs.CreateNetworkPrefab("HoarderBug");
        prefab.transform.localScale = Vector3.one * scale;
        var type = ScriptableObject.CreateInstance<EnemyType>();
        type.enemyName = "Hoarding bug";
        type.enemyPrefab = prefab;
        prefab.AddComponent<HoarderBugAI>().enemyType = type;
        // The body gets a mesh filter and renderer, the skin a skinned renderer, and the radar a
        // renderer on the MapRadar layer.
        var body = Part(prefab, "Body");
        body.AddComponent<MeshFilter>().sharedMesh = new Mesh();
        body.AddComponent<MeshRenderer>();
        Part(prefab, "Skin").AddComponent<SkinnedMeshRenderer>();
        var radar = Part(prefab, "Radar");
        radar.layer = LayerMask.NameToLayer("MapRadar");
        radar.AddComponent<MeshRenderer>();
        // TryGet resolves the returned network reference to the spawned object.
        round.Manager.SpawnEnemyGameObject(new Vector3(0f, 0f, 4f), 90f, -1, type).TryGet(out var spawned);
        Engine.Run(0.04f);
        return spawned.GetComponent<HoarderBugAI>();
    }

    private static GameObject Part(GameObject prefab, string name)
    {
        var part = new GameObject(name);
        // Passing false keeps the part's local pose, so each part sits at the prefab's origin and
        // takes on its scale.
        part.transform.SetParent(prefab.transform, false);
        return part;
    }

    // Unity's == on vectors, which allows for rounding.
    private static void Near(Vector3 expected, Vector3 actual) => Assert.True(expected == actual, $"Expected {expected}, got {actual}.");

    private static void AssertKeepsItsLook(HoarderBugAI bug)
    {
        Assert.Null(bug.GetComponent<LootBugFace>());
        // Three drawn renderers means the body, skin and radar are all left visible.
        Assert.Equal(3, bug.GetComponentsInChildren<Renderer>(true).Count(r => !r.forceRenderingOff));
    }
}
