// A plain stand-in for Jotunn, the modding library that SyvoTra is built on: only the members
// that the plug-in calls, doing their work on the stand-in game.
using System;
using UnityEngine;

namespace Jotunn
{
    public class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }
}

namespace Jotunn.Configs
{
    public class ItemConfig
    {
        public string Name { get; set; }

        public string Description { get; set; }
    }

    /// <summary>Read by the configuration manager; an admin-only entry is synced from the server.</summary>
    public class ConfigurationManagerAttributes
    {
        public bool? IsAdminOnly;
    }
}

namespace Jotunn.Entities
{
    /// <summary>An item copied from a vanilla prefab, with its own name.</summary>
    public class CustomItem
    {
        public CustomItem(string name, string basePrefabName, Configs.ItemConfig itemConfig)
        {
            ItemPrefab = UnityEngine.Object.Instantiate(ObjectDB.instance.GetItemPrefab(basePrefabName));
            ItemPrefab.name = name;
            ItemDrop = ItemPrefab.GetComponent<ItemDrop>();
            ItemDrop.m_itemData.m_shared.m_name = itemConfig.Name;
            ItemDrop.m_itemData.m_shared.m_description = itemConfig.Description;
        }

        public GameObject ItemPrefab { get; }

        public ItemDrop ItemDrop { get; }
    }
}

namespace Jotunn.Extensions
{
    /// <summary>Jotunn's extension methods; none is called here, so only the namespace stands.</summary>
    public static class ObjectExtension
    {
    }
}

namespace Jotunn.Managers
{
    public class ItemManager
    {
        public static ItemManager Instance { get; } = new ItemManager();

        /// <summary>Registers the item with the game by its prefab name.</summary>
        public bool AddItem(Entities.CustomItem customItem)
        {
            customItem.ItemDrop.m_itemData.m_dropPrefab = customItem.ItemPrefab;
            ObjectDB.instance.m_items.Add(customItem.ItemPrefab);
            return true;
        }
    }

    public static class PrefabManager
    {
        public static event Action OnVanillaPrefabsAvailable;

        /// <summary>Called by the game once its prefabs exist.</summary>
        internal static void RaiseVanillaPrefabsAvailable() => OnVanillaPrefabsAvailable?.Invoke();
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel
    {
        NotEnforced,
        EveryoneMustHaveMod,
    }

    public enum VersionStrictness
    {
        None,
        Minor,
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion)
        {
        }
    }
}
