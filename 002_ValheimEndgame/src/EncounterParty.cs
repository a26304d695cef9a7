/*
 * Holds an in-memory view of encounter participants, stored as YAML in two record strings: the
 * participant list with deaths and active flags, and the list of players eligible at completion.
 * Refresh re-parses each string only when its text has changed. Changes set a dirty flag, and Save
 * writes the list back only when dirty. Deserialize rejects lists of more than 64 entries,
 * duplicate or zero IDs, and deaths outside 0 to 1000.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using YamlDotNet.Serialization;

namespace ValheimEndgame;

/// <summary>
/// Public settable properties let YamlDotNet write and rebuild members. An Id of zero is rejected
/// on load.
/// </summary>
public sealed class EncounterMember
{
    public long Id { get; set; }
    public string Name { get; set; } = "";
    public int Deaths { get; set; }
    public bool Active { get; set; }
}

internal sealed class EncounterParty
{
    internal const string Key = "VE_Room_Participants";
    internal const string CompletionKey = "VE_Room_CompletionPlayers";
    internal const string EntryKey = "VE_EncounterActiveRun";
    internal const string LocalEntryKey = "melravex.ValheimEndgame.ActiveEncounter";
    internal const string DeathRunKey = "VE_EncounterDeathRun";
    internal const string DeathCountKey = "VE_EncounterDeaths";

    private static readonly ISerializer Serializer = new SerializerBuilder().Build();
    private static readonly IDeserializer Deserializer = new DeserializerBuilder().IgnoreUnmatchedProperties().Build();
    /// <summary>
    /// Holds the last text read or written for each key, so Refresh can skip re-parsing unchanged
    /// data.
    /// </summary>
    private string runId = "", source = "", completionSource = "";
    private Dictionary<long, EncounterMember> members = new();
    private HashSet<long> eligible = new();
    private bool dirty;

    internal IEnumerable<EncounterMember> Members => members.Values;
    internal int TotalDeaths { get; private set; }

    internal void Refresh(ZDO record, string run)
    {
        if (run != runId)
        {
            // A new run discards all state, including unsaved changes, so no members carry over
            // from an earlier run.
            runId = run; source = ""; completionSource = "";
            members.Clear(); eligible.Clear(); TotalDeaths = 0; dirty = false;
        }
        string serialized = record.GetString(Key);
        // A changed stored string replaces the local members and drops any unsaved local changes.
        if (serialized != source)
        {
            members = Deserialize(serialized).ToDictionary(member => member.Id);
            TotalDeaths = members.Values.Sum(member => member.Deaths);
            source = serialized; dirty = false;
        }
        string completion = record.GetString(CompletionKey);
        if (completion != completionSource)
        {
            eligible = new HashSet<long>(Deserialize(completion).Select(member => member.Id));
            completionSource = completion;
        }
    }

    internal bool HasHistory(long id) => members.ContainsKey(id);
    internal bool IsActive(long id) => members.TryGetValue(id, out EncounterMember member) && member.Active;
    internal bool IsEligible(long id) => eligible.Contains(id);
    internal int Deaths(long id) => members.TryGetValue(id, out EncounterMember member) ? member.Deaths : 0;

    internal void Join(long id, string name)
    {
        if (!members.TryGetValue(id, out EncounterMember member))
        {
            // This cap matches the 64-entry limit in Deserialize, so a saved list always loads
            // back.
            if (members.Count >= 64) throw new InvalidOperationException("Encounter participant limit reached.");
            member = new EncounterMember { Id = id };
            members.Add(id, member); dirty = true;
        }
        if (member.Name != name) { member.Name = name; dirty = true; }
        // Rejoining reactivates a member and keeps their existing death count.
        SetActive(id, true);
    }

    internal void SetActive(long id, bool active)
    {
        if (!members.TryGetValue(id, out EncounterMember member) || member.Active == active) return;
        member.Active = active; dirty = true;
    }

    internal void RecordDeaths(long id, int count)
    {
        if (!members.TryGetValue(id, out EncounterMember member)) return;
        // Deaths are clamped to 0 to 1000 and only ever rise. A member at 3 reported at 2 is
        // ignored, reported at 5 adds 2 to TotalDeaths, and 5000 becomes 1000.
        count = Math.Max(0, Math.Min(1000, count));
        if (count <= member.Deaths) return;
        TotalDeaths += count - member.Deaths;
        member.Deaths = count; dirty = true;
    }

    internal void Save(ZDO record)
    {
        if (!dirty) return;
        // Keeping the written text as source lets the next Refresh see this write as unchanged.
        source = Serializer.Serialize(members.Values.ToList()); record.Set(Key, source); dirty = false;
    }

    internal void CaptureCompletion(ZDO record, Func<long, bool> aliveInside)
    {
        // Only Id and Name are copied, so completion entries have zero deaths and are inactive.
        // The eligible set is replaced at once without waiting for Refresh.
        List<EncounterMember> completed = members.Values.Where(member => member.Active && aliveInside(member.Id))
            .Select(member => new EncounterMember { Id = member.Id, Name = member.Name }).ToList();
        completionSource = Serializer.Serialize(completed);
        record.Set(CompletionKey, completionSource);
        eligible = new HashSet<long>(completed.Select(member => member.Id));
    }

    internal static List<EncounterMember> ReadCompletion(ZDO record) => Deserialize(record.GetString(CompletionKey));

    private static List<EncounterMember> Deserialize(string value)
    {
        if (value.Length == 0) return new List<EncounterMember>();
        var members = Deserializer.Deserialize<List<EncounterMember>>(value);
        // One bad entry makes the whole list throw; entries are not skipped.
        if (members == null || members.Count > 64 || members.Any(member => member == null || member.Id == 0 ||
                member.Name == null || member.Deaths < 0 || member.Deaths > 1000) ||
            members.Select(member => member.Id).Distinct().Count() != members.Count)
            throw new InvalidOperationException("Invalid encounter participants.");
        return members;
    }
}
