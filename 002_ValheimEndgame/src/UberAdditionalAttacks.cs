/*
 * Adds extra boss abilities on top of the game's own AI, choosing a routine by which boss
 * component sits on the same object. Every peer redraws the Moder fire look from a flag stored in
 * the boss's ZDO. Only the ZDO owner runs abilities, while the encounter is active. It polls twice
 * a second and skips polls while a coroutine holds the busy flag or the boss is mid-attack.
 * Ability cooldowns are kept in the ZDO as absolute times. OnDisable puts back the speeds, attack
 * interval, damage modifiers and colours saved in Awake or while burning.
 */
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ValheimEndgame;

internal sealed class UberAdditionalAttacks : MonoBehaviour
{
    /// <summary>
    /// ZDO bool that latches Moder into fire mode; the Harmony patches below read it on any peer to
    /// turn frost damage into fire.
    /// </summary>
    internal const string FireKey = "VE_ModerFire";
    private Humanoid boss;
    private ZNetView view;
    private MonsterAI ai;
    private readonly List<GameObject> flames = [];
    /// <summary>
    /// Each renderer's property block as it was before the fire tint, so ClearFlames can put it
    /// back.
    /// </summary>
    private readonly Dictionary<Renderer, MaterialPropertyBlock> originalColours = [];
    private float walkSpeed;
    private float runSpeed;
    private float attackInterval;
    /// <summary>
    /// Seconds left until the next ability poll; Update counts it down and resets it to 0.5.
    /// </summary>
    private float checkIn;
    /// <summary>
    /// Set while an ability coroutine runs so Update starts nothing else; each coroutine clears it
    /// in a finally block, so it also clears when the coroutine stops early.
    /// </summary>
    private bool busy;
    private bool showingFire;
    private EndgameRoom eikthyrRoom;
    private HitData.DamageModifiers originalModifiers;

    private void Awake()
    {
        // Base speeds, attack interval and damage modifiers are saved once here.
        // UpdateEikthyrSpeed scales from these saved values each frame, so the multiplier never
        // compounds.
        boss = GetComponent<Humanoid>(); view = GetComponent<ZNetView>(); ai = GetComponent<MonsterAI>();
        walkSpeed = boss.m_walkSpeed; runSpeed = boss.m_runSpeed; attackInterval = ai.m_minAttackInterval;
        originalModifiers = boss.m_damageModifiers;
    }

    private void Update()
    {
        if (!view.IsValid()) return;
        // Runs before the owner check so that every client sees the fire state from the shared
        // ZDO, not just the owner.
        if (GetComponent<UberModer>() != null) UpdateFirePresentation();
        if (!view.IsOwner() || boss.IsDead() || !UberBossRegistry.EncounterActive(view.GetZDO())) return;
        if (GetComponent<UberEikthyr>() != null) UpdateEikthyrSpeed();
        checkIn -= Time.deltaTime;
        if (checkIn > 0f || busy || boss.InAttack()) return;
        checkIn = 0.5f;
        Player target = UberAbility.Target(boss, transform.position);
        if (target == null) return;
        // Only the first matching boss component in this chain gets an ability routine.
        if (GetComponent<UberEikthyr>() != null) Eikthyr();
        else if (GetComponent<UberElder>() != null) Elder(target);
        else if (GetComponent<UberBonemass>() != null && Ready("Rocks", 22f)) StartCoroutine(RockWave(target.transform.position));
        else if (GetComponent<UberModer>() != null) Moder(target);
        else if (GetComponent<UberYagluth>() != null) Yagluth(target);
    }

    /// <summary>
    /// Coroutines check this after each wait, so an ability stops if ownership moves, the boss dies
    /// or the encounter ends.
    /// </summary>
    private bool Active => view != null && view.IsValid() && view.IsOwner() && !boss.IsDead() && UberBossRegistry.EncounterActive(view.GetZDO());

    /// <summary>
    /// Returns true at most once per cooldown. The first call only stores now + 5 s and returns
    /// false, so a fresh boss waits 5 s before any ability. With a 22 s cooldown, a call at 30 s
    /// stores 52 s and nothing fires again before then.
    /// </summary>
    private bool Ready(string name, float cooldown)
    {
        string key = "VE_Ability_" + name;
        ZDO zdo = view.GetZDO(); long nextTime = zdo.GetLong(key, 0);
        if (nextTime == 0) { zdo.Set(key, UberAbility.After(5f)); return false; }
        if (UberAbility.Now < nextTime) return false; zdo.Set(key, UberAbility.After(cooldown)); return true;
    }

    /// <summary>
    /// Counts loaded objects owned by this boss whose name starts with the prefab name followed by
    /// "("; this count is what the summon limits check.
    /// </summary>
    private int Count(string prefab)
    {
        int count = 0;
        foreach (UberBossOwnedObject owned in UberBossOwnedObject.Loaded)
            if (owned != null && owned.BossId == view.GetZDO().m_uid && owned.name.StartsWith(prefab + "(", System.StringComparison.Ordinal)) count++;
        return count;
    }

    private void Summon(string prefab, int count, int limit, float life = 60f, float height = 0f)
    {
        // Caps the spawn count by what the limit still allows; with limit 2 and one alive, at most
        // one more spawns. A zero or negative result skips the loop.
        count = Mathf.Min(count, limit - Count(prefab));
        for (int i = 0; i < count; i++)
        {
            // Points lie on a 6 m ring around the boss; a point without floor is skipped, not
            // retried, so fewer than count may appear.
            Vector2 offset = Random.insideUnitCircle.normalized * 6f;
            Vector3 point = transform.position + new Vector3(offset.x, 0f, offset.y);
            if (!UberAbility.Floor(boss, point, out Vector3 spawn)) continue;
            Character spawned = UberAbility.Spawn(prefab, boss, spawn + Vector3.up * (height + 0.3f), life).GetComponent<Character>();
            // Flying summons are raised by height and told to take off.
            if (height > 0f) spawned.TakeOff();
        }
    }

    private void SummonAtMarkers(string prefab, bool heldyr, int offset, int count, int limit, float life)
    {
        // The room is cached and searched again only when the boss is outside the cached room's
        // bounds.
        if (eikthyrRoom == null || !eikthyrRoom.BoundsAt(eikthyrRoom.transform.position).Contains(transform.position))
        {
            eikthyrRoom = null;
            foreach (EndgameRoom room in UnityEngine.Object.FindObjectsByType<EndgameRoom>(FindObjectsSortMode.None))
                if (room.RoomId == "uber_eikthyr_grove" && room.BoundsAt(room.transform.position).Contains(transform.position)) { eikthyrRoom = room; break; }
        }
        if (eikthyrRoom == null) return;
        // Marker indices run from offset up to offset + count. Remaining also stops spawning once
        // this boss's live total reaches the limit.
        Transform[] markers = heldyr ? eikthyrRoom.HeldyrSpawns : eikthyrRoom.LightningAnimalSpawns; int remaining = Mathf.Min(count, limit - Count(prefab));
        for (int i = offset; i < markers.Length && i < offset + count && remaining > 0; i++)
        {
            if (markers[i] == null || !UberAbility.Floor(boss, markers[i].position, out Vector3 point)) continue;
            UberAbility.Spawn(prefab, boss, point + Vector3.up * 0.3f, life); remaining--;
        }
    }

    private void Eikthyr()
    {
        // Abilities unlock as health falls: Heldyr at 60%, lightning runners at 80%, storm clouds
        // at 50% or below.
        float health = boss.GetHealthPercentage();
        if (health <= 0.6f && Ready("Heldyr", 65f)) SummonAtMarkers("VE_Eikthyr_Heldyr", true, 0, 2, 3, 60f);
        if (health <= 0.8f && Ready("Runners", 30f)) SummonAtMarkers("VE_Eikthyr_LightningNeck", false, 0, 2, 4, 35f);
        if (health > 0.5f || !Ready("Storm", 30f)) return;
        // Each eligible player standing over floor gets a storm cloud 10 m above that spot. It
        // lasts 30 s, and its first strike time is set 2 s ahead in the cloud's ZDO.
        foreach (Player target in Player.GetAllPlayers())
            if (UberBossRegistry.Eligible(boss, target) && UberAbility.Floor(boss, target.transform.position, out Vector3 origin))
                for (int i = 0; i < 1; i++)
                {
                    float angle = (i - 1) * Mathf.PI * 2f / Mathf.Max(1, 0);
                    Vector3 wanted = origin + (i == 0 ? Vector3.zero : new Vector3(Mathf.Sin(angle), 0f, Mathf.Cos(angle)) * 4f);
                    if (!UberAbility.Floor(boss, wanted, out Vector3 spawn)) spawn = origin;
                    GameObject cloud = UberAbility.Spawn("VE_Eikthyr_StormCloud", boss, spawn + Vector3.up * 10f, 30f);
                    cloud.GetComponent<ZNetView>().GetZDO().Set("VE_NextStrike", UberAbility.After(2f));
                }
    }

    private void UpdateEikthyrSpeed()
    {
        // Speed rises linearly as health drops. At 40% health, enrage is 0.6 and the multiplier is
        // 1.9. Walk and run speed become 1.9 times the base, and the minimum attack interval
        // becomes base / 1.9.
        float enrage = 1f - Mathf.Clamp01(boss.GetHealthPercentage()), multiplier = Mathf.Lerp(1f, 2.5f, enrage);
        boss.m_walkSpeed = walkSpeed * multiplier; boss.m_runSpeed = runSpeed * multiplier;
        ai.m_minAttackInterval = attackInterval / multiplier;
        // Weapons still cooling down get their last attack time pushed back by an extra deltaTime
        // × enrage × 1.5. At enrage 0.6 the cooldown runs 1.9 times as fast.
        foreach (ItemDrop.ItemData weapon in boss.GetInventory().GetAllItems())
            if (weapon.m_lastAttackTime > 0f && Time.time - weapon.m_lastAttackTime < weapon.m_shared.m_aiAttackInterval)
                weapon.m_lastAttackTime -= Time.deltaTime * enrage * 1.5f;
    }

    private void Elder(Player target)
    {
        // When a player is within 8 m, Elder teleports 12 m straight away from them. It moves only
        // if floor is found there and a capsule the size of the boss fits without touching
        // FloorMask colliders.
        if (Vector3.Distance(transform.position, target.transform.position) < 8f && Ready("Teleport", 45f))
        {
            // When the two positions coincide, the boss's facing is used instead so normalising
            // never gets a zero vector.
            Vector3 away = transform.position - target.transform.position; away.y = 0f; if (away.sqrMagnitude < .01f) away = transform.forward;
            Vector3 wanted = transform.position + away.normalized * 12f;
            if (UberAbility.Floor(boss, wanted, out Vector3 point) &&
                !Physics.CheckCapsule(point + Vector3.up * (boss.GetRadius() + 0.2f),
                    point + Vector3.up * Mathf.Max(boss.GetRadius() + 0.2f, boss.GetHeight() - boss.GetRadius()), boss.GetRadius(), UberAbility.FloorMask, QueryTriggerInteraction.Ignore))
            {
                UberAbility.Visual("vfx_ghost_death", transform.position);
                // The rigidbody and transform are both moved and the velocity zeroed so physics
                // does not pull the boss back or carry old motion.
                boss.m_body.position = point + Vector3.up * 0.2f; transform.position = boss.m_body.position; boss.m_body.linearVelocity = Vector3.zero;
                UberAbility.Visual("vfx_ghost_death", transform.position);
            }
        }
        if (Ready("Topple", 25f)) Topple(target.transform.position);
        // Eating a tree is preferred while Elder is below 95% health; otherwise it throws a log
        // when that cooldown allows.
        if (boss.GetHealthPercentage() < 0.95f && Ready("EatTree", 40f)) StartCoroutine(UseLog(true, target));
        else if (Ready("ThrowLog", 25f)) StartCoroutine(UseLog(false, target));
    }

    /// <summary>
    /// A HashSet is used because one object can own several colliders in the sphere. Inside an
    /// encounter, only components within one of the owner's active rooms are kept.
    /// </summary>
    private List<T> Nearby<T>(Vector3 point, float radius) where T : Component
    {
        HashSet<T> found = [];
        foreach (Collider collider in Physics.OverlapSphere(point, radius, UberAbility.FloorMask, QueryTriggerInteraction.Ignore))
        {
            T component = collider.GetComponentInParent<T>(); if (component == null) continue; ZDO zdo = view.GetZDO();
            if (zdo.GetString("VE_Encounter", "").Length > 0 && EncounterIdentity.LoadedOwner(zdo)?.ContainsActiveRoom(component.transform.position) != true) continue;
            found.Add(component);
        }
        return new List<T>(found);
    }

    /// <summary>
    /// At most three trees within 10 m of the point are felled, each falling towards it. Trees that
    /// are invalid or not owned still use up one of the three.
    /// </summary>
    private void Topple(Vector3 towards)
    {
        int count = 0;
        foreach (TreeBase tree in Nearby<TreeBase>(towards, 10f))
        {
            if (count++ >= 3) return; ZNetView netView = tree.GetComponent<ZNetView>(); if (!netView.IsValid()) continue;
            netView.ClaimOwnership(); if (!netView.IsOwner()) continue;
            tree.m_destroyedEffect.Create(tree.transform.position, tree.transform.rotation);
            tree.SpawnLog((towards - tree.transform.position).normalized); ZNetScene.instance.Destroy(tree.gameObject);
        }
    }

    private IEnumerator UseLog(bool heal, Player target)
    {
        const float searchRadius = 30f, pullTimeout = 5f, pullSpeed = 12f, arrivalDistance = 2f, liftHeight = 4f;
        const float healFraction = 0.01f, flightTime = 1.2f, upwardSpeed = 5.9f;
        List<TreeLog> logs = Nearby<TreeLog>(transform.position, searchRadius);
        // Healing with no log nearby fells trees around the boss first. It then waits 0.2 s for
        // their logs to appear before searching again.
        if (logs.Count == 0 && heal) { Topple(transform.position); yield return new WaitForSeconds(0.2f); if (!Active) yield break; logs = Nearby<TreeLog>(transform.position, searchRadius); }
        if (logs.Count == 0) yield break;
        TreeLog log = logs[0];
        ZNetView logView = log.GetComponent<ZNetView>();
        Rigidbody body = log.GetComponent<Rigidbody>();
        if (body == null) yield break;
        // The log must be owned here before its rigidbody is driven; otherwise the ability is
        // dropped.
        if (!logView.IsValid()) yield break; logView.ClaimOwnership(); if (!logView.IsOwner()) yield break;
        busy = true; bool gravity = body.useGravity;
        ZSyncTransform sync = log.GetComponent<ZSyncTransform>(); bool syncGravity = sync != null && sync.m_useGravity;
        try
        {
            // Gravity is turned off on both the rigidbody and its transform sync while the log is
            // pulled. The finally block restores the saved values.
            body.isKinematic = false; body.useGravity = false; if (sync != null) sync.m_useGravity = false;
            float until = Time.time + pullTimeout;
            while (Active && log != null && logView.IsValid() && logView.IsOwner() && Time.time < until)
            {
                // Healing pulls the log to the boss's centre; throwing pulls it to 4 m above it.
                // Within 2 m of that point the log counts as arrived.
                Vector3 desired = boss.GetCenterPoint() + (heal ? Vector3.zero : Vector3.up * liftHeight) - body.position;
                if (desired.magnitude < arrivalDistance)
                {
                    if (heal)
                    {
                        // Each log eaten heals 1% of max health and is destroyed.
                        boss.Heal(boss.GetMaxHealth() * healFraction, true);
                        UberAbility.Visual("vfx_Potion_health_medium", boss.GetCenterPoint());
                        ZNetScene.instance.Destroy(log.gameObject);
                    }
                    else if (target != null && UberBossRegistry.Eligible(boss, target))
                    {
                        body.useGravity = true;
                        // Horizontal speed crosses the gap in 1.2 s. The 5.9 upward speed is about
                        // half of 9.81 × 1.2, so under Unity's default gravity the log drops back
                        // to its launch height as it reaches the target's position at throw time.
                        body.linearVelocity = (target.transform.position - body.position) / flightTime + Vector3.up * upwardSpeed;
                    }
                    yield break;
                }
                // The log moves at 12 m/s each physics step, for up to 5 s, before giving up.
                body.linearVelocity = desired.normalized * pullSpeed;
                yield return new WaitForFixedUpdate();
            }
        }
        finally
        {
            if (sync != null) sync.m_useGravity = syncGravity;
            if (body != null && logView != null && logView.IsValid() && logView.IsOwner()) body.useGravity = gravity;
            busy = false;
        }
    }

    /// <summary>
    /// Aim is fixed when the wave starts. Rocks rise at 4, 7 … 28 m along the flat direction, nine
    /// in all, 0.25 s apart, and each spot is hit in a 3 m radius.
    /// </summary>
    private IEnumerator RockWave(Vector3 target)
    {
        busy = true;
        Vector3 origin = transform.position, direction = target - origin;
        direction.y = 0f; direction.Normalize();
        try
        {
            UberAbility.Visual("vfx_gdking_stomp", origin);
            for (int step = 4; step <= 28; step += 3)
            {
                yield return new WaitForSeconds(0.25f);
                if (!Active) yield break;
                if (!UberAbility.Floor(boss, origin + direction * step, out Vector3 point)) continue;
                SpawnRock(point, 8f, 3f);
                UberAbility.Hit(boss, point, 3f, 0f, 150f, 0f);
            }
        }
        finally { busy = false; }
    }

    /// <summary>
    /// The rock spawns rise metres below its end point. Its end point, rise and start time are
    /// stored in its ZDO.
    /// </summary>
    private GameObject SpawnRock(Vector3 end, float life, float rise)
    {
        GameObject rock = UberAbility.Spawn("VE_Uber_RisingRock", boss, end - Vector3.up * rise, life);
        ZDO zdo = rock.GetComponent<ZNetView>().GetZDO();
        zdo.Set("VE_RockEnd", end); zdo.Set("VE_RockRise", rise); zdo.Set("VE_RockStarted", UberAbility.Now);
        return rock;
    }

    private void Moder(Player target)
    {
        // Two flying wyverns appear 8 m up below 50% health, never more than two at once.
        if (boss.GetHealthPercentage() <= 0.5f && Ready("Wyverns", 70f)) Summon("VE_Moder_Wyvern", 2, 2, 60f, 8f);
        // Below 30% health, fire mode is latched once in the ZDO; nothing here clears it.
        if (boss.GetHealthPercentage() <= 0.3f && !view.GetZDO().GetBool(FireKey))
        {
            view.GetZDO().Set(FireKey, true); UberAbility.Visual("fx_sledge_demolisher_hit", boss.GetCenterPoint());
        }
        if (view.GetZDO().GetBool(FireKey) && Ready("FireTrail", 10f)) StartCoroutine(FireTrail(target.transform.position));
    }

    /// <summary>
    /// Ground fires land at 20%, 40% … 100% of the way to where the target stood, 0.3 s apart, each
    /// lasting 12 s. No new fire is spawned while 20 are loaded.
    /// </summary>
    private IEnumerator FireTrail(Vector3 target)
    {
        busy = true;
        try
        {
            Vector3 origin = transform.position;
            for (int i = 1; i <= 5; i++)
            {
                if (!Active) yield break;
                Vector3 point = Vector3.Lerp(origin, target, i / 5f);
                if (UberAbility.Floor(boss, point, out Vector3 groundPoint) && Count("VE_Moder_GroundFire") < 20)
                    UberAbility.Spawn("VE_Moder_GroundFire", boss, groundPoint, 12f);
                yield return new WaitForSeconds(.3f);
            }
        }
        finally { busy = false; }
    }

    /// <summary>
    /// Before damage is applied, a fire-mode Moder's frost damage moves into fire: 40 frost and 10
    /// fire become 50 fire and 0 frost.
    /// </summary>
    [HarmonyPatch(typeof(Character), "RPC_Damage"), HarmonyPrefix]
    private static void FireDamage(HitData hit)
    {
        Character attacker = hit.GetAttacker();
        if (attacker == null || attacker.GetComponent<UberModer>() == null || !attacker.m_nview.IsValid() || !attacker.m_nview.GetZDO().GetBool(FireKey)) return;
        hit.m_damage.m_fire += hit.m_damage.m_frost; hit.m_damage.m_frost = 0f;
    }

    /// <summary>
    /// Projectiles fired in fire mode get the same frost-to-fire change and leave ground fire where
    /// they hit. The burning effect is local, so it is skipped on a dedicated server.
    /// </summary>
    [HarmonyPatch(typeof(Projectile), "Setup"), HarmonyPostfix]
    private static void FireProjectile(Projectile __instance, Character owner)
    {
        if (owner == null || owner.GetComponent<UberModer>() == null || !owner.m_nview.IsValid() || !owner.m_nview.GetZDO().GetBool(FireKey)) return;
        __instance.m_damage.m_fire += __instance.m_damage.m_frost; __instance.m_damage.m_frost = 0f;
        __instance.m_spawnOnHit = Jotunn.Managers.PrefabManager.Instance.GetPrefab("VE_Moder_GroundFire");
        if (!ZNet.instance.IsDedicated()) UberBossAssets.LocalVisual("vfx_Burning", __instance.transform, __instance.transform.position, Quaternion.identity);
    }

    private void UpdateFirePresentation()
    {
        // Acts only when the state changes. Modifiers are reset from the saved copy first, so
        // repeated switches never stack.
        bool active = view.GetZDO().GetBool(FireKey) && !boss.IsDead();
        if (active == showingFire) return;
        showingFire = active; boss.m_damageModifiers = originalModifiers;
        if (active)
        {
            boss.m_damageModifiers.m_fire = HitData.DamageModifier.Immune;
            boss.m_damageModifiers.m_frost = HitData.DamageModifier.Normal;
            if (!ZNet.instance.IsDedicated())
            {
                // The current block is copied before tinting so ClearFlames can restore it
                // exactly.
                foreach (SkinnedMeshRenderer renderer in GetComponentsInChildren<SkinnedMeshRenderer>(true))
                {
                    MaterialPropertyBlock original = new MaterialPropertyBlock();
                    renderer.GetPropertyBlock(original); originalColours[renderer] = original;
                    MaterialPropertyBlock block = new MaterialPropertyBlock();
                    renderer.GetPropertyBlock(block);
                    block.SetColor("_Colour", new Color(3f, .45f, .05f)); block.SetColor("_Color", new Color(1f, .35f, .1f));
                    block.SetColor("_EmissionColor", new Color(1f, .2f, 0f)); renderer.SetPropertyBlock(block);
                }
                GameObject fire = UberBossAssets.LocalVisual("vfx_Burning", transform, boss.GetCenterPoint(), Quaternion.identity);
                if (fire != null) { fire.transform.localScale = Vector3.one * 3f; flames.Add(fire); }
            }
        }
        else ClearFlames();
    }

    /// <summary>
    /// Eruption takes priority; when it fires, the platform waits for a later poll.
    /// </summary>
    private void Yagluth(Player target)
    {
        if (Ready("Eruption", 18f)) { StartCoroutine(Eruption(target.transform.position)); return; }
        if (Ready("Platform", 75f)) StartCoroutine(Platform());
    }

    /// <summary>
    /// The stomp effect gives 1.2 s of warning before a 5 m strike at the position captured at cast
    /// time.
    /// </summary>
    private IEnumerator Eruption(Vector3 target)
    {
        busy = true;
        try
        {
            UberAbility.Visual("vfx_gdking_stomp", target); yield return new WaitForSeconds(1.2f);
            if (!Active) yield break;
            UberAbility.Visual("VE_fx_LightningStrike", target); UberAbility.Hit(boss, target, 5f, 800f, 0f, 0f);
        }
        finally { busy = false; }
    }

    /// <summary>
    /// Builds a rock pillar under the boss plus eight steps spiralling inward. Step i sits at angle
    /// i × 45°, radius 8 − 0.6i and height 0.6 + 0.55i; step 7 is at 3.8 m out and 4.45 m up. The
    /// boss is then lifted 5 m over 1.5 s.
    /// </summary>
    private IEnumerator Platform()
    {
        busy = true; Vector3 origin = transform.position;
        try
        {
            SpawnRock(origin + Vector3.up * (5f - UberAdditionalAssets.RockTop), 25f, 5f);
            for (int i = 0; i < 8; i++)
            {
                float angle = i * 45f * Mathf.Deg2Rad; Vector3 wanted = new Vector3(Mathf.Sin(angle), 0f, Mathf.Cos(angle)) * (8f - i * .6f);
                if (UberAbility.Floor(boss, origin + wanted, out Vector3 point)) SpawnRock(point + Vector3.up * (.6f + i * .55f - UberAdditionalAssets.RockTop), 25f, 3f);
            }
            float elapsed = 0f;
            while (Active && elapsed < 1.5f)
            {
                // Position is set directly every frame and velocity zeroed, so gravity and old
                // motion do not fight the lift.
                elapsed += Time.deltaTime; boss.m_body.position = origin + Vector3.up * (5f * Mathf.Clamp01(elapsed / 1.5f)); transform.position = boss.m_body.position; boss.m_body.linearVelocity = Vector3.zero; yield return null;
            }
        }
        finally { busy = false; }
    }

    private void ClearFlames()
    {
        // Destroys the local fire effects and puts back each renderer's saved property block.
        foreach (GameObject flame in flames) if (flame != null) Destroy(flame); flames.Clear();
        foreach (KeyValuePair<Renderer, MaterialPropertyBlock> pair in originalColours) if (pair.Key != null) pair.Key.SetPropertyBlock(pair.Value); originalColours.Clear();
    }

    private void OnDisable()
    {
        // Stopping coroutines runs their finally blocks, so busy and the log's gravity settings
        // are restored before the base stats below are reapplied.
        StopAllCoroutines(); ClearFlames();
        if (boss != null) { boss.m_walkSpeed = walkSpeed; boss.m_runSpeed = runSpeed; boss.m_damageModifiers = originalModifiers; }
        if (ai != null) ai.m_minAttackInterval = attackInterval;
    }
}
