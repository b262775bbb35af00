/*
 * Builds the Knight enemy from a model in the addon's bundle, then puts it into a level through a
 * Harmony postfix. BuildAndRegister assembles a network prefab around a copy of the model: a
 * disabled NavMesh agent, a flat red floor marker, a trigger hitbox linked to the AI, a scan node,
 * two positional audio sources, and a KnightAI whose fields point at those parts. The resulting
 * EnemyType is kept in a static property that the postfix on RoundManager.SpawnSyncedProps reads.
 * If the model is missing, that property stays null and the postfix spawns nothing.
 */
using DunGen;
using GameNetcodeStuff;
using HarmonyLib;
using ElriRio.TalnedexGPT;
using LethalLib.Modules;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

namespace ElriRio.Knight
{
    /// <summary>
    /// The bundle only supplies the model at Assets/ElriRio/Interior;
    /// the behavior and the shape around it are a NetworkPrefab built here.
    /// </summary>
    public static class KnightBuilder
    {
        /// <summary>
        /// Null until BuildAndRegister completes, and stays null when the bundle lacks the model;
        /// KnightSpotPatch treats null as a reason to do nothing.
        /// </summary>
        public static EnemyType EnemyType { get; private set; }

        public static void BuildAndRegister()
        {
            GameObject model = TalnedexAssets.Prefab("Assets/ElriRio/Interior/KnightModel.prefab");
            // The early return creates no prefab and leaves EnemyType null, so the spawn patch
            // skips the Knight.
            if (model == null) { Plugin.Log.LogWarning("Bundle has no knight model: the Knight is skipped."); return; }

            // Tag and layer are set on the root here and again on every model child below, so the
            // whole enemy shares the Enemies layer.
            GameObject prefab = NetworkPrefabs.CreateNetworkPrefab("TalnedexKnight");
            prefab.tag = "Enemy";
            int enemyLayer = LayerMask.NameToLayer("Enemies");
            prefab.layer = enemyLayer;

            // A NavMesh agent, disabled at first.
            NavMeshAgent agent = prefab.AddComponent<NavMeshAgent>();
            agent.radius = 0.5f;
            agent.height = 2.6f;
            agent.enabled = false;

            // With worldPositionStays false, the model keeps its own local layout under the prefab
            // root.
            GameObject body = Object.Instantiate(model, prefab.transform, false);
            body.name = "Model";

            // The whole model goes on the enemies layer; the "Eye" renderers are handed to the AI.
            var eyes = new System.Collections.Generic.List<Renderer>();
            // The true argument includes inactive children, and the result includes body itself;
            // each child named exactly Eye adds whatever Renderer it carries.
            foreach (Transform t in body.GetComponentsInChildren<Transform>(true))
            {
                t.gameObject.layer = enemyLayer;
                if (t.name == "Eye") eyes.Add(t.GetComponent<Renderer>());
            }

            // A red floor marker under the Knight.
            GameObject mark = GameObject.CreatePrimitive(PrimitiveType.Quad);
            // DestroyImmediate removes the primitive's collider at once rather than at frame end,
            // so the marker carries no collider.
            Object.DestroyImmediate(mark.GetComponent<Collider>());
            mark.name = "LandingMark";
            mark.transform.SetParent(prefab.transform, false);
            mark.transform.localPosition = new Vector3(0f, 0.05f, 0f);
            // A 90 degree turn about X lays the quad flat with its face upward, 0.05 above the
            // Knight's feet, and the 1.9 scale makes it 1.9 units across.
            mark.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            mark.transform.localScale = new Vector3(1.9f, 1.9f, 1f);
            // Shader.Find returns null when a shader is absent, so HDRP/Unlit is tried first and
            // Unlit/Color is the fallback.
            var paint = new Material(Shader.Find("HDRP/Unlit") ?? Shader.Find("Unlit/Color"));
            paint.color = new Color(0.9f, 0.05f, 0.03f);
            // HDRP's unlit shader reads _UnlitColor rather than the main color, so the same red is
            // written there too when that property exists.
            if (paint.HasProperty("_UnlitColor")) paint.SetColor("_UnlitColor", new Color(0.9f, 0.05f, 0.03f));
            mark.GetComponent<Renderer>().sharedMaterial = paint;

            // The game's hit detection: without this the shotgun passes through it.
            var collider = new GameObject("Collision");
            collider.transform.SetParent(prefab.transform, false);
            collider.tag = "Enemy";
            collider.layer = enemyLayer;
            var hitbox = collider.AddComponent<BoxCollider>();
            hitbox.isTrigger = true;
            // Centered at 1.4 with a height of 2.8, the box spans from the feet at 0 up to 2.8.
            hitbox.center = new Vector3(0f, 1.4f, 0f);
            hitbox.size = new Vector3(1.1f, 2.8f, 1.1f);
            Rigidbody hitboxBody = collider.AddComponent<Rigidbody>();
            // A kinematic Rigidbody without gravity lets the trigger report contacts while staying
            // where its parent puts it.
            hitboxBody.isKinematic = true;
            hitboxBody.useGravity = false;
            // Its mainScript can only be set once the KnightAI exists, further down.
            EnemyAICollisionDetect hitSensor = collider.AddComponent<EnemyAICollisionDetect>();

            // The scan node: close range, line of sight required.
            var scan = new GameObject("ScanNode");
            scan.transform.SetParent(prefab.transform, false);
            scan.transform.localPosition = new Vector3(0f, 2f, 0f);
            scan.layer = LayerMask.NameToLayer("ScanNode");
            var scanBox = scan.AddComponent<BoxCollider>();
            scanBox.isTrigger = true;
            scanBox.size = Vector3.one * 0.6f;
            var scanProps = scan.AddComponent<ScanNodeProperties>();
            scanProps.headerText = "The Knight";
            scanProps.subText = "Moves when you move.";
            scanProps.nodeType = 1;
            scanProps.minRange = 1;
            scanProps.maxRange = 10;
            scanProps.requiresLineOfSight = true;

            KnightAI ai = prefab.AddComponent<KnightAI>();
            ai.creatureVoice = Audio(prefab, "CreatureVoice", 28f);
            ai.creatureSFX = Audio(prefab, "CreatureSFX", 40f);
            ai.eye = body.transform;
            ai.model = body.transform;
            ai.eyes = eyes.ToArray();
            ai.mark = mark.transform;
            ai.AIIntervalTime = 0.2f;
            ai.syncMovementSpeed = 0.05f;
            ai.updatePositionThreshold = 0.4f;
            // Behaviour states are addressed by their position in this array, so Statue is 0 and
            // Hunt is 1; reordering them changes what each index means.
            ai.enemyBehaviourStates = new[]
            {
                new EnemyBehaviourState { name = "Statue" },
                new EnemyBehaviourState { name = "Hunt" },
            };
            hitSensor.mainScript = ai;

            var type = ScriptableObject.CreateInstance<EnemyType>();
            type.name = "TalnedexKnight";
            type.enemyName = "The Knight";
            type.enemyPrefab = prefab;
            type.probabilityCurve = AnimationCurve.Constant(0f, 1f, 1f);
            type.numberSpawnedFalloff = AnimationCurve.Constant(0f, 10f, 1f);
            type.MaxCount = 1;
            type.PowerLevel = 1f;
            type.canDie = false;
            type.canBeStunned = true;
            type.canBeDestroyed = false;
            type.destroyOnDeath = false;
            type.isOutsideEnemy = false;
            type.isDaytimeEnemy = false;
            type.doorSpeedMultiplier = 1f;
            type.stunTimeMultiplier = 1f;
            // The prefab's KnightAI holds the same EnemyType instance that the spawn patch later
            // passes to SpawnEnemyGameObject.
            ai.enemyType = type;

            EnemyType = type;
            Plugin.Log.LogInfo("Built the Knight.");
        }

        /// <summary>
        /// Creates a child holder with a fully 3D AudioSource that does not play on awake. With
        /// linear rolloff it plays at full volume within 3 units and fades to silence at reach,
        /// which is 28 for the voice and 40 for effects.
        /// </summary>
        static AudioSource Audio(GameObject on, string name, float reach)
        {
            var holder = new GameObject(name);
            holder.transform.SetParent(on.transform, false);
            // Chest height, not the origin's: the model is feet-down.
            holder.transform.localPosition = new Vector3(0f, 1.5f, 0f);
            var source = holder.AddComponent<AudioSource>();
            source.playOnAwake = false;
            source.spatialBlend = 1f;
            source.rolloffMode = AudioRolloffMode.Linear;
            source.minDistance = 3f;
            source.maxDistance = reach;
            return source;
        }
    }

    [HarmonyPatch(typeof(RoundManager), "SpawnSyncedProps")]
    internal static class KnightSpotPatch
    {
        public const string MarkerName = "TalnedexKnightSpot";

        // On the server, the first marker in the level may get a Knight, kept to the tile it stands in.
        private static void Postfix(RoundManager __instance)
        {
            // Runs only on the server, and only after the Knight was built.
            if (!__instance.IsServer || KnightBuilder.EnemyType == null) return;

            // Scans every active Transform in the scene for the marker's exact name;
            // FindObjectsOfType gives no fixed order, so with several markers it is not fixed
            // which one is used.
            foreach (Transform spot in Object.FindObjectsOfType<Transform>())
            {
                if (spot.name != MarkerName) continue;
                // One roll decides for the whole level. Random.value lies between 0 and 1, so with
                // a chance of 0.25 a roll of 0.3 returns without a Knight, while a chance of 1
                // always spawns. Both branches return, so each call yields at most one Knight.
                if (UnityEngine.Random.value > Plugin.KnightSpawnChance.Value)
                {
                    Plugin.Log.LogInfo("The chess hall's Knight stays away this time.");
                    return;
                }
                NetworkObjectReference spawned = __instance.SpawnEnemyGameObject(
                    spot.position, spot.eulerAngles.y, -1, KnightBuilder.EnemyType);
                // The home is the DunGen Tile that contains the marker; if there is no tile, or
                // the network reference does not resolve, SetHome is not called.
                Tile home = spot.GetComponentInParent<Tile>();
                if (home != null && spawned.TryGet(out NetworkObject knight))
                    knight.GetComponent<KnightAI>().SetHome(home.Bounds);
                Plugin.Log.LogInfo("The Knight is on the board in the chess hall.");
                return;
            }
        }
    }
}
