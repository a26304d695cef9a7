// Stand-in for the game's creatures and the player (assembly_valheim): Character, Humanoid, Player
// with its inventory, custom data, debug flight and build placement, BaseAI, Projectile, HitData,
// Skills, StatusEffect. Animation, movement physics and combat visuals are left out.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

public interface IDestructible
{
    void Damage(HitData hit);
}

public class HitData
{
    [Serializable]
    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;

        public void Modify(float multiplier)
        {
            m_damage *= multiplier; m_blunt *= multiplier; m_slash *= multiplier; m_pierce *= multiplier; m_chop *= multiplier;
            m_pickaxe *= multiplier; m_fire *= multiplier; m_frost *= multiplier; m_lightning *= multiplier; m_poison *= multiplier; m_spirit *= multiplier;
        }

        public void Add(DamageTypes other, int multiplier = 1)
        {
            m_damage += other.m_damage * multiplier; m_blunt += other.m_blunt * multiplier; m_slash += other.m_slash * multiplier;
            m_pierce += other.m_pierce * multiplier; m_chop += other.m_chop * multiplier; m_pickaxe += other.m_pickaxe * multiplier;
            m_fire += other.m_fire * multiplier; m_frost += other.m_frost * multiplier; m_lightning += other.m_lightning * multiplier;
            m_poison += other.m_poison * multiplier; m_spirit += other.m_spirit * multiplier;
        }

        public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce + m_fire + m_frost + m_lightning + m_poison + m_spirit;
        public DamageTypes Clone() => this;
    }

    public enum DamageModifier { Normal, Resistant, Weak, Immune, Ignore, VeryResistant, VeryWeak, SlightlyResistant, SlightlyWeak }
    public enum DamageType { Blunt = 1, Slash = 2, Pierce = 4, Chop = 8, Pickaxe = 16, Fire = 32, Frost = 64, Lightning = 128, Poison = 256, Spirit = 512, Physical = 31, Elemental = 224 }

    [Serializable]
    public struct DamageModPair { public DamageType m_type; public DamageModifier m_modifier; }

    [Serializable]
    public struct DamageModifiers
    {
        public DamageModifier m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;
    }

    public DamageTypes m_damage;
    public Vector3 m_point;
    public Vector3 m_dir;
    public float m_pushForce;
    public float m_backstabBonus = 1f;
    public float m_staggerMultiplier = 1f;
    public bool m_dodgeable;
    public bool m_blockable;
    public int m_toolTier;
    public Skills.SkillType m_skill;
    public float m_skillLevel;
    public float m_skillRaiseAmount = 1f;
    public float m_healthReturn;
    public bool m_ranged;
    public ZDOID m_attacker = ZDOID.None;
    public string m_statusEffect = "";
    public int m_statusEffectHash;
    public HitType m_hitType;

    public enum HitType { Undefined, EnemyHit, PlayerHit, Fall, Drowning, Burning, Freezing, Poisoned, Water, Smoke, EdgeOfWorld, Impact, Cart, Tree, Self, Structural, Turret, Boat, Stalagtite, Catapult, CinderFire, AshlandsOcean }

    public HitData() { }
    public HitData(float damage) { m_damage.m_damage = damage; }

    public float GetTotalDamage() => m_damage.GetTotalDamage();
    public float GetTotalPhysicalDamage() => m_damage.m_blunt + m_damage.m_slash + m_damage.m_pierce;
    public float GetTotalElementalDamage() => m_damage.m_fire + m_damage.m_frost + m_damage.m_lightning;
    public Character GetAttacker() => m_attacker.IsNone() ? null : Character.GetAllCharacters().FirstOrDefault(c => c.GetZDOID() == m_attacker);
    public void SetAttacker(Character attacker) => m_attacker = attacker != null ? attacker.GetZDOID() : ZDOID.None;
    public void ApplyModifier(float multiplier) => m_damage.Modify(multiplier);
    public HitData Clone() => (HitData)MemberwiseClone();

    public void Serialize(ZPackage pkg)
    {
        foreach (float f in new[] { m_damage.m_damage, m_damage.m_blunt, m_damage.m_slash, m_damage.m_pierce, m_damage.m_chop, m_damage.m_pickaxe, m_damage.m_fire, m_damage.m_frost, m_damage.m_lightning, m_damage.m_poison, m_damage.m_spirit })
        {
            pkg.Write(f);
        }
        pkg.Write(m_point);
        pkg.Write(m_dir);
        pkg.Write(m_pushForce);
        pkg.Write(m_attacker);
        pkg.Write((int)m_skill);
        pkg.Write(m_ranged);
        pkg.Write(m_statusEffectHash);
        pkg.Write((int)m_hitType);
    }

    public void Deserialize(ZPackage pkg)
    {
        m_damage.m_damage = pkg.ReadSingle(); m_damage.m_blunt = pkg.ReadSingle(); m_damage.m_slash = pkg.ReadSingle();
        m_damage.m_pierce = pkg.ReadSingle(); m_damage.m_chop = pkg.ReadSingle(); m_damage.m_pickaxe = pkg.ReadSingle();
        m_damage.m_fire = pkg.ReadSingle(); m_damage.m_frost = pkg.ReadSingle(); m_damage.m_lightning = pkg.ReadSingle();
        m_damage.m_poison = pkg.ReadSingle(); m_damage.m_spirit = pkg.ReadSingle();
        m_point = pkg.ReadVector3();
        m_dir = pkg.ReadVector3();
        m_pushForce = pkg.ReadSingle();
        m_attacker = pkg.ReadZDOID();
        m_skill = (Skills.SkillType)pkg.ReadInt();
        m_ranged = pkg.ReadBool();
        m_statusEffectHash = pkg.ReadInt();
        m_hitType = (HitType)pkg.ReadInt();
    }
}

public class Skills : MonoBehaviour
{
    public enum SkillType
    {
        None = 0, Swords = 1, Knives = 2, Clubs = 3, Polearms = 4, Spears = 5, Blocking = 6, Axes = 7, Bows = 8,
        ElementalMagic = 9, BloodMagic = 10, Unarmed = 11, Pickaxes = 12, WoodCutting = 13, Crossbows = 14,
        Jump = 100, Sneak = 101, Run = 102, Swim = 103, Fishing = 104, Cooking = 105, Farming = 106, Crafting = 107, Ride = 110, All = 999
    }

    private readonly Dictionary<SkillType, float> _levels = new Dictionary<SkillType, float>();
    public float GetSkillLevel(SkillType type) => _levels.TryGetValue(type, out float level) ? level : 0f;
    public float GetSkillFactor(SkillType type) => GetSkillLevel(type) / 100f;
    public void RaiseSkill(SkillType type, float factor = 1f) => _levels[type] = Mathf.Min(100f, GetSkillLevel(type) + factor);
    public void SetSkillLevel(SkillType type, float level) => _levels[type] = level;
}

public class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public string m_category = "";
    public string m_tooltip = "";
    public Sprite m_icon;
    public float m_ttl;
    public float m_time;
    public Character m_character;
    public EffectList m_startEffects = new EffectList();
    public EffectList m_stopEffects = new EffectList();
    public string m_startMessage = "";
    public MessageHud.MessageType m_startMessageType = MessageHud.MessageType.TopLeft;
    public int m_nameHash;

    public int NameHash()
    {
        if (m_nameHash == 0)
        {
            m_nameHash = name.GetStableHashCode();
        }
        return m_nameHash;
    }

    public virtual void Setup(Character character) => m_character = character;
    public virtual void UpdateStatusEffect(float dt) => m_time += dt;
    public virtual bool IsDone() => m_ttl > 0f && m_time > m_ttl;
    public virtual void Stop() { }
    public virtual void ResetTime() => m_time = 0f;
    public virtual string GetTooltipString() => m_tooltip;
    public virtual string GetIconText() => m_ttl > 0f ? ((int)(m_ttl - m_time)).ToString() : "";
    public float GetRemaningTime() => m_ttl - m_time;
    public virtual void ModifyAttack(Skills.SkillType skill, ref HitData hitData) { }
    public virtual void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir) { }
    public virtual void ModifyHealthRegen(ref float regenMultiplier) { }
    public virtual void ModifyStaminaRegen(ref float staminaRegen) { }
    public virtual void ModifyDamageMods(ref HitData.DamageModifiers modifiers) { }
    public virtual void OnDamaged(HitData hit, Character attacker) { }
    public StatusEffect Clone() => (StatusEffect)MemberwiseClone();
}

public class SE_Stats : StatusEffect
{
    public float m_healthRegenMultiplier = 1f;
    public float m_staminaRegenMultiplier = 1f;
    public float m_speedModifier;
    public float m_damageModifier = 1f;
}

public class SEMan
{
    private readonly Character _character;
    private readonly List<StatusEffect> _effects = new List<StatusEffect>();

    public SEMan(Character character) { _character = character; }

    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f)
    {
        StatusEffect existing = GetStatusEffect(statusEffect.NameHash());
        if (existing != null)
        {
            if (resetTime)
            {
                existing.ResetTime();
            }
            return existing;
        }
        StatusEffect copy = statusEffect.Clone();
        _effects.Add(copy);
        copy.Setup(_character);
        return copy;
    }

    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f)
    {
        StatusEffect effect = ObjectDB.instance?.GetStatusEffect(nameHash);
        return effect == null ? null : AddStatusEffect(effect, resetTime, itemLevel, skillLevel);
    }

    public bool RemoveStatusEffect(int nameHash, bool quiet = false) => _effects.RemoveAll(e => e.NameHash() == nameHash) > 0;
    public bool RemoveStatusEffect(StatusEffect se, bool quiet = false) => _effects.Remove(se);
    public bool HaveStatusEffect(int nameHash) => _effects.Any(e => e.NameHash() == nameHash);
    public StatusEffect GetStatusEffect(int nameHash) => _effects.FirstOrDefault(e => e.NameHash() == nameHash);
    public List<StatusEffect> GetStatusEffects() => _effects;
    public void RemoveAllStatusEffects(bool quiet = false) => _effects.Clear();

    public void Update(float dt)
    {
        foreach (StatusEffect effect in _effects.ToList())
        {
            effect.UpdateStatusEffect(dt);
            if (effect.IsDone())
            {
                effect.Stop();
                _effects.Remove(effect);
            }
        }
    }
}

public class EffectList
{
    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
        public bool m_attach;
        public bool m_scale;
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];

    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1) =>
        m_effectPrefabs.Where(e => e.m_enabled && e.m_prefab != null).Select(e => Object.Instantiate(e.m_prefab, basePos, baseRot)).ToArray();

    public bool HasEffects() => m_effectPrefabs.Any(e => e.m_enabled && e.m_prefab != null);
}

public class Attack
{
    public string m_attackAnimation = "";
    public float m_attackStamina = 20f;
    public float m_attackEitr;
    public float m_attackHealth;
    public GameObject m_attackProjectile;
    public float m_projectileVel = 10f;
    public float m_damageMultiplier = 1f;
    public float m_attackRange = 1.5f;
    public bool m_requiresReload;
    public float m_reloadTime = 2f;
    public Attack Clone() => (Attack)MemberwiseClone();
}

public class Character : MonoBehaviour, IDestructible, Hoverable
{
    public enum Faction { Players, AnimalsVeg, ForestMonsters, Undead, Demon, MountainMonsters, SeaMonsters, PlainsMonsters, Boss, MistlandsMonsters, Dverger, PlayerSpawned, TrainingDummy }

    private static readonly List<Character> s_characters = new List<Character>();
    public string m_name = "";
    public Faction m_faction = Faction.AnimalsVeg;
    public bool m_boss;
    public string m_bossEvent = "";
    public float m_health = 10f;
    public float m_speed = 10f;
    public float m_runSpeed = 20f;
    public Transform m_head;
    public Transform m_eye;
    public CapsuleCollider m_collider;
    public HitData.DamageModifiers m_damageModifiers;
    public EffectList m_hitEffects = new EffectList();
    public EffectList m_deathEffects = new EffectList();
    public ZNetView m_nview;
    public SEMan m_seman;
    protected BaseAI m_baseAI;
    public bool m_tamed;
    private bool _dead;
    private int _level = 1;
    private float _currentHealth = -1f;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_baseAI = GetComponent<BaseAI>();
        m_seman = new SEMan(this);
        s_characters.Add(this);
        if (m_nview != null && m_nview.IsValid())
        {
            _level = m_nview.GetZDO().GetInt(ZDOVars.s_level, 1);
            m_nview.Register<HitData>("RPC_Damage", RPC_Damage);
        }
    }

    protected virtual void OnDestroy() => s_characters.Remove(this);

    public static List<Character> GetAllCharacters() => s_characters.Where(c => c != null).ToList();

    public static void GetCharactersInRange(Vector3 point, float radius, List<Character> characters) =>
        characters.AddRange(GetAllCharacters().Where(c => Vector3.Distance(c.transform.position, point) <= radius));

    public ZDOID GetZDOID() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;
    public virtual bool IsPlayer() => false;
    public bool IsBoss() => m_boss;
    public virtual bool IsDead() => _dead;
    public bool IsTamed() => m_tamed || (m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetBool(ZDOVars.s_tamed));
    public void SetTamed(bool tamed) { m_tamed = tamed; if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_tamed, tamed); }
    public Faction GetFaction() => m_faction;
    public BaseAI GetBaseAI() => m_baseAI;
    public SEMan GetSEMan() => m_seman;
    public int GetLevel() => _level;
    public void SetLevel(int level) { _level = level; if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_level, level); }
    public float GetHealth() => _currentHealth < 0f ? GetMaxHealth() : _currentHealth;
    public void SetHealth(float health) { _currentHealth = Mathf.Max(0f, health); if (_currentHealth <= 0f) OnDeath(); }
    public virtual float GetMaxHealth() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_maxHealth, m_health) : m_health;
    public void SetMaxHealth(float health) { if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_maxHealth, health); }
    public float GetHealthPercentage() => GetHealth() / GetMaxHealth();
    public void Heal(float hp, bool showText = true) => SetHealth(Mathf.Min(GetMaxHealth(), GetHealth() + hp));
    public virtual string GetHoverText() => m_name;
    public virtual string GetHoverName() => m_name;
    public Vector3 GetCenterPoint() => m_collider != null ? m_collider.bounds.center : transform.position + Vector3.up;
    public Vector3 GetTopPoint() => transform.position + Vector3.up * 2f;
    public Vector3 GetEyePoint() => m_eye != null ? m_eye.position : transform.position + Vector3.up * 1.6f;
    public Vector3 GetVelocity() => Vector3.zero;
    public float GetRadius() => m_collider != null ? m_collider.radius : 0.5f;
    public float GetHeight() => m_collider != null ? m_collider.height : 2f;
    public virtual bool InAttack() => false;
    public bool IsOwner() => m_nview != null && m_nview.IsOwner();
    public Transform GetTransform() => transform;
    public bool IsSwimming() => false;
    public bool IsOnGround() => true;
    public bool IsFlying() => false;
    public bool InInterior() => false;
    public bool IsStaggering() => false;
    public bool IsBlocking() => false;
    public virtual bool IsAttached() => false;
    public virtual bool IsDebugFlying() => false;
    public Heightmap.Biome GetCurrentBiome() => Heightmap.Biome.Meadows;

    /// <summary>The owner applies the damage to its health; death follows at zero.</summary>
    public void Damage(HitData hit)
    {
        if (m_nview == null || !m_nview.IsValid())
        {
            return;
        }
        m_nview.InvokeRPC("RPC_Damage", hit);
    }

    public virtual void RPC_Damage(long sender, HitData hit)
    {
        if (IsDead())
        {
            return;
        }
        ApplyDamage(hit, true, true);
    }

    public virtual void ApplyDamage(HitData hit, bool showDamageText, bool triggerEffects, HitData.DamageModifier mod = HitData.DamageModifier.Normal)
    {
        SetHealth(GetHealth() - hit.GetTotalDamage());
    }

    protected virtual void OnDeath()
    {
        if (_dead)
        {
            return;
        }
        _dead = true;
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner())
        {
            ZNetScene.instance.Destroy(gameObject);
        }
    }

    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) { }
    public virtual void OnDamaged(HitData hit) { }
    public void SetLookDir(Vector3 dir, float transitionTime = 0f) { }
    public void TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport) => transform.SetPositionAndRotation(pos, rot);
}

public class Humanoid : Character
{
    protected Inventory m_inventory;
    public ItemDrop.ItemData m_rightItem;
    public ItemDrop.ItemData m_leftItem;
    public ItemDrop.ItemData m_chestItem;
    public ItemDrop.ItemData m_legItem;
    public ItemDrop.ItemData m_helmetItem;
    public ItemDrop.ItemData m_shoulderItem;
    public ItemDrop.ItemData m_utilityItem;
    public ItemDrop.ItemData m_trinketItem;
    public ItemDrop.ItemData m_ammoItem;
    public ItemDrop.ItemData m_unarmedWeapon = new ItemDrop.ItemData();
    public GameObject[] m_defaultItems = new GameObject[0];
    protected bool m_inAttack;

    protected override void Awake()
    {
        base.Awake();
        m_inventory = new Inventory("Inventory", null, 8, 4);
    }

    public Inventory GetInventory() => m_inventory;
    public override bool InAttack() => m_inAttack;
    public ItemDrop.ItemData GetCurrentWeapon() => m_rightItem != null && m_rightItem.IsWeapon() ? m_rightItem : m_leftItem != null && m_leftItem.IsWeapon() ? m_leftItem : m_unarmedWeapon;
    public ItemDrop.ItemData GetRightItem() => m_rightItem;
    public ItemDrop.ItemData GetLeftItem() => m_leftItem;
    public ItemDrop.ItemData GetAmmoItem() => m_ammoItem;
    public bool IsItemEquiped(ItemDrop.ItemData item) => item != null && item.m_equipped;
    public List<ItemDrop.ItemData> GetEquippedItems() => new[] { m_rightItem, m_leftItem, m_chestItem, m_legItem, m_helmetItem, m_shoulderItem, m_utilityItem, m_trinketItem }.Where(i => i != null).ToList();

    public virtual bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null)
        {
            return false;
        }
        if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield)
        {
            UnequipItem(m_leftItem);
            m_leftItem = item;
        }
        else
        {
            UnequipItem(m_rightItem);
            m_rightItem = item;
        }
        item.m_equipped = true;
        return true;
    }

    public virtual void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null)
        {
            return;
        }
        if (m_rightItem == item) m_rightItem = null;
        if (m_leftItem == item) m_leftItem = null;
        item.m_equipped = false;
    }

    public void UnequipAllItems()
    {
        foreach (ItemDrop.ItemData item in GetEquippedItems())
        {
            UnequipItem(item, false);
        }
    }

    public bool Pickup(GameObject go, bool autoequip = true, bool autoPickupDelay = true)
    {
        ItemDrop drop = go.GetComponent<ItemDrop>();
        if (drop == null || !m_inventory.CanAddItem(drop.m_itemData))
        {
            return false;
        }
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = drop.m_itemData.m_dropPrefab;
        m_inventory.AddItem(item);
        ZNetScene.instance.Destroy(go);
        return true;
    }

    public void DropItem(Inventory inventory, ItemDrop.ItemData item, int amount)
    {
        if (amount <= 0 || item == null)
        {
            return;
        }
        ItemDrop.DropItem(item, amount, transform.position + transform.forward + Vector3.up, transform.rotation);
        inventory.RemoveItem(item, amount);
    }

    public bool StartAttack(Character target, bool secondaryAttack)
    {
        m_inAttack = true;
        return true;
    }

    public virtual bool UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui) => false;
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public static List<Player> s_players = new List<Player>();
    public enum RequirementMode { CanBuild, IsKnown, CanAlmostBuild }
    public enum PlacementStatus { Valid, Invalid, BlockedbyPlayer, NoBuildZone, PrivateZone, MoreSpace, NoTeleportArea, ExtensionMissingStation, WrongBiome, NeedCultivated, NeedDirt, NotInDungeon, NoRayHits }

    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    private bool m_debugFly;
    private bool m_noPlacementCost;
    private bool m_godMode;
    private GameObject m_placementGhost;
    private PieceTable m_buildPieces;
    private Piece m_selectedPiece;
    private string _playerName = "";
    private long _playerId;
    public float m_maxCarryWeight = 300f;
    public Skills m_skills;
    private readonly HashSet<string> m_knownRecipes = new HashSet<string>();
    private readonly HashSet<string> m_uniques = new HashSet<string>();
    private Vector3 _lookDir = Vector3.forward;

    protected override void Awake()
    {
        base.Awake();
        m_faction = Faction.Players;
        m_skills = GetComponent<Skills>() ?? gameObject.AddComponent<Skills>();
        s_players.Add(this);
        if (m_nview != null && m_nview.IsValid())
        {
            _playerId = m_nview.GetZDO().GetLong(ZDOVars.s_playerID);
            _playerName = m_nview.GetZDO().GetString(ZDOVars.s_playerName);
        }
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this)
        {
            m_localPlayer = null;
        }
    }

    public static List<Player> GetAllPlayers() => s_players.Where(p => p != null).ToList();
    public static Player GetPlayer(long playerID) => GetAllPlayers().FirstOrDefault(p => p.GetPlayerID() == playerID);
    public static Player GetClosestPlayer(Vector3 point, float maxRange) =>
        GetAllPlayers().Where(p => Vector3.Distance(p.transform.position, point) <= maxRange).OrderBy(p => Vector3.Distance(p.transform.position, point)).FirstOrDefault();
    public static void GetPlayersInRange(Vector3 point, float range, List<Player> players) =>
        players.AddRange(GetAllPlayers().Where(p => Vector3.Distance(p.transform.position, point) <= range));
    public static bool IsPlayerInRange(Vector3 point, float range) => GetAllPlayers().Any(p => Vector3.Distance(p.transform.position, point) <= range);

    public void SetLocalPlayer()
    {
        m_localPlayer = this;
        Game.instance?.GetPlayerProfile().LoadPlayerData(this);
    }

    public override bool IsPlayer() => true;
    public long GetPlayerID() => _playerId;
    public string GetPlayerName() => _playerName;

    public void SetPlayerID(long playerID, string name)
    {
        _playerId = playerID;
        _playerName = name;
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.GetZDO().Set(ZDOVars.s_playerID, playerID);
            m_nview.GetZDO().Set(ZDOVars.s_playerName, name);
        }
    }

    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (this == m_localPlayer && MessageHud.instance != null)
        {
            MessageHud.instance.ShowMessage(type, msg, amount, icon);
        }
    }

    public bool NoCostCheat() => m_noPlacementCost;
    public bool PlacementCostDisabled => m_noPlacementCost;
    public void SetNoPlacementCost(bool value) => m_noPlacementCost = value;
    public bool InGodMode() => m_godMode;
    public void SetGodMode(bool godMode) => m_godMode = godMode;

    public bool ToggleDebugFly()
    {
        m_debugFly = !m_debugFly;
        return m_debugFly;
    }

    public override bool IsDebugFlying() => m_debugFly;
    public bool InDebugFlyMode() => m_debugFly;
    public float GetMaxCarryWeight() => m_maxCarryWeight;
    public bool IsRecipeKnown(string name) => m_knownRecipes.Contains(name);
    public void AddKnownRecipe(Recipe recipe) => m_knownRecipes.Add(recipe.m_item.m_itemData.m_shared.m_name);
    public bool HaveUniqueKey(string name) => m_uniques.Contains(name);
    public void AddUniqueKey(string name) => m_uniques.Add(name);
    public void RemoveUniqueKey(string name) => m_uniques.Remove(name);
    public Skills GetSkills() => m_skills;
    public float GetSkillLevel(Skills.SkillType skill) => m_skills.GetSkillLevel(skill);
    public Vector3 GetLookDir() => _lookDir;
    public Vector3 GetAimDir(Vector3 fromPoint) => _lookDir;
    public bool IsTeleporting() => false;
    public bool InPlaceMode() => m_buildPieces != null;
    public PieceTable GetBuildTool() => m_buildPieces;
    public Piece GetSelectedPiece() => m_selectedPiece;
    public GameObject GetPlacementGhost() => m_placementGhost;

    public override bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        bool equipped = base.EquipItem(item, triggerEquipEffects);
        if (equipped && item.m_shared.m_buildPieces != null)
        {
            m_buildPieces = item.m_shared.m_buildPieces;
        }
        return equipped;
    }

    public override void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item != null && item.m_shared.m_buildPieces == m_buildPieces)
        {
            m_buildPieces = null;
            SetSelectedPiece(null);
        }
        base.UnequipItem(item, triggerEquipEffects);
    }

    /// <summary>Selects a piece of the equipped build tool by prefab name and shows its ghost.</summary>
    public bool SetSelectedPiece(string prefabName)
    {
        if (m_placementGhost != null)
        {
            Object.Destroy(m_placementGhost);
            m_placementGhost = null;
        }
        m_selectedPiece = prefabName == null || m_buildPieces == null ? null :
            m_buildPieces.m_pieces.Where(p => p != null && p.name == prefabName).Select(p => p.GetComponent<Piece>()).FirstOrDefault();
        if (m_selectedPiece == null)
        {
            return false;
        }
        ZNetView.m_forceDisableInit = true;
        m_placementGhost = Object.Instantiate(m_selectedPiece.gameObject);
        ZNetView.m_forceDisableInit = false;
        m_placementGhost.name = m_selectedPiece.gameObject.name;
        UpdatePlacementGhost(false);
        return true;
    }

    public void Update()
    {
        if (this != m_localPlayer)
        {
            return;
        }
        UpdatePlacement(ZInput.GetButtonDown("Attack"), Time.deltaTime);
        m_seman.Update(Time.deltaTime);
    }

    private void UpdatePlacementGhost(bool flashGuardStone)
    {
        if (m_placementGhost != null)
        {
            m_placementGhost.transform.position = transform.position + transform.forward * 2f;
            m_placementGhost.transform.rotation = transform.rotation;
        }
    }

    private bool CheckPlacementGhostVSPlayers()
    {
        if (m_placementGhost == null)
        {
            return false;
        }
        foreach (Player player in GetAllPlayers())
        {
            if (Vector3.Distance(player.transform.position, m_placementGhost.transform.position) < 1.5f)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>The build step of the frame: checks the cost, places the piece and takes its materials.</summary>
    private void UpdatePlacement(bool takeInput, float dt)
    {
        if (!InPlaceMode() || m_selectedPiece == null || !takeInput)
        {
            return;
        }
        Piece piece = m_selectedPiece;
        if (!HaveRequirements(piece, RequirementMode.CanBuild))
        {
            Message(MessageHud.MessageType.Center, "$msg_missingrequirement");
            return;
        }
        if (TryPlacePiece(piece))
        {
            bool free = ZoneSystem.instance.GetGlobalKey(piece.FreeBuildKey());
            if (!free && !m_noPlacementCost)
            {
                ConsumeResources(piece.m_resources, 0);
            }
        }
    }

    public bool TryPlacePiece(Piece piece)
    {
        UpdatePlacementGhost(false);
        if (m_placementGhost == null)
        {
            return false;
        }
        if (CheckPlacementGhostVSPlayers())
        {
            Message(MessageHud.MessageType.Center, "$msg_blocked");
            return false;
        }
        GameObject placed = Object.Instantiate(piece.gameObject, m_placementGhost.transform.position, m_placementGhost.transform.rotation);
        placed.GetComponent<Piece>().SetCreator(GetPlayerID());
        return true;
    }

    public bool HaveRequirements(Piece piece, RequirementMode mode)
    {
        if (m_noPlacementCost || mode == RequirementMode.IsKnown)
        {
            return true;
        }
        foreach (Piece.Requirement requirement in piece.m_resources)
        {
            if (requirement.m_resItem != null && m_inventory.CountItems(requirement.m_resItem.m_itemData.m_shared.m_name) < requirement.m_amount)
            {
                return false;
            }
        }
        return true;
    }

    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel, int itemQuality = -1, int multiplier = 1)
    {
        foreach (Piece.Requirement requirement in requirements)
        {
            if (requirement.m_resItem != null)
            {
                m_inventory.RemoveItem(requirement.m_resItem.m_itemData.m_shared.m_name, requirement.m_amount * multiplier, itemQuality);
            }
        }
    }

    public void Save(ZPackage pkg)
    {
        m_inventory.Save(pkg);
        pkg.Write(m_customData.Count);
        foreach (var pair in m_customData)
        {
            pkg.Write(pair.Key);
            pkg.Write(pair.Value);
        }
    }

    public void Load(ZPackage pkg)
    {
        m_inventory.Load(pkg);
        m_customData.Clear();
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++)
        {
            m_customData[pkg.ReadString()] = pkg.ReadString();
        }
    }

    public void ShowTutorial(string name, bool force = false) { }
}

public class BaseAI : MonoBehaviour
{
    public bool m_aggravatable;
    protected Character m_character;
    protected ZNetView m_nview;
    private Character m_targetCreature;

    protected virtual void Awake()
    {
        m_character = GetComponent<Character>();
        m_nview = GetComponent<ZNetView>();
    }

    public static bool IsEnemy(Character a, Character b)
    {
        if (a == b || a == null || b == null)
        {
            return false;
        }
        Character.Faction fa = a.GetFaction(), fb = b.GetFaction();
        if (a.IsTamed() && fb == Character.Faction.Players || b.IsTamed() && fa == Character.Faction.Players)
        {
            return false;
        }
        return fa != fb;
    }

    public bool IsAggravatable() => m_aggravatable;
    public bool IsAggravated() => m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetBool(ZDOVars.s_aggravated);
    public void SetAggravated(bool aggro, BaseAI.AggravatedReason reason) { if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_aggravated, aggro); }
    public Character GetTargetCreature() => m_targetCreature;
    public void SetTargetCreature(Character target) => m_targetCreature = target;
    public bool IsAlerted() => m_targetCreature != null;
    public void SetAlerted(bool alert) { }
    public virtual bool IsSleeping() => false;
    public void SetHuntPlayer(bool hunt) { }
    public bool HuntPlayer() => false;
    public void SetPatrolPoint() { }

    public enum AggravatedReason { Damage, Building, Theif }
}

public class MonsterAI : BaseAI
{
    public bool m_enableHuntPlayer;
    public float m_attackPlayerObjects = 1f;
}

public class AnimalAI : BaseAI { }

public class Projectile : MonoBehaviour
{
    public HitData.DamageTypes m_damage;
    public float m_gravity;
    public float m_ttl = 4f;
    public Vector3 m_vel;
    public bool m_didHit;
    public ItemDrop.ItemData m_weapon;
    public Character m_owner;
    public ZNetView m_nview;
    public EffectList m_hitEffects = new EffectList();
    public float m_aoe;
    public bool m_canHitWater;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner;
        m_vel = velocity;
        m_weapon = item;
        if (hitData != null)
        {
            m_damage = hitData.m_damage;
        }
    }

    /// <summary>Moves the projectile one tick under its velocity and gravity.</summary>
    public void FixedUpdate()
    {
        if (m_nview != null && !m_nview.IsValid() || m_didHit)
        {
            return;
        }
        float dt = Time.fixedDeltaTime;
        m_vel += Vector3.down * (m_gravity * dt);
        transform.position += m_vel * dt;
    }

    /// <summary>A hit damages the collider's character with the projectile's damage.</summary>
    public void OnHit(Collider collider, Vector3 hitPoint, bool water, Vector3 normal)
    {
        if (m_didHit)
        {
            return;
        }
        m_didHit = true;
        Character target = collider == null ? null : collider.GetComponentInParent<Character>();
        if (target != null)
        {
            var hit = new HitData { m_damage = m_damage, m_point = hitPoint, m_dir = m_vel.normalized, m_ranged = true };
            hit.SetAttacker(m_owner);
            target.Damage(hit);
        }
    }

    public Vector3 GetVelocity() => m_vel;
}

public static class Heightmap
{
    [Flags]
    public enum Biome { None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512, All = 895 }
    public static float GetHeight(Vector3 point) => 0f;
}

public class PlayerController : MonoBehaviour
{
    private Player m_character;

    private void Awake() => m_character = GetComponent<Player>();

    /// <summary>Whether the player's controls take input this frame.</summary>
    private bool TakeInput() => !Console.IsVisible() && !Menu.IsVisible() && !InventoryGui.IsVisible();
}
