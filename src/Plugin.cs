/*
 * Entry point of the BepInEx plugin. Awake binds every config entry into static fields that the
 * rest of the plugin reads. It then loads assets, builds and registers the content, registers the
 * interior and finally applies the Harmony patches. The order matters: logging and the coroutine
 * runner exist before anything that may log or start a coroutine, the netcode setup runs before
 * any builder, and assets load before the builders that take models from them. The interior is
 * registered only when its flow loaded and LethalLevelLoader is present; a failure there is logged
 * and the rest of the plugin still loads.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Bootstrap;
using HarmonyX = HarmonyLib.Harmony;

namespace ElriRio
{
    /// <summary>
    /// Guid, Name and Version feed the plugin attribute, and Guid also names the Harmony instance.
    /// LethalLib is a hard dependency, so BepInEx will not load this plugin without it.
    /// LethalLevelLoader is optional and, when installed, is loaded first.
    /// </summary>
    [BepInPlugin(Guid, Name, Version)]
    [BepInDependency(LethalLib.Plugin.ModGUID, BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("imabatby.lethallevelloader", BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "talnedex.elririo";
        public const string Name = "ElriRio";
        public const string Version = "0.2.1";

        /// <summary>
        /// Both are set at the start of Awake and read by other classes through Plugin, so nothing
        /// may use them before Awake has run.
        /// </summary>
        internal static ManualLogSource Log;
        internal static Runner Coroutines;

        // Config entries
        internal static ConfigEntry<int> TalnedexGPTRarity;
        /// <summary>
        /// Each entry is filled by Config.Bind in Awake from the plugin's config file, which
        /// BepInEx creates with the defaults when it is missing. The patches in this plugin read
        /// .Value each time they run.
        /// </summary>
        internal static ConfigEntry<int> TalnedexGPTMaxCount;
        internal static ConfigEntry<int> TalnedexGPTHealth;
        internal static ConfigEntry<float> TalnedexGPTChaseSpeed;
        internal static ConfigEntry<float> TalnedexGPTRetreatMin;
        internal static ConfigEntry<float> TalnedexGPTRetreatMax;
        internal static ConfigEntry<float> TalnedexGPTRetreatSpeed;
        internal static ConfigEntry<float> TalnedexGPTGiveUpSeconds;
        internal static ConfigEntry<float> TalnedexGPTDriftAfter;
        internal static ConfigEntry<float> TalnedexGPTHearingRange;
        internal static ConfigEntry<float> DealerTurnSeconds;
        internal static ConfigEntry<float> DealerLeaveDistance;
        internal static ConfigEntry<int> DealerMaxBet;
        internal static ConfigEntry<int> InteriorExperimentationWeight;
        internal static ConfigEntry<int> InteriorOtherMoonsWeight;
        internal static ConfigEntry<float> ThemeVolume;
        internal static ConfigEntry<float> ThemeHearDistance;
        internal static ConfigEntry<float> TalnedexGPTHeight;
        internal static ConfigEntry<int> ScrapRarity;
        internal static ConfigEntry<bool> TalnedexGPTAlwaysInHQ;
        internal static ConfigEntry<bool> LootBugPhotoOn;
        internal static ConfigEntry<int> KnightMovesPerHunt;
        internal static ConfigEntry<float> TalnedexGPTArrivesAfter;

        internal static ConfigEntry<float> KnightSpawnChance;
        internal static ConfigEntry<float> KnightStepDistance;
        internal static ConfigEntry<float> KnightWakeDistance;
        internal static ConfigEntry<float> KnightLoseDistance;
        internal static ConfigEntry<float> KnightStunSeconds;

        internal static ConfigEntry<bool> ScrapOnlyInHQ;

        void Awake()
        {
            Log = Logger;

            // A hidden object that survives scene loads, to start coroutines on.
            var go = new UnityEngine.GameObject("ElriRio Runner");
            // HideAndDontSave keeps the object out of the hierarchy and out of scene saving.
            // DontDestroyOnLoad keeps it, and any coroutine started on its Runner, alive across
            // scene changes.
            go.hideFlags = UnityEngine.HideFlags.HideAndDontSave;
            UnityEngine.Object.DontDestroyOnLoad(go);
            Coroutines = go.AddComponent<Runner>();

            // Bind takes the section, key, default and description. The default is used only when
            // the file has no saved value for that key.
            TalnedexGPTRarity = Config.Bind("TalnedexGPT", "Rarity", 40,
                "Spawn weight inside every interior (vanilla enemies are roughly 1-100).");
            TalnedexGPTAlwaysInHQ = Config.Bind("TalnedexGPT", "AlwaysInElriRio", true,
                "True: every TalnedexChat HQ interior gets one TalnedexGPT, whatever the game's own spawning picks. Elsewhere he depends on Rarity.");
            TalnedexGPTArrivesAfter = Config.Bind("TalnedexGPT", "ArrivesAfterSeconds", 60f,
                "With AlwaysInElriRio: about how long after the ship lands he appears, far from the players (the real delay is 60-140% of this).");
            TalnedexGPTMaxCount = Config.Bind("TalnedexGPT", "MaxCount", 1, "Most TalnedexGPTs at once.");
            TalnedexGPTHealth = Config.Bind("TalnedexGPT", "Health", 7, "Hits to kill (a shovel hit is 1). He never heals.");
            TalnedexGPTChaseSpeed = Config.Bind("TalnedexGPT", "ChaseSpeed", 9.8f, "Chase speed. A player walks at about 4.6 and sprints at about 10.3, so this is just under a sprint.");
            TalnedexGPTGiveUpSeconds = Config.Bind("TalnedexGPT", "GiveUpSeconds", 20f, "He drops a chase after this long without seeing his target.");
            TalnedexGPTDriftAfter = Config.Bind("TalnedexGPT", "DriftAfterSeconds", 40f,
                "After roaming this long without seeing anyone, he moves his search to the nearest player inside.");
            TalnedexGPTHearingRange = Config.Bind("TalnedexGPT", "HearingRange", 18f,
                "How far away he hears an ordinary noise while roaming (meters). Louder noises carry farther. 0 makes him deaf.");
            TalnedexGPTRetreatMin = Config.Bind("TalnedexGPT", "RetreatMinSeconds", 10f,
                "After a roll he runs as far from the players as he can for at least this long.");
            TalnedexGPTRetreatMax = Config.Bind("TalnedexGPT", "RetreatMaxSeconds", 15f,
                "...and at most this long. Then he hunts again; there is no other grab cooldown.");
            TalnedexGPTRetreatSpeed = Config.Bind("TalnedexGPT", "RetreatSpeed", 9.8f, "How fast he runs off after a roll.");
            TalnedexGPTHeight = Config.Bind("TalnedexGPT", "Height", 2.7f,
                "How tall he stands in meters. A player is about 2.5.");
            ThemeVolume = Config.Bind("TalnedexGPT", "ThemeVolume", 1.0f,
                "Volume of the TalnedexChat theme, which plays while he chases or holds someone (0 turns it off).");
            ThemeHearDistance = Config.Bind("TalnedexGPT", "ThemeHearDistance", 50f,
                "How far away you can faintly hear the chase theme (meters).");

            DealerMaxBet = Config.Bind("Dealer", "MaxBet", 400, "The most a piece of scrap can be worth to bet it.");
            DealerTurnSeconds = Config.Bind("Dealer", "TurnSeconds", 20f, "Seconds to choose hit or stand before he counts it as a stand.");
            DealerLeaveDistance = Config.Bind("Dealer", "LeaveDistance", 9f,
                "Walk this far from the table mid-hand and you forfeit the scrap (meters).");

            InteriorExperimentationWeight = Config.Bind("InteriorOdds", "Experimentation", -1,
                "How strongly Experimentation picks the TalnedexChat HQ interior. -1 = as much as all the game's interiors there put together, which is a 50/50 chance. 0 = never. The game's main interior weighs 300.");
            InteriorOtherMoonsWeight = Config.Bind("InteriorOdds", "OtherMoons", 150,
                "The same for every other moon. 0 = never. 150 is roughly one landing in three on most moons. Every player needs the same values.");

            ScrapRarity = Config.Bind("Scrap", "Rarity", 35,
                "Spawn weight of each TalnedexChat HQ scrap item (golden balloon, party die, melon, chips, golden king, top hat, mug). The game's own scrap weighs roughly 5-100 each. 0 = never.");
            ScrapOnlyInHQ = Config.Bind("Scrap", "OnlyInElriRio", true,
                "True: these items are only found inside the TalnedexChat HQ interior. False: in every interior.");

            KnightSpawnChance = Config.Bind("Knight", "SpawnChance", 1.0f,
                "Chance (0-1) that the chess hall, when the interior has one, holds the Knight.");
            KnightStepDistance = Config.Bind("Knight", "MetersPerJump", 5f,
                "The Knight jumps once each time its target has travelled this far (meters). A jump covers about 4 m, so above 4 a player walking straight off gains on it, and lower is deadlier.");
            KnightMovesPerHunt = Config.Bind("Knight", "MovesPerHunt", 10,
                "It gives up a hunt after this many jumps without a capture, rests, and returns to its square when nobody is near.");
            KnightWakeDistance = Config.Bind("Knight", "WakeDistance", 7f,
                "Moving within this distance of the statue, in its line of sight, wakes it (meters).");
            KnightLoseDistance = Config.Bind("Knight", "GiveUpDistance", 20f,
                "It gives up on a target farther away than this and becomes a statue again (meters).");
            KnightStunSeconds = Config.Bind("Knight", "StunSeconds", 6f, "How long a hit stops it. It cannot be killed.");
            LootBugPhotoOn = Config.Bind("LootBug", "PhotoFace", true,
                "True: the Hoarding bug is shown as the photo (built in, or lootbug.png next to the DLL) in place of its own model.");

            // Runs before any prefab is built or any patch is applied.
            InitNetcodePatcher();

            // Info.Location is the path of this plugin's DLL, so dir is its folder. dir is passed
            // to each loader below, and LootBugPhoto looks for lootbug.png there.
            var dir = System.IO.Path.GetDirectoryName(Info.Location);
            TalnedexGPT.VoiceLines.LoadAll(Coroutines, dir);
            // The assets load before the builders and RegisterInterior, which take their models
            // and InteriorFlow from TalnedexAssets.
            TalnedexGPT.TalnedexAssets.Load(dir);
            LootBug.LootBugPhoto.Load(dir);
            TalnedexGPT.TalnedexGPTBuilder.BuildAndRegister();
            Dealer.DealerBuilder.BuildAndRegister();
            // TalnedexScrap.BuildAndRegister skips any scrap whose model is missing from the
            // bundle. Its items get their icons, sounds and spawn groups later, through
            // ScrapBorrowPatch.
            Scrap.TalnedexScrap.BuildAndRegister();
            Knight.KnightBuilder.BuildAndRegister();
            RegisterInterior();

            // PatchAll with a type applies only the patches declared on that class, so each patch
            // class must be listed here to take effect.
            var harmony = new HarmonyX(Guid);
            harmony.PatchAll(typeof(Dealer.DealerSpotPatch));
            harmony.PatchAll(typeof(Scrap.ScrapBorrowPatch));
            harmony.PatchAll(typeof(Knight.KnightSpotPatch));
            harmony.PatchAll(typeof(TalnedexGPT.TalnedexGPTHomePatch));
            harmony.PatchAll(typeof(LootBug.LootBugPatch));
            harmony.PatchAll(typeof(Scrap.ScrapSpawnPatch));
            harmony.PatchAll(typeof(Fixes.DeathCauseFix));
            Log.LogInfo($"{Name} {Version} loaded.");
        }

        static void RegisterInterior()
        {
            // InteriorFlow is set by TalnedexAssets.Load, which Awake calls first. A null here
            // means the bundle held no flow, so the interior is skipped with a warning.
            if (TalnedexGPT.TalnedexAssets.InteriorFlow == null)
            {
                Log.LogWarning("The asset bundle has no interior: TalnedexChat HQ is not registered.");
                return;
            }
            // The key is the same GUID as the soft dependency above, so this finds the loader in
            // BepInEx's list of loaded plugins.
            if (!Chainloader.PluginInfos.ContainsKey("imabatby.lethallevelloader"))
            {
                Log.LogWarning("LethalLevelLoader is not installed: the TalnedexChat HQ interior is not registered.");
                return;
            }
            // Any exception from the loader is logged as an error and swallowed, so a failed
            // registration does not stop Awake from applying the Harmony patches afterwards.
            try
            {
                RegisterInteriorWithLoader();
            }
            catch (System.Exception e)
            {
                Log.LogError("Couldn't register the TalnedexChat HQ interior: " + e);
            }
        }

        // Kept out of RegisterInterior so a missing LethalLevelLoader just skips it.
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        static void RegisterInteriorWithLoader()
        {
            // The cast to DunGen.Graph.DungeonFlow also sits inside this method rather than in
            // RegisterInterior.
            Interior.TalnedexInteriorLoader.Register((DunGen.Graph.DungeonFlow)TalnedexGPT.TalnedexAssets.InteriorFlow);
        }

        // Runs every method marked with RuntimeInitializeOnLoadMethodAttribute,
        // which is how the netcode patcher's RPC registration gets wired.
        static void InitNetcodePatcher()
        {
            // Scans every type in this assembly and looks only at non-public methods, static or
            // instance. Each method that carries the attribute is invoked with no target and no
            // arguments, so such methods must be static and parameterless.
            foreach (var type in System.Reflection.Assembly.GetExecutingAssembly().GetTypes())
            {
                var methods = type.GetMethods(System.Reflection.BindingFlags.NonPublic |
                    System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Instance);
                foreach (var method in methods)
                {
                    var attributes = method.GetCustomAttributes(typeof(UnityEngine.RuntimeInitializeOnLoadMethodAttribute), false);
                    if (attributes.Length > 0)
                    {
                        method.Invoke(null, null);
                    }
                }
            }
        }

        // An empty behaviour to start coroutines on.
        internal class Runner : UnityEngine.MonoBehaviour
        {
        }
    }
}
