// Stand-in for the game's content and its start: the prefabs that the plug-in and the start use
// (tools, items, a few build pieces, a ship and a cart), the terrain, the camera and the local
// player. Plain: meshes are boxes of the pieces' sizes, textures are small pixel arrays.
using System.Linq;
using UnityEngine;

public static class GameWorld
{
    private static GameObject _prefabs;
    private static Shader _shader;

    /// <summary>A new world: what the last one held is destroyed, then the content, terrain, camera and player are made.</summary>
    public static void Start()
    {
        foreach (GameObject go in GameObject.All.Where(g => g.transform.parent is null).ToList())
            Object.Destroy(go);
        ZNetScene.instance = new ZNetScene();
        ObjectDB.instance = new ObjectDB();
        ZoneSystem.instance = new ZoneSystem();
        TextInput.instance.Enter("");
        _prefabs = new GameObject("prefabs");
        _prefabs.SetActive(false);
        // Unity's Shader has no public constructor, since shaders come from Shader.Find or assets;
        // here one is made directly.
        _shader = new Shader("Custom/Creature", "_MainTex", "_Color", "_EmissionMap", "_EmissionColor", "_Metallic", "_Glossiness");

        ItemDrop wood = Item("Wood", "$item_wood", "Wood", 50).GetComponent<ItemDrop>();
        Item("Resin", "$item_resin", "Resin", 50);
        Item("GreydwarfEye", "$item_greydwarfeye", "Greydwarf eye", 50);

        GameObject hammer = Item("Hammer", "$item_hammer", "Hammer", 1);
        ItemDrop.ItemData.SharedData tool = hammer.GetComponent<ItemDrop>().m_itemData.m_shared;
        tool.m_buildPieces = hammer.AddComponent<PieceTable>();
        tool.m_useDurability = tool.m_canBeReparied = true;
        tool.m_weight = 2f;
        Model(Child(hammer, "attach"), "model", new Vector3(0.1f, 0.6f, 0.1f), new Material(_shader));
        BoxCollider pickup = Child(hammer, "collider").AddComponent<BoxCollider>();
        pickup.size = new Vector3(0.3f, 1.2f, 0.3f);
        pickup.transform.localScale = Vector3.one * 0.5f;

        Model(Child(Child(Item("Torch", "$item_torch", "Torch", 1), "attach"), "model"), null, new Vector3(0.08f, 0.8f, 0.08f), new Material(_shader));

        // The ancient seed's texture is green, with a brown stalk.
        var texture = new Texture2D(4, 4) { name = "ancientseed" };
        texture.SetPixels(Enumerable.Range(0, 16).Select(i => i < 12 ? new Color(0.2f, 0.6f, 0.25f) : new Color(0.4f, 0.3f, 0.2f)).ToArray());
        var seedMaterial = new Material(_shader) { name = "ancientseed" };
        seedMaterial.SetTexture("_MainTex", texture);
        GameObject seedAttach = Child(Item("AncientSeed", "$item_ancientseed", "Ancient seed", 20), "attach");
        Model(Child(seedAttach, "model"), null, new Vector3(0.5f, 0.6f, 0.5f), seedMaterial);
        Child(seedAttach, "Point light").AddComponent<Light>().color = new Color(0.3f, 1f, 0.4f);

        Build("wood_floor", "$piece_woodfloor", new Vector3(2f, 0.5f, 2f), wood, 2);
        Build("woodwall", "$piece_woodwall", new Vector3(2f, 2f, 0.25f), wood, 2);
        Build("wood_pole", "$piece_woodpole", new Vector3(0.2f, 1f, 0.2f), wood, 1);
        Build("wood_pole2", "$piece_woodpole2", new Vector3(0.2f, 2f, 0.2f), wood, 2);
        Build("sign", "$piece_sign", new Vector3(1f, 0.5f, 0.1f), wood, 1).AddComponent<Sign>();
        Build("piece_chest_wood", "$piece_chestwood", new Vector3(1.5f, 1f, 1f), wood, 10).AddComponent<Container>();
        Build("Ship", "$ship_karve", new Vector3(3f, 1.5f, 8f), wood, 30).AddComponent<Ship>();
        Build("Cart", "$tool_cart", new Vector3(2f, 1.5f, 3f), wood, 20).AddComponent<Vagon>();

        new GameObject("camera").AddComponent<GameCamera>();
        new GameObject("player").AddComponent<Player>();
    }

    private static GameObject Child(GameObject parent, string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent.transform, false);
        return go;
    }

    private static GameObject Prefab(string name)
    {
        GameObject go = Child(_prefabs, name);
        ZNetScene.instance.AddPrefab(go);
        return go;
    }

    private static void Model(GameObject go, string name, Vector3 size, Material material)
    {
        GameObject model = name == null ? go : Child(go, name);
        model.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = go.name, bounds = new Bounds(Vector3.zero, size) };
        model.AddComponent<MeshRenderer>().sharedMaterial = material;
    }

    private static GameObject Item(string name, string token, string words, int stack)
    {
        GameObject go = Prefab(name);
        go.layer = LayerMask.NameToLayer("item");
        ItemDrop.ItemData data = go.AddComponent<ItemDrop>().m_itemData;
        data.m_dropPrefab = go;
        data.m_shared.m_name = token;
        data.m_shared.m_description = token + "_description";
        data.m_shared.m_maxStackSize = stack;
        data.m_shared.m_icons = new[] { Sprite.Create(new Texture2D(64, 64) { name = name }, new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f)) };
        Localization.instance.m_words[token] = words;
        return go;
    }

    // A piece stands on its box, centred on its pivot, and costs wood.
    private static GameObject Build(string name, string token, Vector3 size, ItemDrop wood, int cost)
    {
        GameObject go = Prefab(name);
        go.layer = LayerMask.NameToLayer("piece");
        go.AddComponent<BoxCollider>().size = size;
        Model(go, null, size, new Material(_shader) { name = name });
        go.AddComponent<ZNetView>();
        Piece piece = go.AddComponent<Piece>();
        piece.m_name = token;
        piece.m_resources = new[] { new Piece.Requirement { m_resItem = wood, m_amount = cost } };
        go.AddComponent<WearNTear>();
        return go;
    }
}
