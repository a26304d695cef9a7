/*
 * Loads camelCase room YAML and checks that enabled rooms, themes, per-theme boss rooms, the
 * default boss room and Uber boss arenas all refer to rooms that have a theme. ThemeFor and
 * BossRoomFor are the lookups used afterwards. BossRoomFor falls back to the default boss room.
 * YagluthSettings range-checks one boss's tuning values, and Yaml holds the shared serializer and
 * deserializer instances that both catalog loaders read through.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

namespace ValheimEndgame;

/// <summary>Maps generated room IDs to arena themes.</summary>
public sealed class RoomCatalog
{
    /// <summary>
    /// There is no initializer, so an omitted themes key leaves this null, and Validate rejects
    /// that.
    /// </summary>
    public Dictionary<string, string> Themes { get; set; }
    /// <summary>
    /// A null value for a theme means that theme uses DefaultBossRoom.
    /// </summary>
    public Dictionary<string, string> BossRooms { get; set; }
    public List<string> EnabledRooms { get; set; } = new();
    public string DefaultBossRoom { get; set; } = "";
    public Dictionary<string, string> UberBossRooms { get; set; } = new();

    public static RoomCatalog Load(string yaml)
    {
        var config = Yaml.ConfigurationReader.Deserialize<RoomCatalog>(yaml);
        if (config == null) throw new ArgumentException("Missing room configuration.");
        config.Validate();
        return config;
    }

    public void Validate()
    {
        // Duplicates are compared ordinally, so IDs differing only in case count as distinct.
        if (EnabledRooms == null || EnabledRooms.Count == 0 || EnabledRooms.Any(string.IsNullOrWhiteSpace) ||
            EnabledRooms.Distinct(StringComparer.Ordinal).Count() != EnabledRooms.Count)
            throw new ArgumentException("At least one unique room ID must be enabled in rooms.yaml.");
        if (Themes == null || Themes.Any(pair => string.IsNullOrWhiteSpace(pair.Key) || string.IsNullOrWhiteSpace(pair.Value)))
            throw new ArgumentException("Every room theme assignment needs a room ID and a theme.");
        foreach (var id in EnabledRooms)
            if (!Themes.ContainsKey(id))
                throw new ArgumentException("Assign a theme in rooms.yaml for room: " + id);
        // The default of "" always fails here, because blank theme keys were already rejected
        // above. rooms.yaml must set this value.
        if (!Themes.ContainsKey(DefaultBossRoom))
            throw new ArgumentException("defaultBossRoom in rooms.yaml must be a room with a theme.");
        if (BossRooms == null) throw new ArgumentException("Missing bossRooms in rooms.yaml.");
        // Only themes reached by enabled rooms need a bossRooms entry. Themes of disabled rooms
        // may be absent.
        foreach (var theme in EnabledRooms.Select(id => Themes[id]).Distinct(StringComparer.Ordinal))
            if (!BossRooms.ContainsKey(theme)) throw new ArgumentException("Assign a boss room or null in rooms.yaml for theme: " + theme);
        foreach (var pair in BossRooms)
            if (pair.Value != null && !Themes.ContainsKey(pair.Value))
                throw new ArgumentException("Boss room for theme " + pair.Key + " is not a room with a theme: " + pair.Value);
        if (UberBossRooms == null) throw new ArgumentException("uberBossRooms in rooms.yaml must be a mapping, or omitted.");
        foreach (var pair in UberBossRooms)
        {
            // Each key must be a name for which UberBossCatalog.Find returns a boss.
            if (UberBossCatalog.Find(pair.Key) == null) throw new ArgumentException("uberBossRooms in rooms.yaml names an unknown Uber boss: " + pair.Key);
            if (string.IsNullOrWhiteSpace(pair.Value) || !Themes.ContainsKey(pair.Value))
                throw new ArgumentException("Uber boss arena for " + pair.Key + " is not a room with a theme: " + pair.Value);
        }
    }

    public string ThemeFor(string id)
    {
        if (Themes == null) return null;
        // Returns null for an unknown room instead of throwing.
        return Themes.TryGetValue(id, out var theme) ? theme : null;
    }

    /// <summary>
    /// Both a missing theme and a null entry resolve to DefaultBossRoom.
    /// </summary>
    public string BossRoomFor(string theme) => BossRooms != null && BossRooms.TryGetValue(theme, out var entrance) && entrance != null
        ? entrance
        : DefaultBossRoom;
}

/// <summary>Uber Yagluth settings.</summary>
public sealed class YagluthSettings
{
    /// <summary>Total hit points, from 1 to 10,000,000.</summary>
    public float Health { get; set; } = 1000000f;
    /// <summary>
    /// Accepted range is 0.05 to 1.
    /// </summary>
    public float CurseHealthFraction { get; set; } = 0.25f;
    /// <summary>
    /// Accepted range is 1 to 60 seconds.
    /// </summary>
    public float CurseEncumberSeconds { get; set; } = 8f;
    internal void Validate()
    {
        if (float.IsNaN(Health) || Health < 1f || Health > 10000000f) throw new ArgumentException("Uber Yagluth health must be from 1 to 10,000,000.");
        Check(CurseHealthFraction, .05f, 1f);
        Check(CurseEncumberSeconds, 1f, 60f);
    }
    /// <summary>
    /// NaN and infinity are rejected explicitly. Range comparisons alone would let NaN through,
    /// because every comparison with NaN is false.
    /// </summary>
    private static void Check(float value, float minimum, float maximum)
    {
        if (float.IsNaN(value) || float.IsInfinity(value) || value < minimum || value > maximum) throw new ArgumentException("Uber Yagluth setting is outside its supported range.");
    }
}

internal static class Yaml
{
    internal static readonly ISerializer Writer = new SerializerBuilder().Build();
    internal static readonly ISerializer ConfigurationWriter = new SerializerBuilder().WithNamingConvention(CamelCaseNamingConvention.Instance).Build();
    internal static readonly ISerializer JsonWriter = new SerializerBuilder().JsonCompatible().Build();
    internal static readonly IDeserializer Reader = new DeserializerBuilder().Build();
    /// <summary>Keys this version doesn't know are ignored rather than thrown.</summary>
    internal static readonly IDeserializer CompatibleReader = new DeserializerBuilder().IgnoreUnmatchedProperties().Build();
    /// <summary>
    /// A repeated key in one mapping raises an error instead of the later value silently winning.
    /// Both catalog Load methods read through this instance.
    /// </summary>
    internal static readonly IDeserializer ConfigurationReader = new DeserializerBuilder().WithNamingConvention(CamelCaseNamingConvention.Instance).WithDuplicateKeyChecking().Build();
}
