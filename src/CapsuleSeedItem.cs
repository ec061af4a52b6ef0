/*
 * Registers the Capsule Seed item, cloned from the vanilla Hammer, and keeps a captured building
 * in that item's own custom data. Register runs once the vanilla prefabs exist. After that, the
 * static helpers read and write three data keys on a single item instance. Write and SetName fill
 * the seed, Read decodes it back into a Blueprint, and Clear empties it again. Whether a seed is
 * full depends only on whether the blueprint key is present.
 */
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using ValheimCapsules.Core;
using ValheimCapsules.Game;
using UnityEngine;

namespace ValheimCapsules
{
    internal static class CapsuleSeedItem
    {
        public const string PrefabName = "VC_CapsuleSeed";
        public const string TokenName = "$vc_capsule_seed";

        // m_customData keys (saved with the item, travels between players on trade).
        public const string DataKey = "vc.blueprint";
        public const string CountKey = "vc.count";
        public const string NameKey = "vc.name";   // player's name for this capsule

        public static void Register()
        {
            // Unsubscribes itself first, so the clone is registered only once even if the
            // vanilla-prefab event fires again.
            PrefabManager.OnVanillaPrefabsAvailable -= Register;

            // When LoadIcon returns null, Icons stays null instead of holding an array with a null
            // sprite in it.
            var config = new ItemConfig
            {
                Name = TokenName,
                Description = "$vc_capsule_seed_desc",
                CraftingStation = CraftingStations.Workbench,
                StackSize = 1,
                Icons = LoadIcon() is Sprite icon ? new[] { icon } : null,
                Requirements = new[]
                {
                    new RequirementConfig("AncientSeed", 1, 0, true),
                    new RequirementConfig("Resin", 10, 0, true),
                    new RequirementConfig("GreydwarfEye", 4, 0, true),
                },
            };

            var item = new CustomItem(PrefabName, "Hammer", config);
            ItemDrop.ItemData.SharedData s = item.ItemDrop.m_itemData.m_shared;
            // Clearing the build pieces keeps the cloned Hammer from opening its build menu when
            // the wand is equipped.
            s.m_buildPieces = null;
            s.m_useDurability = false; // a seed wand doesn't wear out
            s.m_canBeReparied = false;
            s.m_weight = 1f;

            WandModel.Apply(item.ItemPrefab);
            // WandComponent is added only if the prefab has a child named "attach". Without it, no
            // component is added and registration still goes on.
            item.ItemPrefab.transform.Find("attach")?.gameObject.AddComponent<WandComponent>();
            ItemManager.Instance.AddItem(item);

            LocalizationManager.Instance.AddToken(TokenName, "Capsule Seed");
            LocalizationManager.Instance.AddToken("$vc_capsule_seed_desc",
                "A seed wand that holds a whole building. Equip it and strike a building you made to seal it inside; strike the ground with a full wand to plant the building somewhere new.");

            Plugin.Log.LogInfo("Registered " + PrefabName);
        }

        // ------------------------------------------------------------------
        // Icon — seed-icon.png, embedded in the assembly.
        // ------------------------------------------------------------------

        private static Sprite LoadIcon()
        {
            // Returns null when the resource isn't embedded or the image fails to decode, so the
            // item is registered without a custom icon.
            using (System.IO.Stream stream = typeof(CapsuleSeedItem).Assembly
                .GetManifestResourceStream("ValheimCapsules.seed-icon.png"))
            {
                if (stream == null)
                {
                    Plugin.Log.LogWarning("seed-icon.png not embedded");
                    return null;
                }

                var bytes = new byte[stream.Length];
                stream.Read(bytes, 0, bytes.Length);
                Texture2D tex = AssetUtils.LoadImage(bytes);
                return tex == null ? null
                    : Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f));
            }
        }

        // ------------------------------------------------------------------
        // Item data helpers
        // ------------------------------------------------------------------

        public static bool IsSeed(ItemDrop.ItemData item)
        {
            // Null-safe at both levels: a null item or null shared data compares unequal and
            // counts as not a seed.
            return item?.m_shared?.m_name == TokenName;
        }

        /// <summary>
        /// Expects a non-null item. It checks only the blueprint key, not the count or name keys.
        /// </summary>
        public static bool IsFull(ItemDrop.ItemData item)
        {
            return item.m_customData.ContainsKey(DataKey);
        }

        public static int PieceCount(ItemDrop.ItemData item)
        {
            // Returns 0 both when the count key is missing and when its text doesn't parse as an
            // int.
            return item.m_customData.TryGetValue(CountKey, out string s) && int.TryParse(s, out int n) ? n : 0;
        }

        /// <summary>The player's own name for this capsule, or null. Travels with the item.</summary>
        public static string GetName(ItemDrop.ItemData item)
        {
            // A stored name that is empty or only whitespace reads back as null, so callers fall
            // back to their own default label.
            return item.m_customData.TryGetValue(NameKey, out string s) && !string.IsNullOrWhiteSpace(s) ? s : null;
        }

        public static void SetName(ItemDrop.ItemData item, string name)
        {
            // The name must be non-null. It is stored trimmed, so "  Hall " is saved as "Hall".
            item.m_customData[NameKey] = name.Trim();
        }

        public static Blueprint Read(ItemDrop.ItemData item)
        {
            // Throws if the blueprint key is absent, and passes on any decode failure. The caller
            // catches both and marks the seed unreadable.
            return BlueprintCodec.Decode(item.m_customData[DataKey]);
        }

        public static void Write(ItemDrop.ItemData item, string encoded, int pieces)
        {
            item.m_customData[DataKey] = encoded;
            // The count is stored alongside the encoded data so PieceCount can report size without
            // decoding the blueprint.
            item.m_customData[CountKey] = pieces.ToString();
        }

        public static void Clear(ItemDrop.ItemData item)
        {
            item.m_customData.Remove(DataKey);
            item.m_customData.Remove(CountKey);
            // Removing the name too leaves the seed as a blank empty wand, not an empty one still
            // labelled with its old building.
            item.m_customData.Remove(NameKey);
        }
    }
}
