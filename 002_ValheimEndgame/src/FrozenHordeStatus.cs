/*
 * Keeps a "Frozen Horde" status effect on the local player while they stand in an active room of a
 * running horde. Refresh adds the effect from a per-key template cache, or finds the existing one,
 * and binds it to the run and anchor record. Each update reports the environment, pulses the
 * overlay when more horde bits are released, and reports elapsed progress. IsDone ends the effect
 * once the player dies, leaves the rooms or the horde stops.
 */
namespace ValheimEndgame;

using System.Collections.Generic;
using UnityEngine;

internal sealed class FrozenHordeStatus : StatusEffect
{
    private static readonly Dictionary<string, FrozenHordeStatus> templates = new Dictionary<string, FrozenHordeStatus>();
    private RoomRun run;
    private ZDO anchor;
    private int chosenSeen = -1;

    internal static void Refresh(RoomRun run, ZDO anchor)
    {
        Player player = Player.m_localPlayer;
        if (player == null || player.IsDead() || !run.ContainsActiveRoom(player.transform.position)) return;
        string id = anchor.GetString("VE_HordeEvent", "");
        string key = "VE_HordeStatus_" + id + "_" + anchor.GetInt("VE_HordeSlot", 0);
        if (!templates.TryGetValue(key, out FrozenHordeStatus template))
        {
            template = CreateInstance<FrozenHordeStatus>();
            template.name = key;
            template.m_name = "Frozen Horde";
            templates.Add(key, template);
        }
        // The lookup uses the stable hash of key, the same string given to the template as its
        // name, so an effect added earlier is found and rebound rather than added twice.
        FrozenHordeStatus status = player.GetSEMan().GetStatusEffect(key.GetStableHashCode()) as FrozenHordeStatus
            ?? player.GetSEMan().AddStatusEffect(template, false) as FrozenHordeStatus;
        if (status == null) return;
        status.run = run;
        status.anchor = anchor;
    }

    public override void UpdateStatusEffect(float dt)
    {
        base.UpdateStatusEffect(dt);
        if (run == null || anchor == null || m_character == null || m_character != Player.m_localPlayer) return;
        FrozenHordeEnvironment.Report();
        int chosen = 0;
        // Counts the set bits by clearing the lowest one per pass: a mask of 0b1011 yields 3.
        for (int mask = anchor.GetInt("VE_HordeReleased"); mask != 0; mask &= mask - 1) chosen++;
        // chosenSeen starts at -1, so the first update only records the count and never pulses.
        if (chosenSeen >= 0 && chosen > chosenSeen) FrozenHordeOverlay.Pulse();
        chosenSeen = chosen;
        int full = anchor.GetInt("VE_HordeDuration");
        double left = FrozenHorde.EndSeconds(anchor) - ZNet.instance.GetTimeSeconds();
        // Progress is the elapsed fraction: with a duration of 60 and 15 seconds left, 1 − 15/60 =
        // 0.75.
        if (left > 0 && full > 0 && !m_character.InCutscene()) FrozenHordeOverlay.Report(1f - (float)(left / full));
    }

    public override bool IsDone()
        => run == null || anchor == null || m_character == null || m_character.IsDead()
            || !run.ContainsActiveRoom(m_character.transform.position) || !FrozenHorde.Active(anchor, run);
}
