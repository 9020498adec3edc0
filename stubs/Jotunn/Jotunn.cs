// Stand-in for Jotunn: not the real code, written from the plug-in's callers.
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";

        // stand-in control
        internal static void ResetStandIn()
        {
            PrefabManager.Reset();
            LocalizationManager.Instance.Reset();
            GUIManager.Headless = false;
        }
    }
}

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        private static GameObject holder;
        public static readonly PrefabManager Instance = new PrefabManager();
        public static event Action OnVanillaPrefabsAvailable;

        // stand-in control
        internal static void InvokeVanillaPrefabsAvailable() => OnVanillaPrefabsAvailable?.Invoke();

        internal static void Reset() => (OnVanillaPrefabsAvailable, holder) = (null, null);

        public GameObject CreateClonedPrefab(string name, GameObject original)
        {
            if (string.IsNullOrEmpty(name) || original == null)
                return null;
            if (holder == null)
            {
                holder = new GameObject("JotunnPrefabs");
                holder.SetActive(false);
            }
            GameObject clone = UnityEngine.Object.Instantiate(original, holder.transform);
            clone.name = name;
            return clone;
        }

        public static class Cache
        {
            public static T GetPrefab<T>(string name) where T : UnityEngine.Object
            {
                // Only ZNetScene prefabs and then ObjectDB items are searched by name, so a type
                // that lives in neither, such as a texture or a sprite, comes back null here,
                // while Jotunn's cache looks through all loaded Unity objects of the requested
                // type.
                GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
                if (prefab == null && ObjectDB.instance != null)
                    prefab = ObjectDB.instance.GetItemPrefab(name);
                return prefab == null || prefab is T ? prefab as T : prefab.GetComponent(typeof(T)) as T;
            }
        }
    }

    public class ItemManager
    {
        public static readonly ItemManager Instance = new ItemManager();

        public bool AddItem(CustomItem item)
        {
            // The item goes straight into the live ZNetScene and ObjectDB, so both must already
            // exist. Jotunn instead keeps added items and puts them into the game's object
            // database whenever it loads.
            if (item?.ItemPrefab == null || !Register(item.ItemPrefab))
                return false;
            ObjectDB.instance.m_items.Add(item.ItemPrefab);
            if (item.Recipe != null)
                ObjectDB.instance.m_recipes.Add(item.Recipe);
            return true;
        }

        public bool AddStatusEffect(CustomStatusEffect effect)
        {
            List<StatusEffect> all = ObjectDB.instance.m_StatusEffects;
            if (effect?.StatusEffect == null || all.Contains(effect.StatusEffect))
                return false;
            all.Add(effect.StatusEffect);
            return true;
        }

        internal static bool Register(GameObject prefab)
        {
            if (ZNetScene.instance.GetPrefab(prefab.name) != null)
                return false;
            ZNetScene.instance.AddPrefab(prefab);
            return true;
        }
    }

    public class PieceManager
    {
        public static readonly PieceManager Instance = new PieceManager();

        public bool AddPiece(CustomPiece piece)
        {
            // The piece table must already be among ObjectDB's items when this is called, or false
            // comes back. Jotunn instead holds the piece and adds it once the game's piece tables
            // are loaded.
            GameObject tool = ObjectDB.instance.GetItemPrefab(piece.Table ?? "");
            PieceTable table = tool?.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_buildPieces;
            if (table == null || piece.Piece == null || !ItemManager.Register(piece.PiecePrefab))
                return false;
            table.m_pieces.Add(piece.PiecePrefab);
            return true;
        }
    }

    public class LocalizationManager
    {
        private CustomLocalization mine;
        public static readonly LocalizationManager Instance = new LocalizationManager();

        private LocalizationManager() => Reset();

        // the stand-in runs one mod
        public CustomLocalization GetLocalization() => mine ??= new CustomLocalization();

        internal void Reset()
        {
            mine = null;
            Localization.OnLanguageChange -= OnLanguageChange;
            Localization.OnLanguageChange += OnLanguageChange;
        }

        private void OnLanguageChange() => mine?.Apply(null);
    }

    public class GUIManager
    {
        // stand-in control
        public static bool Headless;

        /// <summary>
        /// Gives whatever the Headless field was set to, while Jotunn checks whether the game runs
        /// without a graphics device.
        /// </summary>
        public static bool IsHeadless() => Headless;
    }
}

namespace Jotunn.Entities
{
    public class CustomItem
    {
        public readonly GameObject ItemPrefab;
        public readonly ItemDrop ItemDrop;
        public readonly Recipe Recipe;

        public CustomItem(string name, string basePrefab, ItemConfig config)
        {
            ItemPrefab = PrefabManager.Instance.CreateClonedPrefab(name, PrefabManager.Cache.GetPrefab<GameObject>(basePrefab));
            ItemDrop = ItemPrefab?.GetComponent<ItemDrop>();
            if (ItemDrop == null)
                return;
            ItemDrop.SharedData shared = ItemDrop.m_itemData.m_shared;
            shared.m_name = config.Name ?? shared.m_name;
            shared.m_description = config.Description ?? shared.m_description;
            shared.m_maxStackSize = config.StackSize > 0 ? config.StackSize : shared.m_maxStackSize;
            shared.m_weight = config.Weight >= 0f ? config.Weight : shared.m_weight;
            shared.m_icons = config.Icons ?? shared.m_icons;
            ItemDrop.m_itemData.m_dropPrefab = ItemPrefab;
            Recipe r = Recipe = ScriptableObject.CreateInstance<Recipe>();
            r.name = "Recipe_" + name;
            r.m_item = ItemDrop;
            r.m_amount = config.Amount;
            r.m_craftingStation = string.IsNullOrEmpty(config.CraftingStation) ? null : PrefabManager.Cache.GetPrefab<CraftingStation>(config.CraftingStation);
            r.m_minStationLevel = config.MinStationLevel;
            r.m_resources = RequirementConfig.Resolve(config.Requirements);
        }
    }

    public class CustomPiece
    {
        public readonly GameObject PiecePrefab;
        public readonly Piece Piece;
        internal readonly string Table;

        /// <summary>
        /// fixReference is ignored here, so mock references in the prefab are left as they are. In
        /// Jotunn, true makes it replace them with the game's real assets.
        /// </summary>
        public CustomPiece(GameObject prefab, bool fixReference, PieceConfig config)
        {
            (PiecePrefab, Piece, Table) = (prefab, prefab?.GetComponent<Piece>(), config.PieceTable);
            if (Piece == null)
                return;
            Piece.m_name = config.Name ?? Piece.m_name;
            Piece.m_description = config.Description ?? Piece.m_description;
            Piece.m_icon = config.Icon ?? Piece.m_icon;
            // Only names of existing Piece.PieceCategory values take effect, and any other name
            // keeps the prefab's category. Jotunn can also create a new custom category from an
            // unknown name.
            if (Enum.TryParse(config.Category, out Piece.PieceCategory category))
                Piece.m_category = category;
            Piece.m_resources = RequirementConfig.Resolve(config.Requirements);
        }
    }

    public class CustomStatusEffect
    {
        public readonly StatusEffect StatusEffect;

        /// <summary>
        /// fixReference is ignored, and the effect is stored as given.
        /// </summary>
        public CustomStatusEffect(StatusEffect effect, bool fixReference) => StatusEffect = effect;
    }

    public class CustomLocalization
    {
        private readonly Dictionary<string, Dictionary<string, string>> languages = new Dictionary<string, Dictionary<string, string>>();

        public void AddTranslation(ref string language, Dictionary<string, string> words)
        {
            if (!languages.TryGetValue(language, out Dictionary<string, string> known))
                languages[language] = known = new Dictionary<string, string>();
            foreach (KeyValuePair<string, string> word in words)
                known[word.Key.TrimStart('$')] = word.Value;
            Apply(language);
        }

        internal void Apply(string language)
        {
            string selected = Localization.instance?.GetSelectedLanguage();
            if (selected != null && (language ?? selected) == selected && languages.TryGetValue(selected, out Dictionary<string, string> words))
                foreach (KeyValuePair<string, string> word in words)
                    Localization.instance.AddWord(word.Key, word.Value);
        }
    }
}

namespace Jotunn.Configs
{
    public class ItemConfig
    {
        public string Name, Description, CraftingStation;
        public int MinStationLevel = 1, Amount = 1, StackSize = -1;
        public float Weight = -1f;
        public Sprite[] Icons;
        public RequirementConfig[] Requirements;
    }

    public class PieceConfig
    {
        public string Name, Description, PieceTable, Category;
        public Sprite Icon;
        public RequirementConfig[] Requirements;
        public string[] Usage;
    }

    public class RequirementConfig
    {
        public string Item;
        public int Amount, AmountPerLevel;
        public bool Recover;

        public RequirementConfig(string item = "", int amount = 1, int amountPerLevel = 0, bool recover = true) =>
            (Item, Amount, AmountPerLevel, Recover) = (item, amount, amountPerLevel, recover);

        internal static Piece.Requirement[] Resolve(RequirementConfig[] requirements) => (requirements ?? new RequirementConfig[0])
            .Select(r => new Piece.Requirement { m_resItem = ObjectDB.instance.GetItemPrefab(r.Item ?? "")?.GetComponent<ItemDrop>(), m_amount = r.Amount, m_amountPerLevel = r.AmountPerLevel, m_recover = r.Recover })
            .Where(r => r.m_resItem != null).ToArray();
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { NotEnforced, VersionCheckOnly, EveryoneMustHaveMod, ClientMustHaveMod, ServerMustHaveMod }

    public enum VersionStrictness { None, Major, Minor, Patch }

    public class NetworkCompatibilityAttribute : Attribute
    {
        /// <summary>
        /// Both arguments are dropped, so no version or presence check happens between client and
        /// server, unlike Jotunn, which enforces them when a player connects.
        /// </summary>
        public NetworkCompatibilityAttribute(CompatibilityLevel level, VersionStrictness strictness)
        {
        }
    }

    public static class AssetUtils
    {
        public static Texture2D LoadImage(byte[] data)
        {
            bool png = data != null && data.Length >= 24 && data.Take(8).SequenceEqual(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
            return png ? new Texture2D(BigEndian(data, 16), BigEndian(data, 20)) : null;
        }

        private static int BigEndian(byte[] d, int i) => d[i] << 24 | d[i + 1] << 16 | d[i + 2] << 8 | d[i + 3];
    }
}

namespace Jotunn.Extensions
{
    public static class GameObjectExtension
    {
    }
}
