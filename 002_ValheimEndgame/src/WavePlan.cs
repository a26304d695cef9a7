/*
 * Three integer fields and a kind string that defaults to "regular".
 */
namespace ValheimEndgame;

public sealed class WavePlan
{
    public int Standard { get; set; }
    public int Magic { get; set; }
    public int Rare { get; set; }
    public string Kind { get; set; } = "regular";
}
