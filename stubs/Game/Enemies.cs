// Stand-in for the game's enemies: enemy types and the shared enemy behaviour that each enemy builds on.
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

public class EnemyType : ScriptableObject
{
    public string enemyName = "";
    public GameObject enemyPrefab;
    public AnimationCurve probabilityCurve;
    public AnimationCurve numberSpawnedFalloff;
    public bool useNumberSpawnedFalloff;
    public int MaxCount = 1;
    public float PowerLevel = 1f;
    public bool canDie = true;
    public bool canBeStunned = true;
    public bool canBeDestroyed = true;
    public bool destroyOnDeath = true;
    public bool isOutsideEnemy;
    public bool isDaytimeEnemy;
    public float doorSpeedMultiplier = 1f;
    public float stunTimeMultiplier = 1f;
    public float pushPlayerForce;
    public float pushPlayerDistance;
    public int numberSpawned;
}

[System.Serializable]
public class EnemyBehaviourState
{
    public string name = "";
}

// A search visits the AI nodes nearest its centre first, then starts over.
public class AISearchRoutine
{
    /// <summary>
    /// The game's search routine also has a search width and a loopSearch switch, but this one has
    /// neither and always starts over once every node is visited.
    /// </summary>
    public bool inProgress;
    internal Vector3 center;
    internal Transform currentNode;
    internal readonly HashSet<Transform> visited = new();
}

public class EnemyAICollisionDetect : MonoBehaviour
{
    public EnemyAI mainScript;

    private void OnTriggerStay(Collider other)
    {
        if (mainScript != null && other.CompareTag("Player")) mainScript.OnCollideWithPlayer(other);
    }
}

public class EnemyAI : NetworkBehaviour
{
    public EnemyType enemyType;
    public AudioSource creatureVoice;
    public AudioSource creatureSFX;
    public Animator creatureAnimator;
    public Transform eye;
    public NavMeshAgent agent;
    public float AIIntervalTime = 0.2f;
    public float syncMovementSpeed = 0.22f;
    public float updatePositionThreshold = 1f;
    public EnemyBehaviourState[] enemyBehaviourStates = new EnemyBehaviourState[0];
    public int currentBehaviourStateIndex;
    public bool isEnemyDead;
    public int enemyHP = 3;
    public bool isOutside;
    public PlayerControllerB targetPlayer;
    public bool movingTowardsTargetPlayer;
    public bool moveTowardsDestination;
    public Vector3 destination;
    public PlayerControllerB inSpecialAnimationWithPlayer;
    public bool inSpecialAnimation;
    public GameObject[] allAINodes = new GameObject[0];
    public NavMeshPath path1;
    public Vector3 serverPosition;
    public float stunNormalizedTimer;
    // The yaw clients turn toward; the owner records it with each position it syncs.
    private float targetYRotation;
    private float nextIntervalIn;
    private AISearchRoutine currentSearch;

    public virtual void Start()
    {
        agent = GetComponentInChildren<NavMeshAgent>();
        path1 = new NavMeshPath();
        serverPosition = transform.position;
        isOutside = enemyType != null && enemyType.isOutsideEnemy;
        if (!isOutside && RoundManager.Instance != null) allAINodes = RoundManager.Instance.insideAINodes;
        if (eye == null) eye = transform;
    }

    // The owner thinks every AIIntervalTime seconds; the stun wears off over time.
    public virtual void Update()
    {
        if (isEnemyDead) return;
        if (stunNormalizedTimer > 0f)
            stunNormalizedTimer = Mathf.Max(0f, stunNormalizedTimer - Time.deltaTime / (enemyType != null ? enemyType.stunTimeMultiplier : 1f));
        // Clients that do not own the enemy stop here, while the game moves them toward
        // serverPosition and targetYRotation, which this stub never does.
        if (!IsOwner) return;
        nextIntervalIn -= Time.deltaTime;
        // The small margin keeps float rounding of the steps from costing a whole extra frame.
        if (nextIntervalIn > 0.001f) return;
        nextIntervalIn = AIIntervalTime;
        DoAIInterval();
    }

    /// <summary>
    /// The game returns at once here while inSpecialAnimation is set, but this stub keeps steering
    /// and syncing through it.
    /// </summary>
    public virtual void DoAIInterval()
    {
        if (movingTowardsTargetPlayer && targetPlayer != null)
        {
            destination = targetPlayer.transform.position;
            moveTowardsDestination = true;
        }
        if (currentSearch != null && currentSearch.inProgress) ContinueSearch(currentSearch);
        if (moveTowardsDestination && agent != null && agent.enabled) agent.SetDestination(destination);
        SyncPositionToClients();
    }

    /// <summary>
    /// This only records the position and yaw, while the game's version also sends them to the
    /// other clients once the enemy has moved past updatePositionThreshold.
    /// </summary>
    public void SyncPositionToClients()
    {
        serverPosition = transform.position;
        targetYRotation = transform.eulerAngles.y;
    }

    /// <summary>
    /// Unlike the game, which tells every client about the switch and plays the state's sounds,
    /// this only sets the index on this machine.
    /// </summary>
    public void SwitchToBehaviourState(int stateIndex) => SwitchToBehaviourStateOnLocalClient(stateIndex);

    public void SwitchToBehaviourStateOnLocalClient(int stateIndex)
    {
        currentBehaviourStateIndex = stateIndex;
    }

    public bool SetDestinationToPosition(Vector3 position, bool checkForPath = false)
    {
        if (checkForPath)
        {
            if (!NavMesh.SamplePosition(position, out var hit, 1.75f, NavMesh.AllAreas)) return false;
            position = hit.position;
            if (agent == null || !agent.CalculatePath(position, path1) || path1.status != NavMeshPathStatus.PathComplete) return false;
        }
        destination = position;
        moveTowardsDestination = true;
        return true;
    }

    public void SetMovingTowardsTargetPlayer(PlayerControllerB playerScript)
    {
        targetPlayer = playerScript;
        movingTowardsTargetPlayer = true;
    }

    public void StartSearch(Vector3 startOfSearch, AISearchRoutine newSearch = null)
    {
        if (currentSearch != null && currentSearch != newSearch) StopSearch(currentSearch);
        currentSearch = newSearch ?? new AISearchRoutine();
        currentSearch.center = startOfSearch;
        currentSearch.currentNode = null;
        currentSearch.visited.Clear();
        currentSearch.inProgress = true;
        ContinueSearch(currentSearch);
    }

    public void StopSearch(AISearchRoutine search, bool clear = true)
    {
        if (search == null) return;
        search.inProgress = false;
        if (clear)
        {
            search.currentNode = null;
            search.visited.Clear();
        }
        if (currentSearch == search) currentSearch = null;
    }

    // Heads for the search's current node until it is reached, then on to the nearest unvisited
    // reachable node to the centre.
    private void ContinueSearch(AISearchRoutine search)
    {
        if (search.currentNode != null && Vector3.Distance(transform.position, search.currentNode.position) > 1f)
        {
            SetDestinationToPosition(search.currentNode.position);
            return;
        }
        if (search.currentNode != null) search.visited.Add(search.currentNode);
        var next = Nodes(search.center, false, false, -1).FirstOrDefault(n => !search.visited.Contains(n));
        if (next == null && search.visited.Count > 0)
        {
            search.visited.Clear();
            next = Nodes(search.center, false, false, -1).FirstOrDefault();
        }
        search.currentNode = next;
        if (next != null) SetDestinationToPosition(next.position);
    }

    // The reachable AI nodes ordered by their distance from a position.
    private IEnumerable<Transform> Nodes(Vector3 from, bool farthestFirst, bool avoidLineOfSight, int capDistance)
    {
        var nodes = allAINodes.Where(n => n != null).Select(n => n.transform)
            .Where(n => capDistance < 0 || Vector3.Distance(transform.position, n.position) <= capDistance)
            .OrderBy(n => (farthestFirst ? -1f : 1f) * Vector3.Distance(from, n.position));
        foreach (var node in nodes)
        {
            if (avoidLineOfSight && !Physics.Linecast(from, node.position, StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore)) continue;
            var path = new NavMeshPath();
            if (agent != null && agent.CalculatePath(node.position, path) && path.status == NavMeshPathStatus.PathComplete) yield return node;
        }
    }

    // The whole search runs at once here, so the asynchronous options change nothing.
    public Transform ChooseFarthestNodeFromPosition(Vector3 pos, bool avoidLineOfSight = false, int offset = 0, bool doAsync = false, int maxAsyncIterations = 50, int capDistance = -1) =>
        Nodes(pos, true, avoidLineOfSight, capDistance).Skip(offset).FirstOrDefault();

    public Transform ChooseClosestNodeToPosition(Vector3 pos, bool avoidLineOfSight = false, int offset = 0) =>
        Nodes(pos, false, avoidLineOfSight, -1).Skip(offset).FirstOrDefault();

    public PlayerControllerB CheckLineOfSightForPlayer(float width = 45f, int range = 60, int proximityAwareness = -1)
    {
        foreach (var player in StartOfRound.Instance.allPlayerScripts)
        {
            if (player == null || !player.isPlayerControlled || player.isPlayerDead || player.gameplayCamera == null) continue;
            if (CheckLineOfSightForPosition(player.gameplayCamera.transform.position, width, range, proximityAwareness)) return player;
        }
        return null;
    }

    // Seen when within range, not behind a wall, and inside the cone of the given half-angle
    // around the eye's forward, or anywhere within proximity awareness.
    public bool CheckLineOfSightForPosition(Vector3 objectPosition, float width = 45f, int range = 60, float proximityAwareness = -1f, Transform overrideEye = null)
    {
        var from = overrideEye != null ? overrideEye : eye != null ? eye : transform;
        float distance = Vector3.Distance(from.position, objectPosition);
        if (distance > range) return false;
        if (Physics.Linecast(from.position, objectPosition, StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore)) return false;
        return distance < proximityAwareness || Vector3.Angle(from.forward, objectPosition - from.position) < width;
    }

    public bool PlayerIsTargetable(PlayerControllerB playerScript, bool cannotBeInShip = false, bool overrideInsideFactoryCheck = false, bool allowInAnimation = false)
    {
        if (playerScript == null || !playerScript.isPlayerControlled || playerScript.isPlayerDead) return false;
        if (cannotBeInShip && playerScript.isInHangarShipRoom) return false;
        if (!overrideInsideFactoryCheck && playerScript.isInsideFactory == isOutside) return false;
        return allowInAnimation || !playerScript.inSpecialInteractAnimation;
    }

    public PlayerControllerB MeetsStandardPlayerCollisionConditions(Collider other, bool inKillAnimation = false, bool overrideIsInsideFactoryCheck = false)
    {
        if (isEnemyDead || stunNormalizedTimer > 0f || (inSpecialAnimation && !inKillAnimation)) return null;
        // The game also turns away any player but the local one here, but this stub returns
        // whichever targetable player the collider belongs to.
        var player = other.GetComponent<PlayerControllerB>();
        return PlayerIsTargetable(player, false, overrideIsInsideFactoryCheck, true) ? player : null;
    }

    // Each enemy decides what a touch, a hit or a noise does to it.
    public virtual void OnCollideWithPlayer(Collider other)
    {
    }

    public virtual void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
    {
    }

    public virtual void DetectNoise(Vector3 noisePosition, float noiseLoudness, int timesPlayedInOneSpot = 0, int noiseID = 0)
    {
    }

    public virtual void CancelSpecialAnimationWithPlayer()
    {
        var player = inSpecialAnimationWithPlayer;
        if (player != null)
        {
            player.inSpecialInteractAnimation = false;
            player.snapToServerPosition = false;
            if (player.inAnimationWithEnemy == this) player.inAnimationWithEnemy = null;
        }
        inSpecialAnimationWithPlayer = null;
        inSpecialAnimation = false;
    }

    public void KillEnemyOnOwnerClient(bool overrideDestroy = false)
    {
        // The game forwards the kill over the network so that every client runs KillEnemy, but
        // this stub kills only the owner's own instance.
        if (IsOwner) KillEnemy(overrideDestroy || (enemyType != null && enemyType.destroyOnDeath));
    }

    public virtual void KillEnemy(bool destroy = false)
    {
        if (isEnemyDead || (enemyType != null && !enemyType.canDie)) return;
        isEnemyDead = true;
        StopSearch(currentSearch);
        movingTowardsTargetPlayer = false;
        moveTowardsDestination = false;
        if (agent != null) agent.enabled = false;
        if (destroy && IsServer && IsSpawned) NetworkObject.Despawn();
    }
}

public class HoarderBugAI : EnemyAI
{
    /// <summary>
    /// Unlike the game's hoarding bug, this one adds nothing to the shared enemy behaviour.
    /// </summary>
    public override void Start()
    {
        base.Start();
    }
}
