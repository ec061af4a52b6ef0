/*
 * Drives the whole mod through the host's text commands as a player would. It then reads what the
 * game printed, along with the world's pieces, the inventory and the held item's custom data. Each
 * test begins with Host.Start, and Output swaps Console.Out for a buffer around the commands. The
 * scripts House, Seal and Drop build a two-floor house with a named sign, seal it after the
 * confirming strike, and aim at ground that slopes 1 m per metre; most tests chain them. Tests run
 * one at a time because they share one static world and the process-wide console.
 */
using System;
using System.IO;
using System.Linq;
using HarmonyLib;
using Jotunn.Configs;
using UnityEngine;
using ValheimCapsules.Core;
using Xunit;
using Object = UnityEngine.Object;

// The stand-in game is one world per process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ValheimCapsules.Tests
{
    /// <summary>The jobs, played through the start as a player would.</summary>
    public sealed class JobTests
    {
        // A small house with a signed sign, a seed in hand, and the aim on the house's floor.
        private static readonly string[] House =
        {
            "give VC_CapsuleSeed", "build wood_floor 10 0", "build wood_floor 12 0", "build woodwall 10 -0.875 0 0.5",
            "build sign 10 1.05 0 0.5", "look 10 0.75 1.05", "use", "type Home", "equip VC_CapsuleSeed", "look 10 0.3 0",
        };
        /// <summary>
        /// Strike once to be asked, wait so that the next strike swings, strike again to seal, then
        /// answer the name box with nothing so that the sign's name stays.
        /// </summary>
        private static readonly string[] Seal = { "strike", "wait 1", "strike", "type" };
        // Ground that drops 1 m a metre towards +z, aimed at 10 m ahead.
        private static readonly string[] Drop = { "ground 0 0 -1", "look 0 -10 10", "wait 1" };

        private static Player Me => Player.m_localPlayer;

        // What the game printed while the action ran.
        private static string Output(Action action)
        {
            var output = new StringWriter();
            TextWriter console = System.Console.Out;
            System.Console.SetOut(output);
            try
            {
                action();
            }
            finally
            {
                // Restored in finally so that an action that throws does not leave later tests
                // writing into this buffer.
                System.Console.SetOut(console);
            }
            return output.ToString();
        }

        private static string Play(params string[] lines) => Output(() => Array.ForEach(lines, Host.Run));

        private static string Start(params string[] lines)
        {
            Host.Start();
            return Play(lines);
        }

        /// <summary>
        /// Counts occurrences of part: "a-b-a" split on "a" gives three pieces, so two.
        /// </summary>
        private static int Count(string text, string part) => text.Split(part).Length - 1;
        /// <summary>
        /// Sorted so that the check does not depend on the order in which pieces were built.
        /// </summary>
        private static string[] Prefabs() => Piece.GetAllPieces().Select(p => Utils.GetPrefabName(p.gameObject)).OrderBy(n => n).ToArray();

        [Fact]
        public void LoadBindsSettingsPatchesRegistersCommandsAndUnloads()
        {
            Host.Start();
            foreach (string key in new[] { "Capture.MaxPieces", "Capture.ConnectTolerance", "Capture.RequireWardAccess",
                "Planting.ConsumeSeedOnPlant", "Planting.StiltsCostWood", "Planting.SinkTolerance", "Planting.StiltMinGap",
                "Planting.StiltSpacing", "Planting.MaxStiltHeight" })
                Assert.NotNull(Host.Plugin.Config[key.Split('.')[0], key.Split('.')[1]]);
            // True while any patched method lists the mod's Harmony id among its owners.
            bool Patched() => Harmony.GetAllPatchedMethods().Any(m => Harmony.GetPatchInfo(m).Owners.Contains("com.valheimcapsules.mod"));
            Assert.True(Patched());
            Assert.DoesNotContain("Unknown command", Play("console capsule_scan", "console capsule_clean_stilts"));
            // Neither a strike with empty hands nor one with a torch is held back by the patch.
            Assert.Equal(2, Count(Play("strike", "give Torch", "equip Torch", "wait 1", "strike"), "(the swing goes ahead)"));
            // Destroying the plugin's object must unload it and take every patch away.
            Object.Destroy(Host.Plugin.gameObject);
            Assert.False(Patched());
        }

        [Fact]
        public void SeedIsCraftedFromItsRecipeAsAWand()
        {
            // Three eyes fall one short of the recipe's four; the fourth then crafts the seed and
            // uses up all ten resin.
            string output = Start("give AncientSeed", "give Resin 10", "give GreydwarfEye 3", "craft VC_CapsuleSeed");
            Assert.Contains("You don't have the required materials.", output);
            Assert.Contains("crafted Capsule Seed", Play("give GreydwarfEye", "craft VC_CapsuleSeed"));
            Assert.Equal(0, Me.GetInventory().CountItems("$item_resin"));
            Recipe recipe = ObjectDB.instance.m_recipes.Single();
            Assert.Equal(CraftingStations.Workbench, recipe.m_craftingStation);
            Assert.Equal(new[] { "AncientSeed 1", "Resin 10", "GreydwarfEye 4" }, recipe.m_resources.Select(r => $"{r.m_resItem.name} {r.m_amount}"));

            GameObject prefab = ZNetScene.instance.GetPrefab("VC_CapsuleSeed");
            ItemDrop.ItemData.SharedData shared = prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
            // Unlike the hammer, the seed opens no build menu; it is a single, unworn item of
            // weight 1.
            Assert.True(shared.m_buildPieces == null && !shared.m_useDurability && shared.m_weight == 1f && shared.m_maxStackSize == 1);
            Assert.NotNull(ZNetScene.instance.GetPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces);
            Assert.Equal("image", shared.m_icons[0].name);
            Assert.Equal("Capsule Seed", Localization.instance.Localize(shared.m_name));
            Assert.StartsWith("A seed wand", Localization.instance.Localize(shared.m_description));

            Transform attach = prefab.transform.Find("attach");
            Assert.Equal(new[] { "shaft", "VC_WandHead", "band", "band", "band", "light" }, attach.Cast<Transform>().Select(t => t.name));
            // The head's texture is gilded, with red above green above blue in its first pixel.
            Color gilded = ((Texture2D)attach.Find("VC_WandHead").GetComponent<MeshRenderer>().sharedMaterial.GetTexture("_MainTex")).GetPixels()[0];
            Assert.True(gilded.r > gilded.g && gilded.g > gilded.b);
            Assert.Equal(new Color(1f, 0.7f, 0.22f), attach.Find("light").GetComponent<Light>().color);
            // The collider keeps unit scale and takes its size from the box itself.
            Assert.Equal(Vector3.one, prefab.transform.Find("collider").localScale);
            Assert.Equal(new Vector3(0.14f, 0.14f, 0.95f), prefab.transform.Find("collider").GetComponent<BoxCollider>().size);
        }

        [Fact]
        public void EmptySeedExplainsItselfOnceEachTimeItIsTakenUp()
        {
            // The hint comes once per equip: waiting while the seed is held does not repeat it,
            // and taking the seed up again does.
            string output = Start("give VC_CapsuleSeed", "equip VC_CapsuleSeed", "wait 1", "unequip", "equip VC_CapsuleSeed");
            Assert.Equal(2, Count(output, "Strike a building you made to seal it in the wand."));
        }

        [Fact]
        public void CaptureSealsTheHouseAfterAConfirmingStrike()
        {
            // The second strike comes with no wait, so it does not swing; the confirm stays
            // pending with every piece highlighted.
            string output = Start([.. House, "strike", "strike"]);
            Assert.Contains("Seal 4 pieces (4×2×3 m) into the wand?", output);
            Assert.Equal("(no swing)", output.Trim().Split('\n').Last());
            Assert.True(Piece.GetAllPieces().All(p => p.GetComponent<WearNTear>().m_highlights > 0));
            output = Play("wait 1", "strike");
            Assert.Contains("Sealed 4 pieces into the Capsule Seed.", output);
            Assert.Contains("[text box] Name this capsule: Home", output);
            Assert.Empty(Piece.GetAllPieces());
            // The held seed records the piece count in its custom data.
            Assert.Equal("4", Me.GetRightItem().m_customData["vc.count"]);

            // Planted on stilts and sealed again: the old stilts go too, and stay out of the seed.
            Play([.. Drop, "give Wood 10", "wait 1", "strike", "wait 1", "look 1 -9 10", "strike", "wait 1", "strike"]);
            Assert.Empty(Piece.GetAllPieces());
            Assert.Equal("4", Me.GetRightItem().m_customData["vc.count"]);

            // The first five House lines leave out reading and naming the sign, so the name box
            // offers the default "4-piece building".
            output = Start([.. House[..5], "equip VC_CapsuleSeed", "look 10 0.3 0", "strike", "wait 1", "strike"]);
            Assert.Contains("[text box] Name this capsule: 4-piece building", output);
        }

        [Fact]
        public void CaptureRefusals()
        {
            Assert.Contains("Aim the wand at a building you made.", Start("give VC_CapsuleSeed", "equip VC_CapsuleSeed", "strike"));
            Assert.Contains("Too big: over 3 pieces.", Start([.. House, "set Capture MaxPieces 3", "strike"]));
            Assert.Contains("protected by a ward you don't have access to", Start([.. House, "ward 12 0 1", "strike"]));
            Assert.Contains("Someone is using a chest in this building.", Start([.. House, "build piece_chest_wood 12 0 0 0.5", "look 12 0.75 0", "use", "look 10 0.3 0", "strike"]));

            Start([.. House, "strike"]);
            // A copy of the held seed is not the item in the inventory, so answering the pending
            // seal with it must be refused.
            ItemDrop.ItemData other = Me.GetRightItem().Clone();
            Assert.Contains("The seed is gone or already full.", Play("wait 1") + Output(() => CapsuleController.Instance.OnWandAttack(Me, other)));
            // Removing the sign between the asking strike and the confirming one must stop the
            // seal.
            Assert.Contains("removed sign", Play("wait 1", "strike", "look 10 0.75 1.05", "remove", "look 10 0.3 0"));
            Assert.Contains("Part of the building disappeared", Play("wait 1", "strike"));
        }

        [Fact]
        public void NamingRenamesTheSeedAndABlankEntryKeepsTheName()
        {
            Start([.. House, "strike", "wait 1", "strike"]);
            Assert.Contains("Capsule named “Cabin”.", Play("type Cabin"));
            Assert.Equal("Cabin", CapsuleSeedItem.GetName(Me.GetRightItem()));
            // Opens the name box directly; an entry of only spaces keeps the old name.
            TextInput.instance.RequestText(new Game.SeedNamer(Me.GetRightItem(), Me.GetInventory()), "Name this capsule", 40);
            Play("type   ");
            Assert.Equal("Cabin", CapsuleSeedItem.GetName(Me.GetRightItem()));
        }

        [Fact]
        public void PlantingTurnsTheGhostAndPlantsOnStilts()
        {
            string output = Start([.. House, .. Seal, .. Drop, "ghost"]);
            Assert.Contains("“Home” (4 pieces): scroll to rotate", output);
            Assert.Contains("ghost: 8 meshes, tinted red", output);
            Assert.Contains("woodwall at (-1.00, -8.01, 9.09) yaw 0", output);
            // Each scroll step turns the ghost 22.5°: two steps give 45, and one back gives 22.5.
            output = Play("scroll 2", "ghost", "scroll -1", "ghost");
            Assert.Contains("woodwall at (-1.36, -6.97, 10.07) yaw 45", output);
            Assert.Contains("woodwall at (-1.28, -7.37, 9.54) yaw 22.5", output);
            Assert.Contains("Missing 7 wood for stilts.", Play("strike"));

            // Exactly the missing seven wood are given, so none is left after planting.
            output = Play("give Wood 7", "wait 1", "strike", "pieces");
            Assert.Contains("Planted “Home”: 4 pieces on 6 stilt poles. The wand is empty again.", output);
            // There are six poles, five wood_pole and one wood_pole2, beside the four house
            // pieces.
            Assert.Equal(new[] { "sign", "wood_floor", "wood_floor", "wood_pole", "wood_pole", "wood_pole", "wood_pole", "wood_pole", "wood_pole2", "woodwall" }, Prefabs());
            Assert.Contains("woodwall at (-1.28, -7.37, 9.54) yaw 22.5 creator 1", output);
            // These two stilts share one column, the wood_pole 1.5 below the wood_pole2, and both
            // keep the building's yaw and creator.
            Assert.Contains("wood_pole2 at (-1.40, -9.87, 11.46) yaw 22.5 creator 1 stilt", output);
            Assert.Contains("wood_pole at (-1.40, -11.37, 11.46) yaw 22.5 creator 1 stilt", output);
            Assert.Equal(6, Count(output, "creator 1 stilt"));
            Assert.Equal(0, Me.GetInventory().CountItems("$item_wood"));
            // The sign's text is written back from the capsule.
            Assert.Equal("Home", Piece.GetAllPieces().Single(p => p.GetComponent<Sign>()).GetComponent<Sign>().GetText());
            Assert.False(CapsuleSeedItem.IsFull(Me.GetRightItem()));

            // With ConsumeSeedOnPlant set, planting takes the seed out of hand and inventory.
            Start([.. House, .. Seal, "set Planting ConsumeSeedOnPlant true", "look 0 0 10", "wait 1", "strike"]);
            Assert.Empty(Me.GetInventory().GetAllItems());
            Assert.Null(Me.GetRightItem());
        }

        [Fact]
        public void PlantingRefusalsKeepTheGhost()
        {
            Start([.. House, .. Seal]);
            // The strike fails when aimed at the sky, then beyond reach, then over a slope that
            // needs poles taller than the 1 allowed, then inside another ward.
            Assert.Contains("Aim at the ground where you want it.", Play("look 0 10 10", "wait 1", "strike"));
            Assert.Contains("Too far away.", Play("look 0 0 70", "wait 1", "strike"));
            Assert.Contains("Too uneven here: it would need", Play(["set Planting MaxStiltHeight 1", .. Drop, "strike"]));
            Assert.Contains("Someone else's ward protects this area.", Play("ground 0", "ward 0 20 3", "look 0 0 20", "wait 1", "strike"));
            string output = Play("ghost");
            // After these refusals the ghost still shows, with four meshes and a red tint.
            Assert.Contains("ghost: 4 meshes, tinted red", output);
            // Unequipping clears the ghost, so no piece positions are listed.
            Assert.Equal(0, Count(Play("unequip", "ghost"), "at ("));
        }

        [Fact]
        public void UnreadableNewerAndPartlyMissingSeeds()
        {
            Host.Start();
            // Three empty seeds are given, then written with unreadable text, a blueprint naming
            // an unknown prefab, and a payload built to be read as a newer format.
            Play("give VC_CapsuleSeed", "give VC_CapsuleSeed", "give VC_CapsuleSeed");
            var seeds = Me.GetInventory().GetAllItems();
            seeds[0].m_customData["vc.blueprint"] = "not a blueprint";
            var bp = new Blueprint { Pieces = { new PieceRecord { Prefab = "wood_floor" }, new PieceRecord { Prefab = "stone_wall" } } };
            seeds[1].m_customData["vc.blueprint"] = BlueprintCodec.Encode(bp);
            seeds[2].m_customData["vc.blueprint"] = CoreTests.Pack(BitConverter.GetBytes(99));

            // The seed taken up by name is the unreadable one; its ghost shows no meshes.
            Assert.Contains("This wand's contents are unreadable. See the log.", Play("equip VC_CapsuleSeed", "ghost"));
            Assert.Contains("ghost: 0 meshes", Play("ghost"));
            Me.EquipItem(seeds[2]);
            // The newer-format payload gets its own message, apart from the unreadable one.
            Assert.Contains("sealed by a newer version of the mod", Play("wait 1"));
            Me.EquipItem(seeds[1]);
            string output = Play("look 0 0 10", "wait 1", "strike");
            // Only the known floor is planted; with no name set the capsule is called "building",
            // and the unknown prefab is listed.
            Assert.Contains("Planted “building”: 1 pieces.", output);
            Assert.Contains("1 piece types are missing (removed mod?): stone_wall", output);
        }

        [Fact]
        public void FullSeedShowsARenderAndItsNameInTheInventory()
        {
            // The inventory line and icon change once the seed is full and named: the plain 64×64
            // image gives way to a 128×128 render of the four meshes.
            string output = Start([.. House, "inventory", "strike", "wait 1", "strike", "type Cabin", "inventory"]);
            Assert.Contains("Capsule Seed x1 (in hand): A seed wand that holds a whole building.", output);
            Assert.Contains("[icon: image 64x64]", output);
            Assert.Contains("Capsule Seed x1 (in hand): Cabin (4 pieces) / A seed wand", output);
            Assert.Contains("[icon: render of 4 meshes 128x128]", output);
        }

        [Fact]
        public void ScanIsADryRunThatReportsTheBuilding()
        {
            string output = Start([.. House, "console capsule_scan"]);
            // The detection time varies between runs, hence the \d+ in the pattern.
            Assert.Matches(@"capsule_scan: 4 pieces, size \(4\.00, 2\.50, 2\.10\), 2 grounded, 6 ground contacts, 1 data fields, encoded 0\.2 KB, detect \d+ ms\n", output);
            // The scan highlights each piece exactly once and, as checked further down, removes
            // nothing.
            Assert.Equal(4, Piece.GetAllPieces().Count(p => p.GetComponent<WearNTear>().m_highlights == 1));
            // With the cap below the house's four pieces, the scan marks the result truncated and
            // names the refusal that a real strike would give.
            Assert.Contains("capsule_scan: 3 pieces (TRUNCATED at MaxPieces)", Play("set Capture MaxPieces 3", "console capsule_scan"));
            Assert.Contains("| would refuse: Too big: over 3 pieces.", Play("console capsule_scan"));
            Assert.Equal(4, Piece.GetAllPieces().Count);
            // Aiming at bare ground leaves no piece to scan.
            Assert.Contains("Look at a piece you built first.", Play("look 0 0 10", "console capsule_scan"));
        }

        [Fact]
        public void CleanStiltsRemovesOnlyOrphanedStilts()
        {
            Start([.. House, .. Seal, .. Drop, "give Wood 10", "wait 1", "strike"]);
            // While the building stands, its stilts are not orphans.
            Assert.Contains("removed 0 orphaned stilt pole(s) within 60 m", Play("console capsule_clean_stilts"));
            // ToList first, so that the pieces are collected before any of them is destroyed.
            foreach (Piece p in Piece.GetAllPieces().Where(p => !p.name.StartsWith("wood_pole")).ToList())
                ZNetScene.instance.Destroy(p.gameObject);
            // A 5 m radius finds none of the four poles; the default 60 m finds them all.
            Assert.Contains("removed 0 orphaned stilt pole(s) within 5 m", Play("console capsule_clean_stilts 5"));
            Assert.Contains("removed 4 orphaned stilt pole(s) within 60 m", Play("console capsule_clean_stilts"));
            Assert.Empty(Piece.GetAllPieces());
        }

        [Fact]
        public void SettingsChangeTheJobs()
        {
            string Scan(params string[] lines) => Play([.. lines, "console capsule_scan"]);
            // The House floors at 10 and 12 touch, so floors are 2 wide, and centres 2.5 apart
            // leave a 0.5 gap that is bridged only once ConnectTolerance reaches 0.5.
            Start("build wood_floor 0 10", "build wood_floor 2.5 10", "look 0 0 9");
            Assert.Contains("capsule_scan: 1 pieces", Scan());
            Assert.Contains("capsule_scan: 2 pieces", Scan("set Capture ConnectTolerance 0.5"));
            // Even a cap of 0 keeps the aimed piece and reports truncation.
            Assert.Contains("capsule_scan: 1 pieces (TRUNCATED", Scan("set Capture MaxPieces 0"));

            // With ward access not required, the house inside a foreign ward is sealed, and
            // planting inside another ward also goes ahead.
            Start([.. House, "ward 12 0 1", "set Capture RequireWardAccess false", .. Seal]);
            Assert.Empty(Piece.GetAllPieces());
            Assert.Contains("Planted “Home”: 4 pieces.", Play("ward 0 10 3", "look 0 0 10", "wait 1", "strike"));

            // A row of four floors, planted lengthwise down ground that drops 0.35 m a metre.
            string Ghost(params string[] settings)
            {
                Start([.. settings, "give VC_CapsuleSeed", "build wood_floor 10 0", "build wood_floor 12 0", "build wood_floor 14 0",
                    "build wood_floor 16 0", "equip VC_CapsuleSeed", "stand 0 0 90", "look 10 0.3 0", .. Seal, "ground 0 0 -0.35", "look 0 -3.5 10", "wait 1"]);
                // Returns the second line of the ghost report, which carries the mesh count and
                // tint.
                return Play("ghost").Split('\n')[1];
            }
            // No wood is given, so the tint shows only where poles are planned and cost wood. The
            // ghost has four extra meshes by default, none once a 2 sink or a 3 minimum gap makes
            // poles needless, and six with no sink and spacing 3.
            Assert.Equal("ghost: 8 meshes, tinted red", Ghost());
            Assert.Equal("ghost: 4 meshes", Ghost("set Planting SinkTolerance 2"));
            Assert.Equal("ghost: 4 meshes", Ghost("set Planting StiltMinGap 3"));
            Assert.Equal("ghost: 8 meshes", Ghost("set Planting StiltsCostWood false"));
            Assert.Equal("ghost: 10 meshes, tinted red", Ghost("set Planting SinkTolerance 0", "set Planting StiltSpacing 3"));
        }
    }
}
