// Stand-in for the game's round: the ship's round state, the level, its spawns, the HUD and the local player.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using DunGen;
using GameNetcodeStuff;
using TMPro;
using Unity.Netcode;
using UnityEngine;

public enum CauseOfDeath
{
    Unknown = 0,
    Bludgeoning = 1,
    Crushing = 2,
    Mauling = 3,
}

public enum ScreenShakeType
{
    Small = 0,
    Big = 1,
}

public class TerminalNode : ScriptableObject
{
}

public class TerminalKeyword : ScriptableObject
{
}

[System.Serializable]
public class IntWithRarity
{
    public int id;
    public int rarity;
}

[System.Serializable]
public class IndoorMapType
{
    public DunGen.Graph.DungeonFlow dungeonFlow;
}

[System.Serializable]
public class SpawnableItemWithRarity
{
    public Item spawnableItem;
    public int rarity;

    public SpawnableItemWithRarity(Item spawnableItem, int rarity)
    {
        this.spawnableItem = spawnableItem;
        this.rarity = rarity;
    }
}

[System.Serializable]
public class SpawnableEnemyWithRarity
{
    public EnemyType enemyType;
    public int rarity;
}

public class SelectableLevel : ScriptableObject
{
    public string PlanetName = "";
    public List<SpawnableItemWithRarity> spawnableScrap = new();
    public List<SpawnableEnemyWithRarity> Enemies = new();
    public IntWithRarity[] dungeonFlowTypes = new IntWithRarity[0];
    public int minScrap = 8;
    public int maxScrap = 12;
}

public class StartOfRound : NetworkBehaviour
{
    public PlayerControllerB[] allPlayerScripts = new PlayerControllerB[0];
    public SelectableLevel[] levels = new SelectableLevel[0];
    public AllItemsList allItemsList;
    public int randomMapSeed;
    public bool inShipPhase = true;
    public bool shipHasLanded;
    public bool shipIsLeaving;
    public bool allPlayersDead;
    public AudioListener audioListener;
    public Camera activeCamera;
    public int collidersAndRoomMaskAndDefault = LayerMask.GetMask("Default", "Room", "Colliders");

    public static StartOfRound Instance { get; private set; }

    private void Awake()
    {
        Instance = this;
    }
}

public class RoundManager : NetworkBehaviour
{
    public SelectableLevel currentLevel;
    public IndoorMapType[] dungeonFlowTypes = new IndoorMapType[0];
    public RuntimeDungeon dungeonGenerator;
    public GameObject mapPropsContainer;
    public List<GameObject> spawnedSyncedObjects = new();
    public GameObject[] insideAINodes = new GameObject[0];
    public float currentEnemyPower;
    // The game stores scrap values divided by this and multiplies them back when it spawns them.
    public float scrapValueMultiplier = 0.4f;

    public static RoundManager Instance { get; private set; }

    private void Awake()
    {
        Instance = this;
    }

    // Picks the level's interior by the weights it lists.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GenerateNewFloor()
    {
        var pick = Weighted(currentLevel.dungeonFlowTypes, t => t.rarity);
        if (pick != null) dungeonGenerator.Generator.DungeonFlow = dungeonFlowTypes[pick.id].dungeonFlow;
    }

    // The game's own synced props are not part of this stand-in; mods hook this call to add
    // theirs. Objects destroyed since the last round leave the list.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnSyncedProps()
    {
        spawnedSyncedObjects.RemoveAll(o => o == null);
    }

    // Spawns a handful of scrap picked from the level's list by rarity, at the inside AI nodes.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnScrapInLevel()
    {
        int count = Random.Range(currentLevel.minScrap, currentLevel.maxScrap);
        for (int i = 0; i < count; i++)
        {
            var entry = Weighted(currentLevel.spawnableScrap, s => s.rarity);
            if (entry == null) return;
            var item = entry.spawnableItem;
            var node = insideAINodes.Length > 0 ? insideAINodes[Random.Range(0, insideAINodes.Length)] : null;
            var at = node != null ? node.transform.position : Vector3.zero;
            var scrap = Object.Instantiate(item.spawnPrefab, at, Quaternion.identity).GetComponent<GrabbableObject>();
            scrap.targetFloorPosition = scrap.startFallingPosition = at;
            scrap.NetworkObject.Spawn();
            scrap.SetScrapValue((int)(Random.Range(item.minValue, item.maxValue) * scrapValueMultiplier));
        }
    }

    private static T Weighted<T>(IEnumerable<T> entries, System.Func<T, int> weight) where T : class
    {
        var list = entries.Where(e => weight(e) > 0).ToList();
        int roll = Random.Range(0, list.Sum(weight));
        foreach (var entry in list)
            if ((roll -= weight(entry)) < 0) return entry;
        return null;
    }

    public NetworkObjectReference SpawnEnemyGameObject(Vector3 spawnPosition, float yRot, int enemyNumber, EnemyType enemyType = null)
    {
        enemyType ??= currentLevel.Enemies[enemyNumber].enemyType;
        var enemy = Object.Instantiate(enemyType.enemyPrefab, spawnPosition, Quaternion.Euler(0f, yRot, 0f));
        var networkObject = enemy.GetComponentInChildren<NetworkObject>();
        networkObject.Spawn(true);
        return networkObject;
    }

    // Every enemy within the noise's range hears it.
    public void PlayAudibleNoise(Vector3 noisePosition, float noiseRange = 10f, float noiseLoudness = 0.5f, int timesPlayedInSameSpot = 0, bool noiseIsInsideClosedShip = false, int noiseID = 0)
    {
        // The game finds listeners with a physics overlap and halves the range inside the closed
        // ship, but this stub ignores noiseIsInsideClosedShip and passes the loudness on
        // unchanged.
        foreach (var enemy in Object.FindObjectsOfType<EnemyAI>())
            if (Vector3.Distance(enemy.transform.position, noisePosition) <= noiseRange)
                enemy.DetectNoise(noisePosition, noiseLoudness, timesPlayedInSameSpot, noiseID);
    }
}

public class HUDManager : NetworkBehaviour
{
    public TextMeshProUGUI chatText;

    public static HUDManager Instance { get; private set; }

    // What the screen showed, for the host to read.
    public List<(string header, string body, bool warning)> tips { get; } = new();

    public List<ScreenShakeType> shakes { get; } = new();

    private void Awake()
    {
        Instance = this;
    }

    public void DisplayTip(string headerText, string bodyText, bool isWarning = false)
    {
        // Nothing is drawn: the tip is only recorded in tips and written to the console, where the
        // game shows it on the HUD.
        tips.Add((headerText, bodyText, isWarning));
        System.Console.WriteLine($"[Tip] {headerText}: {bodyText}");
    }

    /// <summary>
    /// No camera moves, because the stub only records the shake.
    /// </summary>
    public void ShakeCamera(ScreenShakeType shakeType) => shakes.Add(shakeType);
}

public class GameNetworkManager : MonoBehaviour
{
    public PlayerControllerB localPlayerController;

    public static GameNetworkManager Instance { get; private set; }

    private void Awake()
    {
        Instance = this;
    }
}
