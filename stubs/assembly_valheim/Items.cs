// Stand-in for the game's items (assembly_valheim): ItemDrop.ItemData with its shared data, stacks
// and custom data; Inventory with slots, stacking, weight and its binary save format; ObjectDB;
// Container, TombStone, Piece, Trader with its goods, ItemStand (an item put on show) and the building
// pieces the plugins name.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

public class ItemDrop : MonoBehaviour, Hoverable, Interactable
{
    public ItemData m_itemData = new ItemData();
    private ZNetView m_nview;

    [Serializable]
    public class ItemData
    {
        public enum ItemType
        {
            None = 0, Material = 1, Consumable = 2, OneHandedWeapon = 3, Bow = 4, Shield = 5, Helmet = 6, Chest = 7,
            Ammo = 9, Customization = 10, Legs = 11, Hands = 12, Trophy = 13, TwoHandedWeapon = 14, Torch = 15,
            Misc = 16, Shoulder = 17, Utility = 18, Tool = 19, Attach_Atgeir = 20, Fish = 21, TwoHandedWeaponLeft = 22,
            AmmoNonEquipable = 23, Trinket = 24
        }

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType = ItemType.Misc;
            public Sprite[] m_icons = new Sprite[0];
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public float m_weight = 1f;
            public int m_value;
            public bool m_teleportable = true;
            public float m_maxDurability = 100f;
            public float m_durabilityPerLevel = 50f;
            public Skills.SkillType m_skillType = Skills.SkillType.Swords;
            public HitData.DamageTypes m_damages;
            public PieceTable m_buildPieces;
            public Attack m_attack = new Attack();
            public Attack m_secondaryAttack = new Attack();
            public float m_aiAttackInterval = 2f;
            public bool m_tamedOnly;
        }

        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public int m_worldLevel;
        public long m_crafterID;
        public string m_crafterName = "";
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        public Vector2i m_gridPos = Vector2i.zero;
        public bool m_equipped;
        public bool m_pickedUp;
        public bool m_cheated;
        public float m_lastAttackTime;
        public SharedData m_shared = new SharedData();
        [NonSerialized]
        public GameObject m_dropPrefab;

        public ItemData Clone()
        {
            var copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }

        public float GetWeight() => m_shared.m_weight * m_stack;
        public float GetWeight(int stack) => m_shared.m_weight * (stack < 0 ? m_stack : stack);
        public Sprite GetIcon() => m_shared.m_icons.Length > 0 ? m_shared.m_icons[Mathf.Clamp(m_variant, 0, m_shared.m_icons.Length - 1)] : null;
        public float GetMaxDurability() => m_shared.m_maxDurability + Math.Max(0, m_quality - 1) * m_shared.m_durabilityPerLevel;
        public bool IsEquipable() => m_shared.m_itemType != ItemType.Material && m_shared.m_itemType != ItemType.Consumable && m_shared.m_itemType != ItemType.Misc && m_shared.m_itemType != ItemType.Trophy;
        public bool IsWeapon() => m_shared.m_itemType == ItemType.OneHandedWeapon || m_shared.m_itemType == ItemType.TwoHandedWeapon || m_shared.m_itemType == ItemType.Bow || m_shared.m_itemType == ItemType.TwoHandedWeaponLeft || m_shared.m_itemType == ItemType.Torch;
        public string GetTooltip(int stackOverride = -1) => GetTooltip(this, m_quality, false, m_worldLevel, stackOverride);

        /// <summary>
        /// In this stub the tooltip holds only the description, the weight and, for items with more
        /// than one quality level, the quality, and crafting, worldLevel and showSetBonus are
        /// ignored; the game's item tooltip also lists further stats such as durability and damage.
        /// </summary>
        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting, float worldLevel, int stackOverride = -1, bool showSetBonus = true) =>
            item.m_shared.m_description + "\n$item_weight: " + item.GetWeight(stackOverride).ToString("0.0") + (item.m_shared.m_maxQuality > 1 ? "\n$item_quality: " + qualityLevel : "");
    }

    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        GameObject go = Object.Instantiate(item.m_dropPrefab, position, rotation);
        ItemDrop drop = go.GetComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_dropPrefab = item.m_dropPrefab;
        if (amount > 0)
        {
            drop.m_itemData.m_stack = amount;
        }
        drop.Save();
        return drop;
    }

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_itemData.m_dropPrefab == null)
        {
            m_itemData.m_dropPrefab = ObjectDB.instance?.GetItemPrefab(Utils.GetPrefabName(gameObject));
        }
        if (m_nview != null && m_nview.IsValid())
        {
            Load();
        }
    }

    public void Save()
    {
        if (m_nview == null || !m_nview.IsValid())
        {
            return;
        }
        SaveToZDO(m_itemData, m_nview.GetZDO());
    }

    public void Load()
    {
        ZDO zdo = m_nview.GetZDO();
        if (zdo.GetInt(ZDOVars.s_stack, -1) >= 0)
        {
            LoadFromZDO(m_itemData, zdo);
        }
    }

    public static void SaveToZDO(ItemData item, ZDO zdo)
    {
        zdo.Set(ZDOVars.s_durability, item.m_durability);
        zdo.Set(ZDOVars.s_stack, item.m_stack);
        zdo.Set(ZDOVars.s_quality, item.m_quality);
        zdo.Set(ZDOVars.s_variant, item.m_variant);
        zdo.Set(ZDOVars.s_crafterID, item.m_crafterID);
        zdo.Set(ZDOVars.s_crafterName, item.m_crafterName);
        zdo.Set(ZDOVars.s_dataCount, item.m_customData.Count);
        int i = 0;
        foreach (var pair in item.m_customData)
        {
            zdo.Set("data_" + i, pair.Key);
            zdo.Set("data__" + i++, pair.Value);
        }
    }

    public static void LoadFromZDO(ItemData item, ZDO zdo)
    {
        item.m_durability = zdo.GetFloat(ZDOVars.s_durability, item.m_durability);
        item.m_stack = zdo.GetInt(ZDOVars.s_stack, item.m_stack);
        item.m_quality = zdo.GetInt(ZDOVars.s_quality, item.m_quality);
        item.m_variant = zdo.GetInt(ZDOVars.s_variant, item.m_variant);
        item.m_crafterID = zdo.GetLong(ZDOVars.s_crafterID, item.m_crafterID);
        item.m_crafterName = zdo.GetString(ZDOVars.s_crafterName, item.m_crafterName);
        int count = zdo.GetInt(ZDOVars.s_dataCount);
        item.m_customData.Clear();
        for (int i = 0; i < count; i++)
        {
            item.m_customData[zdo.GetString("data_" + i)] = zdo.GetString("data__" + i);
        }
    }

    public string GetHoverText() => m_itemData.m_shared.m_name + (m_itemData.m_stack > 1 ? " x" + m_itemData.m_stack : "");
    public string GetHoverName() => m_itemData.m_shared.m_name;
    public bool Interact(Humanoid character, bool repeat, bool alt) => character.Pickup(gameObject);
    public bool UseItem(Humanoid user, ItemData item) => false;
}

/// <summary>A grid of item slots; items stack up to their shared maximum.</summary>
public class Inventory
{
    public readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    private readonly string m_name;
    private readonly int m_width;
    private int m_height;
    private float m_totalWeight;
    public Action m_onChanged;

    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_name = name;
        m_width = w;
        m_height = h;
    }
    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public List<ItemDrop.ItemData> GetAllItemsInGridOrder() => m_inventory.OrderBy(i => i.m_gridPos.y).ThenBy(i => i.m_gridPos.x).ToList();
    public int NrOfItems() => m_inventory.Count;
    public int GetEmptySlots() => m_width * m_height - m_inventory.Count;
    public float GetTotalWeight() => m_totalWeight;
    public ItemDrop.ItemData GetItemAt(int x, int y) => m_inventory.FirstOrDefault(i => i.m_gridPos.x == x && i.m_gridPos.y == y);
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);

    public void Changed()
    {
        m_totalWeight = m_inventory.Sum(i => i.GetWeight());
        m_onChanged?.Invoke();
    }

    public void Changed(bool updateWeight, bool callOnChanged)
    {
        if (updateWeight)
        {
            m_totalWeight = m_inventory.Sum(i => i.GetWeight());
        }
        if (callOnChanged)
        {
            m_onChanged?.Invoke();
        }
    }

    public void SetHeight(int height) => m_height = height;

    /// <summary>Whether any stack of the named item was spawned by a cheat.</summary>
    public bool ItemCheated(string name) => m_inventory.Any(i => i.m_shared.m_name == name && i.m_cheated);

    private Vector2i FindEmptySlot()
    {
        for (int y = 0; y < m_height; y++)
        {
            for (int x = 0; x < m_width; x++)
            {
                if (GetItemAt(x, y) == null)
                {
                    return new Vector2i(x, y);
                }
            }
        }
        return new Vector2i(-1, -1);
    }

    private string Key(ItemDrop.ItemData item) => item.m_dropPrefab != null ? item.m_dropPrefab.name : item.m_shared.m_name;

    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        if (stack <= 0)
        {
            stack = item.m_stack;
        }
        int free = GetEmptySlots() * item.m_shared.m_maxStackSize;
        free += m_inventory.Where(i => Key(i) == Key(item) && i.m_quality == item.m_quality).Sum(i => i.m_shared.m_maxStackSize - i.m_stack);
        return free >= stack;
    }

    /// <summary>Fills existing stacks of the same item first, then empty slots; false when it does not all fit.</summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (!CanAddItem(item))
        {
            return false;
        }
        int remaining = item.m_stack;
        foreach (ItemDrop.ItemData stack in m_inventory.Where(i => Key(i) == Key(item) && i.m_quality == item.m_quality && i.m_stack < i.m_shared.m_maxStackSize && !ReferenceEquals(i, item)))
        {
            int moved = Math.Min(remaining, stack.m_shared.m_maxStackSize - stack.m_stack);
            stack.m_stack += moved;
            remaining -= moved;
            if (remaining == 0)
            {
                break;
            }
        }
        while (remaining > 0)
        {
            ItemDrop.ItemData slot = remaining == item.m_stack && !m_inventory.Contains(item) ? item : item.Clone();
            slot.m_stack = Math.Min(remaining, item.m_shared.m_maxStackSize);
            slot.m_gridPos = FindEmptySlot();
            m_inventory.Add(slot);
            remaining -= slot.m_stack;
        }
        Changed();
        return true;
    }

    public bool AddItem(ItemDrop.ItemData item, Vector2i pos)
    {
        if (GetItemAt(pos.x, pos.y) != null)
        {
            return false;
        }
        item.m_gridPos = pos;
        m_inventory.Add(item);
        Changed();
        return true;
    }

    public bool AddItem(ItemDrop.ItemData item, int amount, int x, int y)
    {
        ItemDrop.ItemData copy = item.Clone();
        copy.m_stack = amount;
        return AddItem(copy, new Vector2i(x, y));
    }

    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName, bool pickedUp = false)
    {
        GameObject prefab = ObjectDB.instance.GetItemPrefab(name);
        if (prefab == null)
        {
            return null;
        }
        ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = stack;
        item.m_quality = quality;
        item.m_variant = variant;
        item.m_crafterID = crafterID;
        item.m_crafterName = crafterName;
        return AddItem(item) ? item : null;
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item))
        {
            return false;
        }
        Changed();
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item))
        {
            return false;
        }
        item.m_stack -= Math.Min(amount, item.m_stack);
        if (item.m_stack == 0)
        {
            m_inventory.Remove(item);
        }
        Changed();
        return true;
    }

    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        foreach (ItemDrop.ItemData item in m_inventory.Where(i => i.m_shared.m_name == name && (itemQuality < 0 || i.m_quality == itemQuality)).ToList())
        {
            int removed = Math.Min(amount, item.m_stack);
            RemoveItem(item, removed);
            amount -= removed;
            if (amount == 0)
            {
                break;
            }
        }
    }

    public void RemoveAll()
    {
        m_inventory.Clear();
        Changed();
    }

    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true) =>
        m_inventory.Where(i => i.m_shared.m_name == name && (quality < 0 || i.m_quality == quality)).Sum(i => i.m_stack);

    public bool HaveItem(string name, bool matchWorldLevel = true) => m_inventory.Any(i => i.m_shared.m_name == name);

    public void MoveAll(Inventory fromInventory)
    {
        foreach (ItemDrop.ItemData item in fromInventory.GetAllItems().ToList())
        {
            if (AddItem(item.Clone()))
            {
                fromInventory.RemoveItem(item);
            }
        }
    }

    /// <summary>The game's inventory format: version, count, then each item by prefab name.</summary>
    public void Save(ZPackage pkg)
    {
        pkg.Write(106);
        pkg.Write(m_inventory.Count);
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            pkg.Write(item.m_dropPrefab == null ? "" : item.m_dropPrefab.name);
            pkg.Write(item.m_stack);
            pkg.Write(item.m_durability);
            pkg.Write(item.m_gridPos);
            pkg.Write(item.m_equipped);
            pkg.Write(item.m_quality);
            pkg.Write(item.m_variant);
            pkg.Write(item.m_crafterID);
            pkg.Write(item.m_crafterName);
            pkg.Write(item.m_customData.Count);
            foreach (var pair in item.m_customData)
            {
                pkg.Write(pair.Key);
                pkg.Write(pair.Value);
            }
            pkg.Write(item.m_worldLevel);
            pkg.Write(item.m_pickedUp);
        }
    }

    public void Load(ZPackage pkg)
    {
        pkg.ReadInt();
        int count = pkg.ReadInt();
        m_inventory.Clear();
        for (int i = 0; i < count; i++)
        {
            string name = pkg.ReadString();
            int stack = pkg.ReadInt();
            float durability = pkg.ReadSingle();
            Vector2i pos = pkg.ReadVector2i();
            bool equipped = pkg.ReadBool();
            int quality = pkg.ReadInt();
            int variant = pkg.ReadInt();
            long crafterID = pkg.ReadLong();
            string crafterName = pkg.ReadString();
            var data = new Dictionary<string, string>();
            int dataCount = pkg.ReadInt();
            for (int j = 0; j < dataCount; j++)
            {
                data[pkg.ReadString()] = pkg.ReadString();
            }
            int worldLevel = pkg.ReadInt();
            bool pickedUp = pkg.ReadBool();
            GameObject prefab = ObjectDB.instance?.GetItemPrefab(name);
            if (prefab == null)
            {
                continue;
            }
            ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = stack;
            item.m_durability = durability;
            item.m_gridPos = pos;
            item.m_equipped = equipped;
            item.m_quality = quality;
            item.m_variant = variant;
            item.m_crafterID = crafterID;
            item.m_crafterName = crafterName;
            item.m_customData = data;
            item.m_worldLevel = worldLevel;
            item.m_pickedUp = pickedUp;
            m_inventory.Add(item);
        }
        Changed();
    }
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public int m_minStationLevel = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

/// <summary>Item prefabs by name, recipes and status effects.</summary>
public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance { get; private set; }
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();
    private readonly Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();

    private void Awake()
    {
        instance = this;
        UpdateRegisters();
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public void UpdateRegisters()
    {
        m_itemByHash.Clear();
        foreach (GameObject item in m_items.Where(i => i != null))
        {
            m_itemByHash[item.name.GetStableHashCode()] = item;
        }
    }

    public GameObject GetItemPrefab(string name) => GetItemPrefab(name.GetStableHashCode());
    public GameObject GetItemPrefab(int hash) => m_itemByHash.TryGetValue(hash, out GameObject item) ? item : null;
    public StatusEffect GetStatusEffect(int nameHash) => m_StatusEffects.FirstOrDefault(s => s.NameHash() == nameHash);
}

public class Container : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "Container";
    public int m_width = 3;
    public int m_height = 2;
    public Inventory m_inventory;
    private ZNetView m_nview;
    private bool m_inUse;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_inventory = new Inventory(m_name, null, m_width, m_height);
        m_inventory.m_onChanged += OnContainerChanged;
        if (m_nview != null && m_nview.IsValid())
        {
            Load();
        }
    }

    private bool _loading;

    private void OnContainerChanged()
    {
        if (!_loading)
        {
            Save();
        }
    }

    public Inventory GetInventory() => m_inventory;
    public bool IsInUse() => m_inUse;
    public void SetInUse(bool inUse) => m_inUse = inUse;
    public bool IsOwner() => m_nview != null && m_nview.IsOwner();

    public void Save()
    {
        if (m_nview == null || !m_nview.IsValid())
        {
            return;
        }
        var pkg = new ZPackage();
        m_inventory.Save(pkg);
        m_nview.GetZDO().Set(ZDOVars.s_items, pkg.GetArray());
    }

    private void Load()
    {
        byte[] data = m_nview.GetZDO().GetByteArray(ZDOVars.s_items);
        if (data == null)
        {
            return;
        }
        _loading = true;
        m_inventory.Load(new ZPackage(data));
        _loading = false;
    }

    /// <summary>Moves the player's items that this container already holds into it.</summary>
    public void StackAll()
    {
        Inventory inventory = Player.m_localPlayer?.GetInventory();
        if (inventory == null)
        {
            return;
        }
        foreach (ItemDrop.ItemData item in inventory.GetAllItems().Where(i => !i.m_equipped && m_inventory.HaveItem(i.m_shared.m_name)).ToList())
        {
            if (m_inventory.AddItem(item.Clone()))
            {
                inventory.RemoveItem(item);
            }
        }
    }

    public bool TakeAll(Humanoid character)
    {
        if (m_inUse)
        {
            return false;
        }
        Inventory inventory = character.GetInventory();
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems().ToList())
        {
            if (inventory.AddItem(item.Clone()))
            {
                m_inventory.RemoveItem(item);
            }
        }
        return true;
    }

    public string GetHoverText() => m_name;
    public string GetHoverName() => m_name;
    /// <summary>
    /// Here interacting does nothing but return true when the key is not held; the game's container
    /// opens its inventory window for the player.
    /// </summary>
    public bool Interact(Humanoid character, bool hold, bool alt) => !hold;
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

public class TombStone : MonoBehaviour, Hoverable, Interactable
{
    private ZNetView m_nview;
    private Container m_container;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_container = GetComponent<Container>();
    }

    public void Setup(string ownerName, long ownerUID)
    {
        ZDO zdo = m_nview.GetZDO();
        zdo.Set(ZDOVars.s_ownerName, ownerName);
        zdo.Set(ZDOVars.s_owner, ownerUID);
        zdo.Set(ZDOVars.s_timeOfDeath, DateTime.UtcNow.Ticks);
    }

    public long GetOwner() => m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_owner) : 0L;
    public string GetOwnerName() => m_nview.IsValid() ? m_nview.GetZDO().GetString(ZDOVars.s_ownerName) : "";
    public float GetHoverOffset() => 1.5f;
    public string GetHoverName() => GetOwnerName();
    public string GetHoverText() => GetOwnerName() + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_container_open";

    /// <summary>The owner empties the stone into their inventory.</summary>
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || !(character is Player player) || GetOwner() != player.GetPlayerID())
        {
            return false;
        }
        return m_container.TakeAll(character);
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

public class CraftingStation : MonoBehaviour
{
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
}

public class Piece : StaticTarget, Hoverable
{
    public enum PieceCategory { Misc = 0, Crafting = 1, BuildingWorkbench = 2, BuildingStonecutter = 3, Furniture = 4, Feasts = 5, Food = 6, Meads = 7, Max = 8, All = 100 }

    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;
    }

    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public PieceCategory m_category;
    public Requirement[] m_resources = new Requirement[0];
    public bool m_canBeRemoved = true;
    public bool m_allowedInDungeons;
    public GlobalKeys m_freeBuildKey = GlobalKeys.FreeBuild;
    private ZNetView m_nview;
    private long m_creator;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsValid())
        {
            m_creator = m_nview.GetZDO().GetLong(ZDOVars.s_creator);
        }
    }

    public GlobalKeys FreeBuildKey() => m_freeBuildKey;

    public void SetCreator(long uid)
    {
        if (m_nview == null || !m_nview.IsValid() || GetCreator() != 0L)
        {
            return;
        }
        m_creator = uid;
        m_nview.GetZDO().Set(ZDOVars.s_creator, uid);
    }

    public long GetCreator() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_creator) : m_creator;

    /// <summary>Drops the piece's recoverable resources where it stood.</summary>
    public void DropResources(HitData hitData = null)
    {
        foreach (Requirement requirement in m_resources)
        {
            if (requirement.m_resItem == null || !requirement.m_recover)
            {
                continue;
            }
            ItemDrop.DropItem(requirement.m_resItem.m_itemData, requirement.m_amount, transform.position + Vector3.up, Quaternion.identity);
        }
    }

    public string GetHoverText() => m_name;
    public string GetHoverName() => m_name;
}

public class StaticTarget : MonoBehaviour
{
}

public class WearNTear : MonoBehaviour
{
    public float m_health = 100f;
    private ZNetView m_nview;

    private void Awake() => m_nview = GetComponent<ZNetView>();
    /// <summary>
    /// This stub only removes the object through ZNetScene and ignores hitData and blockDrop; when
    /// the game destroys a piece, it also drops the piece's resources and plays its destruction
    /// effects.
    /// </summary>
    public void Destroy(HitData hitData = null, bool blockDrop = false) => ZNetScene.instance.Destroy(gameObject);
}

public class Ship : MonoBehaviour
{
}

public class ShipControlls : MonoBehaviour, Hoverable, Interactable
{
    public string m_hoverText = "$piece_ship_controls";
    public string GetHoverText() => Localization.instance.Localize("[<color=yellow><b>$KEY_Use</b></color>] " + m_hoverText);
    public string GetHoverName() => m_hoverText;
    /// <summary>
    /// Interacting always fails in this stub; in the game, using the ship controls lets the player
    /// take the helm.
    /// </summary>
    public bool Interact(Humanoid character, bool repeat, bool alt) => false;
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

public class Vagon : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "$piece_cart";
    public string GetHoverText() => Localization.instance.Localize(m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_cart_attach");
    public string GetHoverName() => m_name;
    /// <summary>
    /// Interacting always fails in this stub; in the game, using a cart attaches it to the player.
    /// </summary>
    public bool Interact(Humanoid character, bool hold, bool alt) => false;
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

public class PrivateArea : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "Guard stone";
    public float m_radius = 10f;
    private ZNetView m_nview;
    public static List<PrivateArea> m_allAreas = new List<PrivateArea>();

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_allAreas.Add(this);
    }

    private void OnDestroy() => m_allAreas.Remove(this);

    public void SetEnabled(bool enabled) { if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_enabled, enabled); }
    /// <summary>Whether the local player may use things at a point: every enabled ward whose radius reaches it is one they placed.</summary>
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false) =>
        m_allAreas.All(area => area.m_nview == null || !area.m_nview.IsValid() || !area.m_nview.GetZDO().GetBool(ZDOVars.s_enabled)
            || Utils.DistanceXZ(area.transform.position, point) > area.m_radius + radius
            || (Player.m_localPlayer != null && area.GetComponent<Piece>().GetCreator() == Player.m_localPlayer.GetPlayerID()));
    public string GetHoverText() => m_name;
    public string GetHoverName() => m_name;
    public bool Interact(Humanoid human, bool hold, bool alt) => false;
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

public class Location : MonoBehaviour
{
    public Heightmap.Biome m_biome;
    public Transform m_interiorTransform;
    public DungeonGenerator m_generator;
    public bool m_noBuild = true;
}

public class LocationProxy : MonoBehaviour
{
    private ZNetView m_nview;
    private void Awake() => m_nview = GetComponent<ZNetView>();
}

public class Room : MonoBehaviour { }

public class DungeonGenerator : MonoBehaviour
{
}

public class RandomSpawn : MonoBehaviour
{
    public float m_chanceToSpawn = 50f;
    public void Prepare() { }
    public void Randomize(Vector3 position, Location location, DungeonGenerator dg) =>
        gameObject.SetActive(UnityEngine.Random.Range(0f, 100f) <= m_chanceToSpawn);
}

public class RandomObject : MonoBehaviour
{
    public void Randomize(Vector3 position, Location location, DungeonGenerator dg)
    {
        int count = transform.childCount;
        if (count == 0)
        {
            return;
        }
        int chosen = UnityEngine.Random.Range(0, count);
        for (int i = 0; i < count; i++)
        {
            transform.GetChild(i).gameObject.SetActive(i == chosen);
        }
    }
}

/// <summary>A stand that holds one item on show; the item's name hash is kept in its network record.</summary>
public class ItemStand : MonoBehaviour
{
    public string m_name = "$piece_itemstand";
    public string m_currentItemName = "";
    public ZNetView m_nview;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    public bool HaveAttachment() => m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetInt(ZDOVars.s_item) != 0;

    /// <summary>Puts one of the user's items on show: its prefab's hash in the record, its name on the stand.</summary>
    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        // This stub writes the record at once and takes one item from the stack. The game's stand
        // refuses an item when it already shows one or when the item cannot be attached.
        m_nview.GetZDO().Set(ZDOVars.s_item, item.m_dropPrefab.name.GetStableHashCode());
        m_currentItemName = item.m_shared.m_name;
        return user.GetInventory().RemoveItem(item, 1);
    }

    /// <summary>The item prefab a stand can show: one with an "attach" child holding its look.</summary>
    public static GameObject GetAttachPrefab(GameObject item) => item != null && item.transform.Find("attach") != null ? item : null;

    public static GameObject GetAttachGameObject(GameObject prefab) => prefab.transform.Find("attach").gameObject;
}
public class Smelter : MonoBehaviour { }
public class Fermenter : MonoBehaviour { }
public class Fireplace : MonoBehaviour
{
    public GameObject m_enabledObject;
    public GameObject m_enabledObjectHigh;
}
public class Plant : MonoBehaviour { }
public class Door : MonoBehaviour
{
    public string m_name = "door";
    public ItemDrop m_keyItem;
}
public class Trader : MonoBehaviour
{
    public class TradeItem
    {
        public ItemDrop m_prefab;
        public int m_stack = 1;
        public int m_price = 100;
        public string m_requiredGlobalKey = "";
        public string m_name = "";
        public string m_tooltip = "";
        public Sprite m_icon;
        public EffectList m_buyPlayerEffects = new EffectList();
    }

    public List<ItemDrop> m_useItems = new List<ItemDrop>();

    public string m_name = "Haldor";
    public List<TradeItem> m_items = new List<TradeItem>();

    /// <summary>The goods on sale: those without a required key, or whose key the world has.</summary>
    public List<TradeItem> GetAvailableItems() =>
        m_items.Where(i => string.IsNullOrEmpty(i.m_requiredGlobalKey) || ZoneSystem.instance.GetGlobalKey(i.m_requiredGlobalKey)).ToList();

    // The trader's thanks for a purchase are speech and animation only.
    public void OnBought(TradeItem item) { }
}
