/*
 * Keeps each player's encounter rewards as a serialized list in the player's custom data, with one
 * entry per world, and lets the local player empty one reward through the normal container window.
 * Open builds a temporary GameObject that carries this component and a Container whose inventory
 * is the reward's loaded inventory. Each change to that inventory compacts the items and rewrites
 * the stored receipt. Harmony patches let the container run locally, shrink the grid to the filled
 * slots, refuse deposits, and refuse closing while items remain unless the player is dead. The
 * component is destroyed when the GUI stops showing it or the session ends.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace ValheimEndgame;

internal sealed class EncounterRewardCollection : MonoBehaviour
{
	/// <summary>
	/// The world id is appended to this prefix, so each world keeps a separate list for each
	/// player.
	/// </summary>
	private const string KeyPrefix = "melravex.ValheimEndgame.EncounterRewards.";
	/// <summary>
	/// Holds the one open collection; Open returns early while it is set, and OnDestroy clears it.
	/// </summary>
	private static EncounterRewardCollection active;
	/// <summary>
	/// Remembers the container grid whose slots were hidden, so RestoreGrid can show them again for
	/// other containers.
	/// </summary>
	private static InventoryGrid compactedGrid;
	private Inventory inventory;
	private EncounterReward reward;
	private Player player;
	private long world;
	private Container container;

	/// <summary>
	/// Returns an empty list when the player has no entry for this world, so callers can search or
	/// add without a null check.
	/// </summary>
	internal static List<EncounterReward> Read(Player player, long world)
	{
		return player.m_customData.TryGetValue(KeyPrefix + world, out var data)
			? QuestCatalog.Deserializer.Deserialize<List<EncounterReward>>(data)
			: [];
	}

	private static void Write(Player player, long world, List<EncounterReward> rewards)
	{
		// An empty list removes the key instead of storing an empty serialized list, so a later
		// Read sees no entry.
		if (rewards.Count == 0)
		{
			player.m_customData.Remove(KeyPrefix + world);
			return;
		}

		player.m_customData[KeyPrefix + world] = QuestCatalog.Serializer.Serialize(rewards);
	}

	internal static void Retire(Player player, long world, HashSet<string> runs)
	{
		var rewards = Read(player, world);
		// Removes only rewards that are both collected and belong to one of the given runs, and
		// writes back only when something was removed.
		if (rewards.RemoveAll(reward => reward.Collected && runs.Contains(reward.Run)) > 0)
			Write(player, world, rewards);
	}

	internal static bool Has(long world, string run)
	{
		// These queries read the local player's data and answer false or empty when there is no
		// local player.
		return Player.m_localPlayer != null && Read(Player.m_localPlayer, world).Any(reward => reward.Run == run);
	}

	internal static bool Collected(long world, string run)
	{
		return Player.m_localPlayer != null &&
			Read(Player.m_localPlayer, world).Any(reward => reward.Run == run && reward.Collected);
	}

	internal static IEnumerable<EncounterReward> Pending(long world)
	{
		return Player.m_localPlayer == null ? Enumerable.Empty<EncounterReward>() : Read(Player.m_localPlayer, world).Where(reward => !reward.Collected);
	}

	internal static void Receive(Player player, long world, EncounterReward reward)
	{
		// Runs already retired for this player and world are ignored, and a run that is already
		// stored is not added twice.
		if (PlayerDataCleanup.WasRetired(player, world, reward.Run))
			return;

		var rewards = Read(player, world);
		if (rewards.All(existing => existing.Run != reward.Run))
		{
			// A reward that loads with no items is stored as already collected, so Collected
			// reports true for it at once.
			reward.Collected = reward.Load().NrOfItems() == 0;
			rewards.Add(reward);
			Write(player, world, rewards);
		}
	}

	internal static void Open(long world, string run)
	{
		if (active != null)
			return;

		var player = Player.m_localPlayer;
		var reward = Read(player, world).FirstOrDefault(r => r.Run == run);
		if (reward is null)
			return;

		var inventory = reward.Load();
		// A missing run or an empty reward opens no window.
		if (inventory.NrOfItems() == 0)
			return;

		StoreGui.instance?.Hide();
		var owner = new GameObject("Personal encounter rewards");
		// Because it is parented to the player, the object is destroyed along with the player.
		owner.transform.SetParent(player.transform, false);
		var collection = owner.AddComponent<EncounterRewardCollection>();
		collection.player = player;
		collection.world = world;
		collection.reward = reward;
		collection.inventory = inventory;
		// The Container is added after the collection's fields are set, because Container.Awake
		// runs inside AddComponent and InitializeContainer reads collection.inventory from this
		// GameObject.
		collection.container = owner.AddComponent<Container>();
		active = collection;
		inventory.m_onChanged += collection.InventoryChanged;
		InventoryGui.instance.Show(collection.container);
	}

	private void InventoryChanged()
	{
		// The inventory is compacted before it is saved, so the stored items and the visible slot
		// count match the same layout.
		EncounterReward.Compact(inventory);
		UpdateReceipt();
	}

	private void UpdateReceipt()
	{
		reward.Items = EncounterReward.Save(inventory);
		reward.Collected = inventory.NrOfItems() == 0;
		var rewards = Read(player, world);
		// Read returns a freshly deserialized list, so the entry is found by Run rather than by
		// reference; it throws if the entry vanished while the window was open.
		var index = rewards.FindIndex(existing => existing.Run == reward.Run);
		if (index < 0)
			throw new InvalidOperationException("The reward receipt is missing.");
		rewards[index] = reward;
		Write(player, world, rewards);
	}

	private void OnDestroy()
	{
		// Always unsubscribes, but only the active collection restores the grid and clears the
		// static field.
		if (inventory is not null)
			inventory.m_onChanged -= InventoryChanged;
		if (active == this)
		{
			RestoreGrid();
			active = null;
		}
	}

	[HarmonyPrefix, HarmonyPatch(typeof(Container), nameof(Container.Awake))]
	private static bool InitializeContainer(Container __instance)
	{
		var collection = __instance.GetComponent<EncounterRewardCollection>();
		if (collection == null)
			return true;
		// Skips Container's own Awake for the reward container and gives it the reward inventory
		// instead.
		__instance.m_inventory = collection.inventory;
		return false;
	}

	[HarmonyPrefix, HarmonyPatch(typeof(Container), nameof(Container.IsOwner))]
	private static bool IsOwner(Container __instance, ref bool __result)
	{
		if (__instance.GetComponent<EncounterRewardCollection>() == null)
			return true;
		// Reports the reward container as owned by the local player.
		__result = true;
		return false;
	}

	[HarmonyPrefix, HarmonyPatch(typeof(Container), nameof(Container.SetInUse))]
	private static bool LocalContainer(Container __instance)
	{
		// Skips SetInUse, and StackAll through the same check, for the reward container only.
		return __instance.GetComponent<EncounterRewardCollection>() == null;
	}

	[HarmonyPrefix, HarmonyPatch(typeof(Container), nameof(Container.StackAll))]
	private static bool NoStackContainer(Container __instance)
	{
		return LocalContainer(__instance);
	}

	[HarmonyPrefix, HarmonyPatch(typeof(Container), nameof(Container.TakeAll))]
	private static bool TakeAll(Container __instance, Humanoid character, ref bool __result)
	{
		if (__instance.GetComponent<EncounterRewardCollection>() == null)
			return true;
		// Moves every item from the reward inventory into the character's inventory and reports
		// success without running the original method.
		character.GetInventory().MoveAll(__instance.GetInventory());
		__result = true;
		return false;
	}

	/// <summary>
	/// True only while the GUI shows the active reward container.
	/// </summary>
	private static bool Collecting(InventoryGui gui) => active != null && gui.m_currentContainer == active.container;

	[HarmonyPrefix, HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.UpdateContainer))]
	private static void RestoreOtherContainerSlots(InventoryGui __instance)
	{
		// Before any other container is drawn, the slots that were hidden for rewards are shown
		// again.
		if (!Collecting(__instance))
			RestoreGrid();
	}

	[HarmonyPostfix, HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.UpdateContainer))]
	private static void UpdateRewardSlots(InventoryGui __instance)
	{
		if (!Collecting(__instance))
			return;

		var grid = __instance.m_containerGrid;
		// When the grid instance changes, the previous grid is restored before the new one is
		// tracked.
		if (compactedGrid != grid)
			RestoreGrid();
		compactedGrid = grid;

		var items = active.inventory.NrOfItems();
		var width = active.inventory.GetWidth();
		// Example: with width 8 and 10 items, lastIndex is 9, so a selection past it moves to (1,
		// 1), and rows = (10 + 7) / 8 = 2 sizes the grid root to two rows. With no items,
		// lastIndex is 0 and the grid root is hidden.
		var lastIndex = Math.Max(0, items - 1);
		if (grid.m_selected.y * width + grid.m_selected.x > lastIndex)
			grid.m_selected = new(lastIndex % width, lastIndex / width);

		if (grid.m_gridRoot != null)
		{
			grid.m_gridRoot.gameObject.SetActive(items > 0);
			var rows = (items + width - 1) / width;
			grid.m_gridRoot.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, rows * grid.m_elementSpace);
		}

		SetVisibleSlots(grid, items);
	}

	private static void SetVisibleSlots(InventoryGrid grid, int slots)
	{
		// Elements whose index is below slots are shown and the rest are hidden; null elements are
		// skipped, and SetActive is called only when the state changes.
		for (var index = 0; index < grid.m_elements.Count; index++)
		{
			var element = grid.m_elements[index];
			if (element == null)
				continue;
			var go = element.gameObject;
			var visible = index < slots;
			if (go.activeSelf != visible)
				go.SetActive(visible);
		}
	}

	private static void RestoreGrid()
	{
		if (compactedGrid == null)
			return;
		if (compactedGrid.m_gridRoot != null)
			compactedGrid.m_gridRoot.gameObject.SetActive(true);
		// Passing int.MaxValue shows every element.
		SetVisibleSlots(compactedGrid, int.MaxValue);
		compactedGrid = null;
	}

	[HarmonyPrefix, HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Hide))]
	private static bool CanClose(InventoryGui __instance)
	{
		// Closing is allowed when this is not the reward window, when the player is dead, or when
		// the reward is empty; otherwise a centre message is shown and the close is blocked.
		if (!Collecting(__instance) || active.player.IsDead() || active.inventory.NrOfItems() == 0)
			return true;

		active.player.Message(MessageHud.MessageType.Center, "Take every reward item before closing.");
		return false;
	}

	[HarmonyPrefix, HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.CloseContainer))]
	private static bool CanCloseContainer(InventoryGui __instance)
	{
		return CanClose(__instance);
	}

	[HarmonyPrefix, HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Show))]
	private static bool CanReplace(InventoryGui __instance, Container container)
	{
		// Another container may replace the window only when closing would be allowed, while
		// showing the reward container itself is always let through.
		return !Collecting(__instance) || container == active.container || CanClose(__instance);
	}

	[HarmonyPostfix, HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Hide))]
	private static void CollectionClosed(InventoryGui __instance)
	{
		// After Hide, CloseContainer or Show, the collection is destroyed once the GUI no longer
		// shows it, which runs OnDestroy and clears active.
		if (active != null && !Collecting(__instance))
			Destroy(active.gameObject);
	}

	[HarmonyPostfix, HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.CloseContainer))]
	private static void ContainerClosed(InventoryGui __instance)
	{
		CollectionClosed(__instance);
	}

	[HarmonyPostfix, HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Show))]
	private static void ContainerShown(InventoryGui __instance)
	{
		CollectionClosed(__instance);
	}

	[HarmonyPrefix, HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnDestroy))]
	private static void SessionEnded()
	{
		// Teardown of the GUI or the network destroys any collection that is still open.
		if (active != null)
			Destroy(active.gameObject);
	}

	[HarmonyPrefix, HarmonyPatch(typeof(ZNet), nameof(ZNet.OnDestroy))]
	private static void WorldEnded() => SessionEnded();

	[HarmonyPrefix, HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnStackAll))]
	private static bool NoDepositAll(InventoryGui __instance)
	{
		// Deposit-all is refused while the reward window is open.
		return !Collecting(__instance);
	}

	[HarmonyPrefix, HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnSelectedItem))]
	private static bool NoDeposit(InventoryGui __instance, InventoryGrid grid, InventoryGrid.Modifier mod)
	{
		if (!Collecting(__instance))
			return true;
		var fromRewards = ReferenceEquals(grid.GetInventory(), active.inventory);
		// On the reward grid, a click while holding an item dragged from another inventory is
		// refused, so nothing can be placed into the rewards.
		if (fromRewards && __instance.m_dragItem is not null && !ReferenceEquals(__instance.m_dragInventory, active.inventory))
			return false;
		// Outside the reward grid, only move clicks are refused.
		return fromRewards || mod != InventoryGrid.Modifier.Move;
	}
}
