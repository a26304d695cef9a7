using System;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using System.Linq;
namespace ValheimEndgame
{
    // Endgame preparation areas: sets up the altar, tablet stand, reward chest
    // and Dungeon Master of a location carrying an EndgamePreparationArea component.
    internal static class PreparationArea
    {
        // Dungeon Master trader: a Haldor clone without SnapToGround or ZNetView
        // components, whose stock comes from DungeonMasterStock.
        internal static void RegisterDungeonMaster()
        {
            // Returns early when already registered, since location registration can be retried.
            if (PrefabManager.Instance.GetPrefab("VE_DungeonMaster") != null)
                return;
            GameObject haldor = PrefabManager.Instance.GetPrefab("Haldor");
            if (haldor == null)
                throw new InvalidOperationException("Haldor prefab unavailable.");
            GameObject master = PrefabManager.Instance.CreateClonedPrefab("VE_DungeonMaster", haldor);
            foreach (SnapToGround snap in master.GetComponentsInChildren<SnapToGround>(true))
                UnityEngine.Object.DestroyImmediate(snap);
            // Views are stripped because the trader is instantiated under a location that owns its
            // own networking.
            foreach (ZNetView view in master.GetComponentsInChildren<ZNetView>(true))
                UnityEngine.Object.DestroyImmediate(view);
            Trader t = master.GetComponent<Trader>();
            t.m_name = "Drelthor, Dungeon Master";
            // Both stock lists are emptied so no vanilla Haldor goods remain; DungeonMasterStock
            // supplies the stock.
            t.m_useItems.Clear();
            t.m_items.Clear();
            master.AddComponent<DungeonMasterStock>();
            PrefabManager.Instance.AddPrefab(new CustomPrefab(master, false));
        }

        // Attach RoomRun (+ EndgamePreparationArea-driven properties), ensure the Dungeon
        // Master, and place the reward chest. Called by ShrineLocation per location clone.
        internal static void Configure(GameObject root)
        {
            EndgamePreparationArea area = root.GetComponent<EndgamePreparationArea>();
            if (area == null)
                throw new InvalidOperationException(
                    "EndgamePreparationArea missing from location: " + root.name);
            // Validation runs before any mutation so an incomplete location fails before
            // half-configuring.
            area.ValidateReferences();
            AltarAssets.Configure(area);
            RoomRun run = AltarSetup.Configure(area.Altar.gameObject, area.ReturnPosition,
                area.RecoveryPosition, area.TabletDisplay, area.PortalPositions, area.TabletStand,
                Vector3.up * 0.2f);
            RewardChest.Configure(area, run);
            Transform trader = area.DungeonMasterPosition;
            // A trader already under the position is kept, so configuring twice adds no second
            // NPC.
            if (trader.GetComponentInChildren<Trader>(true) == null)
            {
                GameObject npc = UnityEngine.Object.Instantiate(
                    PrefabManager.Instance.GetPrefab("VE_DungeonMaster"), trader);
                npc.name = "VE_DungeonMaster";
                npc.transform.localPosition = Vector3.zero;
                npc.transform.localRotation = Quaternion.identity;
            }
        }
    }
}
