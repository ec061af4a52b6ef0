/*
 * Works out how high a capsule's origin goes and which poles stand under it. Compute turns each
 * local ground contact into a contact holding its terrain height and a sink allowance. It asks
 * Core.StiltPlanner for the origin height and pole segments at the contacts chosen by spacing,
 * then converts each segment into a world-space placement. After that it totals the stilts' recipe
 * costs and checks materials and ward access, keeping the first problem found. Planting.Execute
 * calls MissingMaterials again just before spawning.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using CoreVec3 = ValheimCapsules.Core.Vec3;

namespace ValheimCapsules.Game
{
    /// <summary>
    /// Figures out where a capsule lands and what stilts it needs, and what those stilts cost.
    /// </summary>
    internal static class PlantPlanner
    {
        public sealed class Plan
        {
            /// <summary>
            /// World position: x and z come from the anchor, and y is the height chosen by the
            /// stilt plan, or the anchor's height when there are no contacts.
            /// </summary>
            public CoreVec3 Origin;
            /// <summary>
            /// Null when planting may go ahead; once set, the later cost and ward checks leave it
            /// unchanged.
            /// </summary>
            public string Problem;
            public float MaxGap;                   // the tallest stilt this spot needs
            public readonly List<StiltPlacement> Stilts = new List<StiltPlacement>();
            /// <summary>
            /// Keyed by the item's unlocalized shared name and summed over all stilts: two stilts
            /// that each need 1 of an item give 2.
            /// </summary>
            public readonly Dictionary<string, int> StiltCost = new Dictionary<string, int>();
        }

        public static Plan Compute(List<Core.Placement.GroundPoint> contacts, Core.Aabb localBounds, Vector3 anchor, float yaw, Player player)
        {
            var plan = new Plan();
            var flat = new CoreVec3(anchor.x, 0f, anchor.z);

            List<Stilts.Pole> poles = Stilts.Available();
            // With no contacts, the origin stays at the anchor's height and no stilts are planned.
            float originY = anchor.y;
            if (contacts.Count > 0)
            {
                var world = new List<Core.StiltPlanner.Contact>(contacts.Count);
                foreach (Core.Placement.GroundPoint g in contacts)
                {
                    CoreVec3 local = g.Point;
                    Vector3 wp = Core.Placement.ToWorld(new CoreVec3(local.X, 0f, local.Z), flat, yaw).ToUnity();
                    // Column contacts are given no limit; the other contacts get the configured
                    // sink tolerance.
                    float h = g.Column ? float.PositiveInfinity : ModConfig.SinkTolerance.Value;
                    world.Add(new Core.StiltPlanner.Contact(local, ZoneSystem.instance.GetGroundHeight(wp), h));
                }
                List<int> columns = Core.StiltPlanner.SelectStiltPoints(contacts.ConvertAll(g => g.Point), ModConfig.StiltSpacing.Value);
                Core.StiltPlanner.Plan columnPlan = Core.StiltPlanner.Compute(world,
                    poles.Count > 0 ? poles.Select(x => x.Length).ToList() : new List<float> { 1f },
                    columns, ModConfig.StiltMinGap.Value);
                originY = columnPlan.OriginY;
                plan.MaxGap = columnPlan.MaxGap;
                // The problem is recorded, but the stilt placements are still built, so MaxGap and
                // Stilts stay filled.
                if (columnPlan.MaxGap > ModConfig.MaxStiltHeight.Value)
                {
                    plan.Problem = $"Too uneven here: it would need {columnPlan.MaxGap:0.0} m stilts (max {ModConfig.MaxStiltHeight.Value:0}).";
                }
                foreach (Core.StiltPlanner.Segment seg in columnPlan.Segments)
                {
                    Stilts.Pole pole = poles.FirstOrDefault(x => x.Length == seg.Length);
                    // A default Pole has a null Prefab, which is how a segment length with no
                    // matching pole shows up here.
                    if (pole.Prefab == null)
                    {
                        continue;
                    }
                    CoreVec3 c = world[seg.ContactIndex].LocalBottom;
                    Vector3 p = Core.Placement.ToWorld(new CoreVec3(c.X, 0f, c.Z), flat, yaw).ToUnity();
                    plan.Stilts.Add(new StiltPlacement
                    {
                        Prefab = pole.Prefab,
                        Position = new Vector3(p.x, seg.BottomY + pole.PivotAboveBottom, p.z),
                        Rotation = Quaternion.Euler(0f, yaw, 0f),
                    });
                }
            }
            plan.Origin = new CoreVec3(anchor.x, originY, anchor.z);

            // When stilts are free by config or by the no-cost cheat, StiltCost stays empty, so
            // the recheck in Planting.Execute passes and nothing is removed.
            if (ModConfig.StiltsCostWood.Value && !player.NoCostCheat())
            {
                foreach (StiltPlacement s in plan.Stilts)
                {
                    GameObject prefab = ZNetScene.instance.GetPrefab(s.Prefab);
                    foreach (Piece.Requirement r in prefab.GetComponent<Piece>().m_resources)
                    {
                        if (r.m_resItem == null)
                        {
                            continue;
                        }
                        string name = r.m_resItem.m_itemData.m_shared.m_name;
                        plan.StiltCost.TryGetValue(name, out int have);
                        plan.StiltCost[name] = have + r.m_amount;
                    }
                }
                // A height problem takes precedence over a materials shortage.
                if (plan.Problem == null)
                {
                    plan.Problem = MissingMaterials(plan.StiltCost, player.GetInventory());
                }
            }

            if (plan.Problem == null && ModConfig.RequireWardAccess.Value)
            {
                Core.Aabb b = localBounds;
                // Checks the footprint's four corners and the local origin at ground level;
                // heights are ignored.
                foreach (CoreVec3 point in new[] { b.Min, b.Max, new CoreVec3(b.Min.X, 0f, b.Max.Z), new CoreVec3(b.Max.X, 0f, b.Min.Z), CoreVec3.Zero })
                {
                    Vector3 p = Core.Placement.ToWorld(new CoreVec3(point.X, 0f, point.Z), plan.Origin, yaw).ToUnity();
                    if (!PrivateArea.CheckAccess(p, 0f, false, false))
                    {
                        plan.Problem = "Someone else's ward protects this area.";
                        break;
                    }
                }
            }
            return plan;
        }

        /// <summary>Null when the player can pay; otherwise what's short, for the message.</summary>
        public static string MissingMaterials(Dictionary<string, int> cost, Inventory inv)
        {
            var missing = new List<string>();
            foreach (KeyValuePair<string, int> need in cost)
            {
                // Counts each requirement by the same unlocalized name it is keyed by: needing 6
                // and holding 4 reports 2.
                int shortfall = need.Value - inv.CountItems(need.Key);
                if (shortfall > 0)
                {
                    missing.Add($"{shortfall} {Localization.instance.Localize(need.Key).ToLowerInvariant()}");
                }
            }
            return missing.Count == 0 ? null : $"Missing {string.Join(", ", missing)} for stilts.";
        }
    }
}
