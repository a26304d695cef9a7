/*
 * Adds a hover-and-use box to every boss stone whose item stand is a start-platform prefab,
 * through a Harmony postfix on BossStone.Start. The box is a child object that covers the platform
 * mesh in the stone's local space. Its collider is enabled only while the stand holds an item, and
 * Update keeps that in sync every frame, so the prompt only appears once a sacrifice is placed.
 * Interact opens a yes/no popup. Confirming passes the stand's ZDO id to ValkyrieRide.Request, and
 * the server checks that id again in ValkyrieRide.Choose.
 */
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace ValheimEndgame
{
    // Hover and use area over the start platform's item stand: with an item
    // on the stand, the player can ask a Valkyrie to carry them to one of the
    // world's Endgame map rooms.
    internal sealed class ValkyriePlatform : MonoBehaviour, Hoverable, Interactable
    {
        private const string RideHint = "[<color=yellow><b>$KEY_Use</b></color>] Ride a Valkyrie to Drelthor's Machine";
        private const string ConfirmHeader = "Valkyrie Ride", ConfirmText = "Would you like to ride the Valkyrie to an Endgame location?\n\n<color=red><b>WARNING!</b></color> You will not be able to ride back. You must return by yourself.";

        /// <summary>
        /// Hashed with the game's stable string hash so they can be compared directly with a ZDO's
        /// prefab hash.
        /// </summary>
        private static readonly int[] PlatformHashes =
        {
            "StartPlatform".GetStableHashCode(), "piece_StartPlatform".GetStableHashCode()
        };

        /// <summary>
        /// Padding added on each side, so each axis of the box grows by 0.1 beyond the mesh bounds.
        /// </summary>
        private const float Margin = 0.05f;
        private ItemStand stand;
        private BoxCollider box;

        /// <summary>
        /// Also used by ValkyrieRide.Choose to check the platform id a client sends.
        /// </summary>
        internal static bool IsPlatform(int prefab)
        {
            return PlatformHashes.Contains(prefab);
        }

        [HarmonyPatch(typeof(BossStone), "Start")]
        [HarmonyPostfix]
        private static void Attach(BossStone __instance)
        {
            var stand = __instance.m_itemStand;
            // Stones without a valid networked stand, or whose stand is not a platform prefab, get
            // no ride area.
            if (stand == null || stand.m_nview == null || !stand.m_nview.IsValid() || !IsPlatform(stand.m_nview.GetZDO().GetPrefab()))
            {
                return;
            }

            var area = new GameObject("ValkyrieRide") { layer = __instance.m_mesh.gameObject.layer };
            // Parented without keeping world position, so the box center computed in platform
            // space lines up with the mesh.
            area.transform.SetParent(__instance.transform, false);
            var comp = area.AddComponent<ValkyriePlatform>();
            comp.stand = stand;
            comp.box = area.AddComponent<BoxCollider>();
            var disc = DiscBounds(__instance.m_mesh.GetComponent<MeshFilter>(), __instance.transform);
            comp.box.center = disc.center;
            comp.box.size = disc.size + Vector3.one * Margin * 2f;
            // The starting state matches the stand, and Update keeps it in sync after that.
            comp.box.enabled = stand.HaveAttachment();
        }

        // The mesh bounds' corners transformed into platform space.
        private static Bounds DiscBounds(MeshFilter filter, Transform platform)
        {
            var local = filter.sharedMesh.bounds;
            var result = new Bounds(platform.InverseTransformPoint(filter.transform.TransformPoint(local.center)), Vector3.zero);
            // Each bit of i chooses min or max on one axis. For example, i = 5 (binary 101) gives
            // max.x, min.y, max.z. Each corner is mapped from mesh space to world space to
            // platform space, so a rotated or scaled mesh still ends up fully enclosed. Starting
            // from the center with zero size means only the corners decide the extent.
            for (var i = 0; i < 8; i++)
            {
                var corner = new Vector3(
                    (i & 1) == 0 ? local.min.x : local.max.x,
                    (i & 2) == 0 ? local.min.y : local.max.y,
                    (i & 4) == 0 ? local.min.z : local.max.z);
                result.Encapsulate(platform.InverseTransformPoint(filter.transform.TransformPoint(corner)));
            }
            return result;
        }

        private void Update()
        {
            // With the collider off, the area cannot be hovered or used while the stand is empty.
            box.enabled = stand.HaveAttachment();
        }

        public string GetHoverText()
        {
            // Access is checked without a flash, and a player without ward access sees only the
            // no-access text.
            if (!PrivateArea.CheckAccess(transform.position, 0f, false, false))
            {
                return Localization.instance.Localize(stand.m_name + "\n$piece_noaccess");
            }
            return Localization.instance.Localize(stand.m_name + " ( " + stand.m_currentItemName + " )\n" + RideHint);
        }

        public string GetHoverName()
        {
            return stand.m_name;
        }

        public float GetHoverOffset()
        {
            return 0f;
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Returning false leaves hold presses, other humanoids and a missing ride controller
            // unhandled.
            if (hold || user != Player.m_localPlayer || ValkyrieRide.Instance == null)
            {
                return false;
            }
            // Reports the press as handled without stacking a second popup. The access check here
            // passes flash as true.
            if (UnifiedPopup.IsVisible() || !PrivateArea.CheckAccess(transform.position, 0f, true, false))
            {
                return true;
            }
            // Captured before the popup opens so the confirm callback carries this stand's id.
            var platform = stand.m_nview.GetZDO().m_uid;
            UnifiedPopup.Push(new YesNoPopup(ConfirmHeader, ConfirmText, delegate { Confirm(platform); }, delegate { UnifiedPopup.Pop(); }, false, false));
            return true;
        }

        private static void Confirm(ZDOID platform)
        {
            UnifiedPopup.Pop();
            // Checked again because the popup may be answered after the player or the ride
            // controller has gone.
            if (Player.m_localPlayer != null && ValkyrieRide.Instance != null)
            {
                ValkyrieRide.Instance.Request(Player.m_localPlayer, platform);
            }
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            return false;
        }
    }
}
