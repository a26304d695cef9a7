/*
 * Applies a bounty transaction from the server to the local player's inventory once per world and
 * transaction id. The outcome is recorded as an "ok" or "failed" receipt in the player's custom
 * data. Apply snapshots the items, runs ApplyTo, and rolls the snapshot back if ApplyTo fails or
 * throws. It then saves the character and sends the receipt through BountyService. Because the
 * receipt is stored before saving, a retry after a failed save skips the inventory change and only
 * saves and resends.
 */
using System;
using System.Linq;
using UnityEngine;

namespace DraviFen.BodyBounties;

internal static class BountyClientTransactions
{
	internal static void Apply(BountyMessage message)
	{
		Player? player = Player.m_localPlayer;
		BountyTransaction transaction = message.Transaction;
		// Other players' messages are ignored, and so is any message without exactly one record,
		// since ApplyTo reads Records[0].
		if (player == null || player.GetPlayerID() != transaction.Player || message.Records.Count != 1)
		{
			return;
		}
		string key = "Braterel.BountyReceipt." + message.World + "." + transaction.Id;
		// A stored receipt means the transaction already ran, so only the save and the receipt
		// request are repeated.
		if (!player.m_customData.TryGetValue(key, out string? receipt))
		{
			Inventory inventory = player.GetInventory();
			var originalItems = inventory.GetAllItems().ToList();
			var originalStacks = originalItems.Select(item => item.m_stack).ToArray();
			var originalPositions = originalItems.Select(item => item.m_gridPos).ToArray();
			// Rebuilds the item list from the snapshot, which drops any items ApplyTo added and
			// undoes its removals, stack changes and moves.
			void Restore()
			{
				inventory.GetAllItems().Clear();
				for (int index = 0; index < originalItems.Count; index++)
				{
					var item = originalItems[index];
					item.m_stack = originalStacks[index];
					item.m_gridPos = originalPositions[index];
					inventory.GetAllItems().Add(item);
				}
				inventory.Changed();
			}
			bool applied;
			try
			{
				applied = ApplyTo(inventory, transaction, message.Records[0]);
			}
			catch
			{
				Restore();
				throw;
			}
			if (!applied) Restore();
			receipt = applied ? "ok" : "failed";
			player.m_customData[key] = receipt;
		}

		var profile = Game.instance.GetPlayerProfile();
		profile.SavePlayerData(player);
		// The receipt stays in memory, so reopening the page retries the save without applying the
		// transaction again.
		if (!profile.Save())
		{
			throw new InvalidOperationException("Character save failed. Reopen the bounty page to retry the pending transaction.");
		}
		BountyService.Request(new BountyMessage
		{
			Action = "receipt",
			Id = transaction.Id,
			Success = receipt == "ok",
		});
		if (receipt != "ok")
		{
			player.Message(MessageHud.MessageType.Center,
				"Bounty transaction could not complete. Check inventory space, coins, and the required parcel.");
		}
	}

	/// <summary>
	/// Returns true only when the whole change succeeded. "deliver" needs a parcel whose stored id
	/// matches the record, and unknown kinds throw, which makes Apply restore.
	/// </summary>
	private static bool ApplyTo(Inventory inventory, BountyTransaction transaction, BountyRecord record) => transaction.Kind switch
	{
		"reserve" => RemoveCoins(inventory, transaction.Coins),
		"parcel" => inventory.AddItem(BountyInventory.Parcel(record)),
		"refund" => AddCoins(inventory, transaction.Coins),
		"deliver" when inventory.GetAllItems().FirstOrDefault(item =>
			BountyInventory.IsParcel(item) && item.m_customData["Braterel.BountyParcel"] == record.Parcel) is { } parcel =>
				inventory.RemoveItem(parcel) && AddCoins(inventory, transaction.Coins),
		"deliver" => false,
		"reclaim" => BountyInventory.Load(transaction.Items).GetAllItems().All(item => inventory.AddItem(item.Clone())),
		_ => throw new InvalidOperationException("Unsupported bounty transaction."),
	};

	private static bool RemoveCoins(Inventory inventory, int required)
	{
		var coins = inventory.GetAllItems().Where(item => item.m_dropPrefab != null && item.m_dropPrefab.name == "Coins").ToList();
		// Sums as long so that many large stacks cannot overflow, and returns false before
		// anything is removed.
		if (coins.Sum(item => (long)item.m_stack) < required) return false;
		int remaining = required;
		foreach (var item in coins)
		{
			// For example, 150 required from stacks of 100 and 80 removes 100, then 50.
			int removed = Math.Min(remaining, item.m_stack);
			inventory.RemoveItem(item, removed);
			remaining -= removed;
			if (remaining == 0) break;
		}
		return remaining == 0;
	}

	private static bool AddCoins(Inventory inventory, int count)
	{
		GameObject prefab = ObjectDB.instance.GetItemPrefab("Coins");
		// A negative count fails, while zero adds nothing and succeeds.
		if (prefab == null || count < 0) return false;
		var definition = prefab.GetComponent<ItemDrop>().m_itemData;
		while (count > 0)
		{
			var item = definition.Clone();
			item.m_dropPrefab = prefab;
			// For example, 2500 coins with a max stack of 999 are added as 999, 999 and 502.
			item.m_stack = Math.Min(count, definition.m_shared.m_maxStackSize);
			count -= item.m_stack;
			// Stacks already added stay on failure, and Apply's Restore removes them.
			if (!inventory.AddItem(item)) return false;
		}
		return true;
	}
}
