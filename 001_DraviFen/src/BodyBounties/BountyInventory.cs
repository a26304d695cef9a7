using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;

namespace DraviFen.BodyBounties;

/// <summary>
/// Tombstone contents as the base64 of their ZPackage bytes, and the parcel item that stands for
/// them while they are carried.
/// </summary>
internal static class BountyInventory
{
    internal const string ParcelPrefab = "BraterelBountyParcel";
    private const string ParcelKey = "Braterel.BountyParcel";

    /// <summary>
    /// The server, the stone owner and the client hash the same text, so they get the same
    /// fingerprint.
    /// </summary>
    internal static string Hash(string contents)
    {
        using SHA256 sha = SHA256.Create();
        return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(contents)).Select(b => b.ToString("x2")));
    }

    /// <summary>
    /// Empty text gives an empty inventory.
    /// </summary>
    internal static Inventory Load(string base64)
    {
        var inventory = new Inventory("Tombstone", null, 8, 4);
        if (!string.IsNullOrEmpty(base64)) inventory.Load(new ZPackage(Convert.FromBase64String(base64)));
        return inventory;
    }

    internal static ItemDrop.ItemData Parcel(BountyRecord record)
    {
        GameObject prefab = ObjectDB.instance.GetItemPrefab(ParcelPrefab) ??
            throw new InvalidOperationException("The bounty parcel item is not registered.");
        ItemDrop.ItemData parcel = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        parcel.m_dropPrefab = prefab;
        parcel.m_stack = 1;
        parcel.m_customData[ParcelKey] = record.Parcel;
        return parcel;
    }

    internal static bool IsParcel(ItemDrop.ItemData item) => item.m_customData.ContainsKey(ParcelKey);
}
