/*
 * Checks whether a scanned structure may be taken, converts it into a blueprint, and removes it
 * from the world. Validate returns a message for an empty, oversized, partly destroyed,
 * ward-protected or in-use scan. BuildBlueprint leaves stilt pieces out of the stored content. It
 * measures each remaining piece's box in a frame centred on the scan's horizontal middle and
 * turned by the target's yaw. It samples the terrain under each box to decide which pieces touch
 * ground, and lets Core.Foundations choose the foundations that fix the height origin.
 * BuildBlueprint reads live transforms and ZDOs, so it has to run before DestroyAll removes the
 * pieces.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using Core = ValheimCapsules.Core;
using CoreVec3 = ValheimCapsules.Core.Vec3;

namespace ValheimCapsules.Game
{
    /// <summary>
    /// Turns a scanned building into a <see cref="Core.Blueprint"/> and removes it.
    ///
    /// Pieces are stored in the target's xz frame, with the lowest foundation as the zero of
    /// height, and rotations relative to the target's yaw.
    /// </summary>
    internal static class Capture
    {
        /// <summary>
        /// A piece counts as grounded when its bottom is less than this far above the highest
        /// terrain sample under it, or anywhere below that sample: a bottom at 10.3 over terrain at
        /// 10.0 is grounded, and one at 10.5 is not.
        /// </summary>
        private const float GroundedThreshold = 0.4f;

        /// <summary>Null when the structure may be captured; otherwise the reason it may not.</summary>
        public static string Validate(StructureScanner.Scan scan)
        {
            if (scan == null || scan.Pieces.Count == 0)
            {
                return "Nothing to capture.";
            }
            if (scan.Truncated)
            {
                return $"Too big: over {ModConfig.MaxPieces.Value} pieces.";
            }
            // Unity's overloaded == makes a destroyed piece compare equal to null, so this catches
            // pieces removed after the scan was taken.
            if (scan.Pieces.Any(p => p == null))
            {
                return "Part of the building disappeared — try again.";
            }
            if (ModConfig.RequireWardAccess.Value)
            {
                // Only each piece's pivot position is tested against wards, not its full extent.
                if (scan.Pieces.Any(p => !PrivateArea.CheckAccess(p.transform.position, 0f, false, false)))
                {
                    return "Part of this building is protected by a ward you don't have access to.";
                }
            }
            // A piece without a container gives null here, and == true treats that as not in use.
            if (scan.Pieces.Any(p => p.GetComponentInChildren<Container>()?.IsInUse() == true))
            {
                return "Someone is using a chest in this building.";
            }
            return null;
        }

        public static Core.Blueprint BuildBlueprint(StructureScanner.Scan scan, Player player)
        {
            float yaw = Core.Placement.YawOf(scan.Target.transform.rotation.ToCore());
            // Stilts tagged by Spawner are not stored; they serve only as supports that let the
            // content resting on them count as grounded.
            List<Piece> content = scan.Pieces.Where(p => !Spawner.IsStilt(p)).ToList();
            List<Piece> stiltPieces = scan.Pieces.Where(Spawner.IsStilt).ToList();
            // Height is zero in flat, so the boxes keep heights that can be compared directly with
            // the terrain samples taken below.
            var flat = new CoreVec3((scan.Bounds.Min.X + scan.Bounds.Max.X) / 2f, 0f, (scan.Bounds.Min.Z + scan.Bounds.Max.Z) / 2f);
            Core.Aabb[] bounds = content.Select(p => StructureScanner.LocalBounds(p, flat, yaw)).ToArray();
            var stiltBounds = stiltPieces.Select(p => StructureScanner.LocalBounds(p, flat, yaw)).ToList();

            var grounded = new bool[content.Count];
            var sitsOnStilt = new bool[content.Count];
            var groundUnder = new float[content.Count];
            for (int i = 0; i < content.Count; i++)
            {
                Core.Aabb b = bounds[i];
                // groundUnder receives the lowest terrain sample under the footprint, and
                // terrainHere the highest.
                GroundUnder(b, flat, yaw, out groundUnder[i], out float terrainHere);
                sitsOnStilt[i] = stiltBounds.Any(sb => SitsOn(b, sb));
                grounded[i] = sitsOnStilt[i] || b.Min.Y - terrainHere < GroundedThreshold;
            }
            // The boxes and grounded flags go to Core.Foundations.Find, which returns one flag per
            // content piece; those flags pick the pieces that set the height origin and become
            // each record's Grounded value.
            bool[] found = Core.Foundations.Find(bounds, grounded);
            var baseY = new float[content.Count];
            for (int i = 0; i < content.Count; i++)
            {
                // A foundation that does not sit on a stilt and has sunk into the terrain gets its
                // base raised to the lowest ground under it. For example, a bottom at 9.6 over
                // lowest ground at 9.8 gives 9.8. Other pieces keep their box bottom.
                baseY[i] = found[i] && !sitsOnStilt[i] ? Math.Max(bounds[i].Min.Y, groundUnder[i]) : bounds[i].Min.Y;
            }
            // The origin height is the lowest base among the foundations; with no foundation it
            // falls back to the lowest box bottom of all the content.
            float originY = found.Any(g => g)
                ? Enumerable.Range(0, found.Length).Where(i => found[i]).Min(i => baseY[i])
                : bounds.Min(b => b.Min.Y);
            var origin = new CoreVec3(flat.X, originY, flat.Z);

            var bp = new Core.Blueprint
            {
                Name = scan.Target.m_name,
                CapturedBy = player.GetPlayerID(),
                CapturedAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                GameVersion = Version.CurrentVersion.ToString(),
            };
            for (int i = 0; i < content.Count; i++)
            {
                Piece p = content[i];
                // Stored bounds are relative to the origin height.
                CoreVec3 min = bounds[i].Min - new CoreVec3(0f, originY, 0f);
                if (found[i])
                {
                    // A foundation's stored bottom is not allowed below its ground-adjusted base:
                    // a min of -0.2 with a base 0 above the origin is stored as 0, while the
                    // stored max stays unchanged.
                    min = new CoreVec3(min.X, Math.Max(min.Y, baseY[i] - originY), min.Z);
                }
                bp.Pieces.Add(new Core.PieceRecord
                {
                    Prefab = Utils.GetPrefabName(p.gameObject),
                    Position = Core.Placement.ToLocal(p.transform.position.ToCore(), origin, yaw),
                    Rotation = Core.Placement.ToLocal(p.transform.rotation.ToCore(), yaw),
                    BoundsMin = min,
                    BoundsMax = bounds[i].Max - new CoreVec3(0f, originY, 0f),
                    Grounded = found[i],
                    Data = ZdoBridge.Capture(p.GetComponent<ZNetView>().GetZDO()),
                });
            }
            return bp;
        }

        /// <summary>
        /// The stilt's top must lie between 0.3 below and 0.1 above the piece's bottom, and the
        /// stilt's horizontal centre must lie inside the piece's footprint widened by 0.2. For
        /// example, a piece bottom at 5.0 accepts a stilt top from 4.7 to 5.1.
        /// </summary>
        private static bool SitsOn(Core.Aabb piece, Core.Aabb stilt)
        {
            var c = new CoreVec3((stilt.Min.X + stilt.Max.X) / 2f, 0f, (stilt.Min.Z + stilt.Max.Z) / 2f);
            return stilt.Max.Y <= piece.Min.Y + 0.1f &&
                stilt.Max.Y >= piece.Min.Y - 0.3f &&
                c.X >= piece.Min.X - 0.2f && c.X <= piece.Max.X + 0.2f &&
                c.Z >= piece.Min.Z - 0.2f && c.Z <= piece.Max.Z + 0.2f;
        }

        /// <summary>
        /// The lowest and highest terrain heights under the footprint's slightly inset corners
        /// and its centre.
        /// </summary>
        private static void GroundUnder(Core.Aabb b, CoreVec3 flat, float yaw, out float min, out float max)
        {
            // Each corner is inset by 0.1 but never past the centre, so a footprint narrower than
            // 0.2 is sampled along its centre line: Min.X 0 and Max.X 0.1 give x0 = x1 = 0.05.
            float x0 = Math.Min(b.Min.X + 0.1f, (b.Min.X + b.Max.X) / 2f);
            float x1 = Math.Max(b.Max.X - 0.1f, (b.Min.X + b.Max.X) / 2f);
            float z0 = Math.Min(b.Min.Z + 0.1f, (b.Min.Z + b.Max.Z) / 2f);
            float z1 = Math.Max(b.Max.Z - 0.1f, (b.Min.Z + b.Max.Z) / 2f);
            min = float.MaxValue;
            max = float.MinValue;
            foreach (CoreVec3 point in new[]
            {
                new CoreVec3(x0, 0f, z0), new CoreVec3(x1, 0f, z0), new CoreVec3(x0, 0f, z1), new CoreVec3(x1, 0f, z1),
                new CoreVec3((x0 + x1) / 2f, 0f, (z0 + z1) / 2f),
            })
            {
                // Sample points are in the capture frame, so they are turned back into world space
                // through flat and yaw before the terrain is queried.
                float h = ZoneSystem.instance.GetGroundHeight(Core.Placement.ToWorld(point, flat, yaw).ToUnity());
                min = Math.Min(min, h);
                max = Math.Max(max, h);
            }
        }

        /// <summary>
        /// Destroys the captured pieces, claiming ownership of each one first. Pieces that are
        /// already gone or not networked are skipped.
        /// </summary>
        public static void DestroyAll(StructureScanner.Scan scan)
        {
            foreach (Piece p in scan.Pieces)
            {
                if (p == null)
                {
                    continue;
                }
                var view = p.GetComponent<ZNetView>();
                if (view == null || !view.IsValid())
                {
                    continue;
                }
                view.ClaimOwnership();
                ZNetScene.instance.Destroy(p.gameObject);
            }
        }
    }
}
