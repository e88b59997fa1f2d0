// Stand-in for Jotunn's plugin entry (Jotunn.Main, loaded first by the chainloader), its patches of the game, its world-start trigger Main.OnWorldStart for the host, and Jotunn.Logger.
using BepInEx;
using BepInEx.Logging;
using Jotunn.Managers;

namespace Jotunn
{
    [BepInPlugin(ModGuid, ModName, Version)]
    public partial class Main : BaseUnityPlugin
    {
        public const string ModGuid = "com.jotunn.jotunn";
        public const string ModName = "Jotunn";
        // The project's plugins ask for at least 2.30.2 ([BepInDependency(Jotunn.Main.ModGuid, "2.30.2")]).
        public const string Version = "2.30.2";

        /// <summary>Jotunn's patches of the game go in as it loads (the console's raiseskill for the custom skills).</summary>
        private void Awake() => new HarmonyLib.Harmony(ModGuid).PatchAll(typeof(Main).Assembly);

        /// <summary>Host: call at world start, once ZNetScene.instance and ObjectDB.instance hold the game's own prefabs.
        /// Fires PrefabManager.OnVanillaPrefabsAvailable (the first time only, as after the game's first load), registers
        /// every custom prefab, item (with its recipe), fermenter conversion, status effect, piece and creature added so far into ZNetScene,
        /// ObjectDB and the piece tables (those added later go in at once), then fires ZoneManager.OnVanillaLocationsAvailable.</summary>
        public static void OnWorldStart()
        {
            PrefabManager.Instance.FireVanillaPrefabsAvailable();
            PrefabManager.Instance.RegisterAll();
            ItemManager.Instance.RegisterAll();
            ItemManager.Instance.AddConversions();
            PieceManager.Instance.RegisterAll();
            CreatureManager.Instance.RegisterAll();
            ZoneManager.Instance.FireVanillaLocationsAvailable();
        }
    }

    /// <summary>Jotunn's own log source.</summary>
    public static partial class Logger
    {
        private static readonly ManualLogSource Source = BepInEx.Logging.Logger.CreateLogSource("Jotunn");
        public static void LogInfo(object data) => Source.LogInfo(data);
        public static void LogWarning(object data) => Source.LogWarning(data);
    }
}
