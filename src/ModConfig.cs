/*
 * Declares the mod's tunable rules for capturing and planting, and binds them to BepInEx
 * configuration entries. Every field stays null until Bind runs, so Bind must come before anything
 * reads a value. Every entry shares one admin-only attribute instance.
 */
using BepInEx.Configuration;

namespace ValheimCapsules
{
    internal static class ModConfig
    {
        public static ConfigEntry<int> MaxPieces;
        public static ConfigEntry<float> ConnectTolerance;
        public static ConfigEntry<float> MaxStiltHeight;
        public static ConfigEntry<float> StiltSpacing;
        public static ConfigEntry<float> SinkTolerance;
        public static ConfigEntry<float> StiltMinGap;
        public static ConfigEntry<bool> ConsumeSeedOnPlant;
        public static ConfigEntry<bool> StiltsCostWood;
        public static ConfigEntry<bool> RequireWardAccess;

        public static void Bind(ConfigFile cfg)
        {
            // Server-synced: clients take the server's values while connected, so the
            // ghost's view of the rules matches what the server will accept.
            var sync = new ConfigurationManagerAttributes { IsAdminOnly = true };

            // AcceptableValueRange makes BepInEx clamp stored values into range. A MaxPieces of
            // 20000 in the file is read as 10000.
            MaxPieces = cfg.Bind("Capture", "MaxPieces", 1500,
                new ConfigDescription("Largest building a capsule can hold.",
                    new AcceptableValueRange<int>(1, 10000), sync));
            // Zero is allowed, meaning pieces must touch with no gap at all to count as one
            // structure.
            ConnectTolerance = cfg.Bind("Capture", "ConnectTolerance", 0.15f,
                new ConfigDescription("Pieces closer than this (metres) count as connected.",
                    new AcceptableValueRange<float>(0f, 2f), sync));
            RequireWardAccess = cfg.Bind("Capture", "RequireWardAccess", true,
                new ConfigDescription("Only capture/plant where you have ward access.",
                    null, sync));

            // When off, a successful plant tells the player the wand is empty again.
            ConsumeSeedOnPlant = cfg.Bind("Planting", "ConsumeSeedOnPlant", false,
                new ConfigDescription(
                    "Planting uses up the seed. Off: the seed comes back empty, ready to capture again.",
                    null, sync));
            StiltsCostWood = cfg.Bind("Planting", "StiltsCostWood", true,
                new ConfigDescription(
                    "Stilts cost what the poles cost to build (wood), taken from your inventory when planting. Ignored with the no-cost cheat.",
                    null, sync));
            SinkTolerance = cfg.Bind("Planting", "SinkTolerance", 0.4f,
                new ConfigDescription(
                    "On uneven ground, how far (metres) a building may settle into the terrain instead of getting stilts. Poles and pillars can always sink.",
                    new AcceptableValueRange<float>(0f, 2f), sync));
            // The lower bound of 0.3 m means some small gap is always left open rather than
            // stilted.
            StiltMinGap = cfg.Bind("Planting", "StiltMinGap", 1f,
                new ConfigDescription(
                    "Gaps under the building smaller than this (metres) are left open: it's held up by the rest of the structure, like hand-built Valheim floors. Lower = more stilts.",
                    new AcceptableValueRange<float>(0.3f, 5f), sync));
            StiltSpacing = cfg.Bind("Planting", "StiltSpacing", 4f,
                new ConfigDescription(
                    "Stilts go under the footprint's corners, then roughly this far apart (metres). Higher = fewer stilts.",
                    new AcceptableValueRange<float>(2f, 20f), sync));
            // A range starting at 0 allows a setting where any stilt at all exceeds the limit.
            MaxStiltHeight = cfg.Bind("Planting", "MaxStiltHeight", 10f,
                new ConfigDescription("Refuse to plant if any stilt would be taller than this.",
                    new AcceptableValueRange<float>(0f, 50f), sync));
        }
    }
}
