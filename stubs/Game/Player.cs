// Stand-in for the game's player, items, inventory, crafting data and user interface (the
// centre message, console, text box, menus and mouse wheel). Plain: what the game would show
// is printed as a line of text.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour
{
}

public class Humanoid : Character
{
    protected readonly Inventory m_inventory = new();
    private ItemDrop.ItemData _rightItem;
    private GameObject _visual;

    public Inventory GetInventory() => m_inventory;
    public ItemDrop.ItemData GetRightItem() => _rightItem;

    /// <summary>The item goes into the right hand, and a copy of its "attach" model onto the character.</summary>
    public void EquipItem(ItemDrop.ItemData item)
    {
        // The game's EquipItem returns whether it worked and puts each item type in its own slot;
        // this one returns nothing and always uses the right hand.
        UnequipItem(_rightItem);
        _rightItem = item;
        item.m_equipped = true;
        Transform attach = item.m_dropPrefab?.transform.Find("attach");
        if (attach != null)
            _visual = Object.Instantiate(attach.gameObject, transform, false);
    }

    public void UnequipItem(ItemDrop.ItemData item)
    {
        if (item == null || item != _rightItem)
            return;
        item.m_equipped = false;
        _rightItem = null;
        Object.Destroy(_visual);
    }

    /// <summary>The primary (or secondary) attack with what is in hand: the swing starts.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool StartAttack(Character target, bool secondaryAttack) => !m_dead;

    /// <summary>
    /// Here only this flag decides StartAttack; the game also refuses a swing while the character
    /// is already attacking, dodging or staggered.
    /// </summary>
    protected bool m_dead;
}

public sealed class Player : Humanoid
{
    public static Player m_localPlayer;
    public long m_playerID = 1;
    public bool m_noPlacementCost;

    private void Awake() => m_localPlayer = this;

    public long GetPlayerID() => m_playerID;
    public bool IsDead() => m_dead;
    public bool NoCostCheat() => m_noPlacementCost;

    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool silent = false) =>
        System.Console.WriteLine($"[{type}] {msg}");
}

public sealed class Inventory
{
    private readonly List<ItemDrop.ItemData> _items = new();

    public List<ItemDrop.ItemData> GetAllItems() => _items;
    /// <summary>
    /// The game's AddItem merges into existing stacks, refuses when the grid is full and returns
    /// whether the item fit; this one always appends it.
    /// </summary>
    public void AddItem(ItemDrop.ItemData item) => _items.Add(item);
    public bool ContainsItem(ItemDrop.ItemData item) => _items.Contains(item);
    public int CountItems(string name) => _items.Where(i => i.m_shared.m_name == name).Sum(i => i.m_stack);

    // Where the game would refresh the inventory's display.
    public void Changed(bool sort = false, bool save = false)
    {
    }

    public void RemoveItem(string name, int amount)
    {
        foreach (ItemDrop.ItemData item in _items.Where(i => i.m_shared.m_name == name).ToList())
        {
            int take = System.Math.Min(amount, item.m_stack);
            item.m_stack -= take;
            amount -= take;
            if (item.m_stack == 0)
                RemoveItem(item);
        }
    }

    /// <summary>The item leaves the inventory, and the hand if it was held.</summary>
    public void RemoveItem(ItemDrop.ItemData item)
    {
        if (item.m_equipped)
            Player.m_localPlayer?.UnequipItem(item);
        _items.Remove(item);
    }
}

public sealed class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new();

    protected internal override Component Clone()
    {
        var copy = (ItemDrop)base.Clone();
        copy.m_itemData = m_itemData.Clone();
        return copy;
    }

    public sealed class ItemData
    {
        public SharedData m_shared = new();
        public Dictionary<string, string> m_customData = new();
        public GameObject m_dropPrefab;
        public int m_stack = 1;
        public bool m_equipped;

        public ItemData Clone()
        {
            var copy = (ItemData)MemberwiseClone();
            copy.m_shared = (SharedData)m_shared.Clone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Sprite GetIcon() => m_shared.m_icons.Length > 0 ? m_shared.m_icons[0] : null;

        /// <summary>
        /// The game's tooltip also lists stats such as weight and durability; this one is only the
        /// localized description.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting, float worldLevel, int stackOverride = -1) =>
            Localization.instance.Localize(item.m_shared.m_description);

        public sealed class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public Sprite[] m_icons = System.Array.Empty<Sprite>();
            public int m_maxStackSize = 1;
            public float m_weight = 1f;
            public bool m_useDurability;
            public bool m_canBeReparied;
            public PieceTable m_buildPieces;

            public object Clone() => MemberwiseClone();
        }
    }
}

public sealed class Recipe
{
    public ItemDrop m_item;
    public string m_craftingStation;
    public Piece.Requirement[] m_resources = System.Array.Empty<Piece.Requirement>();
}

/// <summary>The recipes known to the game.</summary>
public sealed class ObjectDB
{
    public static ObjectDB instance = new();
    public readonly List<Recipe> m_recipes = new();
}

public sealed class Localization
{
    public static readonly Localization instance = new();
    internal readonly Dictionary<string, string> m_words = new();

    /// <summary>Each known $token in the text is replaced with its words.</summary>
    public string Localize(string text) =>
        m_words.OrderByDescending(w => w.Key.Length).Aggregate(text, (t, w) => t.Replace(w.Key, w.Value));
}

public static class MessageHud
{
    public enum MessageType { TopLeft = 1, Center = 2 }
}

public static class InventoryGui
{
    public static bool m_visible;
    public static bool IsVisible() => m_visible;
}

public static class Menu
{
    public static bool m_visible;
    public static bool IsVisible() => m_visible;
}

public sealed class Console
{
    public static readonly Console instance = new();
    public static bool m_visible;
    public static bool IsVisible() => m_visible;
    public void Print(string text) => System.Console.WriteLine(text);
}

public interface TextReceiver
{
    string GetText();
    void SetText(string text);
}

/// <summary>The game's text box: open while a request waits for the player's text.</summary>
public sealed class TextInput
{
    public static readonly TextInput instance = new();
    private TextReceiver _receiver;
    private int _limit;

    public static bool IsVisible() => instance._receiver != null;

    public void RequestText(TextReceiver receiver, string topic, int charLimit)
    {
        _receiver = receiver;
        _limit = charLimit;
        System.Console.WriteLine($"[text box] {topic}: {receiver.GetText()}");
    }

    /// <summary>The player enters text; the box closes.</summary>
    public void Enter(string text)
    {
        TextReceiver receiver = _receiver;
        _receiver = null;
        receiver?.SetText(text.Length > _limit ? text.Substring(0, _limit) : text);
    }
}

public static class ZInput
{
    public static float m_scroll;
    public static float GetMouseScrollWheel() => m_scroll;
}

namespace Splatform
{
    public readonly record struct PlatformUserID(string Id);

    public sealed class LocalUser
    {
        public PlatformUserID PlatformUserID = new("Steam_1");
    }

    public sealed class DistributionPlatform
    {
        public LocalUser LocalUser { get; } = new();
    }

    public static class PlatformManager
    {
        public static DistributionPlatform DistributionPlatform { get; } = new();
    }
}
