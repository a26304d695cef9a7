using EpicLoot;

namespace DraviFen.EpicLootFeature;

/// <summary>
/// Reads an effect's value through the Epic Loot API.
/// </summary>
internal static class EpicLootApiBridge
{
    internal static float GetTotalActiveMagicEffectValueForWeapon(Player player, ItemDrop.ItemData item, string effect, float scale) =>
        MagicEffectsHelper.GetTotalActiveMagicEffectValueForWeapon(player, item, effect, scale);
}
