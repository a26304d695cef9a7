/*
 * Loads and checks the YAML data for tiered encounters: a creature catalog that builds ten-wave
 * encounter definitions, and a reward catalog that works out rarity fallback and roll counts.
 * MonsterCatalog.Load and RewardCatalog.Load read camelCase YAML, reject duplicate keys, and then
 * validate, so a catalog they return has passed its checks. MonsterCatalog.Build copies pacing,
 * reward and room settings from a template EventDefinition. It fills one wave per Layout entry
 * with randomly drawn enabled prefabs, shifts star ranges by tier, and then validates the result.
 * In RewardCatalog, Eligible, Fallback and EffectiveProbabilities share one rule: a rarity table
 * with no eligible item at a tier passes its probability to the next table in list order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

namespace ValheimEndgame
{
    /// <summary>
    /// Holds one encounter's settings and its waves; each inner list of Waves is one wave of
    /// creature entries that spawn together.
    /// </summary>
    public sealed class EventDefinition
    {
        public string Id { get; set; } = "";
        public int Tier { get; set; }
        public bool Enabled { get; set; }
        public string StartMessage { get; set; } = "";
        public string EndMessage { get; set; } = "";
        public float SpawnInterval { get; set; } = 2f;
        public float GroupDelay { get; set; } = 8f;
        public int MaxAlive { get; set; } = 8;
        public RewardCatalog Rewards { get; set; }
        public EncounterTablet Tablet { get; set; }
        public List<List<CreatureEntry>> Waves { get; set; } = [];
        public string Theme { get; set; } = "";
        public int Attempts { get; set; } = 7;
        public int WavesPerRoom { get; set; } = 3;
        /// <summary>
        /// Holds at most one room name per group of WavesPerRoom consecutive waves, as Validate
        /// enforces.
        /// </summary>
        public List<string> StageRooms { get; set; } = [];
        public bool Leaderboard { get; set; } = true;
        public bool AdvancesProgression { get; set; } = true;

        /// <summary>
        /// Throws ArgumentException at the first failing group of checks and returns normally when
        /// every check passes.
        /// </summary>
        public void Validate()
        {
            // The Finite checks come first because NaN fails every comparison, so a NaN
            // SpawnInterval would slip past the lower-bound test on its own.
            if (string.IsNullOrWhiteSpace(Id) || Tier < 1 || Tier > 15 || !Finite(SpawnInterval) || SpawnInterval < .1f || !Finite(GroupDelay) || GroupDelay < 0 || MaxAlive < 1 || MaxAlive > 100 || Waves == null || Waves.Count == 0 || Waves.Count > 15)
                throw new ArgumentException("Invalid encounter ID, tier, pacing, or groups.");
            // The room cap is a ceiling division; for example, 10 waves at 3 per room gives (10 +
            // 2) / 3 = 4 rooms at most. A Theme is required only when a Tablet is set.
            if (Attempts < 1 || Attempts > 7 || WavesPerRoom < 1 || WavesPerRoom > 15 || StageRooms == null || StageRooms.Any(room => room == null) || StageRooms.Count > (Waves.Count + WavesPerRoom - 1) / WavesPerRoom || (Tablet != null && string.IsNullOrWhiteSpace(Theme)))
                throw new ArgumentException("Invalid encounter attempts, stage rooms, or theme.");
            foreach (var wave in Waves)
            {
                // The role list leaves out "excluded". MinStars and MaxStars must be both set or
                // both null. The lifted comparisons yield false when a value is null, so the range
                // tests apply only when set. A wave may hold at most 500 creatures in total.
                if (wave == null || wave.Count == 0 || wave.Any(e => e == null || string.IsNullOrWhiteSpace(e.Prefab) || new[] { "standard", "magic", "rare", "miniboss", "boss" }.Contains(e.Role) == false || e.Amount < 1 || e.Amount > 100 || e.Stars < 0 || e.Stars > 10000 || (e.MinStars is not null) != (e.MaxStars is not null) || (e.MinStars < 0) || (e.MaxStars > 10000) || e.MaxStars < e.MinStars) || wave.Sum(e => e.Amount) > 500)
                    throw new ArgumentException("Invalid prefab, count, or stars.");
                // A null modifier list appears as a null group, so it is rejected here along with
                // blank names.
                foreach (var entry in wave) if (entry.Modifiers != null && entry.Modifiers.Groups.Any(g => g == null || g.Any(string.IsNullOrWhiteSpace)))
                        throw new ArgumentException("Empty SLS modifier name.");
            }
        }

        /// <summary>
        /// Returns true only for values that are neither NaN nor an infinity.
        /// </summary>
        private static bool Finite(float n) => !float.IsNaN(n) && !float.IsInfinity(n);
    }

    /// <summary>
    /// Describes one spawn line within a wave. Build fills MinStars and MaxStars from the catalog
    /// range and leaves Stars at zero.
    /// </summary>
    public sealed class CreatureEntry
    {
        public string Prefab { get; set; } = "";
        public string Role { get; set; } = "standard";
        public int Amount { get; set; }
        public int Stars { get; set; }
        public bool WorldStars { get; set; }
        public int? MinStars { get; set; }
        public int? MaxStars { get; set; }
        public CreatureModifiers Modifiers { get; set; }
    }

    public sealed class CreatureModifiers
    {
        public List<string> Major { get; set; } = [];
        public List<string> Minor { get; set; } = [];
        public List<string> Boss { get; set; } = [];
        /// <summary>
        /// Keeps the computed group view out of YAML reading and writing, so only the three named
        /// lists appear as keys.
        /// </summary>
        [YamlDotNet.Serialization.YamlIgnore]
        public IEnumerable<List<string>> Groups => [Major, Minor, Boss];
    }

    /// <summary>
    /// Lists every known creature, the miniboss and boss rosters, and a fixed ten-wave layout, and
    /// from these generates encounters for tiers 1 to 15.
    /// </summary>
    public sealed class MonsterCatalog
    {
        /// <summary>
        /// StarsPerTier is how far RangeAt shifts a creature's star range for each tier above 1.
        /// </summary>
        public const int MinimumTier = 1, MaximumTier = 15, StarsPerTier = 3;
        /// <summary>
        /// Accepts "excluded" as a catalog role, which EventDefinition rejects; Validate therefore
        /// requires excluded creatures to be disabled.
        /// </summary>
        private static readonly string[] Roles = ["standard", "magic", "rare", "miniboss", "boss", "excluded"];
        public int SchemaVersion { get; set; }
        public string Notes { get; set; } = "";
        public Dictionary<string, CatalogCreature> Creatures { get; set; } = [];
        public List<string> Minibosses { get; set; } = [];
        public List<string> Bosses { get; set; } = [];
        public List<WavePlan> Layout { get; set; } = [];

        /// <summary>
        /// Throws ArgumentException when the YAML yields no object or fails Validate.
        /// </summary>
        public static MonsterCatalog Load(string yaml)
        {
            var catalog = new DeserializerBuilder().WithNamingConvention(CamelCaseNamingConvention.Instance)
                .WithDuplicateKeyChecking().Build().Deserialize<MonsterCatalog>(yaml)
                ?? throw new ArgumentException("Empty creature catalog.");
            catalog.Validate();
            return catalog;
        }

        public void Validate()
        {
            if (SchemaVersion != 2) throw new ArgumentException("Expected creatures.yaml schemaVersion: 2.");
            if (Creatures == null || Minibosses == null || Bosses == null || Layout == null || Layout.Count != 10)
                throw new ArgumentException("Invalid creature catalog or ten-wave layout.");
            foreach (var pair in Creatures)
            {
                var creature = pair.Value;
                // An enabled creature needs a star baseline and a role other than "excluded"; a
                // disabled one needs neither.
                if (string.IsNullOrWhiteSpace(pair.Key) || creature == null || !Roles.Contains(creature.Role) ||
                    creature.Biomes == null || creature.Biomes.Any(string.IsNullOrWhiteSpace) ||
                    creature.WaveLimits == null || (creature.Enabled && (creature.Role == "excluded" || creature.Stars == null)))
                    throw new ArgumentException("Invalid catalog creature: " + pair.Key);
                // The cap of 9958 keeps the top tier inside EventDefinition's 10000-star limit:
                // 9958 + 3 × (15 − 1) = 10000.
                if (creature.Stars != null && (creature.Stars.MinStars < 0 || creature.Stars.MaxStars < creature.Stars.MinStars || creature.Stars.MaxStars > 9958))
                    throw new ArgumentException("Invalid Tier 1 star range: " + pair.Key);
                // Keys are tiers and values are the most of this prefab allowed in a single wave
                // at that tier.
                if (creature.WaveLimits.Any(limit => limit.Key < 1 || limit.Key > MaximumTier || limit.Value < 1 || limit.Value > 100))
                    throw new ArgumentException("Invalid wave limit: " + pair.Key);
            }
            foreach (var roster in new[] { Minibosses, Bosses })
            {
                // Each roster must be non-empty, hold no duplicates, and name existing,
                // non-excluded creatures. Disabled roster members pass here, and Candidates
                // filters them out later.
                if (roster.Count == 0 || roster.Distinct().Count() != roster.Count || roster.Any(name => string.IsNullOrWhiteSpace(name) || !Creatures.TryGetValue(name, out var c) || c.Role == "excluded"))
                    throw new ArgumentException("Missing, excluded or duplicate creature in special wave roster.");
            }
            // Any enabled creature whose role is boss or miniboss must appear in at least one
            // roster. Roster membership itself is not tied to a creature's role.
            foreach (var pair in Creatures) if (pair.Value.Enabled && (pair.Value.Role == "boss" || pair.Value.Role == "miniboss") && !Minibosses.Contains(pair.Key) && !Bosses.Contains(pair.Key))
                throw new ArgumentException("Enabled creature is absent from special wave rosters: " + pair.Key);
            for (int i = 0; i < Layout.Count; i++)
            {
                var w = Layout[i];
                // Waves 3, 6 and 9 (indices 2, 5, 8) must be miniboss waves, wave 10 the boss
                // wave, and all others regular.
                var expected = i == 9 ? "boss" : (i is 2 or 5 or 8 ? "miniboss" : "regular");
                // Every wave, special ones included, needs at least one standard, magic or rare
                // creature besides any roster pick.
                if (w == null || w.Kind != expected || w.Standard < 0 || w.Magic < 0 || w.Rare < 0 || w.Standard > 100 || w.Magic > 100 || w.Rare > 100 || w.Standard + w.Magic + w.Rare == 0)
                    throw new ArgumentException("Invalid wave layout entry " + (i + 1));
            }
        }

        /// <summary>
        /// Miniboss and boss picks come from the rosters in list order; the other roles come from
        /// creatures whose Role matches. Both are then narrowed to enabled creatures.
        /// </summary>
        public List<string> Candidates(string role) => (role == "miniboss" ? Minibosses : role == "boss" ? Bosses : Creatures.Where(pair => pair.Value.Role == role).Select(pair => pair.Key)).Where(name => Creatures[name].Enabled).ToList();
        /// <summary>
        /// A plain role must have candidates only if some layout wave asks for it. For example,
        /// with Rare at zero in every wave, no enabled rare creature is needed. Miniboss and boss
        /// candidates are always required.
        /// </summary>
        public bool Supports(int tier) => tier is >= MinimumTier and <= MaximumTier &&
                    new[] { "standard", "magic", "rare" }.Where(role => Layout.Any(wave => role == "standard" ? wave.Standard > 0 : role == "magic" ? wave.Magic > 0 : wave.Rare > 0)).Concat(new[] { "miniboss", "boss" }).All(role => Candidates(role).Count > 0);
        /// <summary>
        /// Requires a non-null settings template and throws for an unsupported tier. Each call
        /// draws prefabs again, so two builds of the same tier can differ.
        /// </summary>
        public EventDefinition Build(int tier, EventDefinition settings)
        {
            if (!Supports(tier)) throw new ArgumentException("Monster catalog unavailable for tier.");
            // Tablet and Theme are not copied, so generated events carry no tablet. StageRooms is
            // copied into a new list, so later edits to the template do not reach the event.
            var evt = new EventDefinition
            {
                Id = $"all-tier-{tier}", Tier = tier, Enabled = true,
                StartMessage = $"Tier {tier}. Ten waves.", EndMessage = $"Tier {tier} complete.",
                SpawnInterval = settings.SpawnInterval, GroupDelay = settings.GroupDelay, MaxAlive = settings.MaxAlive,
                Rewards = settings.Rewards, Attempts = settings.Attempts, WavesPerRoom = settings.WavesPerRoom,
                StageRooms = [.. settings.StageRooms], Leaderboard = settings.Leaderboard,
                AdvancesProgression = settings.AdvancesProgression
            };
            foreach (var plan in Layout)
            {
                var wave = new List<CreatureEntry>();
                // A special wave gets one roster creature first, ahead of its standard, magic and
                // rare entries.
                if (plan.Kind != "regular") Add(wave, Candidates(plan.Kind), tier, 1);
                // Roles are filled in the order standard, magic, rare. A single randomly chosen
                // prefab takes the whole count for its role.
                foreach (var counts in new Dictionary<string, int> { ["standard"] = plan.Standard, ["magic"] = plan.Magic, ["rare"] = plan.Rare })
                    if (counts.Value > 0) Add(wave, Candidates(counts.Key), tier, counts.Value);
                evt.Waves.Add(wave);
            }
            // Rechecks the generated event against the same rules applied to encounters read from
            // YAML.
            evt.Validate();
            return evt;
        }
        /// <summary>
        /// Requires a non-empty names list; Supports guarantees this for every role the layout
        /// uses. The entry's Role is the creature's catalog role, not the slot it fills.
        /// </summary>
        private void Add(List<CreatureEntry> wave, List<string> names, int tier, int amount)
        {
            // UnityEngine.Random.Range with int arguments excludes the upper bound, so each name
            // is equally likely.
            var prefab = names[UnityEngine.Random.Range(0, names.Count)];
            var c = Creatures[prefab];
            var range = c.RangeAt(tier);
            // The tier's limit counts what the same prefab already has in this wave. For example,
            // limit 4, one earlier entry of 1, and a request of 6 give min(6, 3) = 3. A result of
            // zero or less adds nothing.
            if (c.WaveLimits.TryGetValue(tier, out var limit)) amount = Math.Min(amount, limit - wave.Where(e => e.Prefab == prefab).Sum(e => e.Amount));
            if (amount > 0) wave.Add(new CreatureEntry { Prefab = prefab, Role = c.Role, Amount = amount, MinStars = range.MinStars, MaxStars = range.MaxStars });
        }
    }

    public sealed class CatalogCreature
    {
        public string Role { get; set; } = "";
        public bool Enabled { get; set; }
        public CatalogStarRange Stars { get; set; }
        public List<string> Biomes { get; set; } = [];
        public Dictionary<int, int> WaveLimits { get; set; } = [];
        public string Notes { get; set; } = "";
        /// <summary>
        /// Shifts the tier 1 baseline by three stars per tier. For example, a baseline of 1–2 at
        /// tier 4 gives delta 9 and a range of 10–11. Throws when there is no baseline or the tier
        /// is out of range.
        /// </summary>
        public CatalogStarRange RangeAt(int tier)
        {
            if (Stars == null || tier < 1 || tier > MonsterCatalog.MaximumTier) throw new ArgumentOutOfRangeException(nameof(tier), "A Tier 1 baseline and a tier from 1 to 15 are required.");
            int delta = MonsterCatalog.StarsPerTier * (tier - 1);
            return new CatalogStarRange { MinStars = Stars.MinStars + delta, MaxStars = Stars.MaxStars + delta };
        }
    }
    public sealed class CatalogStarRange
    {
        public int MinStars { get; set; }
        public int MaxStars { get; set; }
        public string Status { get; set; } = "";
    }
    /// <summary>
    /// Kind must match the position rules in MonsterCatalog.Validate; Standard, Magic and Rare are
    /// creature counts for that wave.
    /// </summary>
    public sealed class WavePlan
    {
        public string Kind { get; set; } = "regular";
        public int Standard { get; set; }
        public int Magic { get; set; }
        public int Rare { get; set; }
    }

    /// <summary>
    /// Holds the reward items, ordered rarity tables with overall probabilities, and roll rules.
    /// After Validate, every positive-probability table resolves to a table with eligible items at
    /// every tier from 1 to 15.
    /// </summary>
    public sealed class RewardCatalog
    {
        public int SchemaVersion { get; set; } = 1;
        public List<RewardItem> Items { get; set; } = [];
        public List<RewardRarity> Rarities { get; set; } = [];
        public RewardRules Rules { get; set; } = new();
        public static RewardCatalog Load(string yaml)
        {
            var catalog = new DeserializerBuilder()
                .WithNamingConvention(CamelCaseNamingConvention.Instance)
                .WithDuplicateKeyChecking()
                .Build().Deserialize<RewardCatalog>(yaml)
                ?? throw new ArgumentException("rewards.yaml must contain a reward catalog.");
            catalog.Validate();
            return catalog;
        }
        public void Validate()
        {
            Require(SchemaVersion == 1, "schemaVersion", "must be 1");
            // The explicit null check runs before Require because the Count and All calls would
            // otherwise fail on a null list.
            if (Items == null) throw new ArgumentException("rewards.yaml items must contain item definitions.");
            Require(Items.Count > 0 && Items.All(i => i != null), "items", "must contain item definitions");
            Require(Items.Select(i => i.Id).Distinct().Count() == Items.Count, "items", "IDs must be unique");
            foreach (var item in Items)
            {
                var path = $"items.{item.Id}";
                // An item needs a prefab unless it is a random legendary set rune. Rune items must
                // leave prefab, enchantment and tablet settings at their defaults and use quantity
                // 1.
                Require(!string.IsNullOrWhiteSpace(item.Id) && (item.RandomLegendarySetRune || !string.IsNullOrWhiteSpace(item.Prefab)), path, "requires id and prefab, or randomLegendarySetRune");
                if (item.RandomLegendarySetRune) Require(item.Prefab == "" && item.MinQuantity == 1 && item.MaxQuantity == 1 && item.Enchantment == null && item.TabletTier == 0 && item.TabletTheme == "", path, "randomLegendarySetRune requires quantity 1 and no prefab, enchantment or tablet settings");
                Require(item.MinTier >= 1 && item.MaxTier <= 15 && item.MinTier <= item.MaxTier, path, "tier range must be within 1–15");
                Require(item.MinQuantity >= 1 && item.MaxQuantity >= item.MinQuantity && item.MaxQuantity <= 1000, path, "quantity range must be within 1–1000");
                Require(item.TabletTier >= 0 && item.TabletTier <= 15, path + ".tabletTier", "must be 0 (encounter tier) or 1–15");
                Require(item.TabletTheme != null, path + ".tabletTheme", "must be a theme name or an empty string");
                // Definition may be empty but not null; Power must be finite and lie above 0, up
                // to 10.
                Require(item.Enchantment == null || (Finite(item.Enchantment.Power) && item.Enchantment.Power > 0 && item.Enchantment.Power <= 10 && item.Enchantment.Definition != null &&
                    new[] { "Magic", "Rare", "Epic", "Legendary", "Mythic", "Ancient" }.Contains(item.Enchantment.Rarity)), path + ".enchantment", "requires a valid Epic Loot rarity, an optional definition string, and power between 0 and 10");
            }
            if (Rarities == null) throw new ArgumentException("rewards.yaml rarities must contain ordered rarity tables.");
            Require(Rarities.Count > 0 && Rarities.All(r => r != null), "rarities", "must contain ordered rarity tables");
            Require(Rarities.Select(r => r.Id).Distinct().Count() == Rarities.Count, "rarities", "IDs must be unique");
            foreach (var rarity in Rarities)
            {
                var path = "rarities." + rarity.Id;
                Require(!string.IsNullOrWhiteSpace(rarity.Id) && Finite(rarity.Probability) && rarity.Probability >= 0 && rarity.Probability <= 1,
                    path, "requires an id and probability between 0 and 1");
                if (rarity.Entries == null) throw new ArgumentException("rewards.yaml " + path + ".entries must be a list.");
                Require(rarity.Entries.All(e => e != null), path + ".entries", "must be a list");
                // One table may list an item only once, though the same item may appear in several
                // tables.
                Require(rarity.Entries.Select(e => e.Item).Distinct().Count() == rarity.Entries.Count, path, "item references must be unique");
                foreach (var entry in rarity.Entries) Require(Items.Any(i => i.Id == entry.Item) && Finite(entry.Weight) && entry.Weight > 0 && entry.Weight <= 1000000, path + "." + entry.Item, "must reference an item with a positive weight no greater than 1000000");
            }
            // The tolerance allows for floating-point rounding when probabilities such as 0.1 and
            // 0.2 are summed.
            Require(Math.Abs(Rarities.Sum(r => r.Probability) - 1) < .000001, "rarities", "overall probabilities must sum to 1");
            if (Rules == null) throw new ArgumentException("rewards.yaml rules are required.");
            Require(Rules.BaseRolls >= 0 && Rules.BaseRolls <= 64 && Rules.RollsPerTier >= 0 && Rules.RollsPerTier <= 64 && Rules.MaxRolls >= 1 && Rules.MaxRolls <= 64, "rules", "baseRolls/rollsPerTier must be 0–64; maxRolls must be 1–64");
            // Holds one roll contribution per wave; RollCount adds all of them together regardless
            // of tier.
            Require(Rules.WaveRolls != null && Rules.WaveRolls.Count >= 1 && Rules.WaveRolls.Count <= 15 && Rules.WaveRolls.All(n => n >= 0 && n <= 64), "rules.waveRolls", "requires one contribution between 0 and 64 for each wave, including the final boss");
            Require(Rules.BaseRolls + Rules.WaveRolls.Sum() > 0, "rules", "must grant at least one roll at tier 1");
            if (Rules.CategoryBonuses == null || Rules.ModifierBonuses == null) throw new ArgumentException("rewards.yaml rules require categoryBonuses and modifierBonuses.");
            // All four category keys must be present, each with a finite value from 0 to 500
            // percent.
            foreach (var key in new[] { "population", "hazards", "totems", "creatures" }) Require(Rules.CategoryBonuses.TryGetValue(key, out var b) && Finite(b) && b >= 0 && b <= 500, "rules.categoryBonuses." + key, "must be between 0 and 500 percent");
            Require(Rules.ModifierBonuses.All(p => !string.IsNullOrWhiteSpace(p.Key) && Finite(p.Value) && p.Value >= 0 && p.Value <= 500), "rules.modifierBonuses", "requires named bonuses between 0 and 500 percent");
            // Checks every tier and every positive-probability table, so EffectiveProbabilities
            // never meets a missing fallback within tiers 1 to 15.
            for (int n = 1; n <= 15; n++) for (int r = 0; r < Rarities.Count; r++) if (Rarities[r].Probability > 0)
                        Require(Fallback(r, n) >= 0, "rarities." + Rarities[r].Id, $"tier {n} needs an eligible entry in this table or a lower rarity table");
        }
        /// <summary>
        /// Resolves each entry to its item, relying on Validate for exactly one matching ID, and
        /// keeps only enabled items whose tier range holds the tier.
        /// </summary>
        internal List<(RewardItem Item, double Weight)> Eligible(int rarity, int tier)
            => Rarities[rarity].Entries.Select(e => (Item: Items.Single(i => i.Id == e.Item), e.Weight)).Where(e => e.Item.Enabled && tier >= e.Item.MinTier && tier <= e.Item.MaxTier).ToList();
        /// <summary>
        /// Searches from the given table toward the end of the list and returns the first index
        /// with an eligible item, or -1 when none has one.
        /// </summary>
        internal int Fallback(int rarity, int tier) { for (int r = rarity; r < Rarities.Count; r++) if (Eligible(r, tier).Count > 0) return r; return -1; }
        /// <summary>
        /// Moves each table's probability to its fallback. For example, with A 0.2, B 0.5, C 0.3
        /// and nothing eligible in A, the result is A 0, B 0.7, C 0.3. Tables with zero probability
        /// keep 0.
        /// </summary>
        public Dictionary<string, double> EffectiveProbabilities(int tier)
        {
            var result = Rarities.ToDictionary(r => r.Id, _ => 0d);
            for (int r = 0; r < Rarities.Count; r++) if (Rarities[r].Probability > 0) result[Rarities[Fallback(r, tier)].Id] += Rarities[r].Probability;
            return result;
        }
        /// <summary>
        /// Example: base 1, wave rolls summing to 10, tier 3, 1 roll per tier and a bonus of 25
        /// give (1 + 10 + 2) × 1.25 = 16.25. This rounds up to 17 and is then capped at MaxRolls.
        /// The checked cast throws OverflowException when the product exceeds int.
        /// </summary>
        internal int RollCount(int tier, float modifierBonus) => Math.Min(Rules.MaxRolls, checked((int)Math.Ceiling((Rules.BaseRolls + Rules.WaveRolls.Sum() + (tier - 1) * Rules.RollsPerTier) * (1d + modifierBonus / 100d))));
        private static bool Finite(double n) => !double.IsNaN(n) && !double.IsInfinity(n);
        /// <summary>
        /// Builds the error message from the YAML path and the required correction.
        /// </summary>
        private static void Require(bool valid, string path, string correction)
        { if (!valid) throw new ArgumentException("rewards.yaml " + path + ": " + correction + "."); }
    }
    public sealed class RewardItem
    {
        public string Id { get; set; } = "";
        public string Prefab { get; set; } = "";
        public bool Enabled { get; set; } = true;
        public int MinTier { get; set; } = 1;
        public int MaxTier { get; set; } = 15;
        public int MinQuantity { get; set; } = 1;
        public int MaxQuantity { get; set; } = 1;
        public bool RandomLegendarySetRune { get; set; }
        public string TabletTheme { get; set; } = "";
        /// <summary>Encounter tier of the tablet; zero means the current encounter's tier.</summary>
        public int TabletTier { get; set; }
        public RewardEnchantment Enchantment { get; set; }
    }
    public sealed class RewardEnchantment
    {
        public string Rarity { get; set; } = "Rare";
        public string Definition { get; set; } = "";
        public float Power { get; set; } = 1;
    }
    public sealed class RewardWeight { public string Item { get; set; } = ""; public double Weight { get; set; } = 1; }
    public sealed class RewardRarity { public string Id { get; set; } = ""; public double Probability { get; set; } public List<RewardWeight> Entries { get; set; } = []; }
    /// <summary>
    /// RollCount combines these as base plus all wave rolls plus one RollsPerTier for each tier
    /// above 1, raised by the bonus percent and capped at MaxRolls.
    /// </summary>
    public sealed class RewardRules
    {
        public int BaseRolls { get; set; } = 1;
        public int RollsPerTier { get; set; } = 1;
        public int MaxRolls { get; set; } = 64;
        public List<int> WaveRolls { get; set; } = [];
        /// <summary>Percent additions for stable source bundles: population, hazards, totems and creatures.</summary>
        public Dictionary<string, float> CategoryBonuses { get; set; } = [];
        /// <summary>Named percent additions.</summary>
        public Dictionary<string, float> ModifierBonuses { get; set; } = [];
    }
}
