using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using ValheimCapsules.Core;

namespace ValheimCapsules.Game;

/// <summary>Finds candidate pieces around a crosshair hit, runs the core flood fill, and computes bounds.</summary>
internal static class StructureScanner
{
    /// <summary>
    /// Zero means the mask is not yet resolved; it is filled on the first raycast.
    /// </summary>
    private static int _pieceMask;

    public static Piece? PieceUnderCrosshair(float maxDistance = 50f)
    {
        if (_pieceMask == 0)
            _pieceMask = LayerMask.GetMask("piece", "piece_nonsolid", "Default_small", "Default");
        var cam = GameCamera.instance?.transform;
        if (cam == null) return null;
        if (!Physics.Raycast(cam.position, cam.forward, out var hit, maxDistance, _pieceMask)) return null;
        // The hit collider may sit on a child object, so the owning Piece is looked up through the
        // parents.
        var p = hit.collider.GetComponentInParent<Piece>();
        return p != null && Eligible(p) ? p : null;
    }

    /// <summary>
    /// Truncated mirrors the detector's flag for stopping at MaxPieces, so Pieces may be only part
    /// of the building.
    /// </summary>
    public sealed class Scan
    {
        public Piece Target = null!;
        public List<Piece> Pieces = null!;
        public Aabb Bounds;
        public bool Truncated;
    }

    /// <summary>Capture candidates: eligible pieces within 160 m connected to the target, plus orphaned
    /// stilt poles standing inside and under the found footprint.</summary>
    public static Scan? FindStructure(Piece target)
    {
        var nearby = new List<Piece>();
        // Pieces farther than 160 m from the target are never considered, so a larger building is
        // cut off at that radius.
        Piece.GetAllPiecesInRadius(target.transform.position, 160f, nearby);
        nearby.RemoveAll(p => p == null || !Eligible(p));
        var targetIndex = nearby.IndexOf(target);
        // The target itself was filtered out as ineligible, so there is nothing to capture.
        if (targetIndex < 0) return null;

        // The boxes are index-aligned with nearby; the detector's indices point into both lists.
        var boxes = nearby.Select(WorldBounds).ToList();
        var result = StructureDetector.FindConnected(boxes, targetIndex,
            ModConfig.ConnectTolerance.Value, ModConfig.MaxPieces.Value);
        var pieces = result.Indices.Select(i => nearby[i]).ToList();
        var bounds = result.Bounds;

        // Orphaned stilt poles inside the footprint and under it.
        var included = new HashSet<Piece>(pieces);
        for (var i = 0; i < nearby.Count; i++)
        {
            var p = nearby[i];
            if (included.Contains(p) || !Spawner.IsStilt(p)) continue;
            var box = boxes[i];
            // Only the pole's XZ centre is tested, against the footprint widened by 0.5 m on each
            // side (bounds X 0..10 accepts centres from -0.5 to 10.5), and its top must not rise
            // above the structure's top.
            var cx = (box.Min.X + box.Max.X) / 2f;
            var cz = (box.Min.Z + box.Max.Z) / 2f;
            // Bounds is never grown by these poles, so each pole is tested against the connected
            // structure alone.
            if (cx < bounds.Min.X - 0.5f || cx > bounds.Max.X + 0.5f ||
                cz < bounds.Min.Z - 0.5f || cz > bounds.Max.Z + 0.5f ||
                box.Max.Y > bounds.Max.Y) continue;
            pieces.Add(p);
            included.Add(p);
        }

        return new Scan { Target = target, Pieces = pieces, Bounds = bounds, Truncated = result.Truncated };
    }

    /// <summary>Placed by a player, has a ZDO, and is not a ship or cart.</summary>
    public static bool Eligible(Piece p)
    {
        if (!p.IsPlacedByPlayer()) return false;
        if (p.GetComponent<ZNetView>()?.GetZDO() == null) return false;
        return p.GetComponent<Ship>() == null && p.GetComponent<Vagon>() == null;
    }

    /// <summary>World-space AABB of a piece's colliders (fallback: a zero box at its position).</summary>
    public static Aabb WorldBounds(Piece p)
    {
        // Triggers and disabled colliders are left out, so only solid geometry counts towards the
        // box.
        var cols = p.GetComponentsInChildren<Collider>()
            .Where(c => c.enabled && !c.isTrigger).ToArray();
        if (cols.Length == 0)
        {
            var c0 = p.transform.position.ToCore();
            return new Aabb(c0, c0);
        }
        var b = cols[0].bounds;
        for (var i = 1; i < cols.Length; i++)
            b.Encapsulate(cols[i].bounds);
        return b.ToCore();
    }

    /// <summary>Bounds of a piece in the (origin, yaw) frame: each solid collider's local box corners are
    /// carried through its transform into that frame; other collider types (and mesh colliders without a
    /// mesh) use the corners of their world AABB. Without solid colliders: a zero box at its position.</summary>
    public static Aabb LocalBounds(Piece p, Vec3 origin, float yaw)
    {
        var acc = new Acc(origin, yaw);
        foreach (var collider in p.GetComponentsInChildren<Collider>())
        {
            if (!collider.enabled || collider.isTrigger)
                continue;
            Bounds local;
            switch (collider)
            {
                case BoxCollider b:
                    local = new Bounds(b.center, b.size);
                    break;
                // A mesh collider with no mesh falls through to the world AABB case.
                case MeshCollider mc when mc.sharedMesh != null:
                    local = mc.sharedMesh.bounds;
                    break;
                case SphereCollider s:
                    local = new Bounds(s.center, Vector3.one * s.radius * 2f);
                    break;
                case CapsuleCollider c:
                    var size = Vector3.one * c.radius * 2f;
                    // The capsule's long axis (direction 0, 1 or 2 = x, y, z) takes the height,
                    // but never less than the diameter: radius 0.5 with height 0.6 gives 1.0.
                    size[c.direction] = Mathf.Max(c.height, c.radius * 2f);
                    local = new Bounds(c.center, size);
                    break;
                default: // other collider types: world AABB corners
                    var wb = collider.bounds;
                    for (var i = 0; i < 8; i++)
                        acc.Add(new Vector3(
                            (i & 1) == 0 ? wb.min.x : wb.max.x,
                            (i & 2) == 0 ? wb.min.y : wb.max.y,
                            (i & 4) == 0 ? wb.min.z : wb.max.z));
                    // These corners are already in world space, so the transform step below is
                    // skipped.
                    continue;
            }
            // The bits of i choose min or max per axis, covering all eight corners: i = 5 gives
            // max.x, min.y, max.z.
            var l2w = collider.transform.localToWorldMatrix;
            for (var i = 0; i < 8; i++)
                acc.Add(l2w.MultiplyPoint3x4(new Vector3(
                    (i & 1) == 0 ? local.min.x : local.max.x,
                    (i & 2) == 0 ? local.min.y : local.max.y,
                    (i & 4) == 0 ? local.min.z : local.max.z)));
        }
        // No solid colliders added any corner.
        if (!acc.Any)
        {
            var o = Placement.ToLocal(p.transform.position.ToCore(), acc.Origin, acc.Yaw);
            return new Aabb(o, o);
        }
        return new Aabb(acc.Min, acc.Max);
    }

    /// <summary>
    /// Mutable struct: Add must be called on the local variable itself, because a copy would drop
    /// the update.
    /// </summary>
    private struct Acc(Vec3 origin, float yaw)
    {
        public readonly Vec3 Origin = origin;
        public readonly float Yaw = yaw;
        public bool Any;
        public Vec3 Min, Max;

        public void Add(Vector3 world)
        {
            var v = Placement.ToLocal(world.ToCore(), Origin, Yaw);
            // The first point seeds both Min and Max; starting from the default zeros would
            // stretch the box to the frame origin.
            if (!Any)
            {
                Min = Max = v;
                Any = true;
                return;
            }
            Min = Vec3.Min(Min, v);
            Max = Vec3.Max(Max, v);
        }
    }

    /// <summary>Flash-highlight the given pieces.</summary>
    public static void Highlight(IEnumerable<Piece> pieces)
    {
        foreach (var p in pieces)
        {
            // Destroyed pieces compare equal to null and are skipped.
            if (p != null)
                p.GetComponent<WearNTear>()?.Highlight();
        }
    }
}
