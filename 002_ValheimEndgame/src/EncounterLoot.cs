/*
 * Splits an encounter's loot pool among its creatures and pays it out when one dies. Roll works
 * out one creature's share and returns it as a YAML dictionary of prefab name to amount. Drop
 * reads such a string from the creature's ZDO under ItemsKey, checks that the run's room has
 * completed, marks the creature paid and spawns the items beside it. Count scales an entry's
 * amount by the tablet's population multiplier, and Roll uses it to total the pool's weight.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using YamlDotNet.Serialization;

namespace ValheimEndgame;

internal static class EncounterLoot
{
    /// <summary>
    /// ZDO key for a creature's rolled loot as YAML; Drop does nothing while this value is empty.
    /// </summary>
    internal const string ItemsKey = "VE_LootItems";
    /// <summary>
    /// Set once a creature's loot has spawned, so later Drop calls on the same ZDO return early.
    /// </summary>
    private const string PaidKey = "VE_LootPaid";

    /// <summary>
    /// Rounds up after scaling: Amount 3 with a 1.5 multiplier gives 4.5, so 5; roles missing from
    /// PopulationByRole use 1.
    /// </summary>
    internal static int Count(CreatureEntry entry, TabletEffects effects) =>
        Mathf.CeilToInt(entry.Amount * (effects.PopulationByRole.TryGetValue(entry.Role,
            out float multiplier) ? multiplier : 1f));

    internal static string Roll(CreatureEntry entry, EventDefinition definition,
                                TabletEffects effects)
    {
        LootSettings loot = definition.Loot;
        // Total weight of every creature in every wave, so share is one creature's fraction of the
        // pool; 10 standard creatures (weight 1) and one boss (12) give 22, and the boss gets
        // 12/22.
        double weight = definition.Waves.SelectMany(w => w)
            .Sum(e => (double)Count(e, effects) * loot.RoleWeights[e.Role]);
        double share = loot.RoleWeights[entry.Role] / weight;
        // Tier 1 adds nothing; tier 3 at 15 percent gives 1 + 2 * 0.15 = 1.3.
        double bonus = 1d + (definition.Tier - 1) * loot.TierBonusPercent / 100d;
        double pressure = 1d + effects.LootBonusPercent / 100d;
        double multiplier = bonus * pressure;
        if (double.IsNaN(multiplier) || double.IsInfinity(multiplier) ||
            multiplier < 1d || multiplier > 1000d)
        {
            throw new InvalidOperationException("Invalid tablet loot multiplier.");
        }

        Dictionary<string, int> drops = new();
        foreach (LootEntry item in loot.Items)
        {
            // The int overload of Random.Range excludes its upper bound, hence Max + 1 so Max can
            // be rolled.
            double expected = UnityEngine.Random.Range(item.Min, item.Max + 1) * share * multiplier;
            int amount = (int)Math.Floor(expected);
            // Rounds the fraction up at random to keep the expected total: 2.4 gives 2, or 3 with
            // a 40 percent chance.
            if (UnityEngine.Random.value < expected - amount)
            {
                amount++;
            }
            if (amount > 10000)
            {
                throw new InvalidOperationException("Creature loot exceeds the item limit.");
            }
            if (amount > 0)
            {
                drops.Add(item.Prefab, amount);
            }
        }
        return new SerializerBuilder().Build().Serialize(drops);
    }

    internal static void Drop(Character creature)
    {
        ZNetView view = creature.GetComponent<ZNetView>();
        // Only the owning peer pays out, so one death spawns items once rather than on every
        // client.
        if (view == null || !view.IsValid() || !view.IsOwner())
        {
            return;
        }
        ZDO target = view.GetZDO();
        string runId = target.GetString("VE_Encounter", "");
        string serialized = target.GetString(ItemsKey, "");
        if (runId.Length == 0 || serialized.Length == 0 || target.GetBool(PaidKey, false))
        {
            return;
        }
        ZDO room = EncounterIdentity.Owner(runId);
        // Loot waits until the room that owns this run id is in the Completed state for that same
        // run.
        if (room == null || room.GetString("VE_Room_RunId", "") != runId ||
            room.GetInt("VE_Room_State", 0) != (int)RoomState.Completed)
        {
            return;
        }
        try
        {
            Dictionary<string, int> drops = new DeserializerBuilder().Build()
                .Deserialize<Dictionary<string, int>>(serialized);
            // Saved data is checked again: at most 32 entries, each from 1 to 10000, and each key
            // must resolve to a prefab with an ItemDrop.
            if (drops == null || drops.Count > 32 || drops.Any(p => p.Value < 1 ||
                p.Value > 10000 || ObjectDB.instance.GetItemPrefab(p.Key)?
                .GetComponent<ItemDrop>() == null))
            {
                throw new InvalidOperationException("Invalid saved creature loot.");
            }
            // Marked paid before anything spawns, so an exception partway through cannot lead to a
            // second payout.
            target.Set(PaidKey, true);
            foreach (KeyValuePair<string, int> drop in drops)
            {
                GameObject prefab = ObjectDB.instance.GetItemPrefab(drop.Key);
                int remaining = drop.Value;
                while (remaining > 0)
                {
                    ItemDrop item = UnityEngine.Object.Instantiate(prefab,
                        creature.GetCenterPoint() + UnityEngine.Random.insideUnitSphere * 0.3f,
                        Quaternion.identity).GetComponent<ItemDrop>();
                    // Splits the amount into stacks no bigger than the item's max stack, or 1 if
                    // that is 0: 250 with a max of 100 spawns 100, 100 and 50.
                    int amount = Math.Min(remaining,
                        Math.Max(1, item.m_itemData.m_shared.m_maxStackSize));
                    item.m_itemData.m_stack = amount;
                    // Each spawned item carries the run id, as the creature did.
                    item.GetComponent<ZNetView>().GetZDO().Set("VE_Encounter", runId);
                    item.Save();
                    remaining -= amount;
                }
            }
        }
        catch (Exception error)
        {
            // Errors are logged rather than rethrown, so they never reach the caller.
            Debug.LogError("[Valheim Endgame] Creature loot failed: " + error);
        }
    }
}
