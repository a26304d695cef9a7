/*
 * Shows the local player a status effect with the monster count for the encounter room they stand
 * in, and moves that player's own tombstone out of an encounter. Refresh adds the effect or reuses
 * the existing one. RefreshCount then reads the tier, progress and definition strings from the
 * run's hazard ZDO and keeps the parsed YAML until a string changes. The tombstone postfix runs
 * after TombStone.Setup.
 */
using System;
using System.Linq;
using System.Globalization;
using HarmonyLib;
using UnityEngine;
using YamlDotNet.Serialization;

namespace ValheimEndgame {
  public sealed class EncounterStatus : StatusEffect {
    const string EffectName = "VE_EncounterStatus";
    /// <summary>
    /// Built once on first need and passed to AddStatusEffect on every later add.
    /// </summary>
    static EncounterStatus template;
    RoomRun room;
    /// <summary>
    /// The raw string last parsed for each value; YAML is deserialized again only when the ZDO
    /// string differs.
    /// </summary>
    string progressSource = "";
    EncounterRunner.Progress progress;
    string definitionSource = "";
    EncounterDefinition definition;
    /// <summary>
    /// Shown as icon text; the ellipsis marks a count that is not known.
    /// </summary>
    string remaining = "…";
    int tier;

    internal static void Refresh(RoomRun run) {
      Player player = Player.m_localPlayer;
      if (player == null || player.IsDead() || !run.Contains(player.transform.position)) return;
      var manager = player.GetSEMan();
      var status = manager.GetStatusEffect(EffectName.GetStableHashCode()) as EncounterStatus;
      if (status == null) {
        if (template == null) {
          template = CreateInstance<EncounterStatus>();
          template.name = EffectName;
          template.m_name = "Monsters:";
        }
        status = manager.AddStatusEffect(template, false) as EncounterStatus;
      }
      if (status == null) return;
      status.room = run;
      status.RefreshCount(player);
    }

    void RefreshCount(Player player) {
      ZDO data = room.HazardData;
      int currentTier = data.GetInt("VE_Room_Tier", 0);
      // The icon is reloaded only for tiers 1 to 15, and only when the tier changed or no icon is
      // set yet.
      if (currentTier >= 1 && currentTier <= 15 && (tier != currentTier || m_icon == null)) {
        var prefab = ObjectDB.instance.GetItemPrefab(TabletItem.PrefabName(currentTier))?.GetComponent<ItemDrop>();
        if (prefab != null) { m_icon = prefab.m_itemData.GetIcon(); tier = currentTier; }
      }
      int currentRoom = room.RoomAt(player.transform.position);
      try {
        string source = data.GetString("VE_Room_Progress", "");
        if (source != progressSource) {
          progressSource = source;
          progress = null;
          if (source.Length > 0) progress = new DeserializerBuilder().Build().Deserialize<EncounterRunner.Progress>(source);
        }
        source = data.GetString("VE_Room_Definition", "");
        if (source != definitionSource) {
          definitionSource = source;
          definition = null;
          if (source.Length > 0) definition = new DeserializerBuilder().IgnoreUnmatchedProperties().Build().Deserialize<EncounterDefinition>(source);
        }
        // The count is chosen in order. A cleared room gives 0. Live progress from this run whose
        // 1-based group maps to the player's room gives alive plus pending. Otherwise the room's
        // first defined wave is used, e.g. room 2 with 3 waves per room reads Waves[6]. RoomAt's
        // -1 skips the first and last cases.
        int? count = null;
        if (currentRoom >= 0 && room.IsRoomCleared(currentRoom)) count = 0;
        else if (progress?.RunId == room.RunId && progress.Group > 0 && room.RoomForWave(progress.Group - 1) == currentRoom) count = progress.Alive.Count + progress.Pending.Count;
        else if (currentRoom >= 0 && definition != null && currentRoom * room.WavesPerRoom < definition.Waves.Count) {
          count = definition.Waves[currentRoom * room.WavesPerRoom].Sum(entry => EncounterPopulation.Count(entry, room.Effects));
        }
        remaining = count?.ToString(CultureInfo.InvariantCulture) ?? "…";
      } catch (Exception error) { remaining = "…"; Debug.LogWarning("[Valheim Endgame] Could not read wave count: " + error.Message); }
      string title = $"Tier {currentTier}";
      // The room is shown 1-based, so a position in no room reads Room 0.
      m_tooltip = $"{title} — Room {currentRoom + 1}\nMonsters: {remaining}\nIncludes monsters waiting to spawn.";
    }

    public override string GetIconText() => remaining;

    /// <summary>
    /// The effect ends on death, on leaving the run area, or when the run is gone or disabled.
    /// </summary>
    public override bool IsDone() => room == null || !room.isActiveAndEnabled || m_character == null || m_character.IsDead() || !room.Contains(m_character.transform.position);
  }

  [HarmonyPatch]
  static class EncounterTombstone {
    [HarmonyPatch(typeof(TombStone), "Setup"), HarmonyPostfix]
    static void Recover(TombStone __instance, long ownerUID) {
      Player player = Player.m_localPlayer;
      ZNetView view = __instance.GetComponent<ZNetView>();
      // Acts only on the client that owns the tombstone's ZDO and whose local player owns the
      // tombstone.
      if (player == null || player.GetPlayerID() != ownerUID || view == null || !view.IsValid() || !view.IsOwner()) return;
      RoomRun room = RoomRun.Loaded.FirstOrDefault(candidate => candidate.Contains(__instance.transform.position));
      if (room == null || room.RecoveryPoint == null) return;
      var position = room.RecoveryPoint.position + Vector3.up * 0.2f;
      // Stops if the recovery point is at the origin or the raised position still lies inside any
      // loaded run.
      if (room.RecoveryPoint.position == Vector3.zero || RoomRun.Loaded.Any(candidate => candidate.Contains(position))) {
        Debug.LogWarning("[Valheim Endgame] Tombstone retained in encounter: invalid staging recovery position.");
        return;
      }
      RoomCleanup.Recover(view.GetZDO(), position, true);
    }
  }
}
