/*
 * Builds the Dealer's card table once as a LethalLib network prefab and keeps it in Prefab.
 * BuildAndRegister creates the prefab root first, then hangs the table's visual, collision,
 * navmesh, croupier, board, speech bubble, three interact triggers and scan node beneath it. Last,
 * it adds DealerTable and DealerView and hands them references to those children. Trigger is the
 * helper shared by the Bet, Hit and Stand pads. A missing table model falls back to a box and a
 * missing croupier model to an empty transform, so only the croupier Animator can end up null.
 */
using ElriRio.TalnedexGPT;
using LethalLib.Modules;
using TMPro;
using UnityEngine;
using UnityEngine.AI;

namespace ElriRio.Dealer;

/// <summary>
/// Builds the Dealer's card table as a network prefab: the table model (or a
/// plain box when the model is missing), a solid body with a carving navmesh
/// obstacle, the croupier, the board above, her speech bubble, the Bet, Hit
/// and Stand triggers, and a scan node.
/// </summary>
public static class DealerBuilder {
    /// <summary>
    /// Multiplies the model's own scale on X and Z, with TableHeightScale on Y. A unit-scale model
    /// becomes (1.15, 1.5, 1.15). The fallback box ignores both and uses Length, Height and Depth
    /// directly.
    /// </summary>
    private const float TableScale = 1.15f;
    private const float TableHeightScale = 1.5f;
    private const float Length = 3.887f;
    private const float Depth = 2.5185f;
    private const float Height = 1.395f;
    /// <summary>
    /// Puts the bubble at 2.5 + 0.35 = 2.85 above the floor and is also handed to DealerTable.
    /// </summary>
    internal const float CroupierHeight = 2.5f;
    internal const float FeltHeight = 1.26f;
    internal const float FeltDepth = 2.093f;
    internal const float RailHeight = 1.395f;
    internal const float RailDepth = 2.5185f;
    /// <summary>
    /// Places Hit at +0.95 on X and Stand at −0.95, on either side of Bet at 0.
    /// </summary>
    internal const float PadOffset = 0.95f;

    /// <summary>
    /// Stays null until BuildAndRegister runs, and is set before any child is built.
    /// </summary>
    public static GameObject Prefab { get; private set; }

    public static void BuildAndRegister() {
        var table = NetworkPrefabs.CreateNetworkPrefab("TalnedexDealerTable");
        Prefab = table;

        // The table itself, scaled up, or a plain box of its size.
        if (TalnedexAssets.CardTable != null) {
            var model = Object.Instantiate(TalnedexAssets.CardTable, table.transform, false);
            model.name = "Table";
            model.transform.localScale = Vector3.Scale(
                model.transform.localScale,
                new Vector3(TableScale, TableHeightScale, TableScale)
            );
        } else {
            var box = GameObject.CreatePrimitive(PrimitiveType.Cube);
            // The box is only visual, so its own collider is removed and the Solid child does the
            // colliding.
            Object.DestroyImmediate(box.GetComponent<Collider>());
            box.transform.SetParent(table.transform, false);
            // Raising the cube by half its height (0.6975) puts its base on the table root's
            // floor.
            box.transform.localPosition = new Vector3(0f, Height * 0.5f, 0f);
            box.transform.localScale = new Vector3(Length, Height, Depth);
        }

        // A solid body a little inside the table, and an obstacle that carves
        // the navmesh around it and the croupier's side.
        var body = new GameObject("Solid");
        body.transform.SetParent(table.transform, false);
        body.layer = LayerMask.NameToLayer("Room");
        var solid = body.AddComponent<BoxCollider>();
        float solidHeight = 1.23f;
        solid.center = new Vector3(0f, solidHeight * 0.5f, 0f);
        // 3.65378 by 2.26665 by 1.23 sits just inside the 3.887 by 2.5185 by 1.395 table.
        solid.size = new Vector3(3.65378f, solidHeight, 2.26665f);
        var obstacle = body.AddComponent<NavMeshObstacle>();
        obstacle.shape = NavMeshObstacleShape.Box;
        obstacle.center = new Vector3(0f, Height * 0.5f, -0.4f);
        // The obstacle is 2.5185 + 1.2 = 3.7185 deep and centred at z −0.4, so it spans z −2.25925
        // to 1.45925. That takes in the croupier at −1.67925.
        obstacle.size = new Vector3(Length, Height, Depth + 1.2f);
        obstacle.carving = true;

        // The croupier behind the table, or an empty stand-in where she'd be.
        Animator croupier = null;
        Transform croupierModel;
        float croupierZ = -1.67925f;
        if (TalnedexAssets.CroupierModel != null) {
            var model = Object.Instantiate(TalnedexAssets.CroupierModel, table.transform, false);
            model.name = "Croupier";
            croupierModel = model.transform;
            croupierModel.localPosition = new Vector3(0f, 0f, croupierZ);
            // Stays null if the model has no Animator, and always stays null in the fallback
            // branch.
            croupier = model.GetComponent<Animator>();
        } else {
            croupierModel = new GameObject("Croupier").transform;
            croupierModel.SetParent(table.transform, false);
            croupierModel.localPosition = new Vector3(0f, 0f, croupierZ);
        }

        // The board above the table.
        var board = new GameObject("Board").AddComponent<TextMeshPro>();
        board.transform.SetParent(table.transform, false);
        board.transform.localPosition = new Vector3(0f, 3.45f, -0.3f);
        // Yawed 180° and tilted 10° so the text faces the +Z side, where the player pads are.
        board.transform.localRotation = Quaternion.Euler(10f, 180f, 0f);
        // The board's width matches the table's Length.
        board.rectTransform.sizeDelta = new Vector2(Length, 1f);
        board.fontSize = 3.2f;
        board.alignment = TextAlignmentOptions.Center;
        board.enableWordWrapping = false;
        board.richText = true;
        board.color = Color.white;
        board.gameObject.AddComponent<FontFromHud>();

        // The speech bubble above the croupier: a dark quad behind the text,
        // both hidden until she speaks.
        var bubbleRoot = new GameObject("Bubble").transform;
        bubbleRoot.SetParent(table.transform, false);
        bubbleRoot.localPosition = new Vector3(0f, CroupierHeight + 0.35f, croupierZ);
        var background = GameObject.CreatePrimitive(PrimitiveType.Quad);
        Object.DestroyImmediate(background.GetComponent<Collider>());
        background.transform.SetParent(bubbleRoot, false);
        // The 0.01 Z offset keeps the quad off the text's plane so the two don't overlap.
        background.transform.localPosition = new Vector3(0f, 0f, 0.01f);
        background.transform.localScale = new Vector3(2.4f, 0.32f, 1f);
        var material = new Material(Shader.Find("HDRP/Unlit") ?? Shader.Find("Unlit/Color"));
        // The colour is only set when the shader has _UnlitColor. With the Unlit/Color fallback
        // the material keeps its default colour.
        if (material.HasProperty("_UnlitColor"))
            material.SetColor("_UnlitColor", new Color(0.06f, 0.07f, 0.1f));
        background.GetComponent<Renderer>().sharedMaterial = material;
        var text = new GameObject("Text").AddComponent<TextMeshPro>();
        text.transform.SetParent(bubbleRoot, false);
        text.rectTransform.sizeDelta = new Vector2(2.3f, 0.3f);
        text.fontSize = 1.6f;
        text.alignment = TextAlignmentOptions.Center;
        text.enableWordWrapping = false;
        text.richText = true;
        var bubble = bubbleRoot.gameObject.AddComponent<TalnedexBubble>();
        bubble.text = text;
        bubble.background = background.transform;
        bubble.speaker = "Dealer";
        // Only the children are deactivated; the Bubble root and its TalnedexBubble stay active.
        text.gameObject.SetActive(false);
        background.SetActive(false);

        // The player's side of the table.
        float padZ = 1.10925f;
        // Each pad sits at z 1.10925 − 0.2 = 0.90925 and height 1.495, which is 0.1 above the
        // rail.
        var bet = Trigger(table.transform, "Bet", new Vector3(0f, 1.495f, padZ - 0.2f), new Vector3(1.6f, 0.5f, 1f), "Bet held scrap : [LMB]");
        var hit = Trigger(table.transform, "Hit", new Vector3(PadOffset, 1.495f, padZ - 0.2f), new Vector3(1.2f, 0.5f, 1f), "Hit : [LMB]");
        var stand = Trigger(table.transform, "Stand", new Vector3(-PadOffset, 1.495f, padZ - 0.2f), new Vector3(1.2f, 0.5f, 1f), "Stand : [LMB]");

        var scan = new GameObject("ScanNode");
        scan.transform.SetParent(table.transform, false);
        // The node sits on the croupier's Z, at 1.995 high.
        scan.transform.localPosition = new Vector3(0f, 1.995f, croupierZ);
        scan.layer = LayerMask.NameToLayer("ScanNode");
        var scanCollider = scan.AddComponent<BoxCollider>();
        scanCollider.isTrigger = true;
        scanCollider.size = Vector3.one * 0.6f;
        var node = scan.AddComponent<ScanNodeProperties>();
        node.headerText = "The Dealer";
        node.subText = "Double or nothing. Or worse.";
        node.nodeType = 0;
        // The node can only be scanned between 1 and 16 units and with a clear line of sight.
        node.minRange = 1;
        node.maxRange = 16;
        node.requiresLineOfSight = true;

        // DealerTable is added last, once every child it is handed exists.
        var dealer = table.AddComponent<DealerTable>();
        dealer.croupier = croupier;
        dealer.croupierModel = croupierModel;
        dealer.bubble = bubble;
        dealer.board = board;
        dealer.betTrigger = bet;
        dealer.hitTrigger = hit;
        dealer.standTrigger = stand;
        dealer.croupierHeight = CroupierHeight;
        dealer.view = table.AddComponent<DealerView>();
        // The view gets the same croupier transform as the table, which may be the empty fallback.
        dealer.view.croupierModel = croupierModel;
    }

    /// <summary>
    /// Makes a child tagged InteractTrigger on the InteractableObject layer, with a trigger box of
    /// the given size. Its InteractTrigger shows the given tip, accepts one- or two-handed items,
    /// fires on a press rather than a hold, and waits 0.6 s between uses.
    /// </summary>
    private static InteractTrigger Trigger(Transform parent, string name, Vector3 at, Vector3 size, string tip) {
        var trigger = new GameObject(name);
        trigger.transform.SetParent(parent, false);
        trigger.transform.localPosition = at;
        trigger.tag = "InteractTrigger";
        trigger.layer = LayerMask.NameToLayer("InteractableObject");
        var collider = trigger.AddComponent<BoxCollider>();
        collider.isTrigger = true;
        collider.size = size;
        var interact = trigger.AddComponent<InteractTrigger>();
        interact.hoverTip = tip;
        interact.disabledHoverTip = "";
        interact.interactable = true;
        interact.oneHandedItemAllowed = true;
        interact.twoHandedItemAllowed = true;
        interact.holdInteraction = false;
        interact.interactCooldown = true;
        interact.cooldownTime = 0.6f;
        interact.disableTriggerMesh = false;
        return interact;
    }
}
