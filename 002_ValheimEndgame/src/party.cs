/*
 * Holds one encounter's participant roster and its reward-eligible subset, both mirrored as YAML
 * strings on a ZDO. Refresh is called with the record and current run id: it resets all state when
 * the run changes, and reparses each stored string only when it differs from the copy last read or
 * written. Join, SetActive and RecordDeaths change the in-memory roster and mark it dirty, and
 * Save writes it back only then. CaptureCompletion writes a separate eligibility list. Deserialize
 * validates both strings and throws on any malformed roster.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using static ValheimEndgame.Yaml;

namespace ValheimEndgame
{
    /// <summary>
    /// One serialized roster entry; Deaths stays within 0 to 1000 through RecordDeaths and
    /// Deserialize.
    /// </summary>
    public sealed class EncounterMember
    {
        public long Id { get; set; }
        public string Name { get; set; } = "";
        public int Deaths { get; set; }
        public bool Active { get; set; }
    }

    // The participant list keeps permanent history, while the active flag
    // tracks who is currently taking part.
    internal sealed class EncounterParty
    {
        internal const string Key = "VE_Room_Participants";
        internal const string CompletionKey = "VE_Room_CompletionPlayers";
        internal const string EntryKey = "VE_EncounterActiveRun";
        internal const string LocalEntryKey = "melravex.ValheimEndgame.ActiveEncounter";

        internal const string DeathRunKey = "VE_EncounterDeathRun";
        internal const string DeathCountKey = "VE_EncounterDeaths";
        /// <summary>
        /// runId, source and completionSource are the last strings seen, which Refresh compares
        /// against to skip reparsing.
        /// </summary>
        private string runId = "";
        private string source = "";
        private string completionSource = "";
        private Dictionary<long, EncounterMember> members = new Dictionary<long, EncounterMember>();
        private HashSet<long> eligible = new HashSet<long>();
        /// <summary>
        /// True while the in-memory roster differs from source; Save writes only in that case.
        /// </summary>
        private bool dirty;

        internal IEnumerable<EncounterMember> Members => members.Values;
        internal int TotalDeaths { get; private set; }

        // Stored strings are re-read only when they differ from the last copy.
        internal void Refresh(ZDO record, string run)
        {
            // A new run discards the previous run's roster. Blanking both source strings makes the
            // next comparisons reparse any non-empty stored value.
            if (run != runId)
            {
                runId = run;
                source = "";
                completionSource = "";
                members.Clear();
                eligible.Clear();
                TotalDeaths = 0;
                dirty = false;
            }
            var memberValue = record.GetString(Key);
            if (memberValue != source)
            {
                // Reparsing replaces the whole dictionary and clears dirty, so in-memory changes
                // not yet saved give way to the stored string. ToDictionary relies on Deserialize
                // having rejected duplicate ids.
                members = Deserialize(memberValue).ToDictionary(member => member.Id);
                // The party's death count is the sum of individual deaths.
                TotalDeaths = members.Values.Sum(member => member.Deaths);
                source = memberValue;
                dirty = false;
            }
            var completionValue = record.GetString(CompletionKey);
            if (completionValue != completionSource)
            {
                // The eligible set is rebuilt only from the completion string and never from the
                // roster.
                eligible = new HashSet<long>(Deserialize(completionValue).Select(member => member.Id));
                completionSource = completionValue;
            }
        }

        internal bool HasHistory(long id) { return members.ContainsKey(id); }

        internal bool IsActive(long id)
        {
            return members.TryGetValue(id, out var member) && member.Active;
        }

        internal bool IsEligible(long id) { return eligible.Contains(id); }

        internal int Deaths(long id)
        {
            return members.TryGetValue(id, out var member) ? member.Deaths : 0;
        }

        internal void Join(long id, string name)
        {
            if (!members.TryGetValue(id, out var member))
            {
                // The 64-member cap matches Deserialize's limit, so a saved roster always
                // reparses. Returning members are accepted even at the cap.
                if (members.Count >= 64) throw new InvalidOperationException("Encounter participant limit reached.");
                member = new EncounterMember { Id = id };
                members.Add(id, member);
                dirty = true;
            }
            // Rejoining refreshes the stored name and reactivates the member through SetActive.
            if (member.Name != name) { member.Name = name; dirty = true; }
            SetActive(id, true);
        }

        internal void SetActive(long id, bool active)
        {
            if (!members.TryGetValue(id, out var member) || member.Active == active) return;
            member.Active = active;
            dirty = true;
        }

        internal void RecordDeaths(long id, int count)
        {
            if (!members.TryGetValue(id, out var member)) return;
            // Counts only rise. Example: stored 3 and count 5 adds 2 to TotalDeaths and stores 5;
            // count 2 is ignored; count 5000 is clamped to 1000.
            count = Math.Max(0, Math.Min(1000, count));
            if (count <= member.Deaths) return;
            TotalDeaths += count - member.Deaths;
            member.Deaths = count;
            dirty = true;
        }

        internal void Save(ZDO record)
        {
            if (!dirty) return;
            // Storing the written string as source lets the next Refresh treat it as already read.
            source = Writer.Serialize(members.Values.ToList());
            record.Set(Key, source);
            dirty = false;
        }

        // Completion is a separate snapshot from Key. Later room joins extend history
        // but can never become reward eligibility by reading the same string.
        internal void CaptureCompletion(ZDO record, Func<long, bool> aliveInside)
        {
            // Only members that are active and that the callback reports alive inside are
            // included. Copies carry Id and Name, so their Deaths stay 0.
            var snapshot = members.Values
                .Where(member => member.Active && aliveInside(member.Id))
                .Select(member => new EncounterMember { Id = member.Id, Name = member.Name })
                .ToList();
            // completionSource and eligible are updated together, so Refresh will not reparse this
            // same string.
            completionSource = Writer.Serialize(snapshot);
            record.Set(CompletionKey, completionSource);
            eligible = new HashSet<long>(snapshot.Select(member => member.Id));
        }

        internal static List<EncounterMember> ReadCompletion(ZDO record)
        {
            return Deserialize(record.GetString(CompletionKey));
        }

        private static List<EncounterMember> Deserialize(string value)
        {
            // An empty stored string means no participants.
            if (value.Length == 0) return new List<EncounterMember>();
            var parsed = Yaml.CompatibleReader.Deserialize<List<EncounterMember>>(value);
            // Rejects a null list, more than 64 entries, any null entry, zero id, null name,
            // deaths outside 0 to 1000, or repeated ids.
            if (parsed == null || parsed.Count > 64 || parsed.Any(member =>
                    member == null || member.Id == 0 || member.Name == null
                    || member.Deaths < 0 || member.Deaths > 1000)
                || parsed.Select(member => member.Id).Distinct().Count() != parsed.Count)
            {
                throw new InvalidOperationException("Invalid encounter participants.");
            }
            return parsed;
        }
    }
}
