/*
 * Names a prefab and an amount, which defaults to one.
 */
namespace ValheimEndgame;

public sealed class UberEscort
{
    public string Prefab { get; set; } = "";
    public int Amount { get; set; } = 1;
}
