/*
 * Holds one creature's catalog entry; its star range is stored as a Tier 1 baseline, and RangeAt
 * shifts that baseline upward to give the range for a requested tier.
 */
namespace ValheimEndgame;

public sealed class CatalogCreature
{
    public bool Enabled { get; set; }
    public string Role { get; set; } = "";
    public CatalogStarRange Stars { get; set; }
    public System.Collections.Generic.List<string> Biomes { get; set; } =
        new System.Collections.Generic.List<string>();
    public System.Collections.Generic.Dictionary<int, int> WaveLimits { get; set; } =
        new System.Collections.Generic.Dictionary<int, int>();
    public string Notes { get; set; } = "";

    public CatalogStarRange RangeAt(int tier)
    {
        if (Stars == null || tier < 1 || tier > 15)
        {
            throw new System.ArgumentOutOfRangeException(
                nameof(tier),
                "A Tier 1 baseline and a tier from 1 to 15 are required.");
        }

        // Each tier above 1 adds three stars to both ends, so a baseline of 1–2 at tier 4 shifts
        // by 9 and becomes 10–11. Status is not copied and stays empty in the returned range.
        var shift = 3 * (tier - 1);
        return new CatalogStarRange
        {
            MinStars = Stars.MinStars + shift,
            MaxStars = Stars.MaxStars + shift,
        };
    }
}

public sealed class CatalogStarRange
{
    public int MinStars { get; set; }
    public int MaxStars { get; set; }
    public string Status { get; set; } = "";
}
