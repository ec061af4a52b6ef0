using System.Collections.Generic;
using UnityEngine;

namespace ValheimCapsules.Game
{
    internal static class Planting
    {
        /// <summary>
        /// Plants a seed: spawns the building and its stilts at <paramref name="plan"/>'s origin, charges the stilts'
        /// cost, then consumes the seed or clears it, as configured. Returns null on success, otherwise the reason
        /// nothing was planted.
        /// </summary>
        public static string Execute(Player player, Inventory inventory, ItemDrop.ItemData seed, Core.Blueprint bp, PlantPlanner.Plan plan, float yaw, out Spawner.Result result)
        {
            result = null;
            if (plan.Problem != null)
            {
                return plan.Problem;
            }
            // The seed may have been moved or dropped since the plan was made.
            if (!inventory.ContainsItem(seed))
            {
                return "The seed is no longer in your inventory.";
            }
            // Checked again because the player's inventory can change between planning and
            // planting.
            string missing = PlantPlanner.MissingMaterials(plan.StiltCost, player.GetInventory());
            if (missing != null)
            {
                return missing;
            }

            // Materials come from the player's inventory, while the seed is taken from the given
            // inventory, which may be a different one.
            result = Spawner.Spawn(bp, plan.Origin, yaw, plan.Stilts);
            foreach (KeyValuePair<string, int> cost in plan.StiltCost)
            {
                player.GetInventory().RemoveItem(cost.Key, cost.Value);
            }
            if (ModConfig.ConsumeSeedOnPlant.Value)
            {
                inventory.RemoveItem(seed);
            }
            else
            {
                // The seed is kept but emptied, and the inventory is marked changed so its display
                // updates.
                CapsuleSeedItem.Clear(seed);
                inventory.Changed(false, false);
            }
            return null;
        }
    }
}
