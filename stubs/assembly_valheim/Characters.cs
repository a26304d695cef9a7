// Stand-in for the game's creatures and the player (assembly_valheim): Character, Humanoid, Player
// with its inventory, custom data, debug flight and build placement, BaseAI, Projectile, HitData,
// Skills, StatusEffect (stat, tick and shield effects), Attack. Deaths leave ragdolls and
// tombstones; a player's teleport lands once the destination is ready. A hit's damage types are
// scaled by the character's damage modifiers; an attack sends its animation to the character's
// animator. Other animation, movement physics and combat visuals are left out.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

/// <summary>
/// Creature state sits in plain fields and changes through direct calls. Damage sends the hit as
/// the RPC registered in Awake; that handler scales the hit by the damage modifiers, lets status
/// effects such as a shield change it, and lowers health, and SetHealth calls OnDeath at zero.
/// Status effects advance in FixedUpdate on the owner for non-players, and in Update for the local
/// player, which also builds and teleports there. Where the game reads terrain, physics or its
/// network, this stub mostly answers with fixed values, such as zero velocity, ground contact and
/// the Meadows biome.
/// </summary>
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
    }

    public enum DamageModifier { Normal, Resistant, Weak, Immune, Ignore, VeryResistant, VeryWeak, SlightlyResistant, SlightlyWeak }

    [Serializable]
    public struct DamageModifiers
    {
        public DamageModifier m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;
    }

    public DamageTypes m_damage;
    public Vector3 m_point;
    public Vector3 m_dir;
    public float m_pushForce;
    public float m_staggerMultiplier = 1f;
    public bool m_dodgeable;
    public bool m_blockable;
    public Skills.SkillType m_skill;
    public bool m_ranged;
    public ZDOID m_attacker = ZDOID.None;
    public int m_statusEffectHash;
    public HitType m_hitType;

    public enum HitType { Undefined, EnemyHit, PlayerHit, Fall, Drowning, Burning, Freezing, Poisoned, Water, Smoke, EdgeOfWorld, Impact, Cart, Tree, Self, Structural, Turret, Boat, Stalagtite, Catapult, CinderFire, AshlandsOcean }

    public HitData() { }
    public HitData(float damage) { m_damage.m_damage = damage; }

    public float GetTotalDamage() => m_damage.GetTotalDamage();
    public Character GetAttacker() => m_attacker.IsNone() ? null : Character.GetAllCharacters().FirstOrDefault(c => c.GetZDOID() == m_attacker);
    public void SetAttacker(Character attacker) => m_attacker = attacker != null ? attacker.GetZDOID() : ZDOID.None;
    public void ApplyModifier(float multiplier) => m_damage.Modify(multiplier);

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
}

public class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public string m_tooltip = "";
    public Sprite m_icon;
    public float m_ttl;
    public float m_time;
    public Character m_character;
    public EffectList m_startEffects = new EffectList();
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
    public virtual void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir) { }
    public virtual void ModifyJump(Vector3 baseJump, ref Vector3 jump) { }
    public virtual bool CanAdd(Character character) => true;
    public virtual void OnDamaged(HitData hit, Character attacker) { }
    public StatusEffect Clone() => (StatusEffect)MemberwiseClone();
}

/// <summary>A status effect of plain stat changes; a health-per-tick effect heals or hurts its character each tick.</summary>
public class SE_Stats : StatusEffect
{
    public float m_healthRegenMultiplier = 1f;
    public float m_eitrRegenMultiplier = 1f;
    public float m_speedModifier;
    public float m_runStaminaDrainModifier;
    public float m_jumpStaminaUseModifier;
    public float m_attackStaminaUseModifier;
    public float m_blockStaminaUseModifier;
    public float m_dodgeStaminaUseModifier;
    public Skills.SkillType m_raiseSkill;
    public float m_raiseSkillModifier;
    public float m_fallDamageModifier;
    public float m_maxMaxFallSpeed;
    public float m_tickInterval;
    public float m_healthPerTick;
    public HitData.HitType m_hitType;
    private float m_tickTimer;

    public override void UpdateStatusEffect(float dt)
    {
        base.UpdateStatusEffect(dt);
        if (m_tickInterval <= 0f || m_healthPerTick == 0f)
        {
            return;
        }
        m_tickTimer += dt;
        if (m_tickTimer < m_tickInterval)
        {
            return;
        }
        m_tickTimer = 0f;
        if (m_healthPerTick > 0f)
        {
            m_character.Heal(m_healthPerTick);
        }
        else
        {
            var hit = new HitData { m_point = m_character.GetTopPoint(), m_hitType = m_hitType };
            hit.m_damage.m_damage = -m_healthPerTick;
            m_character.Damage(hit);
        }
    }
}

/// <summary>A shield that takes the damage its character is dealt until it has absorbed its limit.</summary>
public class SE_Shield : StatusEffect
{
    public float m_absorbDamage = 100f;
    public float m_damage;

    public override void OnDamaged(HitData hit, Character attacker)
    {
        m_damage += hit.GetTotalDamage();
        hit.ApplyModifier(0f);
    }

    public override bool IsDone() => base.IsDone() || m_damage > m_absorbDamage;
}

public class SEMan
{
    public readonly Character m_character;
    private readonly List<StatusEffect> _effects = new List<StatusEffect>();

    public SEMan(Character character) { m_character = character; }

    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f)
    {
        StatusEffect existing = GetStatusEffect(statusEffect.NameHash());
        if (existing == null && !statusEffect.CanAdd(m_character))
        {
            return null;
        }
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
        copy.Setup(m_character);
        return copy;
    }

    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime, int itemLevel, float skillLevel, int variant) =>
        AddStatusEffect(statusEffect, resetTime, itemLevel, skillLevel);

    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f)
    {
        StatusEffect effect = ObjectDB.instance?.GetStatusEffect(nameHash);
        return effect == null ? null : AddStatusEffect(effect, resetTime, itemLevel, skillLevel);
    }

    public bool RemoveStatusEffect(int nameHash, bool quiet = false) => _effects.RemoveAll(e => e.NameHash() == nameHash) > 0;
    public bool HaveStatusEffect(int nameHash) => _effects.Any(e => e.NameHash() == nameHash);
    public StatusEffect GetStatusEffect(int nameHash) => _effects.FirstOrDefault(e => e.NameHash() == nameHash);
    public List<StatusEffect> GetStatusEffects() => _effects;

    public void OnDamaged(HitData hit, Character attacker)
    {
        foreach (StatusEffect effect in _effects.ToList())
        {
            effect.OnDamaged(hit, attacker);
        }
    }

    public void ModifyJump(Vector3 baseJump, ref Vector3 jump)
    {
        foreach (StatusEffect effect in _effects)
        {
            effect.ModifyJump(baseJump, ref jump);
        }
    }

    public void ApplyStatusEffectSpeedMods(ref float speed, Vector3 dir)
    {
        float baseSpeed = speed;
        foreach (StatusEffect effect in _effects)
        {
            effect.ModifySpeed(baseSpeed, ref speed, m_character, dir);
        }
    }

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
        public bool m_inheritParentScale;
        public bool m_multiplyParentVisualScale;
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];

    /// <summary>
    /// Every enabled prefab is spawned at basePos and baseRot with no parent. baseParent, scale,
    /// variant and m_attach are ignored, while the game parents attached effects to baseParent.
    /// </summary>
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1) =>
        m_effectPrefabs.Where(e => e.m_enabled && e.m_prefab != null).Select(e => Object.Instantiate(e.m_prefab, basePos, baseRot)).ToArray();
}

public class Attack
{
    public string m_attackAnimation = "";
    public GameObject m_attackProjectile;
    public float m_projectileVel = 10f;
    public int m_projectileBursts = 1;
    public Humanoid m_character;
    public ItemDrop.ItemData m_weapon;
    public Attack Clone() => (Attack)MemberwiseClone();

    /// <summary>Starts the attack: the character's animator is sent the attack's animation.</summary>
    public bool Start(Humanoid character, ItemDrop.ItemData weapon)
    {
        m_character = character;
        m_weapon = weapon;
        // Always succeeds in this stub. In the game, starting an attack can fail, for example for
        // lack of stamina, and then returns false, which is the result StartAttack acts on.
        character.m_zanim.SetTrigger(m_attackAnimation);
        return true;
    }

    /// <summary>The hit moment: a projectile attack launches its projectile along the attacker's facing.</summary>
    public void OnAttackTrigger()
    {
        // Only a projectile is fired, and only once, whatever m_projectileBursts says. A melee
        // attack hits nothing in this stub, while the game sweeps the attack's hit area and
        // damages what it finds.
        if (m_attackProjectile == null || m_character == null)
        {
            return;
        }
        Transform origin = m_character.transform;
        GameObject projectile = Object.Instantiate(m_attackProjectile, origin.position + Vector3.up, origin.rotation);
        projectile.GetComponent<IProjectile>()?.Setup(m_character, origin.forward * m_projectileVel, -1f, null, m_weapon, null);
    }

    public void Stop()
    {
        if (m_character != null && m_character.m_currentAttack == this)
        {
            m_character.m_currentAttack = null;
        }
    }
}

public class Character : MonoBehaviour, IDestructible, Hoverable
{
    public enum Faction { Players, AnimalsVeg, ForestMonsters, Undead, Demon, MountainMonsters, SeaMonsters, PlainsMonsters, Boss, MistlandsMonsters, Dverger, PlayerSpawned, TrainingDummy }

    private static readonly List<Character> s_characters = new List<Character>();
    /// <summary>What a damage modifier leaves of its damage type, as its name says: immune and ignored nothing, resistant less, weak more.</summary>
    private static readonly Dictionary<HitData.DamageModifier, float> s_modifierFactors = new Dictionary<HitData.DamageModifier, float>
    {
        { HitData.DamageModifier.Normal, 1f }, { HitData.DamageModifier.Immune, 0f }, { HitData.DamageModifier.Ignore, 0f },
        { HitData.DamageModifier.VeryResistant, 0.25f }, { HitData.DamageModifier.Resistant, 0.5f }, { HitData.DamageModifier.SlightlyResistant, 0.75f },
        { HitData.DamageModifier.SlightlyWeak, 1.25f }, { HitData.DamageModifier.Weak, 1.5f }, { HitData.DamageModifier.VeryWeak, 2f }
    };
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
    public Rigidbody m_body;
    public Animator m_animator;
    public float m_maxAirAltitude = -10000f;
    public float m_eitr;
    public float m_maxEitr;
    public HitData.DamageModifiers m_damageModifiers;
    public EffectList m_deathEffects = new EffectList();
    public ZNetView m_nview;
    public SEMan m_seman;
    protected BaseAI m_baseAI;
    public bool m_tamed;
    public string m_defeatSetGlobalKey = "";
    public float m_jumpForce = 8f;
    public float m_swimDepth = 1.5f;
    public Action m_onDeath;
    protected Vector3 m_moveDir;
    public Vector3 m_currentVel;
    protected bool m_knockedBack;
    protected float m_dodgeTime;
    protected Vector3 m_rootMotion;
    protected float m_currentSpeed;
    private bool m_flying;
    private bool _dead;
    private int _level = 1;
    private float _currentHealth = -1f;

    public virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_baseAI = GetComponent<BaseAI>();
        m_body = GetComponent<Rigidbody>();
        m_animator = GetComponentInChildren<Animator>();
        m_collider = m_collider != null ? m_collider : GetComponent<CapsuleCollider>();
        m_seman = new SEMan(this);
        s_characters.Add(this);
        if (m_nview != null && m_nview.IsValid())
        {
            _level = m_nview.GetZDO().GetInt(ZDOVars.s_level, 1);
            m_nview.Register<HitData>("RPC_Damage", RPC_Damage);
        }
    }

    public virtual void Start() { }

    private void FixedUpdate()
    {
        if (m_nview != null && m_nview.IsOwner())
        {
            CustomFixedUpdate(Time.fixedDeltaTime);
            // The local player's effects advance in its Update.
            if (!IsPlayer()) m_seman.Update(Time.fixedDeltaTime);
        }
    }

    /// <summary>The owner's movement step: the speed after status effects, the queued jump and root motion.</summary>
    protected virtual void CustomFixedUpdate(float dt)
    {
        float speed = m_speed;
        m_seman.ApplyStatusEffectSpeedMods(ref speed, m_moveDir);
        m_currentSpeed = speed;
        AddRootMotion(ref m_currentVel);
    }

    protected virtual void OnDestroy() => s_characters.Remove(this);

    public static List<Character> GetAllCharacters() => s_characters.Where(c => c != null).ToList();

    public static void GetCharactersInRange(Vector3 point, float radius, List<Character> characters) =>
        characters.AddRange(GetAllCharacters().Where(c => Vector3.Distance(c.transform.position, point) <= radius));

    public ZDOID GetZDOID() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;
    public virtual bool IsPlayer() => false;
    public virtual bool IsDead() => _dead;
    public bool IsTamed() => m_tamed || (m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetBool(ZDOVars.s_tamed));
    public Faction GetFaction() => m_faction;
    public BaseAI GetBaseAI() => m_baseAI;
    public SEMan GetSEMan() => m_seman;
    public int GetLevel() => _level;
    public void SetLevel(int level) { _level = level; if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_level, level); }
    public float GetHealth() => _currentHealth < 0f ? GetMaxHealth() : _currentHealth;
    /// <summary>
    /// Health lives only in this field in the stub, whereas the game keeps it in the character's
    /// ZDO. Reaching zero calls OnDeath at once.
    /// </summary>
    public void SetHealth(float health) { _currentHealth = Mathf.Max(0f, health); if (_currentHealth <= 0f) OnDeath(); }
    public virtual float GetMaxHealth() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_maxHealth, m_health) : m_health;
    public float GetHealthPercentage() => GetHealth() / GetMaxHealth();
    public void Heal(float hp, bool showText = true) => SetHealth(Mathf.Min(GetMaxHealth(), GetHealth() + hp));
    public virtual string GetHoverText() => m_name;
    public virtual string GetHoverName() => m_name;
    public Vector3 GetCenterPoint() => m_collider != null ? m_collider.bounds.center : transform.position + Vector3.up;
    public Vector3 GetTopPoint() => transform.position + Vector3.up * 2f;
    public Vector3 GetEyePoint() => m_eye != null ? m_eye.position : transform.position + Vector3.up * 1.6f;
    /// <summary>
    /// Always zero in this stub, unlike the game, which returns the body's velocity, so ragdolls
    /// set up in OnDeath start at rest.
    /// </summary>
    public Vector3 GetVelocity() => Vector3.zero;
    public CapsuleCollider GetCollider() => m_collider;
    public Vector3 GetMoveDir() => m_moveDir;
    public float GetMaxEitr() => m_maxEitr;
    public void UseEitr(float eitr) => m_eitr = Mathf.Max(0f, m_eitr - eitr);
    public bool InDodge() => Time.time < m_dodgeTime;
    public bool IsKnockedBack() => m_knockedBack;
    public virtual bool IsTeleporting() => false;
    public virtual bool InCutscene() => false;
    public float GetRadius() => m_collider != null ? m_collider.radius : 0.5f;
    public float GetHeight() => m_collider != null ? m_collider.height : 2f;
    public virtual bool InAttack() => false;
    public bool IsOwner() => m_nview != null && m_nview.IsOwner();
    /// <summary>Swimming: deeper than the swim depth under the surface (the top) of a water volume's box the character stands in.</summary>
    public bool IsSwimming() => Object.FindObjectsOfType<WaterVolume>().Select(water => water.GetComponent<Collider>()?.bounds).Any(box =>
        box is Bounds water && water.Contains(transform.position) && water.max.y - transform.position.y > m_swimDepth);
    /// <summary>
    /// Always true in this stub, so Jump never needs force, unlike the game, which tests ground
    /// contact.
    /// </summary>
    public bool IsOnGround() => true;
    public bool InInterior() => false;
    public virtual bool IsAttached() => false;
    public virtual bool IsDebugFlying() => false;
    /// <summary>
    /// Always Meadows in this stub, while the game looks the biome up from the world position.
    /// </summary>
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

    /// <summary>The owner scales each damage type by the character's modifier for it, then applies the damage.</summary>
    public virtual void RPC_Damage(long sender, HitData hit)
    {
        if (IsDead())
        {
            return;
        }
        HitData.DamageModifiers mods = m_damageModifiers;
        // Each typed damage is multiplied by its factor, so slash 20 against a Resistant slash
        // modifier becomes 10. m_damage, the untyped part, is never scaled. The game's handler
        // also deals with blocking, stagger and push force, which play no part here.
        hit.m_damage.m_blunt *= s_modifierFactors[mods.m_blunt]; hit.m_damage.m_slash *= s_modifierFactors[mods.m_slash];
        hit.m_damage.m_pierce *= s_modifierFactors[mods.m_pierce]; hit.m_damage.m_chop *= s_modifierFactors[mods.m_chop];
        hit.m_damage.m_pickaxe *= s_modifierFactors[mods.m_pickaxe]; hit.m_damage.m_fire *= s_modifierFactors[mods.m_fire];
        hit.m_damage.m_frost *= s_modifierFactors[mods.m_frost]; hit.m_damage.m_lightning *= s_modifierFactors[mods.m_lightning];
        hit.m_damage.m_poison *= s_modifierFactors[mods.m_poison]; hit.m_damage.m_spirit *= s_modifierFactors[mods.m_spirit];
        ApplyDamage(hit, true, true);
    }

    public virtual void ApplyDamage(HitData hit, bool showDamageText, bool triggerEffects, HitData.DamageModifier mod = HitData.DamageModifier.Normal)
    {
        m_seman.OnDamaged(hit, hit.GetAttacker());
        SetHealth(GetHealth() - hit.GetTotalDamage());
    }

    public void CheckDeath()
    {
        if (!IsDead() && GetHealth() <= 0f)
        {
            OnDeath();
        }
    }

    /// <summary>
    /// Marks the character dead, runs the death handlers and effects (a ragdoll takes the drops) and removes it;
    /// a dead player stays until the game respawns it.
    /// </summary>
    public virtual void OnDeath()
    {
        if (_dead)
        {
            return;
        }
        _dead = true;
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.GetZDO().Set(ZDOVars.s_dead, true);
        }
        m_onDeath?.Invoke();
        foreach (GameObject effect in m_deathEffects.Create(transform.position, transform.rotation, transform))
        {
            effect.GetComponent<Ragdoll>()?.Setup(GetVelocity(), 0f, 0f, 0f, GetComponent<CharacterDrop>());
        }
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner() && !IsPlayer())
        {
            ZNetScene.instance.Destroy(gameObject);
        }
    }

    public void Jump(bool force = false)
    {
        if (IsOnGround() || force)
        {
            Vector3 jump = Vector3.up * m_jumpForce;
            m_seman.ModifyJump(Vector3.up * m_jumpForce, ref jump);
            m_currentVel += jump;
        }
    }

    public void AddRootMotion(ref Vector3 vel) => vel += m_rootMotion;
    public void Land() => m_flying = false;
    public void TakeOff() => m_flying = true;

    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) { }
    /// <summary>
    /// Empty here, while the game turns the character's look direction toward dir over the
    /// transition time.
    /// </summary>
    public void SetLookDir(Vector3 dir, float transitionTime = 0f) { }
    public virtual bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        transform.SetPositionAndRotation(pos, rot);
        return true;
    }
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
    public ItemDrop.ItemData m_unarmedWeapon = new ItemDrop.ItemData();
    [Serializable]
    public class ItemSet
    {
        public GameObject[] m_items = new GameObject[0];
    }

    public GameObject[] m_defaultItems = new GameObject[0];
    public GameObject[] m_randomWeapon = new GameObject[0];
    public ItemSet[] m_randomSets = new ItemSet[0];
    public float m_walkSpeed = 5f;
    public ZSyncAnimation m_zanim;
    protected bool m_inAttack;
    public Attack m_currentAttack;

    public override void Awake()
    {
        base.Awake();
        m_inventory = new Inventory("Inventory", null, 8, 4);
        m_zanim = GetComponent<ZSyncAnimation>();
    }

    public override void Start()
    {
        base.Start();
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner() && !m_nview.GetZDO().GetBool(ZDOVars.s_addedDefaultItems))
        {
            GiveDefaultItems();
            m_nview.GetZDO().Set(ZDOVars.s_addedDefaultItems, true);
        }
    }

    /// <summary>Puts a copy of each default item into the inventory and equips it.</summary>
    public void GiveDefaultItems()
    {
        foreach (GameObject prefab in m_defaultItems.Where(p => p != null))
        {
            ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = prefab;
            m_inventory.AddItem(item);
            EquipItem(item, false);
        }
    }

    /// <summary>The owner's step: the humanoid is in an attack while it has a current one.</summary>
    protected override void CustomFixedUpdate(float dt)
    {
        base.CustomFixedUpdate(dt);
        m_inAttack = m_currentAttack != null;
    }

    /// <summary>The attack animation's hit moment: the current attack strikes.</summary>
    public void OnAttackTrigger() => m_currentAttack?.OnAttackTrigger();

    public Inventory GetInventory() => m_inventory;
    public override bool InAttack() => m_inAttack;
    public ItemDrop.ItemData GetCurrentWeapon() => m_rightItem != null && m_rightItem.IsWeapon() ? m_rightItem : m_leftItem != null && m_leftItem.IsWeapon() ? m_leftItem : m_unarmedWeapon;
    public bool IsItemEquiped(ItemDrop.ItemData item) => item != null && item.m_equipped;
    public List<ItemDrop.ItemData> GetEquippedItems() => new[] { m_rightItem, m_leftItem, m_chestItem, m_legItem, m_helmetItem, m_shoulderItem, m_utilityItem, m_trinketItem }.Where(i => i != null).ToList();

    /// <summary>
    /// In this stub any item that is not a shield goes to the right hand, armor included, and the
    /// equip-effects flag is ignored. The game fills the slot that matches the item type, such as
    /// chest or helmet.
    /// </summary>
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
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        Attack attack = (secondaryAttack ? weapon.m_shared.m_secondaryAttack : weapon.m_shared.m_attack).Clone();
        if (!attack.Start(this, weapon))
        {
            return false;
        }
        m_currentAttack = attack;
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

    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    private bool m_debugFly;
    private bool m_noPlacementCost;
    private GameObject m_placementGhost;
    private PieceTable m_buildPieces;
    private Piece m_selectedPiece;
    private string _playerName = "";
    private long _playerId;
    public float m_maxCarryWeight = 300f;
    public Skills m_skills;
    private Vector3 _lookDir = Vector3.forward;
    private Vector3 m_queuedDodgeDir;
    public float m_queuedDodgeTimer;
    private bool m_inShelter;
    private bool m_intro;
    private bool m_ghostMode;
    private bool m_sleeping;
    private bool m_inBed;
    public bool m_teleporting;
    public float m_teleportTimer;
    public float m_teleportCooldown = 2f;
    private Vector3 m_teleportTargetPos;
    private Quaternion m_teleportTargetRot;
    private bool m_distantTeleport;
    public SoftReferenceableAssets.SoftReference<GameObject> m_valkyrie;

    public override void Awake()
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

    /// <summary>A dead player leaves a tombstone holding the inventory, then dies as any character does.</summary>
    public override void OnDeath()
    {
        if (IsDead())
        {
            return;
        }
        GameObject prefab = ZNetScene.instance?.GetPrefab("Player_tombstone");
        if (prefab != null && m_inventory.NrOfItems() > 0)
        {
            GameObject stone = Object.Instantiate(prefab, GetCenterPoint(), transform.rotation);
            stone.GetComponent<Container>().GetInventory().MoveAll(m_inventory);
            stone.GetComponent<TombStone>().Setup(GetPlayerName(), GetPlayerID());
        }
        base.OnDeath();
    }

    public void Dodge(Vector3 dodgeDir)
    {
        m_queuedDodgeDir = dodgeDir;
        m_queuedDodgeTimer = 0.5f;
    }

    public override bool IsTeleporting() => m_teleporting;
    public bool InGhostMode() => m_ghostMode;
    public bool IsSleeping() => m_sleeping;
    public bool InBed() => m_inBed;
    public bool IsRiding() => false;
    public bool IsEncumbered() => m_inventory.GetTotalWeight() > GetMaxCarryWeight();
    public bool IsTeleportable(bool ignoreItems = false) => ignoreItems || m_inventory.GetAllItems().All(i => i.m_shared.m_teleportable);
    public Vector3 GetHeadPoint() => m_head != null ? m_head.position : GetTopPoint();

    public void ApplyPushback(Vector3 dir, float pushForce) => m_currentVel += dir * (pushForce / 100f);

    public void ShowPickupMessage(ItemDrop.ItemData item, int amount) => Message(MessageHud.MessageType.TopLeft, "$msg_added " + item.m_shared.m_name, amount, item.GetIcon());

    /// <summary>Starts a teleport: the player lands once the timer has run and the destination area is ready.</summary>
    public override bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        if (IsTeleporting() || m_teleportCooldown < 2f)
        {
            return false;
        }
        m_teleporting = true;
        m_teleportTimer = 0f;
        m_teleportTargetPos = pos;
        m_teleportTargetRot = rot;
        m_distantTeleport = distantTeleport;
        return true;
    }

    private void UpdateTeleport(float dt)
    {
        if (!m_teleporting)
        {
            m_teleportCooldown += dt;
            return;
        }
        m_teleportCooldown = 0f;
        m_teleportTimer += dt;
        // A distant teleport moves the player after 2 s and waits there while the area loads.
        if (m_teleportTimer > (m_distantTeleport ? 2f : 0f))
        {
            transform.SetPositionAndRotation(m_teleportTargetPos, m_teleportTargetRot);
        }
        if (m_teleportTimer > (m_distantTeleport ? 8f : 0f) && ZNetScene.instance.IsAreaReady(m_teleportTargetPos))
        {
            m_teleporting = false;
        }
    }
    public bool InShelter() => m_inShelter;
    public bool InIntro() => m_intro;

    public void SetIntro(bool intro) => m_intro = intro;

    /// <summary>Shelter as the environment step sees it; the game shows it as the sheltered status.</summary>
    private void UpdateEnvStatusEffects(float dt)
    {
        bool sheltered = InShelter();
        int shelter = "Shelter".GetStableHashCode();
        if (sheltered && !m_seman.HaveStatusEffect(shelter))
        {
            m_seman.AddStatusEffect(shelter);
        }
        else if (!sheltered)
        {
            m_seman.RemoveStatusEffect(shelter);
        }
    }

    /// <summary>A player swimming past the world's edge is pulled under; one standing there is not.</summary>
    private void EdgeOfWorldKill(float dt)
    {
        if (!IsDead() && Utils.DistanceXZ(Vector3.zero, transform.position) > 10500f && IsSwimming())
        {
            SetHealth(0f);
        }
    }

    public bool PlacementCostDisabled => m_noPlacementCost;
    public void SetNoPlacementCost(bool value) => m_noPlacementCost = value;

    public bool ToggleDebugFly()
    {
        m_debugFly = !m_debugFly;
        return m_debugFly;
    }

    public override bool IsDebugFlying() => m_debugFly;
    public bool InDebugFlyMode() => m_debugFly;
    public float GetMaxCarryWeight() => m_maxCarryWeight;
    public Vector3 GetAimDir(Vector3 fromPoint) => _lookDir;
    public bool InPlaceMode() => m_buildPieces != null;
    public PieceTable GetBuildTool() => m_buildPieces;
    public Piece GetSelectedPiece() => m_selectedPiece;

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
        UpdateEnvStatusEffects(Time.deltaTime);
        EdgeOfWorldKill(Time.deltaTime);
        UpdateTeleport(Time.deltaTime);
    }

    private void UpdatePlacementGhost(bool flashGuardStone)
    {
        if (m_placementGhost != null)
        {
            // The ghost sits 2 units ahead of the player and faces the way the player does, while
            // the game raycasts from the camera to place it on the surface aimed at. On flat
            // ground the builder, 2 units away, stays outside the 1.5-unit blocking check.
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

    /// <summary>
    /// Writes only the inventory, then the custom data as a count followed by key-value pairs, in
    /// the order Load reads them back. The game's player save begins with a version number and also
    /// holds skills, known recipes and other progress.
    /// </summary>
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
}

public class BaseAI : MonoBehaviour
{
    public bool m_aggravatable;
    private bool m_alerted;
    private bool m_huntPlayer;
    private Vector3? m_moveTarget;
    protected Character m_character;
    protected ZNetView m_nview;
    private Character m_targetCreature;

    protected virtual void Awake()
    {
        m_character = GetComponent<Character>();
        m_nview = GetComponent<ZNetView>();
    }

    /// <summary>
    /// Only faction equality and taming decide here, while the game's check has further rules for
    /// some factions, such as bosses and player-spawned creatures.
    /// </summary>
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
    public Character GetTargetCreature() => m_targetCreature;
    public void SetTargetCreature(Character target) => m_targetCreature = target;
    public void Alert() => m_alerted = true;
    public void StopMoving() => m_moveTarget = null;

    /// <summary>Walks toward a point until within the distance; true once there.</summary>
    public bool MoveTo(float dt, Vector3 point, float dist, bool run)
    {
        // Slides the transform straight toward the point and keeps its height: at m_speed 10 and
        // dt 0.02 on flat ground, each call moves 0.2 units. There is no pathfinding or obstacle
        // check, unlike the game, which steers the character along a path.
        if (Utils.DistanceXZ(transform.position, point) <= dist)
        {
            StopMoving();
            return true;
        }
        m_moveTarget = point;
        float speed = run ? m_character.m_runSpeed : m_character.m_speed;
        Vector3 next = Vector3.MoveTowards(transform.position, point, speed * dt);
        transform.position = new Vector3(next.x, transform.position.y, next.z);
        return false;
    }
    public void SetHuntPlayer(bool hunt) => m_huntPlayer = hunt;

    private void FixedUpdate()
    {
        if (m_nview != null && m_nview.IsOwner())
        {
            UpdateAI(Time.fixedDeltaTime);
        }
    }

    public virtual bool UpdateAI(float dt) => m_nview != null && m_nview.IsValid();
}

public class MonsterAI : BaseAI
{
    public bool m_enableHuntPlayer;
    public bool m_attackPlayerObjects = true;
    public bool m_sleeping;
    public float m_wakeUpDelayMin;
    public float m_wakeUpDelayMax;
    public float m_minAttackInterval;
    public float m_chanceToLand = 1f;
    public string m_deathMessage = "";

    /// <summary>The monster's think step: it keeps its target while that lives.</summary>
    public override bool UpdateAI(float dt)
    {
        if (!base.UpdateAI(dt))
        {
            return false;
        }
        Character target = GetTargetCreature();
        if (target != null && target.IsDead())
        {
            SetTargetCreature(null);
        }
        return true;
    }
}

public class Projectile : MonoBehaviour, IProjectile
{
    public bool m_respawnItemOnHit;
    public GameObject m_spawnOnHit;
    public HitData.DamageTypes m_damage;
    public float m_gravity;
    public Vector3 m_vel;
    public bool m_didHit;
    public ItemDrop.ItemData m_weapon;
    public Character m_owner;
    public ZNetView m_nview;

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
        // Only moves the projectile. Nothing here looks for a collision, so OnHit runs only when
        // it is called, unlike the game, where the projectile's own fixed step finds its hits.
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
        if (m_spawnOnHit != null)
        {
            Object.Instantiate(m_spawnOnHit, hitPoint, Quaternion.identity).GetComponent<IProjectile>()?.Setup(m_owner, Vector3.zero, -1f, null, null, m_weapon);
        }
        Character target = collider == null ? null : collider.GetComponentInParent<Character>();
        if (target != null)
        {
            var hit = new HitData { m_damage = m_damage, m_point = hitPoint, m_dir = m_vel.normalized, m_ranged = true };
            hit.SetAttacker(m_owner);
            target.Damage(hit);
        }
    }
    public string GetTooltipString(int itemQuality) => "";
}

/// <summary>
/// A static holder of the biome enums in this stub, while the game's Heightmap is a terrain
/// component.
/// </summary>
public static class Heightmap
{
    [Flags]
    public enum Biome { None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512, All = 895 }
    [Flags]
    public enum BiomeArea { Edge = 1, Median = 2, Everything = 3 }
}

public class PlayerController : MonoBehaviour
{
    private Player m_character;

    private void Awake() => m_character = GetComponent<Player>();

    /// <summary>Whether the player's controls take input this frame.</summary>
    private bool TakeInput() => !Console.IsVisible() && !Menu.IsVisible() && !InventoryGui.IsVisible();
}
