using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using ValheimCapsules.Commands;

namespace ValheimCapsules
{
    /// <summary>
    /// Valheim Capsules: a seed wand that captures a whole building and plants it
    /// back somewhere else.
    /// </summary>
    [BepInPlugin("com.valheimcapsules.mod", "Valheim Capsules", "0.1.0")]
    [BepInDependency(Jotunn.Main.ModGuid, BepInDependency.DependencyFlags.HardDependency)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    public sealed class Plugin : BaseUnityPlugin
    {
        internal static ManualLogSource Log;
        private Harmony _harmony;

        private void Awake()
        {
            Log = Logger;
            ModConfig.Bind(Config);

            _harmony = new Harmony("com.valheimcapsules.mod");
            // Patches every Harmony-annotated class in this assembly under this mod's ID.
            _harmony.PatchAll(typeof(Plugin).Assembly);

            // The seed is cloned from Hammer, which only exists once the vanilla
            // prefabs are available.
            PrefabManager.OnVanillaPrefabsAvailable += CapsuleSeedItem.Register;

            // Added to the plugin's own GameObject, so the controller lives exactly as long as the
            // plugin.
            gameObject.AddComponent<CapsuleController>();

            CommandManager.Instance.AddConsoleCommand(new ScanCommand());
            CommandManager.Instance.AddConsoleCommand(new CleanStiltsCommand());

            Log.LogInfo("Valheim Capsules 0.1.0 loaded");
        }

        private void OnDestroy()
        {
            // Removes only the patches made under this Harmony ID.
            _harmony?.UnpatchAll(_harmony.Id);
        }
    }
}
