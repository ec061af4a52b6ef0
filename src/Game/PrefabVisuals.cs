using System.Collections.Generic;
using UnityEngine;
using Jotunn.Managers;

namespace ValheimCapsules.Game
{
    /// <summary>
    /// A prefab's renderable pieces, flattened to <c>(mesh, materials, matrix relative to the
    /// root)</c>. Extracted once per prefab and cached, and drawn from this without holding a
    /// live GameObject per piece.
    /// </summary>
    internal sealed class PrefabVisuals
    {
        public struct Part
        {
            public Mesh Mesh;
            public Material[] Materials;
            public Matrix4x4 LocalToRoot;
        }

        public readonly List<Part> Parts = new List<Part>();

        public Bounds LocalBounds;

        /// <summary>
        /// Keyed by prefab name and holding null for prefabs that weren't found.
        /// </summary>
        private static readonly Dictionary<string, PrefabVisuals> Cache = new Dictionary<string, PrefabVisuals>();

        public static PrefabVisuals Get(string prefabName)
        {
            if (Cache.TryGetValue(prefabName, out PrefabVisuals v))
            {
                return v;
            }
            // Before the scene is loaded nothing is cached, so the prefab is looked up again once
            // it is.
            if (ZNetScene.instance == null)
            {
                return null;
            }
            GameObject prefab = ZNetScene.instance.GetPrefab(prefabName);
            v = prefab == null ? null : Build(prefab);
            Cache[prefabName] = v;  // null is cached too, so a missing prefab isn't searched for every frame
            return v;
        }

        private static PrefabVisuals Build(GameObject prefab)
        {
            var v = new PrefabVisuals();
            Transform root = prefab.transform;
            // Multiplying this by a child's localToWorld gives the child relative to the root,
            // wherever the prefab itself sits.
            Matrix4x4 worldToRoot = root.worldToLocalMatrix;
            bool first = true;

            // Only the highest-detail LOD tier is kept; the renderers of the lower tiers are skipped.
            LODGroup[] groups = prefab.GetComponentsInChildren<LODGroup>(true);
            var lowLod = new HashSet<Renderer>();
            foreach (LODGroup g in groups)
            {
                LOD[] lods = g.GetLODs();
                // Starts at 1, so tier 0 stays.
                for (int i = 1; i < lods.Length; i++)
                {
                    foreach (Renderer r in lods[i].renderers)
                    {
                        if (r != null)
                        {
                            lowLod.Add(r);
                        }
                    }
                }
            }

            foreach (MeshFilter mf in prefab.GetComponentsInChildren<MeshFilter>(true))
            {
                var mr = mf.GetComponent<MeshRenderer>();
                // A renderer listed in a lower tier is skipped, even if tier 0 also lists it.
                if (mf.sharedMesh == null || mr == null || !mr.enabled || lowLod.Contains(mr))
                {
                    continue;
                }
                // The walk stops at the root, so the root's own active flag is not checked.
                if (!ActiveUnder(mf.transform, root))
                {
                    continue;
                }
                Matrix4x4 m = worldToRoot * mf.transform.localToWorldMatrix;
                v.Parts.Add(new Part { Mesh = mf.sharedMesh, Materials = mr.sharedMaterials, LocalToRoot = m });

                // The union of the meshes' own boxes, so it bounds what gets drawn.
                var b = mf.sharedMesh.bounds;
                // Bits 0, 1 and 2 of i choose min or max on x, y and z. The eight transformed
                // corners enclose the rotated box.
                for (int i = 0; i < 8; i++)
                {
                    Vector3 p = m.MultiplyPoint3x4(new Vector3((i & 1) == 0 ? b.min.x : b.max.x,
                        (i & 2) == 0 ? b.min.y : b.max.y, (i & 4) == 0 ? b.min.z : b.max.z));
                    // The first corner seeds the box, so the root's origin is never included by
                    // default. With no parts, LocalBounds stays the default empty box.
                    if (first) { v.LocalBounds = new Bounds(p, Vector3.zero); first = false; }
                    else { v.LocalBounds.Encapsulate(p); }
                }
            }
            return v;
        }

        private static bool ActiveUnder(Transform t, Transform root)
        {
            while (t != null && t != root)
            {
                if (!t.gameObject.activeSelf)
                {
                    return false;
                }
                t = t.parent;
            }
            return true;
        }

        public void Draw(Matrix4x4 world, MaterialPropertyBlock props)
        {
            foreach (Part pt in Parts)
            {
                Matrix4x4 m = world * pt.LocalToRoot;
                // Submesh i is drawn with material i. Extras on either side are ignored.
                for (int i = 0; i < pt.Mesh.subMeshCount && i < pt.Materials.Length; i++)
                {
                    if (pt.Materials[i] != null)
                    {
                        // Drawn on layer 0 for all cameras, without casting or receiving shadows.
                        Graphics.DrawMesh(pt.Mesh, m, pt.Materials[i], 0, null, i, props, false, false);
                    }
                }
            }
        }
    }
}
