/*
 * Builds the plugin's scrap items from the Defs table and adapts them to the game.
 * BuildAndRegister runs once at startup. For each Def whose model the bundle holds, it makes a
 * network prefab with the model, a collider sized to its meshes, an audio source, a grabbable prop
 * and a scan node, then creates the matching Item and registers it with LethalLib. BorrowFromGame
 * runs later, when StartOfRound wakes, and fills in what the game's own item list provides.
 * ScrapSpawnPatch uses All together with InElriRio to decide which levels get the items.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ElriRio.Scrap
{
    // Scrap TalnedexChat HQ adds to the game.
    public static class TalnedexScrap
    {
        const float GameValueScale = 0.4f; // the game's minValue/maxValue stored per template

        /// <summary>
        /// One row of the scrap table. min and max are values before the division by
        /// GameValueScale.
        /// </summary>
        class Def
        {
            public string id;
            public string name;
            public int min;
            public int max;
            public float pounds; // carry weight in pounds
            public bool twoHanded;
            public bool metal;
            public bool small; // also spawns where the game's small items do
        }

        /// <summary>
        /// Each id must match a model name in the bundle. It also forms the prefab and Item name
        /// "TalnedexScrap" + id, so ids must be unique.
        /// </summary>
        static readonly Def[] Defs =
        {
            new Def { id = "GoldenBalloon", name = "Golden balloon", min = 45, max = 95, pounds = 0, small = false },
            new Def { id = "PartyDie", name = "Party die", min = 28, max = 60, pounds = 4, small = true },
            new Def { id = "Melon", name = "Festival melon", min = 50, max = 100, pounds = 24, twoHanded = true },
            new Def { id = "ChipStack", name = "Casino chips", min = 20, max = 52, pounds = 2, small = true },
            new Def { id = "GoldenKing", name = "Golden king", min = 80, max = 140, pounds = 16, metal = true, small = true },
            new Def { id = "TopHat", name = "TalnedexGPT's spare hat", min = 30, max = 70, pounds = 1, small = false },
            new Def { id = "TalnedexMug", name = "TalnedexChat mug", min = 12, max = 36, pounds = 3, small = true },
        };

        public static readonly List<Item> All = new List<Item>();
        /// <summary>
        /// Maps each built Item back to its Def so BorrowFromGame can read the small flag. It is
        /// filled together with All, so every item in All has an entry.
        /// </summary>
        static readonly Dictionary<Item, Def> DefOf = new Dictionary<Item, Def>();

        public static void BuildAndRegister()
        {
            foreach (var def in Defs)
            {
                // A missing model skips only that item, so All may hold fewer items than there are
                // Defs.
                var model = TalnedexGPT.TalnedexAssets.ItemModel(def.id);
                if (model == null)
                {
                    Plugin.Log.LogWarning("Bundle has no model for scrap '" + def.id + "': skipped.");
                    continue;
                }

                // A network prefab, so LethalLib can register the item.
                var prefab = LethalLib.Modules.NetworkPrefabs.CreateNetworkPrefab("TalnedexScrap" + def.id);
                var visual = Object.Instantiate(model, prefab.transform);
                visual.name = "Model";
                visual.transform.localPosition = Vector3.zero;
                visual.transform.localRotation = Quaternion.identity;

                // Each mesh's bounds are brought into the prefab's own space and
                // encapsulated, to size the collider.
                int props = LayerMask.NameToLayer("Props");
                // Every object under the prefab, including the model, goes on the Props layer. The
                // scan node is added after this loop, so it keeps its own ScanNode layer.
                foreach (var t in prefab.GetComponentsInChildren<Transform>(true))
                {
                    t.gameObject.layer = props;
                }
                prefab.tag = "PhysicsProp";
                var bounds = new Bounds();
                bool first = true;
                // The eight corners of each mesh's local box are transformed into prefab space,
                // and one box is grown around them. The first point seeds the box with zero size,
                // so the origin is not included unless a corner lies there. With no meshes, the
                // box stays empty at the origin.
                foreach (var filter in visual.GetComponentsInChildren<MeshFilter>(true))
                {
                    if (filter.sharedMesh == null) continue;
                    var toPrefab = prefab.transform.worldToLocalMatrix * filter.transform.localToWorldMatrix;
                    var local = filter.sharedMesh.bounds;
                    for (int i = 0; i < 8; i++)
                    {
                        // The three low bits of i pick the sign on each axis: i = 5 (binary 101)
                        // gives the corner at +x, -y, +z.
                        var corner = local.center + Vector3.Scale(local.extents,
                            new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                        var point = toPrefab.MultiplyPoint3x4(corner);
                        if (first) { bounds = new Bounds(point, Vector3.zero); first = false; }
                        else { bounds.Encapsulate(point); }
                    }
                }
                var collider = prefab.AddComponent<BoxCollider>();
                collider.center = bounds.center;
                // Vector3.Max works per axis, so a flat model 0.01 deep still gets a collider 0.08
                // deep while its other sides keep their size.
                collider.size = Vector3.Max(bounds.size, Vector3.one * 0.08f); // coins are flat

                var source = prefab.AddComponent<AudioSource>();
                source.playOnAwake = false;
                // Fully 3D sound at full volume up to 2 m, fading linearly to silence at 16 m.
                source.spatialBlend = 1f;
                source.rolloffMode = AudioRolloffMode.Linear;
                source.minDistance = 2f;
                source.maxDistance = 16f;

                var item = ScriptableObject.CreateInstance<Item>();
                item.name = "TalnedexScrap" + def.id;
                item.itemName = def.name;
                item.isScrap = true;
                // For the Golden king, 80 / 0.4 = 200 and 140 / 0.4 = 350 are stored.
                item.minValue = Mathf.RoundToInt(def.min / GameValueScale);
                item.maxValue = Mathf.RoundToInt(def.max / GameValueScale);
                // Weight is 1 plus pounds / 105: the 24 lb melon gives about 1.229, and the 0 lb
                // balloon exactly 1.
                item.weight = 1f + def.pounds / 105f;
                item.twoHanded = def.twoHanded;
                item.twoHandedAnimation = def.twoHanded;
                item.isConductiveMetal = def.metal;
                item.requiresBattery = false;
                item.itemSpawnsOnGround = true;
                item.restingRotation = Vector3.zero;
                item.verticalOffset = 0f;
                // Two-handed items sit further forward, 0.3 against 0.12.
                item.positionOffset = new Vector3(0f, 0.08f, def.twoHanded ? 0.3f : 0.12f);
                item.rotationOffset = Vector3.zero;
                item.grabAnim = def.twoHanded ? "HoldLung" : "";
                item.useAnim = "";
                item.pocketAnim = "";
                item.throwAnim = "";
                item.toolTips = new string[0];
                item.meshVariants = new Mesh[0];
                item.materialVariants = new Material[0];
                item.clinkAudios = new AudioClip[0];
                // Filled in from the game's own item groups by BorrowFromGame.
                item.spawnPositionTypes = new List<ItemGroup>();
                item.spawnPrefab = prefab;

                var grabbable = prefab.AddComponent<PhysicsProp>();
                grabbable.itemProperties = item;
                grabbable.grabbable = true;
                grabbable.grabbableToEnemies = true;
                grabbable.mainObjectRenderer = visual.GetComponentInChildren<MeshRenderer>(true);

                // A scan node at the centre of the item, showing its name and value.
                var node = new GameObject("ScanNode");
                node.transform.SetParent(prefab.transform, false);
                // The scan node sits at the centre of the computed bounds, so it lines up with the
                // model even when the model's origin is off-centre.
                node.transform.localPosition = bounds.center;
                node.layer = LayerMask.NameToLayer("ScanNode");
                node.AddComponent<BoxCollider>().size = Vector3.one * 0.3f;
                var scanProps = node.AddComponent<ScanNodeProperties>();
                scanProps.headerText = def.name;
                scanProps.subText = "Value: ";
                scanProps.nodeType = 2;
                scanProps.minRange = 1;
                scanProps.maxRange = 13;
                scanProps.requiresLineOfSight = true;

                LethalLib.Modules.Items.RegisterItem(item);
                All.Add(item);
                DefOf[item] = def;
            }
            Plugin.Log.LogInfo($"Registered {All.Count} TalnedexChat HQ scrap items.");
        }

        // Gives the items the icon and sounds of a game scrap item where they
        // have none, and the game's own spawn groups, looked up by name.
        internal static void BorrowFromGame(StartOfRound round)
        {
            // Returns early when no item was built or the round has no item list. Each later
            // StartOfRound runs this again and replaces the spawn groups.
            if (All.Count == 0 || round.allItemsList == null) return;

            // Leaving out the plugin's own items keeps them from being picked as the source of
            // icons, sounds or groups.
            var candidates = round.allItemsList.itemsList
                .Where(i => i != null && !All.Contains(i)).ToList();

            // The first game scrap that has an icon and both grab and drop sounds is the source
            // for every item. Its pocket sound is copied as it is, even when that is null.
            var vanilla = candidates.FirstOrDefault(i =>
                i.isScrap && i.itemIcon != null && i.grabSFX != null && i.dropSFX != null);
            var groups = new Dictionary<string, ItemGroup>();
            foreach (var item in candidates)
            {
                if (item.spawnPositionTypes == null) continue;
                foreach (var g in item.spawnPositionTypes)
                {
                    // Groups are keyed by name and the first one seen wins, so later groups with
                    // the same name are ignored.
                    if (g != null && !groups.ContainsKey(g.name)) groups[g.name] = g;
                }
            }
            foreach (var item in All)
            {
                if (vanilla != null)
                {
                    if (item.itemIcon == null) item.itemIcon = vanilla.itemIcon;
                    if (item.grabSFX == null) item.grabSFX = vanilla.grabSFX;
                    if (item.dropSFX == null) item.dropSFX = vanilla.dropSFX;
                    if (item.pocketSFX == null) item.pocketSFX = vanilla.pocketSFX;
                }
                // Small items may spawn at GeneralItemClass, SmallItems and TabletopItems points,
                // other items only at GeneralItemClass. Any name the game lacks is left out, so
                // the list can end up empty.
                var wanted = DefOf[item].small
                    ? new[] { "GeneralItemClass", "SmallItems", "TabletopItems" }
                    : new[] { "GeneralItemClass" };
                item.spawnPositionTypes = wanted.Where(groups.ContainsKey)
                    .Select(n => groups[n]).ToList();
            }
        }

        /// <summary>
        /// The interior matches by flow reference or by the name "ElriRioFlow". Any null along the
        /// chain gives false.
        /// </summary>
        internal static bool InElriRio(RoundManager round)
        {
            var generator = round.dungeonGenerator != null ? round.dungeonGenerator.Generator : null;
            var flow = generator != null ? generator.DungeonFlow : null;
            return flow != null && (flow == TalnedexGPT.TalnedexAssets.InteriorFlow || flow.name == "ElriRioFlow");
        }
    }
}
