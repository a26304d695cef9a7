/*
 * Scales an entry's amount by its role's multiplier (default 1) and rounds up, so 3 × 1.5 gives 5.
 */
using UnityEngine;

namespace ValheimEndgame;

internal static partial class EncounterPopulation
{
    internal static int Count(CreatureEntry entry, TabletEffects effects) =>
        Mathf.CeilToInt(entry.Amount * (effects.PopulationByRole.TryGetValue(entry.Role, out float multiplier) ? multiplier : 1f));
}
