// Stand-in for the Jotunn modding library: item and token registration, console commands,
// prefab lookup and the vanilla-prefabs event, on the stand-in game. Its renderer is a
// stand-in too: a render is a blank sprite of the requested size.
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

/// <summary>Marks a setting for a settings manager; here a mark only.</summary>
public sealed class ConfigurationManagerAttributes
{
    public bool? IsAdminOnly;
}

namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { NotEnforced, VersionCheckOnly, EveryoneMustHaveMod, ClientMustHaveMod, ServerMustHaveMod }
    public enum VersionStrictness { None, Major, Minor, Patch }

    /// <summary>A mark only: there is no server here to compare with.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class NetworkCompatibilityAttribute(CompatibilityLevel enforce, VersionStrictness strictness) : Attribute
    {
        public CompatibilityLevel EnforceModOnClients { get; } = enforce;
        public VersionStrictness VersionStrictness { get; } = strictness;
    }

    public static class AssetUtils
    {
        /// <summary>A blank texture the size that the PNG's header gives.</summary>
        public static Texture2D LoadImage(byte[] png)
        {
            int Read(int at) => png[at] << 24 | png[at + 1] << 16 | png[at + 2] << 8 | png[at + 3];
            return png.Length < 24 ? null : new Texture2D(Read(16), Read(20)) { name = "image" };
        }
    }
}

namespace Jotunn.Configs
{
    public static class CraftingStations
    {
        public const string Workbench = "piece_workbench";
    }

    public sealed class RequirementConfig(string item, int amount, int amountPerLevel, bool recover)
    {
        public string Item { get; } = item;
        public int Amount { get; } = amount;
        public int AmountPerLevel { get; } = amountPerLevel;
        public bool Recover { get; } = recover;
    }

    public sealed class ItemConfig
    {
        public string Name;
        public string Description;
        public string CraftingStation;
        public int StackSize = 1;
        public Sprite[] Icons;
        public RequirementConfig[] Requirements = Array.Empty<RequirementConfig>();
    }
}

namespace Jotunn.Entities
{
    /// <summary>A new item: a clone of the base item's prefab under its own name, with its own item data and recipe.</summary>
    public sealed class CustomItem
    {
        public GameObject ItemPrefab { get; }
        public ItemDrop ItemDrop { get; }
        public Recipe Recipe { get; }

        public CustomItem(string name, string basePrefabName, ItemConfig config)
        {
            GameObject basePrefab = ZNetScene.instance.GetPrefab(basePrefabName);
            ItemPrefab = UnityEngine.Object.Instantiate(basePrefab, basePrefab.transform.parent, false);
            ItemPrefab.name = name;
            ItemDrop = ItemPrefab.GetComponent<ItemDrop>();
            ItemDrop.ItemData.SharedData s = ItemDrop.m_itemData.m_shared;
            s.m_name = config.Name;
            s.m_description = config.Description;
            s.m_maxStackSize = config.StackSize;
            s.m_icons = config.Icons ?? s.m_icons;
            ItemDrop.m_itemData.m_dropPrefab = ItemPrefab;
            Recipe = new Recipe
            {
                m_item = ItemDrop,
                m_craftingStation = config.CraftingStation,
                m_resources = config.Requirements.Select(r => new Piece.Requirement
                {
                    m_resItem = ZNetScene.instance.GetPrefab(r.Item).GetComponent<ItemDrop>(),
                    m_amount = r.Amount,
                }).ToArray(),
            };
        }
    }

    public abstract class ConsoleCommand
    {
        public abstract string Name { get; }
        public abstract string Help { get; }
        public abstract void Run(string[] args);
    }
}

namespace Jotunn.Managers
{
    public static class PrefabManager
    {
        /// <summary>Fired once the game's prefabs exist.</summary>
        public static event Action OnVanillaPrefabsAvailable;

        public static void InvokeOnVanillaPrefabsAvailable() => OnVanillaPrefabsAvailable?.Invoke();

        public static class Cache
        {
            public static T GetPrefab<T>(string name) where T : UnityEngine.Object => ZNetScene.instance?.GetPrefab(name) as T;
        }
    }

    public sealed class ItemManager
    {
        public static ItemManager Instance { get; } = new();

        /// <summary>The item and its recipe become known to the game.</summary>
        public bool AddItem(CustomItem item)
        {
            ZNetScene.instance.AddPrefab(item.ItemPrefab);
            ObjectDB.instance.m_recipes.Add(item.Recipe);
            return true;
        }
    }

    public sealed class LocalizationManager
    {
        public static LocalizationManager Instance { get; } = new();
        public void AddToken(string token, string value) => Localization.instance.m_words[token] = value;
    }

    public sealed class CommandManager
    {
        public static CommandManager Instance { get; } = new();
        private readonly Dictionary<string, ConsoleCommand> _commands = new();

        public void AddConsoleCommand(ConsoleCommand command) => _commands[command.Name] = command;

        /// <summary>Runs a console line through the registered commands.</summary>
        public void Run(string line)
        {
            string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length > 0 && _commands.TryGetValue(words[0], out ConsoleCommand command))
                command.Run(words.Skip(1).ToArray());
            else
                Console.instance.Print("Unknown command: " + line);
        }
    }

    public sealed class RenderManager
    {
        public static RenderManager Instance { get; } = new();
        public static readonly Quaternion IsometricRotation = Quaternion.Euler(23f, 51f, 25.8f);

        public sealed class RenderRequest(GameObject target)
        {
            public GameObject Target { get; } = target;
            public Quaternion Rotation;
            public int Width = 128;
            public int Height = 128;
        }

        /// <summary>A blank sprite of the requested size, named after what it shows.</summary>
        public Sprite Render(RenderRequest request)
        {
            int meshes = request.Target.GetComponentsInChildren<MeshFilter>().Length;
            var texture = new Texture2D(request.Width, request.Height) { name = $"render of {meshes} meshes" };
            return Sprite.Create(texture, new Rect(0, 0, request.Width, request.Height), new Vector2(0.5f, 0.5f));
        }
    }
}
