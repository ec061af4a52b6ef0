/*
 * Produces a cached 128×128 isometric sprite for a seed item whose custom data holds an encoded
 * blueprint. Get looks up the item in a weak table keyed by the item object and renders only when
 * the stored encoded string has changed. It hands the decoded blueprint to Render. Render builds
 * one child GameObject for each mesh part of each piece, placed by combining the piece's transform
 * with the part's prefab-relative matrix. It renders the root through RenderManager and then
 * destroys the root, whether or not rendering succeeded.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using Jotunn.Managers;
using UnityEngine;
using CoreVec3 = ValheimCapsules.Core.Vec3;

namespace ValheimCapsules.Game
{
    /// <summary>
    /// Renders a seed's stored building as an isometric icon: the pieces' meshes are assembled
    /// under a temporary object far below the world, rendered to a sprite and destroyed again.
    /// Cached per item against its encoded blueprint.
    /// </summary>
    internal static class CapsuleIcons
    {
        /// <summary>
        /// Keyed by the item object itself, so an entry lasts only as long as the item does and the
        /// cache does not keep the item alive.
        /// </summary>
        private static readonly ConditionalWeakTable<ItemDrop.ItemData, Entry> Cache = new ConditionalWeakTable<ItemDrop.ItemData, Entry>();

        private sealed class Entry
        {
            public string Encoded;
            public Sprite Sprite;
        }

        public static Sprite Get(ItemDrop.ItemData item)
        {
            if (!item.m_customData.TryGetValue(CapsuleSeedItem.DataKey, out string encoded))
            {
                return null;
            }
            Entry entry = Cache.GetOrCreateValue(item);
            // This compares string identity, not content, so an equal string read back as a new
            // instance counts as a change and is rendered again; a fresh entry has no Encoded yet
            // and falls through to rendering.
            if (object.ReferenceEquals(entry.Encoded, encoded))
            {
                return entry.Sprite;
            }
            // Before the scene is loaded nothing is cached, so the icon is rendered once it is.
            if (ZNetScene.instance == null)
            {
                return null;
            }
            // The key is recorded before the try, so when Decode or Render throws, the catch path
            // still leaves this string marked as handled.
            entry.Encoded = encoded;
            entry.Sprite = null;
            try
            {
                entry.Sprite = Render(Core.BlueprintCodec.Decode(encoded));
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("Couldn't render seed icon: " + e.Message);
            }
            return entry.Sprite;  // a failed render is cached too, so a broken seed isn't re-rendered every frame
        }

        private static Sprite Render(Core.Blueprint bp)
        {
            GameObject root = new GameObject("VC_CapsuleIcon");
            // Parts are attached with worldPositionStays false and given local transforms, so
            // moving only the root is enough to place the whole model down there.
            root.transform.position = new Vector3(0f, -5000f, 0f);
            try
            {
                int meshes = 0;
                foreach (Core.PieceRecord r in bp.Pieces)
                {
                    PrefabVisuals v = PrefabVisuals.Get(r.Prefab);
                    if (v == null)
                    {
                        continue;
                    }
                    Matrix4x4 local = Matrix4x4.TRS(r.Position.ToUnity(), r.Rotation.ToUnity(), Vector3.one);
                    foreach (PrefabVisuals.Part part in v.Parts)
                    {
                        // The part's root-relative matrix is applied first, then the piece's
                        // matrix from the blueprint; position, rotation and lossy scale are then
                        // read back out of the product.
                        Matrix4x4 m = local * part.LocalToRoot;
                        GameObject go = new GameObject("part");
                        go.transform.SetParent(root.transform, false);
                        go.transform.localPosition = m.GetColumn(3);
                        go.transform.localRotation = m.rotation;
                        go.transform.localScale = m.lossyScale;
                        go.AddComponent<MeshFilter>().sharedMesh = part.Mesh;
                        go.AddComponent<MeshRenderer>().sharedMaterials = part.Materials;
                        meshes++;
                    }
                }
                // This happens when no piece's prefab has visuals; Get then caches the null just
                // as it caches a failed render.
                if (meshes == 0)
                {
                    return null;
                }
                var timer = Stopwatch.StartNew();
                Sprite sprite = RenderManager.Instance.Render(new RenderManager.RenderRequest(root)
                {
                    Rotation = RenderManager.IsometricRotation,
                    Width = 128,
                    Height = 128,
                });
                Plugin.Log.LogInfo($"Rendered seed icon: {bp.Pieces.Count} pieces, {meshes} meshes, {timer.ElapsedMilliseconds} ms");
                return sprite;
            }
            finally
            {
                // The temporary hierarchy is removed at once, not at the end of the frame, on the
                // success, empty and exception paths alike.
                Object.DestroyImmediate(root);
            }
        }
    }
}
