/*
 * Base for offering events. A subclass supplies an id, which also fixes the offering prefab name
 * "ve_offering_" + Id, along with texts and parameter validation. It overrides only the hooks it
 * needs: by default these do nothing, report no tier problem, skip building after a clear and
 * accept no progress. EventSnapshot holds an event id, its offering slot and the sealed parameter
 * copy that later hooks read.
 */
using System.Collections.Generic;

namespace ValheimEndgame;

internal abstract class EncounterEvent
{
    internal abstract string Id { get; }
    internal string OfferingPrefab => "ve_offering_" + Id;
    internal abstract string OfferingBase { get; }
    internal abstract string OfferingName { get; }
    internal abstract string OfferingDescription { get; }

    internal abstract void Validate(IReadOnlyDictionary<string, string> parameters);
    internal virtual string? TierProblem(
        IReadOnlyDictionary<string, string> parameters,
        int tier) => null;
    internal virtual void Snapshot(
        OfferingCatalog catalog,
        Dictionary<string, string> parameters)
    {
    }
    internal abstract string RewardText(
        IReadOnlyDictionary<string, string> parameters,
        int tier);
    internal virtual void BuildStage(EventStage stage)
    {
    }
    internal virtual bool BuildsAfterClear => false;
    internal virtual void AddRewards(EventRewards rewards)
    {
    }
    internal virtual void PrepareEncounter(
        EncounterDefinition definition,
        EventSnapshot snapshot)
    {
    }
    internal virtual bool AcceptProgress(int room, string key) => false;
}

public sealed class EventSnapshot
{
    public string Id { get; set; } = "";
    public int Slot { get; set; }
    public Dictionary<string, string> Parameters { get; set; } = [];
}
