/*
 * Runs the seeker queen encounter. On the owner it counts the living legion tied to this boss once
 * a second and stores a shield flag in the ZDO. Below a health fraction it scatters acid pools on
 * a timer, and at each health threshold it spawns one wave of vampiric ticks, tracked by a ZDO bit
 * mask. Harmony hooks cut damage while the flag is set, place a hive nest where a burrow began,
 * spawn ticks on the call attack, and give slaps a random animation speed. Every client with
 * graphics draws the purple shield from the shared flag.
 */
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace ValheimEndgame
{
    internal sealed class UberQueen : MonoBehaviour
    {
        private const string BracketsKey = "VE_QueenTickBrackets";
        private const string CallWeapon = "SeekerQueen_Call";
        internal const string LegionShieldKey = "VE_LegionShield";
        private const string ShieldPrefab = "vfx_GoblinShield";
        private static readonly Color LegionColor = new Color(0.65f, 0.2f, 0.95f);
        private static readonly int ColorProperty = Shader.PropertyToID("_Color");
        private static readonly int Floor = LayerMask.GetMask(
            "Default", "static_solid", "Default_small", "piece", "terrain");
        private static readonly QueenSettings Defaults = new QueenSettings();
        private const string TeleportWeapon = "SeekerQueen_Teleport";
        private const string SlapWeapon = "SeekerQueen_Slap";
        private const string TickSpawnEffect = "fx_seeker_spawn";
        private Character character;
        private ZNetView view;
        /// <summary>
        /// Time.time of the next allowed scatter; it is kept per client, not in the ZDO.
        /// </summary>
        private float nextScatter;
        /// <summary>
        /// Position recorded by the prefix just before an attack trigger and read by the postfix to
        /// see whether the queen moved.
        /// </summary>
        private Vector3 burrowFrom;
        /// <summary>
        /// Set only when a slap changed the animation speed, so RestoreTempo resets the speed after
        /// those attacks alone.
        /// </summary>
        private bool tempoApplied;
        private GameObject shield;
        /// <summary>
        /// Limits the legion count to once per second of Time.time.
        /// </summary>
        private float nextLegionCount;

        /// <summary>
        /// Reads the shared ZDO flag, so every client sees the same shield state; it is false while
        /// the view is not valid.
        /// </summary>
        internal bool LegionShield => view.IsValid() && view.GetZDO().GetBool(LegionShieldKey, false);
        internal QueenSettings Settings => Plugin.Instance?.Catalog?.UberQueen ?? Defaults;

        private void Awake()
        {
            character = GetComponent<Character>();
            view = GetComponent<ZNetView>();
        }

        private void OnEnable() => UberBossRegistry.Loaded.Add(character);

        private void OnDisable()
        {
            UberBossRegistry.Loaded.Remove(character);
            if (shield != null) Destroy(shield);
        }

        private void Update()
        {
            if (view == null || !view.IsValid()) return;
            // Drawing the shield runs on every client with graphics, before the owner-only checks
            // below.
            if (!ZNet.instance.IsDedicated()) UpdateShield();
            if (!view.IsOwner() || character.IsDead() || !UberBossRegistry.EncounterActive(view.GetZDO())) return;
            if (Time.time >= nextLegionCount)
            {
                nextLegionCount = Time.time + 1f;
                int alive = 0;
                // A spawn counts only if it is non-null, of kind legion, bound to this boss's ZDO
                // id and not dead.
                foreach (UberBossOwnedObject owned in UberBossOwnedObject.Loaded)
                    if (owned != null && owned.Kind == "legion" && owned.BossId == view.GetZDO().m_uid
                        && !owned.GetComponent<Character>().IsDead())
                        alive++;
                bool protectedByLegion = alive >= Settings.LegionThreshold;
                // Writes only on change; with a threshold of 4, three living legion clear the flag
                // and a fourth sets it.
                if (protectedByLegion != LegionShield) view.GetZDO().Set(LegionShieldKey, protectedByLegion);
            }
            float fraction = character.GetHealthPercentage();
            // Once health is at or below ScatterHealthFraction, Scatter repeats every
            // ScatterInterval seconds.
            if (fraction <= Settings.ScatterHealthFraction && Time.time >= nextScatter)
            {
                nextScatter = Time.time + Settings.ScatterInterval;
                Scatter();
            }
            // Bit i of the stored mask marks TickBrackets[i] as fired; each threshold reached
            // spawns one wave of TicksPerWave ticks, and several reached in one frame each spawn a
            // wave.
            int fired = view.GetZDO().GetInt(BracketsKey, 0);
            for (int i = 0; i < Settings.TickBrackets.Count; i++)
            {
                if ((fired & (1 << i)) != 0 || fraction > Settings.TickBrackets[i]) continue;
                fired |= 1 << i;
                view.GetZDO().Set(BracketsKey, fired);
                TickWave(Settings.TicksPerWave);
            }
        }

        private void Scatter()
        {
            for (int i = 0; i < Settings.ScatterPools; i++)
            {
                // Each pool goes in a random direction 4 to 10 units out; a spot with no floor
                // within 5 units below the boss's height is skipped, so fewer than ScatterPools
                // can appear.
                Vector3 direction = Quaternion.Euler(0f, Random.Range(0f, 360f), 0f) * Vector3.forward * Random.Range(4f, 10f);
                if (!Physics.Raycast(transform.position + direction + Vector3.up * 3f, Vector3.down, out RaycastHit hit, 8f, Floor, QueryTriggerInteraction.Ignore)) continue;
                GameObject pool = Instantiate(PrefabManager.Instance.GetPrefab("VE_AcidPool"), hit.point + Vector3.up * 0.1f, Quaternion.identity);
                pool.GetComponent<Aoe>().Setup(character, Vector3.zero, -1f, null, null, null);
            }
        }

        private void TickWave(int count)
        {
            GameObject tick = PrefabManager.Instance.GetPrefab("VE_VampiricTick");
            GameObject spawnEffect = PrefabManager.Instance.GetPrefab(TickSpawnEffect);
            for (int i = 0; i < count; i++)
            {
                // Ticks are spaced evenly on a circle of radius 6; with count 4 they sit at 0, 90,
                // 180 and 270 degrees.
                Vector3 point = transform.position + Quaternion.Euler(0f, i * 360f / count, 0f) * Vector3.forward * 6f;
                if (Physics.Raycast(point + Vector3.up * 3f, Vector3.down, out RaycastHit hit, 8f, Floor, QueryTriggerInteraction.Ignore)) point = hit.point;
                // Each tick is lifted 0.3 above the floor point and given a random heading.
                GameObject spawned = Instantiate(tick, point + Vector3.up * 0.3f, Quaternion.Euler(0f, Random.Range(0f, 360f), 0f));
                UberBossOwnedObject.Configure(spawned, character);
                spawned.GetComponent<BaseAI>()?.Alert();
                if (spawnEffect != null)
                {
                    EffectList effect = new EffectList();
                    effect.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = spawnEffect } };
                    effect.Create(point, Quaternion.identity, null);
                }
            }
        }

        private void Burrowed(Vector3 origin)
        {
            // A nest appears wherever a burrow began, but the undermine is added only when health
            // is at or below UndermineHealthFraction.
            if (Physics.Raycast(origin + Vector3.up * 3f, Vector3.down, out RaycastHit hit, 8f, Floor, QueryTriggerInteraction.Ignore)) origin = hit.point;
            UberBossOwnedObject.Configure(Instantiate(PrefabManager.Instance.GetPrefab("VE_HiveNest"), origin, Quaternion.Euler(0f, Random.Range(0f, 360f), 0f)), character);
            if (character.GetHealthPercentage() > Settings.UndermineHealthFraction) return;
            Instantiate(PrefabManager.Instance.GetPrefab("VE_Undermine"), origin + Vector3.up * 0.1f, Quaternion.identity).GetComponent<IProjectile>().Setup(character, Vector3.zero, -1f, null, null, null);
        }

        private void UpdateShield()
        {
            // The shield is hidden while the flag is clear or the queen is dead, and the object is
            // kept to be shown again later.
            bool active = LegionShield && !character.IsDead();
            if (!active)
            {
                if (shield != null) shield.SetActive(false);
                return;
            }
            // A shield is created hidden, also after OnDisable destroyed it, so the setup below
            // runs when it is first shown.
            if (shield == null)
            {
                shield = UberBossAssets.LocalVisual(ShieldPrefab, transform, character.GetCenterPoint(), Quaternion.identity);
                // If LocalVisual returns nothing, the shield is tried again on the next frame.
                if (shield == null) return;
                shield.SetActive(false);
            }
            if (!shield.activeSelf)
            {
                // Each time the shield is shown it is re-centred on the body and scaled to 70% of
                // the boss's height, at least 2; a height of 5 gives 3.5.
                shield.transform.localPosition = transform.InverseTransformPoint(character.GetCenterPoint());
                shield.transform.localScale = Vector3.one * Mathf.Max(2f, character.GetHeight() * 0.7f);
                // A property block tints every renderer without changing the shared material.
                MaterialPropertyBlock block = new MaterialPropertyBlock();
                foreach (Renderer renderer in shield.GetComponentsInChildren<Renderer>(true))
                {
                    renderer.GetPropertyBlock(block);
                    block.SetColor(ColorProperty, LegionColor);
                    renderer.SetPropertyBlock(block);
                }
                foreach (Light light in shield.GetComponentsInChildren<Light>(true)) light.color = LegionColor;
                shield.SetActive(true);
            }
        }

        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        [HarmonyPrefix]
        private static void LegionReducesDamage(Character __instance, HitData hit)
        {
            // The prefix scales damage before the hit is applied; a reduction of 0.75 lets a
            // quarter of each damage through.
            if (__instance.TryGetComponent(out UberQueen queen) && queen.LegionShield)
                hit.m_damage.Modify(1f - queen.Settings.LegionDamageReduction);
        }

        [HarmonyPatch(typeof(Humanoid), "OnAttackTrigger")]
        [HarmonyPrefix]
        private static void RememberBurrow(Humanoid __instance)
        {
            // As a prefix it records the position before the attack trigger runs, so a teleport in
            // that trigger can be measured against it.
            if (__instance.TryGetComponent(out UberQueen queen)) queen.burrowFrom = __instance.transform.position;
        }

        [HarmonyPatch(typeof(Humanoid), "OnAttackTrigger")]
        [HarmonyPostfix]
        private static void AfterBurrow(Humanoid __instance)
        {
            if (!__instance.TryGetComponent(out UberQueen queen) || !__instance.IsOwner()) return;
            if (__instance.m_currentAttack == null) return;
            string weapon = __instance.GetCurrentWeapon()?.m_dropPrefab?.name ?? "";
            // A teleport that moved the queen 1 unit or less places nothing.
            if (weapon == TeleportWeapon && Vector3.Distance(queen.burrowFrom, __instance.transform.position) > 1f) queen.Burrowed(queen.burrowFrom);
            else if (weapon == CallWeapon) queen.TickWave(queen.Settings.RoarTicks);
        }

        [HarmonyPatch(typeof(Attack), "Start")]
        [HarmonyPostfix]
        private static void SlapTempo(Attack __instance, Humanoid character, ItemDrop.ItemData weapon, bool __result)
        {
            // Only a slap that actually started, on the owner, changes speed.
            if (!__result || !character.TryGetComponent(out UberQueen queen) || !character.IsOwner()
                || weapon?.m_dropPrefab?.name != SlapWeapon) return;
            // Random.Range with ints excludes its upper bound, so each entry of SlapTempos has an
            // equal chance.
            float tempo = queen.Settings.SlapTempos[Random.Range(0, queen.Settings.SlapTempos.Count)];
            character.m_zanim.SetSpeed(tempo);
            queen.tempoApplied = true;
        }

        [HarmonyPatch(typeof(Attack), "Stop")]
        [HarmonyPostfix]
        private static void RestoreTempo(Attack __instance)
        {
            Humanoid character = __instance.m_character;
            // Speed returns to 1 only after an attack that set a tempo.
            if (character == null || !character.TryGetComponent(out UberQueen queen) || !queen.tempoApplied || !character.IsOwner()) return;
            queen.tempoApplied = false;
            character.m_zanim.SetSpeed(1f);
        }
    }
}
