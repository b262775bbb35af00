/*
 * Builds the whole TalnedexGPT enemy in code and registers it. BuildAndRegister makes a network
 * prefab and gives it a NavMeshAgent, two positional audio sources, and either an instantiated
 * dealer model or a headset made of primitives. It then adds a light-faded name tag, a hidden
 * speech bubble, a hold point, a trigger collider, a scan node, and the AI and theme components.
 * After that it creates an EnemyType for the prefab and registers it for every level. The static
 * EnemyType property is assigned only once the type is fully configured. Billboard and FontFromHud
 * are small helper components attached to the text objects.
 */
using GameNetcodeStuff;
using LethalLib.Modules;
using TMPro;
using UnityEngine;
using UnityEngine.AI;

namespace ElriRio.TalnedexGPT;

/// <summary>
/// Builds the TalnedexGPT EnemyType, its network prefab, its scan node and its five behaviour
/// states, and registers it as a spawnable enemy on every level.
/// </summary>
public static class TalnedexGPTBuilder
{
    /// <summary>
    /// Stays null until BuildAndRegister has run; TalnedexGPTHomePatch checks for null before it
    /// spawns anything.
    /// </summary>
    public static EnemyType EnemyType { get; private set; } = null!;

    public static void BuildAndRegister()
    {
        var prefab = NetworkPrefabs.CreateNetworkPrefab("TalnedexGPT");
        prefab.tag = "Enemy";
        prefab.layer = LayerMask.NameToLayer("Enemies");

        var agent = prefab.AddComponent<NavMeshAgent>();
        agent.radius = 0.45f;
        agent.height = 1.8f;
        agent.speed = 2.5f;
        agent.angularSpeed = 400f;
        agent.acceleration = 12f;
        agent.stoppingDistance = 0.2f;
        agent.obstacleAvoidanceType = ObstacleAvoidanceType.LowQualityObstacleAvoidance;

        var voice = AddAudio(prefab, "CreatureVoice");
        var sfx = AddAudio(prefab, "CreatureSFX");

        Transform model;
        Transform eye;
        Renderer? screen = null;
        Animator? animator = null;
        float size;
        // The two branches fill in model, eye and size. For the fallback headset, size is 1.75, so
        // the name tag sits at 1.9, the bubble at 2.25 and the collider box is centred at 0.875.
        if (TalnedexAssets.DealerModel != null)
        {
            var dealer = Object.Instantiate(TalnedexAssets.DealerModel, prefab.transform, false);
            dealer.name = "Dealer";
            model = dealer.transform;
            animator = dealer.GetComponent<Animator>();
            // If the rig has no bone with that name, the eye falls back to the model root.
            eye = FindDeep(model, "mixamorig:Head") ?? model;
            FaceForward(model);
            size = Plugin.TalnedexGPTHeight.Value;
        }
        else
        {
            // Fallback when the dealer asset is missing. Here the screen renderer is set, while
            // animator stays null.
            model = new GameObject("Model").transform;
            model.SetParent(prefab.transform, false);
            model.localPosition = new Vector3(0f, 1.35f, 0f);
            eye = model;

            // headset: a dark box for the head, a screen on its face and a bar below
            Primitive(PrimitiveType.Cube, model, Vector3.zero,
                new Vector3(0.9f, 0.62f, 0.14f), Lit(new Color(0.12f, 0.12f, 0.14f)));
            var lens = Primitive(PrimitiveType.Quad, model, new Vector3(0f, 0.01f, 0.072f),
                new Vector3(0.8f, 0.5f, 1f), Unlit(new Color(0.05f, 0.35f, 0.25f)));
            // A Unity quad's visible side faces −Z, so turning it 180° on Y makes it show toward
            // +Z, the side it is offset to.
            lens.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);
            screen = lens.GetComponent<Renderer>();
            Primitive(PrimitiveType.Cube, model, new Vector3(0f, -0.48f, 0.12f),
                    new Vector3(0.7f, 0.04f, 0.24f), Lit(new Color(0.2f, 0.2f, 0.22f)))
                .transform.localRotation = Quaternion.Euler(12f, 0f, 0f);
            // the screen: >:)
            var face = new GameObject("Face").AddComponent<TextMeshPro>();
            face.transform.SetParent(model, false);
            face.transform.localPosition = new Vector3(0f, 0.01f, 0.075f);
            face.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);
            face.rectTransform.sizeDelta = new Vector2(0.8f, 0.5f);
            face.fontSize = 3f;
            face.alignment = TextAlignmentOptions.Center;
            face.color = new Color(0.5f, 1f, 0.75f);
            face.text = "> :)";
            // The text starts without its final font. FontFromHud copies the chat font once the
            // HUD exists.
            face.gameObject.AddComponent<FontFromHud>();
            size = 1.75f;
        }

        var nameTag = new GameObject("NameTag").AddComponent<TextMeshPro>();
        nameTag.transform.SetParent(prefab.transform, false);
        nameTag.transform.localPosition = new Vector3(0f, size + 0.15f, 0f);
        nameTag.rectTransform.sizeDelta = new Vector2(1.5f, 0.3f);
        nameTag.fontSize = 2.2f;
        nameTag.alignment = TextAlignmentOptions.Center;
        nameTag.color = new Color(0.49f, 0.94f, 0.71f);
        nameTag.text = "TalnedexGPT";
        nameTag.gameObject.AddComponent<FontFromHud>();
        nameTag.gameObject.AddComponent<Billboard>();
        // unlike the bubble, the name fades with the light that reaches it
        var nameLit = nameTag.gameObject.AddComponent<LitByScene>();
        // litColor must be read before the colour is cleared. In the other order the tag would
        // fade toward clear and never show. The clear colour keeps the tag invisible until
        // LitByScene raises it.
        nameLit.text = nameTag;
        nameLit.litColor = nameTag.color;
        nameTag.color = Color.clear;

        var bubble = new GameObject("Bubble").transform;
        bubble.SetParent(prefab.transform, false);
        bubble.localPosition = new Vector3(0f, size + 0.5f, 0f);
        var bg = Primitive(PrimitiveType.Quad, bubble, Vector3.zero,
            new Vector3(1.9f, 0.32f, 1f), Unlit(new Color(0.06f, 0.07f, 0.1f)));
        // Pushed 0.01 back so the background quad and the text don't share a plane.
        bg.transform.localPosition = new Vector3(0f, 0f, 0.01f);
        var text = new GameObject("Text").AddComponent<TextMeshPro>();
        text.transform.SetParent(bubble, false);
        text.rectTransform.sizeDelta = new Vector2(1.8f, 0.3f);
        text.fontSize = 1.6f;
        text.alignment = TextAlignmentOptions.Center;
        text.enableWordWrapping = false;
        text.richText = true;
        // The bubble component gets references to its text and background. Both start inactive.
        var b = bubble.gameObject.AddComponent<TalnedexBubble>();
        b.text = text;
        b.background = bg.transform;
        text.gameObject.SetActive(false);
        bg.SetActive(false);

        var holdPoint = new GameObject("HoldPoint").transform;
        holdPoint.SetParent(prefab.transform, false);
        // The AI receives this as ai.holdPoint.
        holdPoint.localPosition = new Vector3(0f, 0f, 1.3f); // ahead of it, where the player can see it

        var collision = new GameObject("Collision");
        collision.transform.SetParent(prefab.transform, false);
        collision.tag = "Enemy";
        collision.layer = LayerMask.NameToLayer("Enemies");
        var box = collision.AddComponent<BoxCollider>();
        // A trigger, so it reports overlaps without blocking movement. Its height follows size,
        // for example 1.75 for the headset.
        box.isTrigger = true;
        box.center = new Vector3(0f, size * 0.5f, 0f);
        box.size = new Vector3(1f, size, 1f);
        var body = collision.AddComponent<Rigidbody>();
        // Unity only raises trigger events when one side has a Rigidbody. Making it kinematic and
        // gravity-free keeps physics from moving it.
        body.isKinematic = true;
        body.useGravity = false;
        var detect = collision.AddComponent<EnemyAICollisionDetect>();

        var scan = new GameObject("ScanNode");
        // Parented to the model rather than the prefab root, so it moves with the model.
        scan.transform.SetParent(model, false);
        scan.layer = LayerMask.NameToLayer("ScanNode");
        var scanCollider = scan.AddComponent<BoxCollider>();
        scanCollider.isTrigger = true;
        scanCollider.size = Vector3.one * 0.6f;
        var scanProps = scan.AddComponent<ScanNodeProperties>();
        scanProps.headerText = "TalnedexGPT";
        scanProps.subText = "Feeling lucky?";
        scanProps.nodeType = 1; // danger
        scanProps.minRange = 1;
        scanProps.maxRange = 14;
        scanProps.requiresLineOfSight = true;

        var ai = prefab.AddComponent<TalnedexGPTAI>();
        ai.creatureVoice = voice;
        ai.creatureSFX = sfx;
        ai.eye = eye;
        ai.model = model;
        ai.holdPoint = holdPoint;
        ai.bubble = b;
        ai.screenRenderer = screen;
        ai.bodyAnimator = animator;
        // The same animator goes into both fields, and both are null for the headset.
        ai.targetHeight = size;
        ai.creatureAnimator = animator;

        var theme = prefab.AddComponent<TalnedexThemePlayer>();
        theme.ai = ai;

        ai.AIIntervalTime = 0.2f;
        ai.syncMovementSpeed = 0.22f;
        ai.updatePositionThreshold = 0.4f;
        // The order fixes the state indices 0 to 4. TalnedexThemePlayer treats 1 (Chase) and 2
        // (Holding) as hunting.
        ai.enemyBehaviourStates = new[]
        {
            new EnemyBehaviourState { name = "Roam" },
            new EnemyBehaviourState { name = "Chase" },
            new EnemyBehaviourState { name = "Holding" },
            new EnemyBehaviourState { name = "Flee" },
            new EnemyBehaviourState { name = "WalkAway" }
        };
        // Set only now, because the AI component did not exist when the detector was added.
        detect.mainScript = ai;

        var type = ScriptableObject.CreateInstance<EnemyType>();
        type.name = "TalnedexGPT";
        type.enemyName = "TalnedexGPT";
        type.enemyPrefab = prefab;
        // A constant weight of 1 across the curve's range. The falloff curve below is unused
        // because useNumberSpawnedFalloff is false.
        type.probabilityCurve = AnimationCurve.Constant(0f, 1f, 1f);
        type.numberSpawnedFalloff = AnimationCurve.Constant(0f, 10f, 1f);
        type.useNumberSpawnedFalloff = false;
        type.MaxCount = Plugin.TalnedexGPTMaxCount.Value;
        type.PowerLevel = 1f;
        type.canDie = true;
        type.canBeStunned = true;
        type.canBeDestroyed = true;
        type.destroyOnDeath = false;
        type.isOutsideEnemy = false;
        type.isDaytimeEnemy = false;
        type.doorSpeedMultiplier = 1f;
        type.stunTimeMultiplier = 1f;
        type.pushPlayerForce = 0.2f;
        type.pushPlayerDistance = 1.2f;
        ai.enemyType = type;

        EnemyType = type;

        // Spawnable on every level at the configured rarity. The HQ arrival is a separate spawn
        // from TalnedexGPTHomePatch.
        Enemies.RegisterEnemy(type, Plugin.TalnedexGPTRarity.Value,
            LethalLib.Modules.Levels.LevelTypes.All, Enemies.SpawnType.Default,
            null, null);
    }

    /// <summary>
    /// Depth-first, checking t itself before its children. It returns the first exact name match,
    /// or null if none exists.
    /// </summary>
    private static Transform? FindDeep(Transform t, string name)
    {
        if (t.name == name) return t;
        foreach (Transform child in t)
        {
            var found = FindDeep(child, name);
            if (found != null) return found;
        }
        return null;
    }

    /// <summary>
    /// Turns the model around when its face sits behind its head, so the face points the
    /// way the creature walks.
    /// </summary>
    private static void FaceForward(Transform model)
    {
        // The loop doesn't stop early, so the last renderer whose name starts with "Face" is the
        // one used. If either the head or the face is missing, the model is left unturned.
        var head = FindDeep(model, "mixamorig:Head");
        Renderer? face = null;
        foreach (var r in model.GetComponentsInChildren<Renderer>(true))
            if (r.name.StartsWith("Face")) face = r;
        if (head == null || face == null) return;

        // where the mesh actually draws, not where its object sits
        var drawn = face is SkinnedMeshRenderer s && s.sharedMesh != null
            ? face.transform.TransformPoint(s.sharedMesh.bounds.center)
            : face.transform.position;

        // Both points are taken into the parent's space, so the model's own rotation counts. For
        // example, a face drawn 0.1 behind the head gives offset.z = −0.1, which turns the model
        // half a turn.
        var offset = model.parent.InverseTransformPoint(drawn)
                     - model.parent.InverseTransformPoint(head.position);

        bool turned = offset.z < 0;
        if (turned) model.localRotation *= Quaternion.Euler(0f, 180f, 0f);

        Plugin.Log.LogInfo($"Dealer face offset from head: {offset} (turned: {turned})");
    }

    /// <summary>
    /// Each source is a child at head height, fully 3D, fading linearly from full volume at 2 m to
    /// silence at 30 m.
    /// </summary>
    private static AudioSource AddAudio(GameObject on, string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(on.transform, false);
        go.transform.localPosition = new Vector3(0f, 1.35f, 0f);
        var a = go.AddComponent<AudioSource>();
        a.playOnAwake = false;
        a.spatialBlend = 1f;
        a.rolloffMode = AudioRolloffMode.Linear;
        a.minDistance = 2f;
        a.maxDistance = 30f;
        return a;
    }

    private static GameObject Primitive(PrimitiveType kind, Transform parent, Vector3 pos,
        Vector3 scale, Material mat)
    {
        var g = GameObject.CreatePrimitive(kind);
        // The primitive's own collider is removed at once, so the visible parts never collide.
        // Collision comes from the separate trigger box instead.
        Object.DestroyImmediate(g.GetComponent<Collider>());
        g.transform.SetParent(parent, false);
        g.transform.localPosition = pos;
        g.transform.localScale = scale;
        g.GetComponent<Renderer>().sharedMaterial = mat;
        return g;
    }

    private static Material Lit(Color c)
    {
        // Shader.Find returns null for a missing shader, which makes Standard the fallback. HDRP's
        // Lit reads _BaseColor rather than the main colour, so the colour is written there too
        // when that property exists.
        var m = new Material(Shader.Find("HDRP/Lit") ?? Shader.Find("Standard")) { color = c };
        if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", c);
        return m;
    }

    private static Material Unlit(Color c)
    {
        // The same fallback pattern as Lit, with HDRP's Unlit reading _UnlitColor.
        var m = new Material(Shader.Find("HDRP/Unlit") ?? Shader.Find("Unlit/Color")) { color = c };
        if (m.HasProperty("_UnlitColor")) m.SetColor("_UnlitColor", c);
        return m;
    }
}

/// <summary>Keeps the object turned toward the active camera.</summary>
public class Billboard : MonoBehaviour
{
    private void LateUpdate()
    {
        // With no round or no active camera, the rotation is left as it is.
        var cam = StartOfRound.Instance != null && StartOfRound.Instance.activeCamera != null
            ? StartOfRound.Instance.activeCamera
            : null;
        // Forward points from the camera through the object, the way the camera looks.
        if (cam != null)
            transform.rotation = Quaternion.LookRotation(transform.position - cam.transform.position);
    }
}

/// <summary>The chat UI's font only exists once the HUD has been built — grab it then.</summary>
public class FontFromHud : MonoBehaviour
{
    private void Update()
    {
        // GetComponent runs every frame, but only until a font is set.
        var t = GetComponent<TMP_Text>();
        if (t.font == null && HUDManager.Instance != null && HUDManager.Instance.chatText != null)
            t.font = HUDManager.Instance.chatText.font;
        // Once a font is present, whether from the HUD or set earlier, Update stops running.
        if (t.font != null) enabled = false;
    }
}
