/*
 * Sets up by hand the game objects a round needs, so the plugin can run outside the game. Build
 * fills one Systems object with the HUD, network and round managers, adds players, a scrap item,
 * two moons and a hand-laid interior, and wakes StartOfRound last so its Awake, with the Awake
 * prefix of the LethalLib stub, finds every field set. Land ends the ship phase; Hold gives a
 * player a spawned piece of scrap.
 */
using System.Linq;
using DunGen;
using DunGen.Graph;
using GameNetcodeStuff;
using TMPro;
using Unity.Netcode;
using UnityEngine;

namespace ElriRio.Example;

/// <summary>
/// The game's objects for one round at TalnedexChat HQ, as the game sets them up: the players,
/// the moons, the items, the HUD, and an interior with a casino and a chess hall.
/// </summary>
public sealed class Round
{
    public StartOfRound Start;
    public RoundManager Manager;
    public HUDManager Hud;
    public PlayerControllerB[] Players;
    public SelectableLevel Experimentation;
    public SelectableLevel Titan;
    public Item Teapot;
    public GameObject Interior;
    public Tile ChessHall;

    public PlayerControllerB Local => Players[0];

    /// <summary>
    /// Builds the round. StartOfRound wakes last, once its fields are set, as it does in the game.
    /// </summary>
    public static Round Build(int seed = 1, int players = 2)
    {
        var round = new Round();
        var managers = new GameObject("Systems");
        round.Hud = managers.AddComponent<HUDManager>();
        round.Hud.chatText = new GameObject("Chat").AddComponent<TextMeshProUGUI>();
        round.Hud.chatText.font = ScriptableObject.CreateInstance<TMP_FontAsset>();
        var network = managers.AddComponent<GameNetworkManager>();

        // Players stand 2 apart along x on the line z = -6: with two players, Player0 at (0, 0,
        // -6) and Player1 at (2, 0, -6).
        round.Players = Enumerable.Range(0, players).Select(i => Player(i, new Vector3(2f * i, 0f, -6f))).ToArray();
        network.localPlayerController = round.Local;

        round.Teapot = GameScrap("Teapot", "GeneralItemClass", "SmallItems", "TabletopItems");
        // Each weight's position becomes its id, in the order of the manager's two flows:
        // Experimentation weights Level1Flow 300 and Level2Flow 100, Titan 0 and 300.
        round.Experimentation = Moon("41 Experimentation", 300, 100);
        round.Titan = Moon("8 Titan", 0, 300);

        round.Manager = managers.AddComponent<RoundManager>();
        round.Manager.dungeonFlowTypes = new[] { "Level1Flow", "Level2Flow" }
            .Select(n => new IndoorMapType { dungeonFlow = Named<DungeonFlow>(n) }).ToArray();
        round.Manager.dungeonGenerator = managers.AddComponent<RuntimeDungeon>();
        round.Manager.mapPropsContainer = new GameObject("MapProps");
        round.Manager.currentLevel = round.Experimentation;
        round.BuildInterior();

        var start = new GameObject("StartOfRound");
        // Inactive while its fields are set, so the component's Awake waits until SetActive(true)
        // below.
        start.SetActive(false);
        round.Start = start.AddComponent<StartOfRound>();
        round.Start.allPlayerScripts = round.Players;
        round.Start.levels = new[] { round.Experimentation, round.Titan };
        round.Start.allItemsList = ScriptableObject.CreateInstance<AllItemsList>();
        round.Start.allItemsList.itemsList.Add(round.Teapot);
        round.Start.randomMapSeed = seed;
        round.Start.activeCamera = round.Local.gameplayCamera;
        round.Start.audioListener = round.Local.gameplayCamera.gameObject.AddComponent<AudioListener>();
        // Waking now lets LethalLib's prefix add registered items to allItemsList and registered
        // enemies to both levels, which needs these fields set.
        start.SetActive(true);
        return round;
    }

    /// <summary>The ship lands: the crew walks in and the round's clock starts.</summary>
    public void Land()
    {
        Start.inShipPhase = false;
        Start.shipHasLanded = true;
    }

    /// <summary>A player: a body tagged Player, a camera at eye height, spawned for its client.</summary>
    public static PlayerControllerB Player(int id, Vector3 at)
    {
        var body = new GameObject("Player" + id) { tag = "Player", layer = LayerMask.NameToLayer("Player") };
        body.transform.position = at;
        var box = body.AddComponent<BoxCollider>();
        box.center = new Vector3(0f, 1f, 0f);
        box.size = new Vector3(0.8f, 2f, 0.8f);
        var player = body.AddComponent<PlayerControllerB>();
        player.playerClientId = (ulong)id;
        player.playerUsername = "Player" + id;
        player.isInsideFactory = true;
        player.gameplayCamera = new GameObject("Camera").AddComponent<Camera>();
        player.gameplayCamera.transform.SetParent(body.transform, false);
        player.gameplayCamera.transform.localPosition = new Vector3(0f, 1.6f, 0f);
        // The owner is the client whose id equals the player's index; the host is client 0, so it
        // owns Player0, the local player.
        body.AddComponent<NetworkObject>().SpawnWithOwnership((ulong)id);
        return player;
    }

    /// <summary>A scrap item of the game's own, with its icon, sounds and spawn groups.</summary>
    public static Item GameScrap(string name, params string[] groups)
    {
        var item = Named<Item>(name);
        item.itemName = name;
        item.isScrap = true;
        item.minValue = 60;
        item.maxValue = 100;
        item.itemIcon = new Sprite { name = name + "Icon" };
        // 4410 samples at 44100 Hz on one channel make a clip a tenth of a second long.
        item.grabSFX = AudioClip.Create(name + "Grab", 4410, 1, 44100, false);
        item.dropSFX = AudioClip.Create(name + "Drop", 4410, 1, 44100, false);
        item.spawnPositionTypes = groups.Select(Named<ItemGroup>).ToList();
        // The prefab sits under LethalLib's inactive holder, so its PhysicsProp never runs; the
        // copies Hold makes do.
        var prefab = LethalLib.Modules.NetworkPrefabs.CreateNetworkPrefab(name);
        prefab.AddComponent<BoxCollider>().size = Vector3.one * 0.3f;
        var grabbable = prefab.AddComponent<PhysicsProp>();
        grabbable.itemProperties = item;
        item.spawnPrefab = prefab;
        return item;
    }

    /// <summary>A piece of that scrap, spawned and held by the player.</summary>
    public GrabbableObject Hold(PlayerControllerB player, Item item, int value)
    {
        // The copy comes out unparented at the player's feet, so it is active though its prefab is
        // not.
        var scrap = Object.Instantiate(item.spawnPrefab, player.transform.position, Quaternion.identity).GetComponent<GrabbableObject>();
        scrap.NetworkObject.Spawn();
        scrap.SetScrapValue(value);
        // Parenting keeps its world position; the fields below mark it held on both sides, the
        // same ones DiscardHeldObject clears.
        scrap.transform.SetParent(player.transform, true);
        scrap.isHeld = true;
        scrap.playerHeldBy = player;
        player.currentlyHeldObjectServer = scrap;
        return scrap;
    }

    private static SelectableLevel Moon(string planet, params int[] interiorWeights)
    {
        // Takes the word after the first space, so "8 Titan" gives the asset TitanLevel; a name
        // with no space throws.
        var level = Named<SelectableLevel>(planet.Split(' ')[1] + "Level");
        level.PlanetName = planet;
        level.dungeonFlowTypes = interiorWeights.Select((w, i) => new IntWithRarity { id = i, rarity = w }).ToArray();
        return level;
    }

    private static T Named<T>(string name) where T : ScriptableObject
    {
        var asset = ScriptableObject.CreateInstance<T>();
        asset.name = name;
        return asset;
    }

    /// <summary>
    /// The interior: a hall with AI nodes around it, the casino's marker for the Dealer's
    /// table at (0, 0, 8), and a walled chess hall at (30, 0, 0) holding the Knight's marker.
    /// </summary>
    private void BuildInterior()
    {
        Interior = new GameObject("Interior");
        // Four nodes at the corners of a 24 by 24 square around the origin, one north at z = 20
        // and one west at x = -20.
        Manager.insideAINodes = new[] { new Vector3(-12f, 0f, -12f), new Vector3(12f, 0f, -12f), new Vector3(-12f, 0f, 12f),
                new Vector3(12f, 0f, 12f), new Vector3(0f, 0f, 20f), new Vector3(-20f, 0f, 0f) }
            .Select((at, i) => Child("AINode" + i, Interior.transform, at)).ToArray();
        Child("TalnedexDealerSpot", Interior.transform, new Vector3(0f, 0f, 8f));

        ChessHall = Child("ChessHall", Interior.transform, new Vector3(30f, 0f, 0f)).AddComponent<Tile>();
        // The tile's box spans x 24 to 36, y 0 to 4 and z -6 to 6, matching the walls below.
        ChessHall.Bounds = new Bounds(new Vector3(30f, 2f, 0f), new Vector3(12f, 4f, 12f));
        // Yaw 270 turns the marker's forward to -x, toward the doorway on the hall's west side.
        Child("TalnedexKnightSpot", ChessHall.transform, new Vector3(30f, 0f, 0f)).transform.rotation = Quaternion.Euler(0f, 270f, 0f);
        // The hall's walls, with a doorway at the west side's middle.
        foreach (var (at, size) in new[]
                 {
                     (new Vector3(30f, 2f, 6f), new Vector3(12f, 4f, 0.4f)), (new Vector3(30f, 2f, -6f), new Vector3(12f, 4f, 0.4f)),
                     (new Vector3(36f, 2f, 0f), new Vector3(0.4f, 4f, 12f)), (new Vector3(24f, 2f, 3.5f), new Vector3(0.4f, 4f, 5f)),
                     (new Vector3(24f, 2f, -3.5f), new Vector3(0.4f, 4f, 5f)),
                 })
        {
            // The west wall's two 5-long halves, at z 1 to 6 and -6 to -1, leave a doorway 2 wide.
            var wall = Child("Wall", ChessHall.transform, at);
            // Room is one of the layers the NavMesh stub treats as solid, so the walls cut the
            // floor and bend paths.
            wall.layer = LayerMask.NameToLayer("Room");
            wall.AddComponent<BoxCollider>().size = size;
        }
    }

    private static GameObject Child(string name, Transform parent, Vector3 at)
    {
        var child = new GameObject(name);
        child.transform.SetParent(parent, false);
        // Set after parenting, so the point is a world position: the Knight's marker at (30, 0, 0)
        // under the hall ends at local (0, 0, 0).
        child.transform.position = at;
        return child;
    }
}
