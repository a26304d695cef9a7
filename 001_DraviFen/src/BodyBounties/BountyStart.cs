using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace DraviFen.BodyBounties
{
    /// <summary>
    /// Joins the bounties to the game: the RPCs of each world, the join of the local player, the
    /// take-all guard of a locked tombstone, and the prefabs (TombstoneBounty on the game's
    /// tombstone, the bounty NPC and the parcel item).
    /// </summary>
    [HarmonyPatch]
    static class BountyStart
    {
        internal const string NpcPrefab = "BraterelBountyNPC";

        [HarmonyPatch(typeof(ZNet), nameof(ZNet.Awake)), HarmonyPostfix]
        static void RegisterRpcs() => BountyService.Register(ZRoutedRpc.instance);

        [HarmonyPatch(typeof(Player), nameof(Player.SetLocalPlayer)), HarmonyPostfix]
        static void Join()
        {
            BountyService.Request(new BountyMessage { Action = "join" });
            TombstoneBounty.OnPlayerJoined();
        }

        [HarmonyPatch(typeof(Container), nameof(Container.TakeAll)), HarmonyPrefix]
        static bool TakeAll(Container __instance) => !TombstoneBounty.Blocks(__instance);

        /// <summary>
        /// Runs each time the game's prefabs load. The NPC and the parcel are cloned once and
        /// Jotunn puts them into every later world.
        /// </summary>
        internal static void AddPrefabs()
        {
            GameObject tombstone = PrefabManager.Instance.GetPrefab("Player_tombstone");
            if (tombstone.GetComponent<TombstoneBounty>() == null) tombstone.AddComponent<TombstoneBounty>();
            if (PrefabManager.Instance.GetPrefab(NpcPrefab) != null) return;
            // The trader's own interaction would open Haldor's store, so the clone keeps only its
            // body and gets the bounty interaction.
            GameObject npc = PrefabManager.Instance.CreateClonedPrefab(NpcPrefab, "Haldor");
            Object.DestroyImmediate(npc.GetComponent<Trader>());
            npc.AddComponent<BountyNpc>();
            PrefabManager.Instance.AddPrefab(npc);
            var parcel = new CustomItem(BountyInventory.ParcelPrefab, "LeatherScraps");
            ItemDrop.ItemData.SharedData shared = parcel.ItemDrop.m_itemData.m_shared;
            shared.m_name = "Body retrieval parcel";
            shared.m_description = "A tombstone's contents, to deliver at a bounty NPC.";
            // Each parcel carries its own bounty token, so parcels never stack.
            shared.m_maxStackSize = 1;
            ItemManager.Instance.AddItem(parcel);
        }
    }

    /// <summary>
    /// Sits on the bounty NPC. Using it opens the bounty window with this NPC as the port that the
    /// server checks on each request.
    /// </summary>
    public sealed class BountyNpc : MonoBehaviour, Hoverable, Interactable
    {
        public string GetHoverText() => Localization.instance.Localize(BountyWindow.Title + "\n[<color=yellow><b>$KEY_Use</b></color>] Open");
        public string GetHoverName() => BountyWindow.Title;
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            if (hold) return false;
            BountyWindow.Open(GetComponent<ZNetView>().GetZDO().m_uid.ToString());
            return true;
        }
        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    }
}
