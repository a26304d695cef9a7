/*
 * Defines the shrine offering event and builds its prefab. The parameters are used at three
 * moments. Validate and RewardText read the shrine count. Snapshot adds the serialized shrine pool
 * from the catalog when the event is sealed. BuildStage reads both back from the stage's
 * parameters and spawns that many shrines. Each new shrine gets a buff rolled from the sealed
 * pool, and the buff's kind, duration and strength are written to its ZDO, where
 * EncounterBuffShrine reads them. Register creates the ShrinePrefab that stages spawn by name, and
 * EventStage.SpawnOnce throws if that name does not resolve.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;

namespace ValheimEndgame;

// The buff shrine event: per-stage shrines rolled from the shrine buff pool that the
// snapshot seals at Add
internal sealed class BuffShrineEvent : EncounterEvent
{
    internal const string EventId = "buff_shrine";
    internal const string ShrinePrefab = "ve_event_buff_shrine";
    internal const int MaximumShrines = 3;
    private const string CountKey = "shrines";
    private const string PoolKey = "pool";

    internal override string Id => EventId;
    internal override string OfferingBase => "SurtlingCore";
    internal override string OfferingName => "Shrine Offering";
    internal override string OfferingDescription =>
        "Adds shrines to each stage. Each shrine grants one random buff from the "
        + "server's shrine pool. Each player can use each shrine once.";

    internal override void Validate(IReadOnlyDictionary<string, string> parameters)
    {
        foreach (string key in parameters.Keys)
        {
            // Only the count key is accepted, so a configured parameter named "pool" is rejected
            // here and the pool can only come from Snapshot.
            if (key != CountKey)
            {
                throw new ArgumentException($"unknown parameter {key}.");
            }
        }
        Count(parameters);
    }

    private static int Count(IReadOnlyDictionary<string, string> parameters)
    {
        // Same strict parse as the reward rolls: the count must be 1 to 3, so "0" or "4" throws.
        if (!parameters.TryGetValue(CountKey, out string? raw)
            || !int.TryParse(raw, NumberStyles.None, CultureInfo.InvariantCulture, out int count)
            || count is < 1 or > MaximumShrines)
        {
            throw new ArgumentException(
                $"{CountKey} must be a whole number from 1 to {MaximumShrines}.");
        }
        return count;
    }

    // The shrine pool is sealed with the event, so later YAML reloads leave running
    // encounters untouched.
    internal override void Snapshot(
        OfferingCatalog catalog,
        Dictionary<string, string> parameters)
    {
        // Overwrites any "pool" entry in the copied parameters with text that ShrineBuff.Read
        // turns back into a list in BuildStage.
        parameters[PoolKey] = ShrineBuff.Write(catalog.ShrineBuffs);
    }

    internal override string RewardText(
        IReadOnlyDictionary<string, string> parameters,
        int tier)
    {
        int count = Count(parameters);
        // RewardText gets no snapshot, so it describes the current catalog pool; a missing plugin,
        // catalog or offerings falls back to an empty list.
        List<ShrineBuff> pool = Plugin.Instance?.Catalog?.Offerings?.ShrineBuffs ?? [];
        // A count of 1 gives "1 shrine per stage"; 2 gives "2 shrines per stage".
        string placement =
            $"{count.ToString(CultureInfo.InvariantCulture)} shrine{(count == 1 ? "" : "s")} per stage";
        return pool.Count == 0
            ? placement + "; the shrine pool is empty. No extra item rewards."
            : placement + ", each rolling one of: "
                + string.Join(", ", pool.Select(buff =>
                    ShrineBuffKinds.Name(buff.Id)))
                + ". No extra item rewards.";
    }

    internal override void BuildStage(EventStage stage)
    {
        // A snapshot without the pool key cannot be built, so the stage throws rather than rolling
        // from the live catalog.
        if (!stage.Parameters.TryGetValue(PoolKey, out string? raw))
        {
            throw new InvalidOperationException(
                "The encounter's saved shrine offering has no shrine pool; it predates the "
                + "pool format.");
        }
        List<ShrineBuff> pool = ShrineBuff.Read(raw);
        int count = Count(stage.Parameters);
        // Keys "shrine0", "shrine1", … give each shrine its own SpawnOnce slot, so a rebuild finds
        // the existing shrine instead of adding another.
        for (int index = 0; index < count; index++)
        {
            stage.SpawnOnce("shrine" + index.ToString(CultureInfo.InvariantCulture),
                ShrinePrefab,
                instance =>
                {
                    // Runs inside the configure callback, so a roll happens only when SpawnOnce
                    // actually creates a shrine; the ZDO keys written match EncounterBuffShrine's
                    // KindKey, DurationKey and StrengthKey.
                    ShrineBuff buff = Roll(pool, EncounterBuffShrine.PlacedKinds(stage.Run));
                    ZDO data = instance.GetComponent<ZNetView>().GetZDO();
                    data.Set("VE_ShrineBuff", buff.Id);
                    data.Set("VE_ShrineDuration", buff.Duration);
                    data.Set("VE_ShrineStrength", buff.StrengthPercent);
                });
        }
    }

    // Rolling prefers buffs not yet placed by this encounter in the active room, and falls
    // back to the whole pool once every buff has been placed
    private static ShrineBuff Roll(List<ShrineBuff> pool, HashSet<string> placed)
    {
        // With pool {health, eitr, endurance} and health and eitr placed, only endurance is a
        // candidate; once all three are placed, any of the three is. The int Range excludes its
        // maximum, and an empty pool makes the indexer throw.
        List<ShrineBuff> fresh = pool.Where(buff => !placed.Contains(buff.Id)).ToList();
        List<ShrineBuff> candidates = fresh.Count == 0 ? pool : fresh;
        return candidates[UnityEngine.Random.Range(0, candidates.Count)];
    }

    internal static void Register()
    {
        PrefabManager prefabs = PrefabManager.Instance;
        // Clones a blue ground torch as the shrine's body and flame.
        GameObject prefab = prefabs.CreateClonedPrefab(ShrinePrefab, "piece_groundtorch_blue");
        // Strip the cloned torch's building, fuel and piece behaviour
        foreach (MonoBehaviour component in new MonoBehaviour[]
        {
            prefab.GetComponent<WearNTear>(),
            prefab.GetComponent<Fireplace>(),
            prefab.GetComponent<Piece>()
        })
        {
            if (component != null)
            {
                // Removed immediately, so the AddPrefab registration below already sees the
                // stripped prefab.
                UnityEngine.Object.DestroyImmediate(component);
            }
        }
        // Light the flame objects the torch normally toggles
        foreach (Transform child in prefab.GetComponentsInChildren<Transform>(true))
        {
            // Inactive children are included in the search, so flame objects that are switched off
            // on the torch are found and switched on.
            if (child.name == "_enabled" || child.name == "_enabled_high")
            {
                child.gameObject.SetActive(true);
            }
        }
        // Persistent, so the shrine's ZDO, which holds its buff and the per-player use flags, is
        // kept when the world is saved.
        prefab.GetComponent<ZNetView>().m_persistent = true;
        prefab.AddComponent<EncounterEventObject>();
        prefab.AddComponent<EncounterBuffShrine>();
        prefabs.AddPrefab(new Jotunn.Entities.CustomPrefab(prefab, false));
    }
}
