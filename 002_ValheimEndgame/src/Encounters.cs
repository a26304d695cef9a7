/*
 * Reads encounter configuration from YAML, rejects anything outside its supported ranges, and
 * turns it into concrete wave lists for a tier or an Uber boss. EncounterCatalog.Load deserializes
 * the catalog, checks its events, the seven Uber boss sections, rewards, rooms and tablet balance,
 * and accepts separately loaded rooms and rewards in place of embedded ones. Resolve and
 * ResolveUber hand the work to MonsterCatalog, which picks creatures at random for each layout
 * wave. They borrow spawn pacing from an enabled configured event and attach the shared rewards.
 * Every built definition passes the same EncounterDefinition.Validate rules as the configured
 * events.
 */
using BepInEx;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;
using static ValheimEndgame.Yaml;

namespace ValheimEndgame
{
    /// <summary>
    /// Root of the encounter YAML. The Uber sections default to new instances, but Load still
    /// rejects any that the YAML sets to null.
    /// </summary>
    public sealed class EncounterCatalog
    {
        #pragma warning disable CA2227 // YAML requires mutable configuration collections.
        public List<EncounterDefinition> Events { get; set; } = new List<EncounterDefinition>();
        public TabletBalance Tablets { get; set; } = new TabletBalance();
        public EikthyrSettings UberEikthyr { get; set; } = new EikthyrSettings();
        public ElderSettings UberElder { get; set; } = new ElderSettings();
        public BonemassSettings UberBonemass { get; set; } = new BonemassSettings();
        public ModerSettings UberModer { get; set; } = new ModerSettings();
        public QueenSettings UberQueen { get; set; } = new QueenSettings();
        public YagluthSettings UberYagluth { get; set; } = new YagluthSettings();
        public FaderSettings UberFader { get; set; } = new FaderSettings();
        #pragma warning restore CA2227
        /// <summary>
        /// Load accepts only version 6 and throws on anything else.
        /// </summary>
        public int SchemaVersion { get; set; }
        public RewardCatalog? Rewards { get; set; }
        public RoomCatalog? Rooms { get; set; }
        public MonsterCatalog? Monsters { get; set; }
        public OfferingCatalog? Offerings { get; set; }
        /// <summary>
        /// Needs three things: a creature catalog, at least one enabled event to borrow pacing
        /// from, and catalog support for the tier. A false result makes Resolve return null rather
        /// than throw.
        /// </summary>
        public bool CanResolve(int tier)
        {
            return Monsters != null && Events.Any(e => e.Enabled) && Monsters.Supports(tier);
        }
        /// <summary>
        /// Returns null when the tier cannot be built. Otherwise every wave comes from the creature
        /// catalog, and the configured event supplies only pacing.
        /// </summary>
        public EncounterDefinition? Resolve(int tier)
        {
            if (!CanResolve(tier)) return null;
            // The null-forgiving operator holds because CanResolve has just confirmed Monsters is
            // set.
            var resolved = Monsters!.Build(tier, Pacing(tier));
            // Load already guarantees Rewards is set. The throw covers catalogs assembled without
            // Load.
            resolved.Rewards = Rewards ?? throw new InvalidOperationException("Missing rewards.yaml configuration.");
            return resolved;
        }
        public bool CanResolveUber(string boss)
        {
            return Monsters != null && Events.Any(e => e.Enabled) && Monsters.HasUberBoss(boss);
        }
        /// <summary>
        /// Uber encounters take their pacing from the event for MaximumTier, or from the first
        /// enabled event if none has that tier.
        /// </summary>
        public EncounterDefinition? ResolveUber(string boss)
        {
            if (!CanResolveUber(boss)) return null;
            var resolved = Monsters!.BuildUber(boss, UberBossCatalog.DisplayName(boss), Pacing(MonsterCatalog.MaximumTier));
            resolved.Rewards = Rewards ?? throw new InvalidOperationException("Missing rewards.yaml configuration.");
            return resolved;
        }
        internal EncounterDefinition? Resolve(Tablet tablet) => Resolve(tablet.Tier);
        /// <summary>
        /// Picks the enabled event for this tier, or else the first enabled event in list order.
        /// For example, with enabled tiers 1 and 5 listed in that order, tier 3 gets the tier 1
        /// pacing. Callers first check through CanResolve that some event is enabled, so First does
        /// not throw.
        /// </summary>
        private EncounterDefinition Pacing(int tier)
        {
            var result = Events.FirstOrDefault(e => e.Enabled && e.Tier == tier);
            if (result == null) result = Events.First(e => e.Enabled);
            return result;
        }

        /// <summary>
        /// Explicit rooms or rewards arguments replace whatever the YAML holds for those sections.
        /// Every check throws ArgumentException, so a caller sees one exception type for any bad
        /// configuration.
        /// </summary>
        public static EncounterCatalog Load(string yaml, RoomCatalog? rooms = null, RewardCatalog? rewards = null)
        {
            var result = ConfigurationReader.Deserialize<EncounterCatalog>(yaml);
            if (result == null || result.SchemaVersion != 6 || result.Events == null || result.Events.Count == 0)
                throw new ArgumentException("Expected schemaVersion: 6 with rewards in rewards.yaml.");
            // Rejects null events, repeated IDs and repeated tiers, so at most one event exists
            // per tier and Pacing can use FirstOrDefault.
            if (result.Events.Any(e => e == null) ||
                result.Events.Select(e => e.Id).Distinct().Count() != result.Events.Count ||
                result.Events.Select(e => e.Tier).Distinct().Count() != result.Events.Count)
                throw new ArgumentException("Encounter IDs and tiers must be unique.");
            foreach (var encounter in result.Events) encounter.Validate();
            if (result.UberEikthyr == null) throw new ArgumentException("Missing Uber Eikthyr settings.");
            result.UberEikthyr.Validate();
            if (result.UberElder == null) throw new ArgumentException("Missing Uber Elder settings.");
            result.UberElder.Validate();
            if (result.UberBonemass == null) throw new ArgumentException("Missing Uber Bonemass settings.");
            result.UberBonemass.Validate();
            if (result.UberModer == null) throw new ArgumentException("Missing Uber Moder settings.");
            result.UberModer.Validate();
            if (result.UberQueen == null) throw new ArgumentException("Missing Uber Queen settings.");
            result.UberQueen.Validate();
            if (result.UberYagluth == null) throw new ArgumentException("Missing Uber Yagluth settings.");
            result.UberYagluth.Validate();
            if (result.UberFader == null) throw new ArgumentException("Missing Uber Fader settings.");
            result.UberFader.Validate();
            // Rewards are resolved before they are validated, so a passed-in catalog is validated
            // here too.
            if (rewards != null) result.Rewards = rewards;
            if (result.Rewards == null) throw new ArgumentException("Missing rewards.yaml configuration.");
            result.Rewards.Validate();
            // Monsters and Offerings are optional. A missing creature catalog only makes
            // CanResolve return false later.
            result.Monsters?.Validate();
            result.Offerings?.Validate();
            if (rooms != null) result.Rooms = rooms;
            if (result.Rooms == null) throw new ArgumentException("Missing room configuration.");
            result.Rooms.Validate();
            // A first pass requires every listed tablet value to be finite and within 0 to 500.
            // The stricter checks below narrow some of those ranges.
            if (result.Tablets == null || new[] {
                result.Tablets.TotemRadius,result.Tablets.MovementSlowPercent,result.Tablets.AttackSlowPercent,
                result.Tablets.EitrDrainPercent,result.Tablets.HealthDrainPercent,result.Tablets.FireDamage,
                result.Tablets.FrostDamage,result.Tablets.HazardDamagePerTierPercent,result.Tablets.FireballOrbDamage,
                result.Tablets.IceShardOrbDamage,result.Tablets.MistileOrbDamage
            }.Any(n => float.IsNaN(n) || float.IsInfinity(n) || n < 0f || n > 500f))
                throw new ArgumentException("Tablet percentages must be finite and between 0 and 500.");
            if (result.Tablets.TotemRadius <= 0f) throw new ArgumentException("Totem radius must be positive.");
            // Protection reduction is checked only here. Movement and attack slows must pass both
            // checks, so their effective range is 0 to 80.
            if (new[] { result.Tablets.MovementSlowPercent, result.Tablets.AttackSlowPercent, result.Tablets.ProtectionReductionPercent }
                    .Any(n => float.IsNaN(n) || float.IsInfinity(n) || n < 0f || n > 80f))
                throw new ArgumentException($"Totem slows and protection must be between 0 and {80f} percent per totem.");
            // Drains were already checked for non-negative, finite values above, so only the upper
            // bound of 100 is added here.
            if (result.Tablets.EitrDrainPercent > 100f || result.Tablets.HealthDrainPercent > 100f)
                throw new ArgumentException("Totem drains must be between 0 and 100 percent of maximum per second per totem.");
            return result;
        }
    }

    /// <summary>
    /// One encounter: its pacing, its messages and a list of waves, each wave being a group of
    /// creature entries. Configured events and catalog-built encounters both use this type.
    /// </summary>
    public sealed class EncounterDefinition
    {
        #pragma warning disable CA2227 // YAML requires mutable configuration collections.
        /// <summary>
        /// Groups consecutive waves into rooms. ThemeBossStage divides wave indices by this value.
        /// </summary>
        public const int WavesPerRoom = 3;
        public List<List<CreatureEntry>> Waves { get; set; } = new List<List<CreatureEntry>>();
        #pragma warning restore CA2227
        public string Id { get; set; } = "";
        public int Tier { get; set; }
        public bool Enabled { get; set; }
        public string StartMessage { get; set; } = "";
        public string EndMessage { get; set; } = "";
        public float SpawnInterval { get; set; } = 2f;
        public float GroupDelay { get; set; } = 8f;
        public int MaxAlive { get; set; } = 8;
        public RewardCatalog? Rewards { get; set; }
        public string FinalBossRoom { get; set; } = "";
        /// <summary>
        /// The allowed roles are only standard, magic, rare, miniboss and boss. A catalog creature
        /// with the role hazard or excluded cannot appear in a validated wave.
        /// </summary>
        public void Validate()
        {
            // Tiers run from 1 to 15, the same range as MonsterCatalog. Waves may be empty, but a
            // definition may hold no more than 15 of them.
            if (string.IsNullOrWhiteSpace(Id) || Tier < 1 || Tier > 15 || !Finite(SpawnInterval) ||
                SpawnInterval < .1f || !Finite(GroupDelay) || GroupDelay < 0f || MaxAlive < 1 ||
                MaxAlive > 100 || Waves == null || Waves.Count > 15)
                throw new ArgumentException("Invalid encounter ID, tier, pacing, or groups.");
            foreach (var wave in Waves)
            {
                // Every wave needs at least one entry. MinStars and MaxStars must be set together
                // or left out together, and a wave's amounts may total 500 at most.
                if (wave == null || wave.Count == 0 || wave.Any(e =>
                        e == null ||
                        string.IsNullOrWhiteSpace(e.Prefab) ||
                        !new[] { "standard", "magic", "rare", "miniboss", "boss" }.Contains(e.Role) ||
                        e.Amount is < 1 or > 100 ||
                        e.Stars is < 0 or > 10000 ||
                        (e.MinStars == null) != (e.MaxStars == null) ||
                        e.MinStars is < 0 or > 10000 ||
                        e.MaxStars is < 0 or > 10000 ||
                        (e.MinStars != null && e.MaxStars != null && e.MaxStars < e.MinStars)) ||
                    wave.Sum(e => e.Amount) > 500)
                    throw new ArgumentException("Invalid prefab, count, or stars.");
                // A null Modifiers block is allowed. When present, each of its three lists must be
                // non-null and free of blank names.
                foreach (var entry in wave)
                    if (entry.Modifiers?.Groups.Any(g =>
                            g == null || g.Any(string.IsNullOrWhiteSpace)) == true)
                        throw new ArgumentException("Empty SLS modifier name.");
            }
        }
        private static bool Finite(float n) => !float.IsNaN(n) && !float.IsInfinity(n);
        /// <summary>
        /// Gives the room index of the last wave that contains a boss, or -1 when no wave does. For
        /// example, a boss in wave index 9 gives 9 / 3 = 3.
        /// </summary>
        public int ThemeBossStage()
        {
            var final = Waves.FindLastIndex(entries => entries.Any(entry => entry.Role == "boss"));
            return final >= 0 ? final / WavesPerRoom : -1;
        }
    }

    /// <summary>
    /// Named modifier lists attached to a creature entry. The wave validation checks all three
    /// lists and rejects blank names.
    /// </summary>
    public sealed class CreatureModifiers
    {
        #pragma warning disable CA2227 // YAML requires mutable configuration collections.
        public List<string> Major { get; set; } = new List<string>();
        public List<string> Minor { get; set; } = new List<string>();
        public List<string> Boss { get; set; } = new List<string>();
        /// <summary>
        /// Left out of YAML so it is never written or read. It exists only so validation can walk
        /// all three lists in one pass, and a null list shows up as a null group.
        /// </summary>
        [YamlDotNet.Serialization.YamlIgnore]
        public IEnumerable<List<string>?> Groups => new[] { Major, Minor, Boss };
        #pragma warning restore CA2227
    }

    public sealed class CreatureEntry
    {
        public string Prefab { get; set; } = "";
        public string Role { get; set; } = "standard";
        public int Amount { get; set; }
        public int Stars { get; set; }
        public bool WorldStars { get; set; }
        /// <summary>
        /// Catalog-built entries fill MinStars and MaxStars from the creature's star range for the
        /// tier, and leave Stars at zero.
        /// </summary>
        public int? MinStars { get; set; }
        public int? MaxStars { get; set; }
        public CreatureModifiers? Modifiers { get; set; }
    }

    /// <summary>
    /// Numbers for the Uber Fader fight, each bounded by Validate.
    /// </summary>
    public sealed class FaderSettings
    {
        public float Health { get; set; } = 1000000f;
        public int CrossCount { get; set; } = 4;
        public float CrossRadius { get; set; } = 16f;
        public float CrossHealth { get; set; } = 5000f;
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1002:DoNotExposeGenericLists", Justification = "YAML configuration uses a mutable list.")]
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Usage", "CA2227:CollectionPropertiesShouldBeReadOnly", Justification = "YAML configuration uses a mutable collection.")]
        public List<float> SummonBrackets { get; set; } = new List<float> { .66f, .33f };
        public int WarriorsPerWave { get; set; } = 3;
        public int ArchersPerWave { get; set; } = 1;
        /// <summary>
        /// Health is also bounded above by 10,000,000, which rejects positive infinity.
        /// </summary>
        internal void Validate()
        {
            if (float.IsNaN(Health) || Health < 1f || Health > 1e7f)
                throw new ArgumentException("Uber Fader health must be from 1 to 10,000,000.");
            if (CrossCount < 1 || CrossCount > 8 || WarriorsPerWave < 0 || WarriorsPerWave > 10 || ArchersPerWave < 0 || ArchersPerWave > 10)
                throw new ArgumentException("Invalid Uber Fader cross or summon counts.");
            Check(CrossRadius, 4f, 30f); Check(CrossHealth, 1f, 10000f);
            // An empty bracket list is accepted. Up to 8 brackets are allowed, each strictly
            // between 0 and 1.
            if (SummonBrackets == null || SummonBrackets.Count > 8 || SummonBrackets.Any(b => b <= 0f || b >= 1f))
                throw new ArgumentException("Uber Fader summon brackets must be fractions between 0 and 1.");
        }
        private static void Check(float value, float minimum, float maximum)
        {
            if (float.IsNaN(value) || float.IsInfinity(value) || value < minimum || value > maximum)
                throw new ArgumentException("Uber Fader setting is outside its supported range.");
        }
    }

    /// <summary>
    /// Numbers for the Uber Moder fight, each bounded by Validate.
    /// </summary>
    public sealed class ModerSettings
    {
        public float Health { get; set; } = 1000000f;
        public float DrakeChance { get; set; } = .35f;
        public float LandingShoveRadius { get; set; } = 12f;
        public float LandingShoveForce { get; set; } = 220f;
        /// <summary>
        /// DrakeChance is a probability, so it is bounded to 0 through 1.
        /// </summary>
        internal void Validate()
        {
            if (float.IsNaN(Health) || Health < 1f || Health > 1e7f)
                throw new ArgumentException("Uber Moder health must be from 1 to 10,000,000.");
            if (float.IsNaN(DrakeChance) || DrakeChance < 0f || DrakeChance > 1f)
                throw new ArgumentException("Uber Moder drake chance must be from 0 to 1.");
            if (LandingShoveRadius < 1f || LandingShoveRadius > 60f || LandingShoveForce < 0f || LandingShoveForce > 2000f)
                throw new ArgumentException("Uber Moder shove values are outside their supported range.");
        }
    }

    /// <summary>
    /// Creature roster and ten-wave layout used to generate every tiered and Uber encounter.
    /// </summary>
    public sealed class MonsterCatalog
    {
        public const int MinimumTier = 1;
        public const int MaximumTier = 15;
        public const int StarsPerTier = 3;
        /// <summary>
        /// Roles a catalog creature may declare. Only the first five may end up in a built wave.
        /// </summary>
        private static readonly string[] Roles = new[] { "standard", "magic", "rare", "miniboss", "boss", "hazard", "excluded" };
        /// <summary>
        /// Per-role cache of enabled candidate names, filled lazily by Candidates and emptied by
        /// Validate.
        /// </summary>
        private readonly Dictionary<string, IReadOnlyList<string>> rosters =
            new Dictionary<string, IReadOnlyList<string>>(StringComparer.Ordinal);
        public int SchemaVersion { get; set; }
        public string Notes { get; set; } = "";
        #pragma warning disable CA2227 // YAML requires mutable configuration collections.
        public Dictionary<string, CatalogCreature> Creatures { get; set; } = new Dictionary<string, CatalogCreature>();
        public List<string> Minibosses { get; set; } = new List<string>();
        public List<string> Bosses { get; set; } = new List<string>();
        public List<WavePlan> Layout { get; set; } = new List<WavePlan>();
        public Dictionary<string, List<UberEscort>> UberWaves { get; set; } = new Dictionary<string, List<UberEscort>>();
        #pragma warning restore CA2227
        public static MonsterCatalog Load(string yaml)
        {
            var result = ConfigurationReader.Deserialize<MonsterCatalog>(yaml) ?? throw new ArgumentException("Empty creature catalog.");
            result.Validate();
            return result;
        }
        /// <summary>
        /// Clearing the cache first means lists built before the catalog was edited and revalidated
        /// are not reused.
        /// </summary>
        public void Validate()
        {
            rosters.Clear();
            if (SchemaVersion != 2) throw new ArgumentException("Expected creatures.yaml schemaVersion: 2.");
            // The layout must have exactly ten waves. Later checks fix which index holds which
            // kind of wave.
            if (Creatures == null || Minibosses == null || Bosses == null || Layout == null || Layout.Count != 10)
                throw new ArgumentException("Invalid creature catalog or ten-wave layout.");
            foreach (var item in Creatures)
            {
                var c = item.Value;
                // A creature may be disabled with any known role, but an enabled one must not be
                // excluded and must have a star range.
                if (string.IsNullOrWhiteSpace(item.Key) || c == null || !Roles.Contains(c.Role) || c.Biomes == null ||
                    c.Biomes.Any(string.IsNullOrWhiteSpace) || c.WaveLimits == null ||
                    (c.Enabled && (c.Role == "excluded" || c.Stars == null)))
                    throw new ArgumentException("Invalid catalog creature: " + item.Key);
                if (c.Stars != null && (c.Stars.MinStars < 0 || c.Stars.MaxStars < c.Stars.MinStars ||
                    c.Stars.MaxStars > 9958))
                    throw new ArgumentException("Invalid Tier 1 star range: " + item.Key);
                // Wave limit keys are tiers from 1 to 15, and the values are per-wave caps from 1
                // to 100.
                if (c.WaveLimits.Any(limit => limit.Key is < MinimumTier or > MaximumTier || limit.Value is < 1 or > 100))
                    throw new ArgumentException("Invalid wave limit: " + item.Key);
            }
            // Both special rosters must be non-empty and free of duplicates. Every name must be a
            // catalog creature that is not excluded.
            foreach (var roster in new[] { Minibosses, Bosses })
            {
                if (roster.Count == 0 || roster.Distinct().Count() != roster.Count ||
                    roster.Any(name => string.IsNullOrWhiteSpace(name) || !Creatures.TryGetValue(name, out var c) || c.Role == "excluded"))
                    throw new ArgumentException("Missing, excluded or duplicate creature in special wave roster.");
            }
            // Every enabled creature with the role boss or miniboss must appear in one of the
            // special rosters.
            foreach (var creature in Creatures)
            {
                if (creature.Value.Enabled && (creature.Value.Role == "boss" || creature.Value.Role == "miniboss") &&
                    !Minibosses.Contains(creature.Key) && !Bosses.Contains(creature.Key))
                    throw new ArgumentException("Enabled creature is absent from special wave rosters: " + creature.Key);
            }
            // An omitted uberWaves keeps its empty default. Only an explicit null in the YAML is
            // rejected.
            if (UberWaves == null)
                throw new ArgumentException("uberWaves must be a mapping of Uber boss prefab to escort entries, or omitted.");
            foreach (var wave in UberWaves)
            {
                if (UberBossCatalog.Find(wave.Key) == null)
                    throw new ArgumentException("uberWaves names an unknown Uber boss: " + wave.Key);
                // The escort total is capped at 499 so that, with the boss entry added by
                // BuildUber, the wave stays within the 500 limit in EncounterDefinition.Validate.
                if (wave.Value == null || wave.Value.Any(escort => escort == null || string.IsNullOrWhiteSpace(escort.Prefab) ||
                        escort.Amount < 1 || escort.Amount > 100 || !Creatures.TryGetValue(escort.Prefab, out var creature) ||
                        creature.Stars == null) || wave.Value.Sum(escort => escort.Amount) > 499)
                    throw new ArgumentException("Invalid Uber escort entry for " + wave.Key + ": every escort needs a catalog creature with a star range and an amount from 1 to 100, at most 499 in total.");
            }
            // Index 9 must be the boss wave and indices 2, 5 and 8 miniboss waves; all others are
            // regular. Each wave needs a positive total across the three counts.
            for (int i = 0; i < Layout.Count; i++)
            {
                var wave = Layout[i];
                var expected = i == 9 ? "boss" : (i == 2 || i == 5 || i == 8 ? "miniboss" : "regular");
                if (wave == null || wave.Kind != expected || wave.Standard < 0 || wave.Magic < 0 || wave.Rare < 0 ||
                    wave.Standard > 100 || wave.Magic > 100 || wave.Rare > 100 ||
                    wave.Standard + wave.Magic + wave.Rare == 0) throw new ArgumentException("Invalid wave layout entry " + (i + 1));
            }
        }
        /// <summary>
        /// For miniboss and boss, the candidates are the matching roster. For any other role, they
        /// are the creatures declaring that role. In both cases only enabled creatures are kept.
        /// The result is cached until the next Validate.
        /// </summary>
        public IReadOnlyList<string> Candidates(string role)
        {
            if (rosters.TryGetValue(role, out var cached)) return cached;
            IReadOnlyList<string> value = array(role == "miniboss" ? Minibosses : role == "boss" ? Bosses : Creatures.Where(pair => pair.Value.Role == role).Select(pair => pair.Key));
            rosters[role] = value;
            return value;
            // The indexer assumes every roster name is a catalog key, which Validate enforces.
            IReadOnlyList<string> array(IEnumerable<string> source) =>
                System.Array.AsReadOnly(source.Where(name => Creatures[name].Enabled).ToArray());
        }
        /// <summary>
        /// The tier must be 1 to 15. Miniboss and boss candidates must always exist, while a
        /// standard, magic or rare pool is required only if some layout wave asks for that role.
        /// </summary>
        public bool Supports(int tier) => tier >= MinimumTier && tier <= MaximumTier &&
            new[] { "standard", "magic", "rare" }.Where(role => Layout.Any(wave => role == "standard" ? wave.Standard > 0 :
                    role == "magic" ? wave.Magic > 0 : wave.Rare > 0)).Concat(new[] { "miniboss", "boss" }).All(role => Candidates(role).Count > 0);
        /// <summary>
        /// Maps the three known hazard kinds to fixed prefabs and throws on any other kind. The
        /// returned entry is a single creature with the default role standard.
        /// </summary>
        internal CreatureEntry HazardEntry(string kind, int tier)
        {
            var prefab = kind == "tentacle" ? "staff_greenroots_tentaroot" : kind == "root" ? "TentaRoot" :
                kind == "brood_creature" ? "SeekerBrood" :
                throw new ArgumentException("Unknown hazard creature: " + kind);
            if (!Creatures.TryGetValue(prefab, out var creature) || creature.Stars == null)
                throw new InvalidOperationException("Missing hazard star range: " + prefab);
            // The hazard's star range follows the requested tier, like ordinary wave entries do.
            var range = creature.RangeAt(tier);
            return new CreatureEntry { Prefab = prefab, Amount = 1, MinStars = range.MinStars, MaxStars = range.MaxStars };
        }
        /// <summary>
        /// Produces one wave per layout entry, ten in all. Identity and messages are generated, and
        /// only pacing and rewards come from settings.
        /// </summary>
        public EncounterDefinition Build(int tier, EncounterDefinition settings)
        {
            if (!Supports(tier)) throw new ArgumentException("Monster catalog unavailable for tier.");
            var result = new EncounterDefinition { Id = $"all-tier-{tier}", Tier = tier, Enabled = true, StartMessage = $"Tier {tier}. Ten waves.", EndMessage = $"Tier {tier} complete.", SpawnInterval = settings.SpawnInterval, GroupDelay = settings.GroupDelay, MaxAlive = settings.MaxAlive, Rewards = settings.Rewards };
            foreach (var wave in Layout)
            {
                var entries = new List<CreatureEntry>();
                // A miniboss or boss wave starts with one creature from that roster, then adds the
                // regular mix.
                if (wave.Kind != "regular") Add(entries, Candidates(wave.Kind), tier, 1);
                var mix = new Dictionary<string, int> { ["standard"] = wave.Standard, ["magic"] = wave.Magic, ["rare"] = wave.Rare };
                // Each role with a positive count contributes a single randomly chosen prefab with
                // that whole amount, not a spread of different prefabs.
                foreach (var pair in mix) if (pair.Value > 0) Add(entries, Candidates(pair.Key), tier, pair.Value);
                result.Waves.Add(entries);
            }
            // Revalidating catches a built wave that breaks the encounter rules, such as a roster
            // creature whose role is not allowed in waves.
            result.Validate();
            return result;
        }
        /// <summary>
        /// Needs a catalog entry with the role boss and a star range. An enabled flag is not
        /// required.
        /// </summary>
        public bool HasUberBoss(string boss) =>
            Creatures.TryGetValue(boss, out var creature) && creature.Role == "boss" && creature.Stars != null;
        /// <summary>
        /// Builds a single wave: the boss itself at zero stars, followed by any configured escorts
        /// at MaximumTier star ranges.
        /// </summary>
        public EncounterDefinition BuildUber(string boss, string displayName, EncounterDefinition settings)
        {
            if (!HasUberBoss(boss)) throw new ArgumentException("Monster catalog has no Uber boss entry: " + boss);
            var entries = new List<CreatureEntry> { new CreatureEntry { Prefab = boss, Role = "boss", Amount = 1, Stars = 0 } };
            if (UberWaves.TryGetValue(boss, out var escorts))
                foreach (var escort in escorts)
                {
                    // Escorts keep magic, rare or miniboss, and every other role becomes standard.
                    // That leaves the Uber boss as the wave's only boss entry.
                    var role = Creatures[escort.Prefab].Role;
                    entries.Add(Entry(escort.Prefab, role == "magic" || role == "rare" || role == "miniboss" ? role : "standard", escort.Amount));
                }
            // MaxAlive is raised so the whole wave can be alive at once, capped at 100. For
            // example, settings 8 with a boss and 20 escorts gives 21.
            var result = new EncounterDefinition
            {
                Id = "uber-" + boss,
                Tier = MaximumTier,
                Enabled = true,
                StartMessage = displayName + " awaits.",
                EndMessage = displayName + " has fallen.",
                SpawnInterval = settings.SpawnInterval,
                GroupDelay = settings.GroupDelay,
                MaxAlive = Math.Min(100, Math.Max(settings.MaxAlive, entries.Sum(entry => entry.Amount))),
                Rewards = settings.Rewards
            };
            result.Waves.Add(entries); result.Validate(); return result;
        }

        private CreatureEntry Entry(string prefab, string role, int amount)
        {
            // Escort star ranges always use MaximumTier, because Uber encounters run as tier 15.
            var range = Creatures[prefab].RangeAt(MaximumTier);
            return new CreatureEntry { Prefab = prefab, Role = role, Amount = amount, MinStars = range.MinStars, MaxStars = range.MaxStars };
        }
        /// <summary>
        /// Appends one randomly chosen prefab from names. Callers pass only pools that Supports has
        /// confirmed are non-empty.
        /// </summary>
        private void Add(List<CreatureEntry> wave, IReadOnlyList<string> names, int tier, int amount)
        {
            // Unity's integer Random.Range excludes its upper bound, so every index is valid.
            var prefab = names[UnityEngine.Random.Range(0, names.Count)];
            var c = Creatures[prefab];
            var range = c.RangeAt(tier);
            // A per-tier wave limit counts what this prefab already has in the wave. For example,
            // a cap of 5 with 3 already present reduces a request of 4 to 2.
            if (c.WaveLimits.TryGetValue(tier, out var cap))
                amount = Math.Min(amount, cap - wave.Where(entry => entry.Prefab == prefab).Sum(entry => entry.Amount));
            // If the cap is already used up, nothing is added, so a wave can end up with fewer
            // creatures than the layout asked for.
            if (amount > 0) wave.Add(new CreatureEntry { Prefab = prefab, Role = c.Role, Amount = amount, MinStars = range.MinStars, MaxStars = range.MaxStars });
        }
    }
}
