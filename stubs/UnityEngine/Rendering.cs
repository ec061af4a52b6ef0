// Stand-in for the Unity engine's rendering: meshes, materials and textures hold their data,
// a texture is a plain pixel array, and drawing only records what was drawn in the frame.
using System;
using System.Collections.Generic;

namespace UnityEngine;

public sealed class Mesh : Object
{
    public Bounds bounds;
    public int subMeshCount = 1;
}

public sealed class MeshFilter : Component
{
    public Mesh sharedMesh;
}

public class Renderer : Component
{
    public bool enabled = true;
    public Material[] sharedMaterials = Array.Empty<Material>();

    public Material sharedMaterial
    {
        get => sharedMaterials.Length > 0 ? sharedMaterials[0] : null;
        set => sharedMaterials = new[] { value };
    }
}

public sealed class MeshRenderer : Renderer
{
}

public sealed class Shader : Object
{
    internal readonly string[] Properties;

    public Shader(string name, params string[] properties)
    {
        this.name = name;
        Properties = properties;
    }
}

public sealed class Material : Object
{
    public Shader shader;
    private readonly Dictionary<string, object> _values = new();
    private readonly HashSet<string> _keywords = new();

    public Material(Shader shader)
    {
        this.shader = shader;
        name = shader.name;
    }

    public Material(Material source)
    {
        shader = source.shader;
        name = source.name;
        _values = new Dictionary<string, object>(source._values);
        _keywords = new HashSet<string>(source._keywords);
    }

    public bool HasProperty(string property) => Array.IndexOf(shader.Properties, property) >= 0;
    public Texture GetTexture(string property) => _values.GetValueOrDefault(property) as Texture;
    public void SetTexture(string property, Texture value) => _values[property] = value;
    public void SetColor(string property, Color value) => _values[property] = value;
    public void SetFloat(string property, float value) => _values[property] = value;
    public void EnableKeyword(string keyword) => _keywords.Add(keyword);
}

public sealed class MaterialPropertyBlock
{
    private readonly Dictionary<string, Color> _colors = new();
    public void SetColor(string property, Color value) => _colors[property] = value;
}

public enum TextureFormat { RGBA32 = 4 }
public enum RenderTextureFormat { ARGB32 = 0 }
public enum RenderTextureReadWrite { Default, Linear, sRGB }

public class Texture : Object
{
    public int width;
    public int height;
    internal Color[] pixels = Array.Empty<Color>();
}

public sealed class Texture2D : Texture
{
    /// <summary>
    /// The format and mipChain arguments are ignored in this stub, while Unity uses them to choose
    /// the texture's storage and mipmaps.
    /// </summary>
    public Texture2D(int width, int height, TextureFormat format = TextureFormat.RGBA32, bool mipChain = true)
    {
        this.width = width;
        this.height = height;
        pixels = new Color[width * height];
    }

    public Color[] GetPixels() => (Color[])pixels.Clone();
    public void SetPixels(Color[] colors) => pixels = (Color[])colors.Clone();

    // The upload to the graphics card; here the pixels are already where they are read from.
    public void Apply(bool updateMipmaps = true)
    {
    }

    /// <summary>Copies a rectangle of the active render texture to (x, y) of this texture.</summary>
    public void ReadPixels(Rect source, int destX, int destY)
    {
        RenderTexture rt = RenderTexture.active;
        for (int y = 0; y < (int)source.height; y++)
            for (int x = 0; x < (int)source.width; x++)
                pixels[(destY + y) * width + destX + x] = rt.pixels[((int)source.y + y) * rt.width + (int)source.x + x];
    }
}

public sealed class RenderTexture : Texture
{
    public static RenderTexture active;

    public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite) =>
        new() { width = width, height = height, pixels = new Color[width * height] };

    public static void ReleaseTemporary(RenderTexture temp) => temp.pixels = Array.Empty<Color>();
}

public sealed class Camera : Behaviour
{
}

public static class Graphics
{
    /// <summary>What DrawMesh was given in this frame, for the host to show.</summary>
    public static readonly List<(Mesh Mesh, Matrix4x4 Matrix, Material Material, MaterialPropertyBlock Properties)> Draws = new();

    /// <summary>
    /// This stub copies as many raw pixels as both arrays hold, whatever the sizes, while Unity's
    /// Blit scales the source to fill the destination.
    /// </summary>
    public static void Blit(Texture source, RenderTexture dest) =>
        Array.Copy(source.pixels, dest.pixels, Math.Min(source.pixels.Length, dest.pixels.Length));

    public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera, int submeshIndex,
        MaterialPropertyBlock properties, bool castShadows, bool receiveShadows) =>
        Draws.Add((mesh, matrix, material, properties));
}

public sealed class Sprite : Object
{
    public Texture2D texture;

    /// <summary>
    /// The rect and pivot are ignored in this stub, unlike Unity, where they pick the sprite's area
    /// and anchor.
    /// </summary>
    public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new() { texture = texture, name = texture.name };
}

public sealed class Light : Behaviour
{
    public Color color = Color.white;
    public float intensity = 1f;
    public float range = 10f;
}

public struct LOD
{
    public Renderer[] renderers;
}

public sealed class LODGroup : Component
{
    /// <summary>
    /// Always gives no levels in this stub, unlike Unity, which returns the levels set on the
    /// group.
    /// </summary>
    public LOD[] GetLODs() => Array.Empty<LOD>();
}

public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }
