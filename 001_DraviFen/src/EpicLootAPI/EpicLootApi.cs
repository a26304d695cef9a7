/*
 * Declares the public enums of the loot API surface, plus a holder for one message string; none of
 * these types carries logic. CraftingTable maps each member to a game identifier through an
 * attribute.
 */
using System;
using JetBrains.Annotations;

namespace EpicLootAPI
{
    /// <summary>
    /// Serializable lets these enum values pass through serializers that require the attribute.
    /// </summary>
    [Serializable]
    [PublicAPI]
    public enum MaterialConversionType
    {
        Upgrade,
        Convert,
        Junk,
        ShardUpgrade
    }

    [Serializable]
    [PublicAPI]
    public enum AbilityActivationMode
    {
        Passive,
        Triggerable,
        Activated,
    }

    [Serializable]
    [PublicAPI]
    public enum AbilityAction
    {
        Custom,
        StatusEffect,
    }

    [PublicAPI]
    public enum CraftingTable
    {
        /// <summary>
        /// Each InternalName holds the game's internal identifier for the station that member
        /// stands for.
        /// </summary>
        [InternalName("piece_workbench")]
        Workbench,
        [InternalName("piece_cauldron")]
        Cauldron,
        [InternalName("forge")]
        Forge,
        [InternalName("piece_artisanstation")]
        ArtisanTable,
        [InternalName("piece_stonecutter")]
        StoneCutter,
        [InternalName("piece_magetable")]
        MageTable,
        [InternalName("blackforge")]
        BlackForge,
        [InternalName("piece_preptable")]
        FoodPreparationTable,
        [InternalName("piece_MeadCauldron")]
        MeadKetill,
    }

    internal static class RecipeApi
    {
        /// <summary>
        /// A const string, so it can serve as an attribute argument; it says recipes are no longer
        /// registered and points to ItemManager.
        /// </summary>
        internal const string Obsolete = "Epic Loot removed recipes.json in 0.13.0 and no longer ships a recipe config, so this no longer has anywhere to register into. Add recipes with Jotunn's ItemManager instead.";
    }

    [PublicAPI]
    public enum ItemRarity
    {
        Magic,
        Rare,
        Epic,
        Legendary,
        Mythic,
        Ancient
    }

    /// <summary>
    /// Holds only the Legendary and Mythic names, which also appear in ItemRarity.
    /// </summary>
    [PublicAPI]
    public enum LegendaryType
    {
        Legendary,
        Mythic
    }

    [Serializable]
    [PublicAPI]
    public enum SecretStashType
    {
        Materials,
        RandomItems,
        OtherItems,
        Gamble,
        Sale,
    }

    [PublicAPI]
    public enum FxAttachMode
    {
        None,
        Player,
        ItemRoot,
        EquipRoot
    }
}
