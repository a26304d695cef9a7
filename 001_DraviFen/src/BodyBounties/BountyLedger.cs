using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace DraviFen.BodyBounties;

/// <summary>
/// The bounties and transactions of one world, kept in &lt;directory&gt;/&lt;world uid&gt;.json.
/// </summary>
internal sealed class BountyLedger
{
    internal sealed class LedgerData
    {
        public Dictionary<string, BountyRecord> Bounties = [];
        public Dictionary<string, BountyTransaction> Transactions = [];
    }

    private readonly string _path;

    internal LedgerData Data { get; private set; }

    internal BountyLedger(long worldUid, string directory)
    {
        _path = Path.Combine(directory, worldUid + ".json");
        Data = File.Exists(_path) ? JsonConvert.DeserializeObject<LedgerData>(File.ReadAllText(_path)) ?? new LedgerData() : new LedgerData();
    }

    /// <summary>
    /// Applies the change to a copy and writes it through a temporary file before the copy replaces
    /// Data, so a change that throws or cannot be saved leaves both the file and Data as they were.
    /// </summary>
    internal void Commit(Action<LedgerData> change)
    {
        LedgerData next = JsonConvert.DeserializeObject<LedgerData>(JsonConvert.SerializeObject(Data))!;
        change(next);
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        string temporary = _path + ".tmp";
        File.WriteAllText(temporary, JsonConvert.SerializeObject(next, Formatting.Indented));
        File.Move(temporary, _path, true);
        Data = next;
    }
}
