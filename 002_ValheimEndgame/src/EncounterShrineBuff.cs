using System.Linq;
using UnityEngine;

namespace ValheimEndgame;

// The granted shrine buff: a player-local stat effect tied to the run and stage that made
// it, so leaving the dungeon or its stage expires it
internal sealed class EncounterShrineBuff : SE_Stats
{
    internal string Kind = "";
    internal float Strength;
    internal string RunId = "";
    internal int Stage;
    private RoomRun? run;

    internal static string EffectName(string kind) => "VE_Shrine_" + kind;

    public override void Setup(Character character)
    {
        base.Setup(character);
        // The run is looked up once. If no controlling run matches, IsDone is true at the next
        // check.
        run = RoomRun.Loaded.FirstOrDefault(candidate =>
            candidate.IsController && candidate.RunId == RunId);
    }

    /// <summary>
    /// The effect ends at its duration, or when the run leaves Active/Complete, moves to another
    /// stage, or the player leaves the active room.
    /// </summary>
    public override bool IsDone()
    {
        return base.IsDone()
            || run == null
            || run.State is not (RoomState.Active or RoomState.Complete)
            || run.RoomIndex != Stage
            || !run.ContainsActiveRoom(m_character.transform.position);
    }
}
