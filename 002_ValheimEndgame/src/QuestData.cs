/*
 * Keeps a per-world quest ledger in YAML and hands out tier rewards to characters. Load reads the
 * file through Read, which upgrades older schema versions at the YAML node level before typed
 * deserialization. Load then rejects any structurally inconsistent ledger and re-checks every
 * saved claim. Save writes to a temporary file first and only then swaps it in. QuestDelivery
 * tests capacity on a cloned inventory, adds the items, records a receipt in the character's
 * custom data, and rolls back on failure before saving and re-reading the profile.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using YamlDotNet.RepresentationModel;

namespace ValheimEndgame;

public sealed class QuestData
{
    /// <summary>
    /// Read accepts versions 1 through this value and rewrites the version to it, so the equality
    /// check in Load passes for any migrated file.
    /// </summary>
    private const int CurrentVersion = 2;

    public int Version { get; set; } = CurrentVersion;
    public List<QuestPlayer> Players { get; set; } = new List<QuestPlayer>();
    public HashSet<string> RewardedRuns { get; set; } = new HashSet<string>();

    /// <summary>
    /// Returns the existing entry for the id, or appends and returns an empty one, so each new id
    /// adds exactly one entry.
    /// </summary>
    internal QuestPlayer Player(long id)
    {
        var player = Players.FirstOrDefault(p => p.Id == id);
        if (player != null) return player;
        player = new QuestPlayer { Id = id };
        Players.Add(player);
        return player;
    }

    /// <summary>
    /// A missing file gives an empty ledger, while any inconsistency throws instead of returning
    /// partial data. Ids must be nonzero and unique, completed tiers must be 1 to 15, and there can
    /// be at most 15 claims. Each claim needs a completed tier that is unique per player and a Guid
    /// "N" transaction. Encounter rewards must be valid and have distinct runs.
    /// </summary>
    internal static QuestData Load(string path)
    {
        if (!File.Exists(path)) return new QuestData();
        var data = Read(File.ReadAllText(path));
        if (data == null || data.Version != CurrentVersion ||
            data.Players == null || data.RewardedRuns == null || data.RewardedRuns.Any(run => !Guid.TryParseExact(run,"N",out _)) ||
            data.Players.Any(p => p == null || p.Id == 0 || p.Account == null || p.Completed == null || p.Claims == null || p.EncounterRewards == null ||
                p.EncounterRewards.Any(r => r == null || !r.Valid) || p.EncounterRewards.Select(r => r.Run).Distinct().Count() != p.EncounterRewards.Count ||
                p.Completed.Any(t => t < 1 || t > 15) || p.Claims.Count > 15 ||
                p.Claims.Any(c => c == null || !p.Completed.Contains(c.Tier) || !Guid.TryParseExact(c.Transaction,"N",out _) || c.Rewards == null) ||
                p.Claims.Select(c => c.Tier).Distinct().Count() != p.Claims.Count) || data.Players.Select(p => p.Id).Distinct().Count() != data.Players.Count)
            throw new InvalidDataException("Invalid quest ledger: " + path);
        // Removed items are first stripped from each saved claim's rewards, and the remainder is
        // then checked through TierQuest.Validate.
        foreach (var claim in data.Players.SelectMany(p => p.Claims))
        {
            RemovedUberItems.RemoveQuestRewards(claim.Rewards, claim.Tier);
            new TierQuest { Tier = claim.Tier, Objective = "Saved claim", Rewards = claim.Rewards }.Validate();
        }
        return data;
    }

    /// <summary>
    /// A non-integer version, or one outside 1 to CurrentVersion, throws. Only player mappings
    /// inside a "players" sequence lose the obsolete "migrated" and "legacyTier" keys.
    /// </summary>
    private static QuestData Read(string text)
    {
        var stream = new YamlStream();
        stream.Load(new StringReader(text));
        if (stream.Documents.Count != 1 || !(stream.Documents[0].RootNode is YamlMappingNode root) || !root.Children.TryGetValue(new YamlScalarNode("version"), out var versionNode) ||
            !(versionNode is YamlScalarNode versionText) || !int.TryParse(versionText.Value, out var schema) || schema < 1 || schema > CurrentVersion)
            throw new InvalidDataException("Unsupported quest ledger version.");
        if (root.Children.TryGetValue(new YamlScalarNode("players"), out var playersNode) && playersNode is YamlSequenceNode players)
        {
            foreach (var player in players.Children.OfType<YamlMappingNode>())
            {
                player.Children.Remove(new YamlScalarNode("migrated"));
                player.Children.Remove(new YamlScalarNode("legacyTier"));
            }
        }
        root.Children[new YamlScalarNode("version")] = new YamlScalarNode(CurrentVersion.ToString());
        using var writer = new StringWriter();
        // Saving the edited tree back to text lets the typed deserializer read the migrated
        // document.
        stream.Save(writer, false);
        return QuestCatalog.Deserializer.Deserialize<QuestData>(writer.ToString());
    }

    /// <summary>
    /// Makes a deep copy by a serializer round trip, so only members the serializer writes are
    /// carried over.
    /// </summary>
    internal QuestData Copy()
    {
        return QuestCatalog.Deserializer.Deserialize<QuestData>(QuestCatalog.Serializer.Serialize(this));
    }

    internal void Save(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        // The target is replaced only after the full content is flushed to disk, so it holds
        // either the old ledger or the complete new one.
        string temp = path + ".tmp";
        using (var stream = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(QuestCatalog.Serializer.Serialize(this));
            stream.Write(bytes, 0, bytes.Length);
            stream.Flush(true);
        }
        if (File.Exists(path)) File.Replace(temp, path, null); else File.Move(temp, path);
    }
}

internal static class QuestDelivery
{
    /// <summary>
    /// Splits each reward into stacks no larger than the max stack size. For example, a quantity of
    /// 250 with a max of 100 gives stacks of 100, 100 and 50.
    /// </summary>
    private static List<ItemDrop.ItemData> Items(QuestClaim claim)
    {
        new TierQuest { Tier = claim.Tier, Objective = "Claim", Rewards = claim.Rewards }.ValidateItems();
        var items = new List<ItemDrop.ItemData>();
        foreach (var reward in claim.Rewards)
        {
            var template = reward.Item();
            int remaining = reward.Quantity;
            while (remaining > 0) { var item = template.Clone(); item.m_stack = Math.Min(remaining, item.m_shared.m_maxStackSize); remaining -= item.m_stack; items.Add(item); }
        }
        return items;
    }

    /// <summary>
    /// The receipt key is scoped to world and tier. A matching transaction means the items were
    /// already given, so only the save is retried. A different transaction throws.
    /// </summary>
    internal static void Deliver(Player player, long world, QuestClaim claim)
    {
        string key = "melravex.ValheimEndgame.QuestClaim." + world + "." + claim.Tier;
        if (player.m_customData.TryGetValue(key, out var existing))
        {
            if (existing != claim.Transaction) throw new InvalidDataException("This character has a different receipt for this tier. Ask the server administrator to check the quest ledger.");
            SaveCharacter(player); return;
        }
        var items = Items(claim); var inventory = player.GetInventory();
        // Items are added to the clone in order, so each later item sees the space that earlier
        // ones took.
        var preview = new Inventory("Quest capacity check", null, inventory.GetWidth(), inventory.GetHeight());
        preview.m_inventory.AddRange(inventory.GetAllItems().Select(item => item.Clone()));
        foreach (var item in items) if (!preview.CanAddItem(item, item.m_stack) || !preview.AddItem(item.Clone())) throw new InvalidOperationException("Make room for the entire reward, then claim again.");
        // Item references and stack counts are snapshotted because AddItem may merge into existing
        // stacks and change their m_stack. The catch restores both and rethrows.
        var before = inventory.GetAllItems().ToList();
        var stacks = before.Select(item => item.m_stack).ToArray();
        try
        {
            foreach (var item in items) if (!inventory.CanAddItem(item, item.m_stack) || !inventory.AddItem(item.Clone())) throw new InvalidOperationException("Make room for the entire reward, then claim again.");
            player.m_customData[key] = claim.Transaction;
        }
        catch { inventory.m_inventory.Clear(); inventory.m_inventory.AddRange(before); for (int i = 0; i < before.Count; i++) before[i].m_stack = stacks[i]; inventory.Changed(false, false); throw; }
        // If this save throws, the receipt stays in custom data, so the next claim takes the
        // receipt path and retries only the save.
        SaveCharacter(player);
    }

    internal static void SaveCharacter(Player player)
    {
        if (SaveSystem.HasSessionFlag(SaveSystemSessionFlags.IoDisabled)) throw new System.IO.IOException("Character saving is blocked; the claim will remain pending.");
        var profile = Game.instance.GetPlayerProfile(); profile.SavePlayerData(player);
        if (!profile.Save()) throw new System.IO.IOException("Could not save the reward receipt. Claim again to retry saving.");
        // Loads the written file again and compares its player data byte for byte with what was
        // saved.
        var reread = new PlayerProfile(profile.GetFilename(), profile.m_fileSource);
        if (!reread.Load() || reread.m_playerData == null || !reread.m_playerData.SequenceEqual(profile.m_playerData)) throw new System.IO.IOException("Could not verify the saved reward receipt. Claim again to retry saving.");
    }
}

/// <summary>
/// Strings default to empty and Player defaults to an empty QuestPlayer. Delivery,
/// EncounterDelivery and Cleanup stay null unless set.
/// </summary>
public sealed class QuestReply
{
    public string Catalog { get; set; } = "";
    public long World { get; set; }
    public QuestPlayer Player { get; set; } = new QuestPlayer();
    public QuestClaim Delivery { get; set; }
    public EncounterReward EncounterDelivery { get; set; }
    public string Message { get; set; } = "";
    public PlayerCleanupReply Cleanup { get; set; }
}
