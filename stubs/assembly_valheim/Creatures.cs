// Stand-in for the game's combat objects (assembly_valheim): Destructible, Aoe, Turret, Trap,
// SpawnAbility, Ragdoll, CharacterDrop and the Valkyrie. Animation, physics and visuals are left out.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

/// <summary>
/// Combat and creature pieces kept as plain MonoBehaviours. Damage reaches a Destructible through
/// its ZNetView RPC and lowers a health value kept in its ZDO. An Aoe hits the characters within
/// its radius once, on Start. A dying character's CharacterDrop rolls its drop list and spawns
/// those prefabs, and a Ragdoll holds such a list until its time to live ends. The Valkyrie moves
/// toward its descent start, its target or its fly-away point, holding the local player under it.
/// </summary>
public interface IProjectile
{
    void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo);
    string GetTooltipString(int itemQuality);
}

/// <summary>A breakable object: the owner takes damage off its health and destroys it at zero.</summary>
public class Destructible : MonoBehaviour, IDestructible
{
    public float m_health = 1f;
    public HitData.DamageModifiers m_damages;
    public int m_minToolTier;
    public float m_ttl;
    public GameObject m_spawnWhenDestroyed;
    public GameObject m_spawnWhenDamaged;
    public bool m_autoCreateFragments = true;
    public Action m_onDestroyed;
    public Action m_onDamaged;
    private ZNetView m_nview;
    private bool m_destroyed;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.GetZDO() != null)
        {
            m_nview.Register<HitData>("RPC_Damage", RPC_Damage);
        }
    }

    public void Damage(HitData hit)
    {
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.InvokeRPC("RPC_Damage", hit);
        }
    }

    public void RPC_Damage(long sender, HitData hit)
    {
        if (m_nview == null || !m_nview.IsOwner() || m_destroyed)
        {
            return;
        }
        // A breakable object also takes the tools' chop and pickaxe damage.
        float health = m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health) - hit.GetTotalDamage() - hit.m_damage.m_chop - hit.m_damage.m_pickaxe;
        m_nview.GetZDO().Set(ZDOVars.s_health, health);
        m_onDamaged?.Invoke();
        if (health <= 0f)
        {
            Destroy(hit);
        }
    }

    private void Destroy(HitData hit = null)
    {
        m_destroyed = true;
        m_onDestroyed?.Invoke();
        if (m_spawnWhenDestroyed != null)
        {
            Object.Instantiate(m_spawnWhenDestroyed, transform.position, transform.rotation);
        }
        ZNetScene.instance.Destroy(gameObject);
    }
}

/// <summary>An area attack: Setup takes its owner, Initiate hits the characters within its radius once.</summary>
public class Aoe : MonoBehaviour, IProjectile
{
    public HitData.DamageTypes m_damage;
    public HitData.DamageTypes m_damagePerLevel;
    public float m_radius = 4f;
    public bool m_useAttackSettings = true;
    public float m_damageSelf;
    public bool m_hitProps = true;
    public bool m_hitTerrain = true;
    public bool m_hitFriendly = true;
    public bool m_hitEnemy = true;
    public Character m_owner;
    public ZNetView m_nview;
    private bool m_initiated;

    private void Awake() => m_nview = GetComponentInParent<ZNetView>();

    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner;
        if (hitData != null)
        {
            m_damage = hitData.m_damage;
        }
    }

    public string GetTooltipString(int itemQuality) => "";

    private void Start() => Initiate();

    public void Initiate()
    {
        if (m_initiated || !enabled)
        {
            return;
        }
        m_initiated = true;
        // Targets come from the character list by distance, so only characters are hit here, while
        // the game's Aoe gathers colliders with a physics overlap and can also hit props and
        // terrain.
        foreach (Character character in Character.GetAllCharacters().Where(c => Vector3.Distance(c.transform.position, transform.position) <= m_radius))
        {
            if (character.m_collider != null)
            {
                OnHit(character.m_collider, character.transform.position);
            }
        }
    }

    private bool OnHit(Collider collider, Vector3 hitPoint)
    {
        Character target = collider.GetComponentInParent<Character>();
        if (target == null || target == m_owner && !m_hitFriendly)
        {
            return false;
        }
        bool enemy = m_owner == null || BaseAI.IsEnemy(m_owner, target);
        if (enemy ? !m_hitEnemy : !m_hitFriendly)
        {
            return false;
        }
        var hit = new HitData { m_damage = m_damage, m_point = hitPoint, m_dir = (hitPoint - transform.position).normalized };
        hit.SetAttacker(m_owner);
        target.Damage(hit);
        return true;
    }
}

public class Turret : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "$piece_turret";
    public bool m_targetPlayers;
    public bool m_targetEnemies = true;
    public bool m_targetTamed = true;
    public int m_maxAmmo = 40;
    public bool m_returnAmmoOnDestroy = true;
    public GameObject m_projectile;
    private GameObject m_lastProjectile;

    public string GetHoverText() => Localization.instance.Localize(m_name);
    public string GetHoverName() => m_name;
    /// <summary>
    /// Both return false here, so no ammo can be loaded into this turret, which the game's turret
    /// allows.
    /// </summary>
    public bool Interact(Humanoid character, bool hold, bool alt) => false;
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    private void ShootProjectile()
    {
        if (m_projectile != null)
        {
            m_lastProjectile = Object.Instantiate(m_projectile, transform.position, transform.rotation);
        }
    }
}

public class Trap : MonoBehaviour
{
    public bool m_startsArmed;
    public bool m_triggeredByPlayers;
    public bool m_triggeredByEnemies = true;
    private bool m_triggered;

    private void OnTriggerEnter(Collider collider) => m_triggered = true;
}

public class SpawnAbility : MonoBehaviour, IProjectile
{
    public float m_getSolidHeightMargin = 1000f;
    private Character m_owner;

    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo) => m_owner = owner;
    public string GetTooltipString(int itemQuality) => "";
}

/// <summary>A dead creature's body: it holds the creature's drops and spills them when it goes.</summary>
public class Ragdoll : MonoBehaviour
{
    public float m_ttl = 8f;
    public bool m_dropItems = true;
    private List<KeyValuePair<GameObject, int>> m_drops;
    private float m_spawned;

    private void Awake() => m_spawned = Time.time;

    public void Setup(Vector3 velocity, float hue, float saturation, float value, CharacterDrop characterDrop)
    {
        if (characterDrop != null && m_dropItems)
        {
            m_drops = characterDrop.GenerateDropList();
        }
    }

    private void Update()
    {
        if (Time.time - m_spawned < m_ttl)
        {
            return;
        }
        if (m_drops != null)
        {
            CharacterDrop.DropItems(m_drops, transform.position + Vector3.up * 0.75f, 0.5f);
            m_drops = null;
        }
        ZNetScene.instance.Destroy(gameObject);
    }
}

/// <summary>What a creature drops when it dies: each entry by chance, with an amount in its range.</summary>
public class CharacterDrop : MonoBehaviour
{
    [Serializable]
    public class Drop
    {
        public GameObject m_prefab;
        public int m_amountMin = 1;
        public int m_amountMax = 1;
        public float m_chance = 1f;
    }

    public List<Drop> m_drops = new List<Drop>();
    public bool m_dropsEnabled = true;
    private Character m_character;

    private void Start()
    {
        m_character = GetComponent<Character>();
        if (m_character != null)
        {
            m_character.m_onDeath += OnDeath;
        }
    }

    public void OnDeath()
    {
        if (m_dropsEnabled)
        {
            DropItems(GenerateDropList(), m_character.GetCenterPoint(), 0.5f);
        }
    }

    public List<KeyValuePair<GameObject, int>> GenerateDropList() =>
        m_drops.Where(d => d.m_prefab != null && UnityEngine.Random.value <= d.m_chance)
            .Select(d => new KeyValuePair<GameObject, int>(d.m_prefab, UnityEngine.Random.Range(d.m_amountMin, d.m_amountMax + 1)))
            .Where(d => d.Value > 0).ToList();

    public static void DropItems(List<KeyValuePair<GameObject, int>> drops, Vector3 centerPos, float dropArea)
    {
        foreach (KeyValuePair<GameObject, int> drop in drops)
        {
            for (int i = 0; i < drop.Value; i++)
            {
                Object.Instantiate(drop.Key, centerPos + UnityEngine.Random.insideUnitSphere * dropArea, Quaternion.identity);
            }
        }
    }
}

/// <summary>The Valkyrie that carries a player: it flies to its descent point, then its target, and lets go there.</summary>
public class Valkyrie : MonoBehaviour
{
    public static Valkyrie m_instance;
    public float m_speed = 10f;
    public float m_dropHeight = 10f;
    public bool m_descent;
    public bool m_droppedPlayer;
    public Vector3 m_targetPoint;
    public Vector3 m_descentStart;
    public Vector3 m_flyAwayPoint;
    public Transform m_attachPoint;
    public ZNetView m_nview;
    public Animator m_animator;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_animator = GetComponentInChildren<Animator>();
        m_instance = this;
    }

    private void FixedUpdate() => UpdateValkyrie(Time.fixedDeltaTime);

    private void UpdateValkyrie(float dt)
    {
        Vector3 goal = m_droppedPlayer ? m_flyAwayPoint : m_descent ? m_targetPoint : m_descentStart;
        transform.position = Vector3.MoveTowards(transform.position, goal, m_speed * dt);
        if (!m_droppedPlayer)
        {
            SyncPlayer(false);
        }
    }

    /// <summary>Holds the local player under the Valkyrie.</summary>
    public void SyncPlayer(bool doNetworkSync)
    {
        Player player = Player.m_localPlayer;
        if (player != null)
        {
            player.transform.position = m_attachPoint != null ? m_attachPoint.position : transform.position + Vector3.down;
        }
    }

    /// <summary>Lets the local player go, which ends their intro.</summary>
    public void DropPlayer(bool destroy = false)
    {
        m_droppedPlayer = true;
        Player.m_localPlayer?.SetIntro(false);
        if (destroy)
        {
            ZNetScene.instance.Destroy(gameObject);
        }
    }
}

/// <summary>Removes its object once its time to live has run out.</summary>
public class TimedDestruction : MonoBehaviour
{
    public float m_timeout = 1f;
    private float m_spawned;

    private void Awake() => m_spawned = Time.time;

    private void Update()
    {
        if (Time.time - m_spawned < m_timeout)
        {
            return;
        }
        ZNetView view = GetComponent<ZNetView>();
        if (view == null || !view.IsValid())
        {
            Object.Destroy(gameObject);
        }
        else if (view.IsOwner())
        {
            ZNetScene.instance.Destroy(gameObject);
        }
    }
}

// Timed deaths, taming and eggs: creature behaviours the plugins only strip from their clones.
public class CharacterTimedDestruction : MonoBehaviour { }
public class Tameable : MonoBehaviour { }
public class EggHatch : MonoBehaviour { }
public class EggGrow : MonoBehaviour { }
