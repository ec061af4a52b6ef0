using System.Linq;
using Jotunn.Managers;
using UnityEngine;

namespace ValheimCapsules.Game;

/// <summary>Geometry for the capsule wand, assembled at init from vanilla prefab meshes: the Torch's shaft,
/// a gilded copy of the ancient seed as the head, gold bands around the shaft and a light.</summary>
internal static class WandModel
{
    /// <summary>
    /// One tint shared by the light, the head emission and the bands.
    /// </summary>
    private static readonly Color Gold = new(1f, 0.7f, 0.22f);

    /// <summary>Name of the head part.</summary>
    public const string HeadName = "VC_WandHead";

    /// <summary>Replace the item prefab's attach geometry with the vanilla parts, gild the head, add a light
    /// and fit the collider to the new model.</summary>
    public static void Apply(GameObject itemPrefab)
    {
        var torch = PrefabManager.Cache.GetPrefab<GameObject>("Torch");
        var ancientSeed = PrefabManager.Cache.GetPrefab<GameObject>("AncientSeed");
        var attach = itemPrefab.transform.Find("attach");
        // Bail out before touching attach, so the base model stays intact when any vanilla part is
        // missing.
        if (torch == null || ancientSeed == null || attach == null)
        {
            Plugin.Log.LogWarning(
                $"Wand model: vanilla parts missing (torch={torch != null}, " +
                $"seed={ancientSeed != null}, attach={attach != null}); keeping the base model");
            return;
        }
        // Take a snapshot first, because destroying children while enumerating the Transform would
        // skip some of them.
        foreach (var child in attach.Cast<Transform>().ToList())
            Object.DestroyImmediate(child.gameObject);

        var shaftSrc = torch.transform.Find("attach/model");
        // Parts are laid out along local Z: bands at 0.06, 0.11 and 0.62, shaft centre 0.28, head
        // 0.74, light 0.76. The 90° X rotation lays the shaft's up axis along Z.
        Part(attach, "shaft", shaftSrc.GetComponent<MeshFilter>().sharedMesh,
            shaftSrc.GetComponent<MeshRenderer>().sharedMaterials,
            new Vector3(0f, 0f, 0.28f), Quaternion.Euler(90f, 0f, 0f), new Vector3(0.85f, 0.78f, 0.85f));

        var src = ancientSeed.transform.Find("attach/model");
        // Gild works on a copy, so the seed's shared material is left unchanged.
        var goldMat = Gild(src.GetComponent<MeshRenderer>().sharedMaterial);
        Part(attach, HeadName, src.GetComponent<MeshFilter>().sharedMesh, new[] { goldMat },
            new Vector3(0f, 0f, 0.74f), Quaternion.Euler(-90f, 0f, 0f), Vector3.one * 0.075f);

        // Gold bands around the shaft.
        var cyl = PrimitiveMesh(PrimitiveType.Cylinder);
        // The bands reuse the gilded material's shader.
        var ringMat = GoldMaterial(goldMat);
        // These two arrays are parallel and must stay the same length.
        float[] bands = { 0.06f, 0.11f, 0.62f };
        float[] widths = { 0.05f, 0.05f, 0.046f };
        for (var i = 0; i < bands.Length; i++)
        {
            var width = widths[i];
            // The Unity cylinder primitive is 1 wide and 2 tall, so each band is widths[i] m
            // across and 0.024 m thick.
            Part(attach, "band", cyl, new[] { ringMat },
                new Vector3(0f, 0f, bands[i]), Quaternion.Euler(90f, 0f, 0f),
                new Vector3(width, 0.012f, width));
        }

        // Light copied from the ancient seed, tinted gold.
        var lightSrc = ancientSeed.transform.Find("attach/Point light");
        // False keeps the source's local transform under attach, so the local position set below
        // is relative to attach.
        var light = Object.Instantiate(lightSrc.gameObject, attach, false);
        light.name = "light";
        light.transform.localPosition = new Vector3(0f, 0f, 0.76f);
        var l = light.GetComponent<Light>();
        l.color = Gold;
        l.intensity = 1.2f;
        l.range = 1.2f;

        // Fit the pickup collider to the new model.
        var collider = itemPrefab.transform.Find("collider");
        if (collider != null)
        {
            var box = collider.GetComponent<BoxCollider>();
            if (box is not null)
            {
                // Scale is reset to one so the box size is not multiplied by the old scale; the
                // box then spans Z from -0.295 to 0.655.
                collider.localScale = Vector3.one;
                box.center = new Vector3(0f, 0f, 0.18f);
                box.size = new Vector3(0.14f, 0.14f, 0.95f);
            }
        }
        Plugin.Log.LogInfo("Wand model built");
    }

    /// <summary>Create a child object carrying one mesh/material pair.</summary>
    private static GameObject Part(Transform parent, string name, Mesh mesh, Material[] mats, Vector3 pos,
        Quaternion rot, Vector3 scale)
    {
        // Parts take the parent's layer.
        var go = new GameObject(name) { layer = parent.gameObject.layer };
        go.transform.SetParent(parent, false);
        go.transform.localPosition = pos;
        go.transform.localRotation = rot;
        go.transform.localScale = scale;
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        go.AddComponent<MeshRenderer>().sharedMaterials = mats;
        return go;
    }

    /// <summary>The shared mesh of a built-in primitive; the temporary object is destroyed.</summary>
    private static Mesh PrimitiveMesh(PrimitiveType type)
    {
        var tmp = GameObject.CreatePrimitive(type);
        var mesh = tmp.GetComponent<MeshFilter>().sharedMesh;
        // The primitive's mesh is a shared asset, so it outlives the destroyed object.
        Object.DestroyImmediate(tmp);
        return mesh;
    }

    /// <summary>Copy of the seed material whose main and emission textures have their green-dominant
    /// texels recoloured to gold, with a gold emission tint.</summary>
    private static Material Gild(Material src)
    {
        var m = new Material(src) { name = "VC_ancientseed_gold" };
        var tex = src.GetTexture("_MainTex");
        if (tex is not null)
            m.SetTexture("_MainTex", Recolor(tex, 1.15f));
        if (src.HasProperty("_EmissionMap"))
        {
            var em = src.GetTexture("_EmissionMap");
            if (em is not null)
                m.SetTexture("_EmissionMap", Recolor(em, 1.0f));
        }
        if (src.HasProperty("_EmissionColor"))
            m.SetColor("_EmissionColor", Gold * 0.7f);
        return m;
    }

    /// <summary>Metallic gold material for the bands.</summary>
    private static Material GoldMaterial(Material template)
    {
        var m = new Material(template.shader) { name = "VC_gold" };
        m.SetColor("_Color", Gold);
        if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", 0.85f);
        if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", 0.55f);
        if (m.HasProperty("_EmissionColor"))
        {
            m.EnableKeyword("_EMISSION");
            m.SetColor("_EmissionColor", Gold * 0.15f);
        }
        return m;
    }

    /// <summary>Readable copy of a (possibly non-readable) texture via a render texture, with
    /// green-dominant texels turned gold.</summary>
    private static Texture2D Recolor(Texture src, float valueScale)
    {
        // The source may not be CPU-readable, so it is blitted into a render texture and read back
        // with ReadPixels.
        var rt = RenderTexture.GetTemporary(src.width, src.height, 0,
            RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
        var prev = RenderTexture.active;
        Graphics.Blit(src, rt);
        // ReadPixels reads from the active render texture; the previous one is restored
        // afterwards.
        RenderTexture.active = rt;
        // The copy has mipmaps; Apply(true) rebuilds them after SetPixels.
        var copy = new Texture2D(src.width, src.height, TextureFormat.RGBA32, true)
        {
            name = src.name + "_gold"
        };
        copy.ReadPixels(new Rect(0f, 0f, src.width, src.height), 0, 0);
        RenderTexture.active = prev;
        RenderTexture.ReleaseTemporary(rt);

        var px = copy.GetPixels();
        for (var i = 0; i < px.Length; i++)
        {
            var p = px[i];
            // Green must beat both red and blue by more than 0.06: (0.2, 0.5, 0.3) is recoloured,
            // (0.4, 0.45, 0.2) is kept.
            if (p.g <= p.r + 0.06f || p.g <= p.b + 0.06f) continue;
            Color.RGBToHSV(p, out _, out _, out var v);
            // Warm, but keep the base texture's value so the platform stays defined.
            var gold = Color.HSVToRGB(0.11f, 0.85f, Mathf.Clamp01(v * valueScale));
            // Alpha is kept from the source texel.
            px[i] = new Color(gold.r, gold.g, gold.b, p.a);
        }
        copy.SetPixels(px);
        copy.Apply(true);
        return copy;
    }
}
