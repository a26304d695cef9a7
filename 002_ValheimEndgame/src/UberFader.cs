/*
 * Surrounds the boss with protective crosses when it wakes. While the owner holds a living boss in
 * an active encounter, Update compares health with a list of thresholds. The first time each
 * threshold is reached, it summons a ring of charred warriors and archers. Which thresholds have
 * fired is kept as a bit mask in the boss ZDO, so the record is shared through it rather than held
 * by one client.
 */
using Jotunn.Managers;
using UnityEngine;

namespace ValheimEndgame
{
    internal sealed class UberFader : MonoBehaviour
    {
        private const string BracketsKey = "VE_FaderBrackets";
        private const string SummonEffect = "fx_charred_summoned_death";
        private static readonly int Floor = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");
        private static readonly FaderSettings Defaults = new FaderSettings();
        private Character character;
        private ZNetView view;

        internal FaderSettings Settings => Plugin.Instance?.Catalog?.UberFader ?? Defaults;

        private void Awake()
        {
            character = GetComponent<Character>();
            view = GetComponent<ZNetView>();
            ProtectiveNests nests = gameObject.AddComponent<ProtectiveNests>();
            nests.NestPrefab = "VE_Fader_ProtectiveCross";
            nests.Count = Settings.CrossCount; nests.Radius = Settings.CrossRadius; nests.Health = Settings.CrossHealth;
        }
        private void OnEnable() => UberBossRegistry.Loaded.Add(character);
        private void OnDisable() => UberBossRegistry.Loaded.Remove(character);

        private void Update()
        {
            if (view == null || !view.IsValid() || !view.IsOwner() || character.IsDead() || !UberBossRegistry.EncounterActive(view.GetZDO())) return;
            float fraction = character.GetHealthPercentage();
            // Bit i marks SummonBrackets[i] as fired; with thresholds 0.75, 0.5 and 0.25 at health
            // 0.4, bits 0 and 1 fire, the mask becomes 3 and 0.25 still waits.
            int fired = view.GetZDO().GetInt(BracketsKey, 0);
            for (int i = 0; i < Settings.SummonBrackets.Count; i++)
            {
                if ((fired & (1 << i)) != 0 || fraction > Settings.SummonBrackets[i]) continue;
                fired |= 1 << i;
                // The mask is stored after each bit is added, and several thresholds passed in one
                // frame each summon their own wave.
                view.GetZDO().Set(BracketsKey, fired);
                Summon();
            }
        }

        private void Summon()
        {
            GameObject effect = PrefabManager.Instance.GetPrefab(SummonEffect);
            // Spawns sit evenly on a circle of radius 8; with 3 warriors and 2 archers, indices 0
            // to 2 are warriors and 3 to 4 are archers, 72 degrees apart.
            int total = Settings.WarriorsPerWave + Settings.ArchersPerWave;
            for (int i = 0; i < total; i++)
            {
                string prefab = i < Settings.WarriorsPerWave ? "VE_Fader_Charred" : "VE_Fader_CharredArcher";
                Vector3 point = transform.position + Quaternion.Euler(0f, i * 360f / total, 0f) * Vector3.forward * 8f;
                // Each point drops to floor found up to 6 below the boss's height; without a hit
                // it stays level with the boss.
                if (Physics.Raycast(point + Vector3.up * 4f, Vector3.down, out RaycastHit hit, 10f, Floor, QueryTriggerInteraction.Ignore)) point = hit.point;
                // Each spawn is turned to face the boss.
                GameObject spawned = Instantiate(PrefabManager.Instance.GetPrefab(prefab), point, Quaternion.LookRotation(transform.position - point));
                UberBossOwnedObject.Configure(spawned, character); spawned.GetComponent<BaseAI>()?.Alert();
                // A single-entry EffectList plays the summon effect at each spawn point; it is
                // skipped when the effect prefab is not found.
                if (effect != null)
                {
                    EffectList list = new EffectList();
                    list.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = effect } };
                    list.Create(point, Quaternion.identity, null);
                }
            }
        }
    }
}
