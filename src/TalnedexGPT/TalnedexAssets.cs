using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace ElriRio.TalnedexGPT
{
    /// <summary>
    /// Loads the addon's own bundle from the plugin's folder.
    /// </summary>
    public static class TalnedexAssets
    {
        public const string BundleFile = "elririo_assets.bundle";
        /// <summary>
        /// Null until Load succeeds. Every lookup then returns null.
        /// </summary>
        static AssetBundle loaded;
        static readonly Dictionary<string, Material> Cards = new Dictionary<string, Material>();

        public static GameObject DealerModel { get; private set; }
        public static GameObject CroupierModel { get; private set; }
        public static GameObject CardTable { get; private set; }
        public static ScriptableObject InteriorFlow { get; private set; }

        /// <summary>Any prefab in the bundle, by its asset path.</summary>
        public static GameObject Prefab(string path) => loaded == null ? null : loaded.LoadAsset<GameObject>(path);

        /// <summary>A carryable's model prefab, by item id.</summary>
        public static GameObject ItemModel(string id) =>
            loaded == null ? null : loaded.LoadAsset<GameObject>("Assets/ElriRio/Items/" + id + ".prefab");


        public static Material CardMaterial(string name)
        {
            if (loaded == null) return null;
            // A failed load is cached as null and never retried for that name.
            if (!Cards.TryGetValue(name, out Material mat))
                Cards[name] = mat = loaded.LoadAsset<Material>("Assets/ElriRio/Cards/Mat/" + name + ".mat");
            return mat;
        }

        public static void Load(string pluginDir)
        {
            string path = Path.Combine(pluginDir, BundleFile);
            if (!File.Exists(path))
            {
                Plugin.Log.LogWarning("No " + BundleFile + " next to the DLL: TalnedexGPT uses the placeholder monitor.");
                return;
            }
            AssetBundle bundle = AssetBundle.LoadFromFile(path);
            // loaded is set only after a successful load.
            if (bundle == null) { Plugin.Log.LogError("Couldn't load " + path + "."); return; }
            loaded = bundle;
            DealerModel = bundle.LoadAsset<GameObject>("Assets/ElriRio/Prefabs/TalnedexGPTModel.prefab");
            CroupierModel = bundle.LoadAsset<GameObject>("Assets/ElriRio/Prefabs/CroupierModel.prefab");
            CardTable = bundle.LoadAsset<GameObject>("Assets/ElriRio/Prefabs/CardTable.prefab");
            // The interior's flow asset.
            InteriorFlow = bundle.LoadAsset<ScriptableObject>("Assets/ElriRio/Interior/ElriRioFlow.asset");
            Plugin.Log.LogInfo(DealerModel != null ? "Loaded TalnedexGPT's dealer model." : "Bundle has no TalnedexGPTModel prefab.");
            // Runs after the models are assigned, because it walks their renderers.
            RepairShaders(bundle);
        }

        /// <summary>
        /// The bundle's materials reference shaders by name; one that isn't supported in the
        /// game's runtime draws nothing at all. Rebind those to the game's own copy.
        /// </summary>
        static void RepairShaders(AssetBundle bundle)
        {
            // An empty renderer slot counts as unpairable.
            int total = 0, fixedUp = 0, unpairable = 0;
            var seenNames = new HashSet<string>();
            // Every material in the bundle, plus those the models and the table render.
            var materials = new HashSet<Material>(bundle.LoadAllAssets<Material>());
            foreach (GameObject root in new[] { DealerModel, CroupierModel, CardTable })
            {
                if (root == null) continue;
                foreach (Renderer mr in root.GetComponentsInChildren<Renderer>(true))
                    foreach (Material mat in mr.sharedMaterials)
                        if (mat != null) materials.Add(mat); else unpairable++;
            }
            foreach (Material mat in materials)
            {
                total++;

                if (mat.shader == null) { unpairable++; continue; }
                string shaderName = mat.shader.name + (mat.shader.isSupported ? "" : " (unsupported)");
                seenNames.Add(shaderName);
                if (mat.shader.isSupported) continue;
                // Looks the name up among the shaders the game has loaded. A miss or an
                // unsupported match leaves the material as it is.
                Shader fallback = Shader.Find(mat.shader.name);
                if (fallback == null || !fallback.isSupported) { unpairable++; continue; }
                if (fallback == mat.shader) continue; // same unsupported instance — would be a no-op
                // The queue is saved before the shader swap.
                int queue = mat.renderQueue;
                mat.shader = fallback;
                // The shader swap doesn't always carry the render queue across, so it is put back.
                mat.renderQueue = queue;
                fixedUp++;
            }
            Plugin.Log.LogInfo("Bundle materials: " + total + " (" + string.Join(", ", seenNames) + "); repaired " + fixedUp + ", still broken " + unpairable + ".");
        }
    }
}
