/*
 * Defines a test encounter event whose offering places one marker per stage and adds a configured
 * item to each rewarded player's completion rewards. Its parameters are rewardPrefab, which is
 * required, and rewardQuantity, which is optional and defaults to 1. Validate is meant to run
 * first, because TierProblem, RewardText and AddRewards index rewardPrefab directly and would
 * throw KeyNotFoundException without it. Quantity parsing is shared, so the same 1 to 999 rule
 * applies everywhere.
 */
namespace ValheimEndgame;

using System;
using System.Collections.Generic;
using System.Globalization;

internal sealed class MarkerTestEvent : EncounterEvent
{
    internal const string MarkerPrefab = "ve_event_marker";
    private const string RewardKey = "rewardPrefab";
    private const string QuantityKey = "rewardQuantity";

    internal override string Id => "test_marker";
    internal override string OfferingBase => "SurtlingCore";
    internal override string OfferingName => "Marker Test Offering";
    internal override string OfferingDescription
        => "Development offering. Places a blue marker in each room and adds a fixed item to every rewarded player's completion rewards.";

    internal override void Validate(IReadOnlyDictionary<string, string> parameters)
    {
        foreach (string key in parameters.Keys)
            if (key != RewardKey && key != QuantityKey) throw new ArgumentException($"unknown parameter {key}.");
        // A reward consisting only of whitespace counts as missing.
        if (!parameters.TryGetValue(RewardKey, out string reward) || reward.Trim().Length == 0) throw new ArgumentException($"{RewardKey} is required.");
        // Called only for its exception, so a bad quantity fails validation.
        Quantity(parameters);
    }

    internal override string TierProblem(IReadOnlyDictionary<string, string> parameters, int tier)
    {
        ItemDrop item = ObjectDB.instance?.GetItemPrefab(parameters[RewardKey])?.GetComponent<ItemDrop>();
        if (item == null) return "reward item " + parameters[RewardKey] + " is unavailable.";
        // A quantity larger than the item's maximum stack size is reported as a problem for this
        // tier, for example 60 of an item that stacks to 50.
        if (Quantity(parameters) > item.m_itemData.m_shared.m_maxStackSize) return "the reward quantity must fit one stack.";
        return null;
    }

    internal override string RewardText(IReadOnlyDictionary<string, string> parameters, int tier)
    {
        ItemDrop item = ObjectDB.instance?.GetItemPrefab(parameters[RewardKey])?.GetComponent<ItemDrop>();
        // When the item cannot be found, the raw prefab name is shown instead of a localized one.
        string name = item == null ? parameters[RewardKey] : Localization.instance.Localize(item.m_itemData.m_shared.m_name);
        return $"+{Quantity(parameters).ToString(CultureInfo.InvariantCulture)} {name} for each rewarded player";
    }

    internal override void BuildStage(EventStage stage) => stage.SpawnOnce("marker", MarkerPrefab);

    internal override void AddRewards(EventRewards rewards)
        => rewards.Add(rewards.Parameters[RewardKey], Quantity(rewards.Parameters));

    private static int Quantity(IReadOnlyDictionary<string, string> parameters)
    {
        if (!parameters.TryGetValue(QuantityKey, out string text)) return 1;
        // NumberStyles.None rejects signs, spaces and separators, so "+5", " 5" and "1,000" fail,
        // as do 0 and 1000; a missing key is simply 1.
        if (!int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out int value) || value < 1 || value > 999)
            throw new ArgumentException($"{QuantityKey} must be a whole number from 1 to 999.");
        return value;
    }
}
