/*
 * Central registry and dispatch for offering events. The registry is built once from the fixed
 * events plus one BossOfferingEvent per Uber boss, keyed by Id with ordinal comparison. Offered
 * items map to events by their drop prefab name. Problem checks the offerings against the catalog,
 * and Snapshot seals each one into an EventSnapshot. Write and Read store that list as YAML under
 * SnapshotKey in a ZDO. PrepareEncounter, BuildStage and AddRewards then replay stored snapshots
 * through their event types, and the ! on Get assumes ids the registry knows, as Read enforces.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ValheimEndgame;

internal static class EncounterEvents
{
    internal const string SnapshotKey = "VE_Room_Events";
    /// <summary>
    /// ToDictionary throws on a duplicate Id, so two events with the same id stop this class from
    /// initialising.
    /// </summary>
    private static readonly Dictionary<string, EncounterEvent> registry = new EncounterEvent[]
        {
            new MarkerTestEvent(),
            new BuffShrineEvent(),
            new FallenWarriorEvent(),
            new FrozenHordeEvent()
        }
        .Concat(UberBossCatalog.All.Select(boss => new BossOfferingEvent(boss)))
        .ToDictionary(e => e.Id, StringComparer.Ordinal);

    internal static IEnumerable<EncounterEvent> All => registry.Values;
    internal static EncounterEvent? Get(string id) =>
        registry.TryGetValue(id, out EncounterEvent? value) ? value : null;

    /// <summary>
    /// An item without a drop prefab is not an offering; an item whose prefab is
    /// "ve_offering_buff_shrine" maps to BuffShrineEvent.
    /// </summary>
    internal static EncounterEvent? ForOffering(ItemDrop.ItemData? item) =>
        item?.m_dropPrefab == null
            ? null
            : registry.Values.FirstOrDefault(e =>
                e.OfferingPrefab == item.m_dropPrefab.name);

    internal static List<EventSnapshot> Read(ZDO record)
    {
        string raw = record.GetString(SnapshotKey, "");
        // An empty string means no events; Write produces it for an empty list, so the two
        // round-trip.
        if (raw.Length == 0)
        {
            return [];
        }
        List<EventSnapshot>? snapshots =
            Yaml.CompatibleReader.Deserialize<List<EventSnapshot>>(raw);
        // A null entry, an unknown id or null parameters rejects the whole list rather than
        // dropping entries.
        if (snapshots == null || snapshots.Any(s =>
                s == null || Get(s.Id) == null || s.Parameters == null))
        {
            throw new InvalidOperationException(
                "The encounter's saved events are unavailable.");
        }
        return snapshots;
    }

    internal static string Write(List<EventSnapshot> snapshots) =>
        snapshots.Count == 0 ? "" : Yaml.Writer.Serialize(snapshots);

    internal static string? Problem(OfferingCatalog? catalog,
        IReadOnlyList<ItemDrop.ItemData> offerings, int tier, int rarity)
    {
        // No offerings always pass, even without a catalog; after that, checks run in order and
        // the first failure is returned.
        if (offerings.Count == 0)
        {
            return null;
        }
        if (catalog == null)
        {
            return "Offering configuration is unavailable.";
        }
        // Two boss offerings fail here even when they name different bosses.
        if (offerings.Count(item => ForOffering(item) is BossOfferingEvent) > 1)
        {
            return "Only one Uber boss offering can be placed in an encounter.";
        }
        // If Slots gives 2 and three items are offered, the message is "This tablet allows 2
        // offerings. Remove 1."
        int slots = catalog.Slots(rarity);
        if (offerings.Count > slots)
        {
            return string.Format(
                "This tablet allows {0} offering{1}. Remove {2}.", slots,
                slots == 1 ? "" : "s", offerings.Count - slots);
        }
        foreach (ItemDrop.ItemData item in offerings)
        {
            EncounterEvent? canonical = ForOffering(item);
            EventSettings? settings =
                canonical == null ? null : catalog.Settings(canonical.Id);
            string name = Localization.instance.Localize(item.m_shared.m_name);
            // A missing event, missing settings and disabled settings all give the same message.
            if (canonical == null || settings == null || !settings.Enabled)
            {
                return name + " is not enabled on this server.";
            }
            // Both tier bounds are inclusive.
            if (tier < settings.MinTier || tier > settings.MaxTier)
            {
                return string.Format("{0} works on tiers {1}–{2}.",
                    name, settings.MinTier, settings.MaxTier);
            }
            // Tier checks here see the configured settings parameters, not a sealed snapshot.
            string? problem = canonical.TierProblem(settings.Parameters, tier);
            if (problem != null)
            {
                return name + ": " + problem;
            }
        }
        return null;
    }

    internal static List<EventSnapshot> Snapshot(OfferingCatalog catalog,
        IReadOnlyList<ItemDrop.ItemData> offerings) =>
        offerings.Select((item, slot) =>
        {
            // The ! relies on Problem having accepted every item first; the slot is the item's
            // index in offerings.
            EncounterEvent eventType = ForOffering(item)!;
            // A copy of the settings parameters, so additions made by an event's Snapshot, such as
            // the shrine pool, leave the catalog's settings untouched.
            Dictionary<string, string> parameters =
                new(catalog.Settings(eventType.Id)!.Parameters, StringComparer.Ordinal);
            eventType.Snapshot(catalog, parameters);
            return new EventSnapshot
            {
                Id = eventType.Id,
                Slot = slot,
                Parameters = parameters
            };
        }).ToList();

    internal static void PrepareEncounter(EncounterDefinition definition,
        List<EventSnapshot> snapshots)
    {
        foreach (EventSnapshot snapshot in snapshots)
        {
            Get(snapshot.Id)!.PrepareEncounter(definition, snapshot);
        }
    }

    internal static void BuildStage(RoomRun run, GameObject geometry)
    {
        // Builds only on the owner, for the run's current geometry, after the first wave group has
        // started, when wave CurrentGroup - 1 belongs to the current room, while Active or
        // Complete, and when events are saved.
        if (!run.IsOwner || run.Geometry != geometry || run.CurrentGroup < 1
            || run.RoomForWave(run.CurrentGroup - 1) != run.RoomIndex
            || run.State is not (RoomState.Active or RoomState.Complete)
            || run.SavedData.GetString(SnapshotKey, "").Length == 0)
        {
            return;
        }

        // Reuses the geometry's EventPositions component, adding one only the first time.
        EventPositions positions =
            geometry.GetComponent<EventPositions>()
            ?? geometry.AddComponent<EventPositions>();
        bool cleared = run.CurrentRoomCleared;
        foreach (EventSnapshot snapshot in positions.Snapshots(run.SavedData))
        {
            EncounterEvent eventType = Get(snapshot.Id)!;
            // Once the room is cleared, only events with BuildsAfterClear set build again.
            if (cleared && !eventType.BuildsAfterClear)
            {
                continue;
            }
            eventType.BuildStage(new EventStage(run, geometry, snapshot, positions));
        }
    }

    internal static void AddRewards(ZDO record, List<EventSnapshot> snapshots, int tier,
        List<ItemDrop.ItemData> items)
    {
        foreach (EventSnapshot snapshot in snapshots)
        {
            // Each snapshot gets its own EventRewards, but all of them share the record, tier and
            // item list, so every event appends to the same list.
            Get(snapshot.Id)!.AddRewards(new EventRewards(record, snapshot, tier, items));
        }
    }
}
