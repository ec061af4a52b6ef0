// The start: plays the game's part for the plug-in on the stand-ins in stubs/. It starts the
// world, loads Plugin as BepInEx does, fires Jotunn's vanilla-prefabs event, then reads the
// player's actions from standard input, one a line, and prints what the game would show.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;
using ValheimCapsules;
using Object = UnityEngine.Object;

public static class Host
{
    /// <summary>
    /// One simulated frame lasts a thirtieth of a second, so "wait 1" runs Math.Round(1 /
    /// FrameTime) = 30 frames.
    /// </summary>
    private const float FrameTime = 1f / 30f;
    /// <summary>
    /// Printed when a line names no known action, fails a case's guard, or has missing or
    /// unparsable arguments.
    /// </summary>
    private const string Usage = "usage: build PREFAB X Z [YAW] [Y] | ground H [SX SZ] | stand X Z [YAW] | look X Y Z | give ITEM [N] | " +
        "craft ITEM | equip ITEM | unequip | strike | scroll N | use | remove | wait SECONDS | type [TEXT] | console LINE | " +
        "set SECTION KEY VALUE | ward X Z R | inventory | pieces | ghost";
    /// <summary>
    /// The ZDO key read by "pieces": an int of 1 under it marks the piece as a stilt in the
    /// listing.
    /// </summary>
    private static readonly int StiltKey = "vc_stilt".GetStableHashCode();

    /// <summary>
    /// Set once by Start; the "set" action reaches the plug-in's settings through it.
    /// </summary>
    public static Plugin Plugin { get; private set; }

    private static Player Me => Player.m_localPlayer;
    private static Transform Camera => GameCamera.instance.transform;

    public static void Main()
    {
        Start();
        // The loop ends when standard input ends, that is when ReadLine returns null.
        for (string line; (line = System.Console.ReadLine()) != null;)
            Run(line);
    }

    public static void Start()
    {
        GameWorld.Start();
        Plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();
        // Must follow AddComponent, so that anything the plug-in registered for this event while
        // being added is run.
        PrefabManager.InvokeOnVanillaPrefabsAvailable();
        // Before the first frame the player stands on the ground at the origin facing +z, with the
        // camera placed from that stand.
        Stand(0f, 0f, 0f);
        Engine.Frame(FrameTime);
    }

    /// <summary>One action of the player's; a line it cannot read prints the usage.</summary>
    public static void Run(string line)
    {
        // Blank lines and lines starting with '#' are skipped without being echoed.
        string[] w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (w.Length == 0 || w[0].StartsWith('#'))
            return;
        System.Console.WriteLine("> " + line);
        try
        {
            // The second argument is the text after the first word, trimmed, with inner spacing
            // kept: "type  Hello  world " gives "Hello  world".
            if (!Act(w, line.Trim().Substring(w[0].Length).Trim()))
                System.Console.WriteLine(Usage);
        }
        catch (Exception e) when (e is FormatException or IndexOutOfRangeException or OverflowException or KeyNotFoundException)
        {
            System.Console.WriteLine(Usage);
        }
    }

    /// <summary>
    /// Invariant culture, so "1.5" parses the same whatever the machine's locale.
    /// </summary>
    private static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);
    private static float Ground(float x, float z) => ZoneSystem.instance.GetGroundHeight(new Vector3(x, 0f, z));

    private static bool Act(string[] w, string rest)
    {
        // Actions that change the world break out of the switch and get one frame afterwards;
        // listings and "wait" return early and add none.
        switch (w[0])
        {
            // If the prefab is missing or is not a piece, the guard fails, no other case matches,
            // and the usage is printed.
            case "build" when ZNetScene.instance.GetPrefab(w[1]) is GameObject prefab && prefab.GetComponent<Piece>() != null:
                // Yaw defaults to 0; a fifth argument is the height for the piece's bottom, and
                // without it the piece rests on the ground.
                Build(prefab, F(w[2]), F(w[3]), w.Length > 4 ? F(w[4]) : 0f, w.Length > 5 ? F(w[5]) : null);
                break;
            case "ground":
                ZoneSystem.instance.m_height = F(w[1]);
                // Slopes are set only when both are given; "ground 5 1" sets the height and resets
                // both slopes to 0.
                ZoneSystem.instance.m_slopeX = w.Length > 3 ? F(w[2]) : 0f;
                ZoneSystem.instance.m_slopeZ = w.Length > 3 ? F(w[3]) : 0f;
                break;
            case "stand":
                Stand(F(w[1]), F(w[2]), w.Length > 3 ? F(w[3]) : 0f);
                break;
            case "look":
                // The camera stays where it is and turns to face the given point.
                Camera.rotation = Quaternion.LookRotation(new Vector3(F(w[1]), F(w[2]), F(w[3])) - Camera.position);
                break;
            case "give" when ZNetScene.instance.GetPrefab(w[1])?.GetComponent<ItemDrop>() is ItemDrop drop:
                Give(drop, w.Length > 2 ? int.Parse(w[2]) : 1);
                break;
            // The first recipe whose item prefab has this name is used.
            case "craft" when ObjectDB.instance.m_recipes.Find(r => r.m_item.name == w[1]) is Recipe recipe:
                Craft(recipe);
                break;
            // Only an item already in the inventory can be equipped, found by its drop prefab's
            // name.
            case "equip" when Me.GetInventory().GetAllItems().Find(i => i.m_dropPrefab.name == w[1]) is ItemDrop.ItemData item:
                Me.EquipItem(item);
                break;
            case "unequip":
                // With nothing in hand, GetRightItem is null and UnequipItem returns at once.
                Me.UnequipItem(Me.GetRightItem());
                break;
            case "strike":
                System.Console.WriteLine(Me.StartAttack(null, false) ? "(the swing goes ahead)" : "(no swing)");
                break;
            case "scroll":
                int notches = int.Parse(w[1]);
                // "scroll -3" runs three frames, each with the wheel at -1.
                for (int i = 0; i < Math.Abs(notches); i++)
                {
                    ZInput.m_scroll = Math.Sign(notches);
                    Engine.Frame(FrameTime);
                }
                // Reset so that later frames see no wheel movement.
                ZInput.m_scroll = 0f;
                break;
            case "use":
                Use();
                break;
            case "remove":
                Remove();
                break;
            case "wait":
                // "wait 0.5" runs Math.Round(15) = 15 frames; it returns true so no extra frame is
                // added.
                for (int i = 0; i < Math.Round(F(w[1]) / FrameTime); i++)
                    Engine.Frame(FrameTime);
                return true;
            case "type":
                // With no text box open, Enter does nothing.
                TextInput.instance.Enter(rest);
                break;
            case "console":
                CommandManager.Instance.Run(rest);
                break;
            // Exactly four words are required, so a value cannot contain spaces.
            case "set" when w.Length == 4:
                Plugin.Config[w[1], w[2]].SetSerializedValue(w[3]);
                break;
            case "ward":
                var ward = new GameObject("guard_stone").AddComponent<PrivateArea>();
                ward.transform.position = new Vector3(F(w[1]), Ground(F(w[1]), F(w[2])), F(w[2]));
                ward.m_radius = F(w[3]);
                // Owner ID + 1 makes the ward belong to someone other than the local player.
                ward.m_owner = Me.GetPlayerID() + 1;
                break;
            case "inventory":
                foreach (ItemDrop.ItemData i in Me.GetInventory().GetAllItems())
                    System.Console.WriteLine($"{Localization.instance.Localize(i.m_shared.m_name)} x{i.m_stack}" +
                        $"{(i.m_equipped ? " (in hand)" : "")}: {ItemDrop.ItemData.GetTooltip(i, 1, false, 0f).Replace("\n", " / ")}" +
                        $" [icon: {i.GetIcon()?.name} {i.GetIcon()?.texture.width}x{i.GetIcon()?.texture.height}]");
                return true;
            case "pieces":
                foreach (Piece p in Piece.GetAllPieces())
                    System.Console.WriteLine($"{Utils.GetPrefabName(p.gameObject)} at {p.transform.position} yaw {p.transform.rotation.eulerAngles.y:0.#}" +
                        $" creator {p.GetCreator()}{(p.GetComponent<ZNetView>().GetZDO().GetInt(StiltKey) == 1 ? " stilt" : "")}");
                return true;
            case "ghost":
                // Reports the recorded draws; if any draw carries a property block, the report
                // adds "tinted red".
                System.Console.WriteLine($"ghost: {Graphics.Draws.Count} meshes{(Graphics.Draws.Any(d => d.Properties != null) ? ", tinted red" : "")}");
                foreach (var d in Graphics.Draws)
                    System.Console.WriteLine($"  {d.Mesh.name} at {(Vector3)d.Matrix.GetColumn(3)} yaw {d.Matrix.rotation.eulerAngles.y:0.#}");
                return true;
            default:
                return false;
        }
        // One frame after every world-changing action, so the plug-in sees the change before the
        // next line.
        Engine.Frame(FrameTime);
        return true;
    }

    private static void Build(GameObject prefab, float x, float z, float yaw, float? bottom)
    {
        // The piece is placed at height 0 first; its lowest collider point is then measured from
        // there.
        GameObject go = Object.Instantiate(prefab, new Vector3(x, 0f, z), Quaternion.Euler(0f, yaw, 0f));
        float low = go.GetComponentsInChildren<Collider>().Min(c => c.bounds.min.y);
        // A floor whose 0.5 m box is centred on its pivot has low = -0.25; on ground at 3 the
        // shift is 3.25, putting its bottom at 3.
        go.transform.position += Vector3.up * ((bottom ?? Ground(x, z)) - low);
        // The new piece's creator is the local player's ID, with the platform user ID.
        go.GetComponent<Piece>().SetCreator(Me.GetPlayerID(), Splatform.PlatformManager.DistributionPlatform.LocalUser.PlatformUserID);
        System.Console.WriteLine($"built {prefab.name} at {go.transform.position}");
    }

    private static void Stand(float x, float z, float yaw)
    {
        Me.transform.position = new Vector3(x, Ground(x, z), z);
        Me.transform.rotation = Quaternion.Euler(0f, yaw, 0f);
        // The camera sits 2 m above the player's feet and faces the same way.
        Camera.position = Me.transform.position + Vector3.up * 2f;
        Camera.rotation = Me.transform.rotation;
    }

    private static void Give(ItemDrop drop, int amount)
    {
        // The prefab's item data is cloned, so the stack set next does not change the prefab; the
        // amount is not capped at the maximum stack size.
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_stack = amount;
        Me.GetInventory().AddItem(item);
    }

    // At a workbench: the recipe's requirements are taken and the item made.
    private static void Craft(Recipe recipe)
    {
        Inventory inventory = Me.GetInventory();
        // Every requirement is checked before any is taken, so a failed craft takes nothing;
        // counts are summed over all stacks with the same shared name.
        if (recipe.m_resources.Any(r => inventory.CountItems(r.m_resItem.m_itemData.m_shared.m_name) < r.m_amount))
        {
            System.Console.WriteLine("[Center] You don't have the required materials.");
            return;
        }
        foreach (Piece.Requirement r in recipe.m_resources)
            inventory.RemoveItem(r.m_resItem.m_itemData.m_shared.m_name, r.m_amount);
        // Each craft makes exactly one item.
        Give(recipe.m_item, 1);
        System.Console.WriteLine($"crafted {Localization.instance.Localize(recipe.m_item.m_itemData.m_shared.m_name)}");
    }

    // The piece collider under the crosshair, within 50 m, or null.
    private static Collider Aimed() =>
        Physics.Raycast(Camera.position, Camera.forward, out RaycastHit hit, 50f, LayerMask.GetMask("piece")) ? hit.collider : null;

    // Interacting with the piece under the crosshair: a sign opens the text box, a chest opens or closes.
    private static void Use()
    {
        Collider aimed = Aimed();
        if (aimed is null)
            return;
        if (aimed.GetComponentInParent<Sign>() is Sign sign)
            TextInput.instance.RequestText(sign, "Sign", 50);
        else if (aimed.GetComponentInParent<Container>() is Container chest)
        {
            // Each use toggles the chest: the first opens it, the next closes it.
            chest.SetInUse(!chest.IsInUse());
            System.Console.WriteLine(chest.IsInUse() ? "chest opened" : "chest closed");
        }
    }

    // Taking the piece under the crosshair away, as the hammer does.
    private static void Remove()
    {
        if (Aimed()?.GetComponentInParent<Piece>() is not Piece piece)
            return;
        // The name is read before the piece is destroyed.
        string prefab = Utils.GetPrefabName(piece.gameObject);
        ZNetScene.instance.Destroy(piece.gameObject);
        System.Console.WriteLine($"removed {prefab}");
    }
}
