/*
 * Loads room settings from camelCase YAML and rejects duplicate keys and an empty document.
 * Validate then requires at least one enabled room ID, with every ID non-blank and unique. Every
 * theme entry needs a non-blank room and theme, and every enabled room needs a theme.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ValheimEndgame;

public sealed class RoomCatalog
{
    public List<string> EnabledRooms { get; set; } = new();
    public Dictionary<string, string> Themes { get; set; }

    public static RoomCatalog Load(string yaml)
    {
        RoomCatalog catalog = new YamlDotNet.Serialization.DeserializerBuilder()
            .WithNamingConvention(YamlDotNet.Serialization.NamingConventions.CamelCaseNamingConvention.Instance)
            .WithDuplicateKeyChecking()
            .Build()
            .Deserialize<RoomCatalog>(yaml) ?? throw new ArgumentException("Missing room configuration.");
        catalog.Validate();
        return catalog;
    }

    public void Validate()
    {
        // The comparison is ordinal, so IDs that differ only in case count as distinct.
        if (EnabledRooms == null || EnabledRooms.Count == 0 || EnabledRooms.Any(string.IsNullOrWhiteSpace) ||
            EnabledRooms.Distinct(StringComparer.Ordinal).Count() != EnabledRooms.Count)
            throw new ArgumentException("At least one unique room ID must be enabled in rooms.yaml.");
        if (Themes == null || Themes.Any(pair => string.IsNullOrWhiteSpace(pair.Key) || string.IsNullOrWhiteSpace(pair.Value)))
            throw new ArgumentException("Every room theme assignment needs a room ID and a theme.");
        foreach (string id in EnabledRooms)
            if (!Themes.ContainsKey(id)) throw new ArgumentException("Assign a theme in rooms.yaml for room: " + id);
    }

    /// <summary>
    /// Returns null for an unknown ID or a null theme map instead of throwing.
    /// </summary>
    public string ThemeFor(string id) => Themes != null && Themes.TryGetValue(id, out string theme) ? theme : null;
}
