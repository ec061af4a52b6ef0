// Stand-in for the Unity engine's physics queries: colliders as boxes in their own frame, layers by
// name, and a raycast that also finds the game's terrain (ZoneSystem) by stepping along the ray.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine;

public abstract class Collider : Component
{
    public bool enabled = true;
    public bool isTrigger;

    internal abstract Bounds Local { get; }

    /// <summary>The world-space box around the collider's local shape.</summary>
    public Bounds bounds
    {
        get
        {
            Bounds l = Local;
            Matrix4x4 m = transform.localToWorldMatrix;
            var b = new Bounds(m.MultiplyPoint3x4(l.min), Vector3.zero);
            for (int i = 1; i < 8; i++)
                b.Encapsulate(m.MultiplyPoint3x4(new Vector3((i & 1) == 0 ? l.min.x : l.max.x,
                    (i & 2) == 0 ? l.min.y : l.max.y, (i & 4) == 0 ? l.min.z : l.max.z)));
            return b;
        }
    }
}

public sealed class BoxCollider : Collider
{
    public Vector3 center;
    public Vector3 size = Vector3.one;
    internal override Bounds Local => new(center, size);
}

public sealed class MeshCollider : Collider
{
    public Mesh sharedMesh;
    internal override Bounds Local => sharedMesh is null ? default : sharedMesh.bounds;
}

public sealed class SphereCollider : Collider
{
    public Vector3 center;
    public float radius = 0.5f;
    internal override Bounds Local => new(center, Vector3.one * radius * 2f);
}

public sealed class CapsuleCollider : Collider
{
    public Vector3 center;
    public float radius = 0.5f;
    public float height = 2f;
    public int direction = 1;

    internal override Bounds Local
    {
        get
        {
            Vector3 size = Vector3.one * radius * 2f;
            size[direction] = Mathf.Max(height, radius * 2f);
            return new Bounds(center, size);
        }
    }
}

public struct RaycastHit
{
    public Vector3 point;
    public float distance;
    public Collider collider;
}

public static class LayerMask
{
    private static readonly Dictionary<string, int> Layers = new()
    {
        ["Default"] = 0, ["piece"] = 10, ["terrain"] = 11, ["item"] = 12, ["piece_nonsolid"] = 16, ["Default_small"] = 20,
    };

    public static int NameToLayer(string name) => Layers.TryGetValue(name, out int layer) ? layer : -1;
    public static int GetMask(params string[] names) => names.Select(NameToLayer).Where(l => l >= 0).Aggregate(0, (m, l) => m | 1 << l);
}

public static class Physics
{
    /// <summary>The nearest solid collider or terrain along the ray within maxDistance.</summary>
    public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask)
    {
        var ray = new Ray(origin, direction);
        hitInfo = default;
        bool found = false;
        foreach (GameObject go in GameObject.All)
        {
            if (!go.activeInHierarchy || (layerMask & 1 << go.layer) == 0)
                continue;
            foreach (Collider c in go.components.OfType<Collider>())
            {
                // In the collider's own frame, against its own box; a box that holds the start is no hit.
                Matrix4x4 toLocal = c.transform.worldToLocalMatrix;
                var local = new Ray(toLocal.MultiplyPoint3x4(origin), toLocal.MultiplyVector(direction));
                // Unity's Raycast hits triggers by default and tests a sphere, capsule or mesh
                // against its true shape. Here triggers are always skipped, and every collider is
                // tested as its local box.
                if (!c.enabled || c.isTrigger || !c.Local.IntersectRay(local, out float t) || t <= 0f)
                    continue;
                Vector3 point = c.transform.localToWorldMatrix.MultiplyPoint3x4(local.GetPoint(t));
                float d = Vector3.Distance(origin, point);
                if (d <= maxDistance)
                {
                    maxDistance = d;
                    hitInfo = new RaycastHit { point = point, distance = d, collider = c };
                    found = true;
                }
            }
        }
        if ((layerMask & 1 << LayerMask.NameToLayer("terrain")) != 0 && ZoneSystem.instance != null)
        {
            for (float t = 0f; t <= maxDistance; t += 0.02f)
            {
                Vector3 p = ray.GetPoint(t);
                float ground = ZoneSystem.instance.GetGroundHeight(p);
                if (p.y <= ground)
                {
                    // Terrain hits leave collider null, unlike Unity, where every hit has a
                    // collider.
                    hitInfo = new RaycastHit { point = new Vector3(p.x, ground, p.z), distance = t };
                    return true;
                }
            }
        }
        return found;
    }
}
