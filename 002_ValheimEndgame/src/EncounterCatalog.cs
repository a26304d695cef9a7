/*
 * Defines the YAML-bound event catalog and decides which encounter a tablet starts. Events come in
 * two kinds: those with a Tablet entry are fixed encounters keyed by tablet prefab, and those
 * without one are tier templates that the monster catalog turns into a definition. Load
 * deserializes the catalog, rejects anything that breaks its rules, and fills in the rewards and
 * rooms read from the other files. Accepts and Resolve then check each altar and tablet against
 * the loaded data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

namespace ValheimEndgame;
public sealed class EncounterTablet
{
    public string Prefab { get; set; } = "";
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public string CraftingStation { get; set; } = "";
    public int StationLevel { get; set; } = 1;
    public Dictionary<string, int> Ingredients { get; set; } = [];

    internal void Validate()
    {
        // A custom tablet must not reuse the prefab name of any numbered tier tablet from 1 to 15,
        // because Resolve looks up configured tablets first and would hide that tier. Every
        // ingredient needs a non-blank name and a count of at least 1.
        if (string.IsNullOrWhiteSpace(Prefab) || string.IsNullOrWhiteSpace(Name) || Description == null ||
            Enumerable.Range(1, 15).Any(tier => TabletItem.PrefabName(tier) == Prefab) ||
            StationLevel < 1 || Ingredients == null || Ingredients.Any(p => string.IsNullOrWhiteSpace(p.Key) || p.Value < 1))
            throw new ArgumentException("Invalid encounter tablet or recipe.");
    }
}

/// <summary>Configured use of a Dungeon Master Altar. Absent or true preserves automatic numbered dispatch.</summary>
public sealed class AltarDefinition
{
    public bool AcceptsNumberedTiers { get; set; } = true;
    public List<string> Encounters { get; set; } = [];

    /// <summary>
    /// A null definition stands for a numbered tier tablet and is governed by AcceptsNumberedTiers.
    /// A configured encounter is accepted only if its Id is listed, so the default empty list
    /// rejects every configured encounter.
    /// </summary>
    internal bool Accepts(EventDefinition definition) => definition == null ? AcceptsNumberedTiers : Encounters.Contains(definition.Id);
}

public sealed class EventCatalog
{
    public int SchemaVersion { get; set; }
    public List<EventDefinition> Events { get; set; } = [];
    public TabletBalance Tablets { get; set; } = new();
    public RewardCatalog Rewards { get; set; }
    public RoomCatalog Rooms { get; set; }
    public MonsterCatalog Monsters { get; set; }
    public Dictionary<string, AltarDefinition> Altars { get; set; } = [];

    /// <summary>
    /// Returns the first event whose tablet prefab matches. Load rejects duplicate prefabs, so at
    /// most one event can match.
    /// </summary>
    internal EventDefinition ForTablet(string prefab) => Events.FirstOrDefault(e => e.Tablet?.Prefab == prefab);

    internal EventDefinition Resolve(Tablet tablet)
    {
        var tabletEvent = ForTablet(tablet.Prefab);
        if (tabletEvent == null)
            return TabletItem.Definition(tablet.Prefab) == null ? Resolve(tablet.Tier) : null;
        return tabletEvent.Enabled ? tabletEvent : null;
    }

    /// <summary>
    /// Altars are keyed by prefab name in YAML and matched by stable hash against the ZDO's prefab.
    /// An altar with no entry gets defaults, which accept numbered tiers and no configured
    /// encounters.
    /// </summary>
    internal AltarDefinition Altar(ZDO record) => Altars.FirstOrDefault(pair => pair.Key.GetStableHashCode() == record.GetPrefab()).Value ?? new AltarDefinition();
    internal bool Accepts(ZDO altar, Tablet tablet)
    {
        var eventDefinition = ForTablet(tablet.Prefab);
        // Applies the same prefab and tier rules as Resolve(Tablet), but calls CanResolve instead
        // of building a definition, then asks the altar's configuration.
        if (!(eventDefinition == null ? TabletItem.Definition(tablet.Prefab) == null && CanResolve(tablet.Tier) : eventDefinition.Enabled))
            return false;
        return Altar(altar).Accepts(eventDefinition);
    }

    /// <summary>
    /// Needs a monster catalog, at least one enabled template without a tablet, and
    /// Monsters.Supports for the tier.
    /// </summary>
    public bool CanResolve(int tier) => Monsters != null && Events.Any(e => e.Enabled && e.Tablet == null) && Monsters.Supports(tier);

    public EventDefinition Resolve(int tier)
    {
        if (!CanResolve(tier)) return null;
        // Prefers the enabled template whose Tier equals the requested tier, and otherwise takes
        // the first enabled template. For example, with templates for tiers 1 and 5 and tier 3
        // requested, the tier-1 template is passed to Monsters.Build together with tier 3.
        var configured = Events.FirstOrDefault(e => e.Enabled && e.Tablet == null && e.Tier == tier) ?? Events.First(e => e.Enabled && e.Tablet == null);
        var definition = Monsters.Build(tier, configured);
        // Definitions built from tiers always use the shared reward catalog.
        definition.Rewards = Rewards ?? throw new InvalidOperationException("Missing rewards.yaml configuration.");
        return definition;
    }

    public static EventCatalog Load(string yaml, RoomCatalog rooms = null, RewardCatalog rewards = null)
    {
        // Keys are read in camelCase, and duplicate-key checking rejects a YAML mapping that
        // repeats a key.
        var catalog = new DeserializerBuilder().WithNamingConvention(CamelCaseNamingConvention.Instance).WithDuplicateKeyChecking().Build().Deserialize<EventCatalog>(yaml);
        if (catalog == null || catalog.SchemaVersion != 6 || catalog.Events == null || catalog.Events.Count == 0)
            throw new ArgumentException("Expected schemaVersion: 6 with rewards in rewards.yaml.");
        // Ids must be unique across all events, but tiers need to be unique only among the
        // templates without a tablet.
        if (catalog.Events.Any(e => e == null) || catalog.Events.Select(e => e.Id).Distinct().Count() != catalog.Events.Count ||
            catalog.Events.Where(e => e.Tablet == null).Select(e => e.Tier).Distinct().Count() != catalog.Events.Count(e => e.Tablet == null))
            throw new ArgumentException("Event IDs and tiers must be unique.");
        foreach (var configuredEvent in catalog.Events) configuredEvent.Validate();
        // Rewards passed in from rewards.yaml replace any rewards set in events.yaml.
        if (rewards != null) catalog.Rewards = rewards;
        if (catalog.Rewards == null) throw new ArgumentException("Missing rewards.yaml configuration.");
        catalog.Rewards.Validate();
        catalog.Monsters?.Validate();
        var configured = catalog.Events.Where(e => e.Tablet != null).ToList();
        if (catalog.Altars == null || configured.Select(e => e.Tablet.Prefab).Distinct().Count() != configured.Count)
            throw new ArgumentException("Encounter IDs and tablet prefabs must be unique.");
        foreach (var definition in configured)
        {
            definition.Validate();
            definition.Tablet.Validate();
            // An encounter without its own rewards shares the catalog's rewards. Its wave roll
            // list must match its waves one to one, so three waves need three WaveRolls entries.
            definition.Rewards ??= catalog.Rewards;
            definition.Rewards.Validate();
            if (definition.Rewards.Rules.WaveRolls.Count != definition.Waves.Count)
                throw new ArgumentException("Reward contributions must match the encounter wave count.");
        }
        // Altar keys must not be blank, and every listed id must name a configured tablet
        // encounter; tier templates cannot be listed.
        if (catalog.Altars.Any(pair => string.IsNullOrWhiteSpace(pair.Key) || pair.Value == null || pair.Value.Encounters == null ||
            pair.Value.Encounters.Any(id => !configured.Any(e => e.Id == id))))
            throw new ArgumentException("Altar configuration references an unknown encounter.");
        if (rooms != null) catalog.Rooms = rooms;
        if (catalog.Rooms == null) throw new ArgumentException("Missing room configuration.");
        catalog.Rooms.Validate();
        // Each configured encounter's theme must belong to at least one enabled room. Each
        // non-empty stage room must be a key of Rooms.Themes.
        foreach (var definition in configured)
            if (!catalog.Rooms.EnabledRooms.Any(room => catalog.Rooms.ThemeFor(room) == definition.Theme) || definition.StageRooms.Any(room => room.Length > 0 && !catalog.Rooms.Themes.ContainsKey(room)))
                throw new ArgumentException("Encounter references an unknown room or unavailable theme.");
        // All four roles must be present, and every percentage and totem value must be finite and
        // between 0 and 500.
        if (catalog.Tablets == null || catalog.Tablets.PopulationPercentByRole == null ||
            new[] { "standard", "magic", "rare", "boss" }.Any(role => !catalog.Tablets.PopulationPercentByRole.TryGetValue(role, out var percent) || float.IsNaN(percent) || float.IsInfinity(percent) || percent < 0 || percent > 500) ||
            new[] { catalog.Tablets.TotemRadius, catalog.Tablets.MovementSlowPercent, catalog.Tablets.AttackSlowPercent, catalog.Tablets.EitrDrainPerSecond, catalog.Tablets.HealthDrainPerSecond }
                .Any(value => float.IsNaN(value) || float.IsInfinity(value) || value < 0 || value > 500))
            throw new ArgumentException("Tablet percentages must be finite and between 0 and 500.");
        // Slows must stay strictly below 100 and the radius must be above zero.
        if (catalog.Tablets.MovementSlowPercent >= 100 || catalog.Tablets.AttackSlowPercent >= 100 || catalog.Tablets.TotemRadius <= 0)
            throw new ArgumentException("Totem slows must be below 100 percent and radius must be positive.");
        return catalog;
    }
}
