/*
 * Defines the offering configuration read from YAML: slot counts per item rarity, per-event price
 * and tier settings, idol prices and a pool of shrine buffs. Load deserializes the text and runs
 * Validate, which throws ArgumentException at the first broken rule. A catalog from Load therefore
 * has every rarity key, unique event and buff IDs, and a non-null Parameters map on each event.
 * ShrineBuff also packs a buff list into one string and reads it back.
 */
namespace ValheimEndgame;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

public sealed class OfferingCatalog
{
    internal const int MaximumSlots = 3;
    /// <summary>
    /// Order matters, because Slots turns a numeric rarity into a name by its position in this
    /// array.
    /// </summary>
    internal static readonly string[] Rarities =
        { "unenchanted", "magic", "rare", "epic", "legendary", "mythic", "ancient" };
    public int SchemaVersion { get; set; }
    public Dictionary<string, int> SlotsByRarity { get; set; } = new Dictionary<string, int>();
    public List<EventSettings> Events { get; set; } = new List<EventSettings>();
    public Dictionary<string, int> IdolPrices { get; set; } = new Dictionary<string, int>();
    public List<ShrineBuff> ShrineBuffs { get; set; } = new List<ShrineBuff>();

    /// <summary>
    /// Clamps rarity into -1..5 and adds one, so -1 or lower reads "unenchanted", 0 reads "magic",
    /// 2 reads "epic" and 5 or higher reads "ancient". The dictionary lookup relies on Validate
    /// having required all seven keys.
    /// </summary>
    internal int Slots(int rarity)
    {
        return SlotsByRarity[Rarities[Math.Max(-1, Math.Min(rarity, 5)) + 1]];
    }

    internal EventSettings Settings(string id)
    {
        // Returns null when no event has this ID.
        return Events.FirstOrDefault(e => e.Id == id);
    }

    internal static OfferingCatalog Load(string yaml)
    {
        var catalog = Yaml.ConfigurationReader.Deserialize<OfferingCatalog>(yaml);
        // An empty document deserializes to null and is reported as a schema error.
        if (catalog == null) throw new ArgumentException("Expected schemaVersion: 1.");
        catalog.Validate();
        return catalog;
    }
    internal void Validate()
    {
        if (SchemaVersion != 1) throw new ArgumentException("Expected schemaVersion: 1.");
        // Every key must appear in IdolShop.Prefabs, and every price must lie in 1..100000.
        if (IdolPrices == null ||
            IdolPrices.Any(pair => !IdolShop.Prefabs.Contains(pair.Key) ||
                pair.Value < 1 || pair.Value > 100000))
        {
            throw new ArgumentException(
                "idolPrices must contain idol prefab names with prices between 1 and 100000 Frost Shards.");
        }
        // All seven rarity names must be present with no extra keys, and each value must be from 0
        // to MaximumSlots.
        if (SlotsByRarity == null ||
            Rarities.Any(r => !SlotsByRarity.ContainsKey(r)) ||
            SlotsByRarity.Count != Rarities.Length ||
            SlotsByRarity.Values.Any(n => n < 0 || n > MaximumSlots))
        {
            throw new ArgumentException(string.Format(
                "slotsByRarity needs {0}, each between 0 and {1}.",
                string.Join(", ", Rarities), MaximumSlots));
        }
        // The null check runs first, so the Select over e.Id never meets a null entry. Comparing
        // the distinct count with the list count rejects duplicate IDs.
        if (Events == null ||
            (Events.Any(e => e == null) ||
             Events.Select(e => e.Id).Distinct().Count() != Events.Count))
            throw new ArgumentException("Event IDs must be unique.");
        foreach (var setting in Events)
        {
            if (setting.Price < 1 || setting.Price > 100000)
            {
                throw new ArgumentException("events." + setting.Id +
                    ": price must be between 1 and 100000 coins.");
            }
            var definition = EncounterEvents.Get(setting.Id);
            if (definition == null)
            {
                throw new ArgumentException("events." + setting.Id +
                    ": no encounter event has this ID.");
            }
            if (setting.MinTier < 1 || setting.MaxTier > 15 ||
                setting.MinTier > setting.MaxTier)
            {
                throw new ArgumentException("events." + setting.Id +
                    ": tiers must be between 1 and 15 with minTier no higher than maxTier.");
            }
            // A missing parameters map is replaced with an empty one, so the event definition gets
            // a dictionary to check.
            setting.Parameters ??= new Dictionary<string, string>();
            // Whatever the definition throws is rethrown as ArgumentException carrying the event
            // ID and the innermost exception's message.
            try { definition.Validate(setting.Parameters); }
            catch (Exception error)
            {
                throw new ArgumentException("events." + setting.Id + ": " +
                    error.GetBaseException().Message);
            }
        }
        // A missing shrineBuffs list is treated as empty rather than as an error.
        ShrineBuffs ??= new List<ShrineBuff>();
        if (ShrineBuffs.Any(b => b == null) ||
            ShrineBuffs.Select(b => b.Id).Distinct().Count() != ShrineBuffs.Count)
        {
            throw new ArgumentException(
                "shrineBuffs IDs must be unique.");
        }
        foreach (var buff in ShrineBuffs)
        {
            if (!ShrineBuffKinds.All.Contains(buff.Id))
            {
                throw new ArgumentException("shrineBuffs." + buff.Id + ": unknown buff; use " +
                    string.Join(", ", ShrineBuffKinds.All) + ".");
            }
            if (buff.StrengthPercent < 1 || buff.StrengthPercent > 100)
            {
                throw new ArgumentException("shrineBuffs." + buff.Id +
                    ": strengthPercent must be between 1 and 100.");
            }
            if (buff.Duration < 1 || buff.Duration > 600)
            {
                throw new ArgumentException("shrineBuffs." + buff.Id +
                    ": duration must be between 1 and 600 seconds.");
            }
        }
        // An empty buff pool is rejected only when an enabled event has the ID buff_shrine.
        if (ShrineBuffs.Count == 0 &&
            Events.Any(e => e.Id == "buff_shrine" && e.Enabled))
        {
            throw new ArgumentException(
                "shrineBuffs needs at least one entry while the buff_shrine event is enabled.");
        }
    }
}

public sealed class ShrineBuff
{
    public string Id { get; set; } = "";
    public int StrengthPercent { get; set; }
    public int Duration { get; set; }

    /// <summary>
    /// Writes each buff as id:strength:duration using invariant culture and joins them with commas,
    /// so a buff with ID x at 20 percent for 30 seconds becomes x:20:30.
    /// </summary>
    internal static string Write(System.Collections.Generic.IEnumerable<ShrineBuff> buffs)
    {
        return string.Join(",", System.Linq.Enumerable.Select(buffs, b =>
            b.Id + ":" + b.StrengthPercent.ToString(CultureInfo.InvariantCulture) +
            ":" + b.Duration.ToString(CultureInfo.InvariantCulture)));
    }

    /// <summary>
    /// Reverses Write. Empty pieces between commas are skipped, each piece must split into exactly
    /// three parts, and NumberStyles.None rejects signs and whitespace. IDs and value ranges are
    /// not rechecked here.
    /// </summary>
    internal static System.Collections.Generic.List<ShrineBuff> Read(string saved)
    {
        var buffs = new System.Collections.Generic.List<ShrineBuff>();
        foreach (var piece in saved.Split(new[] { ',' },
            System.StringSplitOptions.RemoveEmptyEntries))
        {
            var part = piece.Split(':');
            int strength, duration;
            if (part.Length != 3 ||
                !int.TryParse(part[1], NumberStyles.None, CultureInfo.InvariantCulture, out strength) ||
                !int.TryParse(part[2], NumberStyles.None, CultureInfo.InvariantCulture, out duration))
            {
                throw new System.InvalidOperationException("The encounter's saved shrine pool is unreadable.");
            }
            buffs.Add(new ShrineBuff {
                Id = part[0], StrengthPercent = strength, Duration = duration });
        }
        // A saved string that yields no buffs throws instead of returning an empty pool.
        if (buffs.Count == 0)
            throw new System.InvalidOperationException("The encounter's saved shrine pool is empty.");
        return buffs;
    }
}

/// <summary>
/// Per-event settings whose defaults allow every tier from 1 to 15 at a price of 500. An event
/// stays disabled unless Enabled is set.
/// </summary>
public sealed class EventSettings
{
    public bool Enabled { get; set; }
    public string Id { get; set; } = "";
    public int MinTier { get; set; } = 1;
    public int MaxTier { get; set; } = 15;
    public int Price { get; set; } = 500;
    public Dictionary<string, string> Parameters { get; set; } = new Dictionary<string, string>();
}
