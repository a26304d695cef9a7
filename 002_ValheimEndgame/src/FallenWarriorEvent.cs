/*
 * Adds a one-time Fallen Warrior duel to the first room of an encounter and pays a set runestone
 * once it is killed. The event takes no parameters. A tier is refused with a message if the
 * FallenWarrior catalog entry is missing, disabled or has no star range, or if its prefab has no
 * Character. PrepareEncounter stores that tier's star range in the snapshot, and BuildStage reads
 * it back when the duel spawns. Progress counts only the "duel" key in room 0.
 */
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace ValheimEndgame;

internal sealed class FallenWarriorEvent : EncounterEvent
{
    internal override string Id => "fallen_warrior";
    internal override string OfferingBase => "TrophySkeleton";
    internal override string OfferingName => "Fallen Warrior Offering";
    internal override string OfferingDescription => "Adds a Fallen Warrior duel on top of the first stage's normal waves. Defeat it for a set runestone.";

    internal override void Validate(IReadOnlyDictionary<string, string> parameters)
    {
        if (parameters.Count != 0) throw new System.ArgumentException("This event has no parameters.");
    }

    internal override string TierProblem(IReadOnlyDictionary<string, string> parameters, int tier)
    {
        var catalog = Plugin.Instance?.Catalog?.Monsters;
        if (catalog == null || !catalog.Creatures.TryGetValue("FallenWarrior", out var creature) ||
            !creature.Enabled || creature.Stars == null)
            return "FallenWarrior must be enabled with a star range.";
        if (ZNetScene.instance.GetPrefab("FallenWarrior")?.GetComponent<Character>() == null)
            return "FallenWarrior is unavailable.";
        EpicLootIntegration.RewardSets(tier);
        return null;
    }

    internal override string RewardText(IReadOnlyDictionary<string, string> parameters, int tier) => "Defeat the first-stage Fallen Warrior: one tier-scaled set runestone per member.";

    internal override void PrepareEncounter(EncounterDefinition definition, EventSnapshot snapshot)
    {
        // The stars are written as invariant strings so that BuildStage parses back exactly the
        // same numbers under any culture.
        var stars = Plugin.Instance.Catalog.Monsters.Creatures["FallenWarrior"].RangeAt(definition.Tier);
        snapshot.Parameters["minStars"] = stars.MinStars.ToString(CultureInfo.InvariantCulture);
        snapshot.Parameters["maxStars"] = stars.MaxStars.ToString(CultureInfo.InvariantCulture);
    }

    internal override void BuildStage(EventStage stage)
    {
        // Stages for rooms other than index 0 return without spawning the duel.
        if (stage.RoomIndex != 0) return;
        stage.SpawnOnce("duel", "FallenWarrior", instance =>
        {
            var character = instance.GetComponent<Character>();
            SlsIntegration.Apply(character, new CreatureEntry
            {
                Prefab = "FallenWarrior", Amount = 1,
                MinStars = int.Parse(stage.Parameters["minStars"], CultureInfo.InvariantCulture),
                MaxStars = int.Parse(stage.Parameters["maxStars"], CultureInfo.InvariantCulture)
            }, stage.Run.Effects);
            character.m_faction = Character.Faction.Boss;
            var ai = instance.GetComponent<MonsterAI>();
            if (ai != null)
            {
                ai.m_attackPlayerObjects = false;
                ai.SetHuntPlayer(true);
            }
        });
    }

    internal override bool AcceptProgress(int room, string key) => room == 0 && key == "duel";

    internal override void AddRewards(EventRewards rewards)
    {
        // If the "kills" counter is zero, no rune is added.
        if (rewards.Counter("kills") == 0) return;
        rewards.AddSetRune();
    }
}
