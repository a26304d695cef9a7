/*
 * Gives the boss a ring of protective piles when it wakes, sized and toughened from the current
 * settings, and keeps it in the shared registry of loaded bosses while the component is enabled.
 */
using UnityEngine;

namespace ValheimEndgame
{
    internal sealed class UberBonemass : MonoBehaviour
    {
        private static readonly BonemassSettings Defaults = new BonemassSettings();
        private Character character;

        /// <summary>
        /// Falls back to a shared default settings object when the plugin or its catalog is
        /// missing, so Awake never reads null settings.
        /// </summary>
        internal BonemassSettings Settings => Plugin.Instance?.Catalog?.UberBonemass ?? Defaults;

        private void Awake()
        {
            character = GetComponent<Character>();
            ProtectiveNests nests = gameObject.AddComponent<ProtectiveNests>();
            nests.NestPrefab = "VE_Bonemass_ProtectivePile";
            nests.Count = Settings.PileCount;
            nests.Radius = Settings.PileRadius;
            nests.Health = Settings.PileHealth;
            nests.RespawnFraction = Settings.PileRespawnHealthFraction;
        }

        private void OnEnable() => UberBossRegistry.Loaded.Add(character);
        private void OnDisable() => UberBossRegistry.Loaded.Remove(character);
    }
}
