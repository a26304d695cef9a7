using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace DraviFen
{
    /// <summary>
    /// Answers whether the local player may build free and fly at a point: an enabled
    /// BraterelFreeBuildWard must cover it, and the server must have listed the player as a builder.
    /// </summary>
    internal static class FreeBuildWard
    {
        internal const string Prefab = "BraterelFreeBuildWard";

        /// <summary>
        /// Adds the ward to the hammer once, as a clone of the guard stone.
        /// </summary>
        internal static void Register()
        {
            PrefabManager.OnVanillaPrefabsAvailable -= Register;
            PieceManager.Instance.AddPiece(new CustomPiece(PrefabManager.Instance.CreateClonedPrefab(Prefab, "guard_stone"), false,
                new PieceConfig { PieceTable = PieceTables.Hammer, Name = "Free Build Ward" }));
        }

        internal static bool LocalAdmin => ZNet.instance != null && ZNet.instance.LocalPlayerIsAdminOrHost();

        internal static bool Active => FreeBuildBuilders.LocalPermitted && Enabled().Count > 0;

        /// <summary>
        /// Coverage is measured on the XZ plane, as for a guard stone, out to the prefab's radius.
        /// </summary>
        internal static bool Permits(Vector3 point)
        {
            if (!FreeBuildBuilders.LocalPermitted || ZNetScene.instance == null)
            {
                return false;
            }
            GameObject prefab = ZNetScene.instance.GetPrefab(Prefab);
            PrivateArea area = prefab == null ? null : prefab.GetComponent<PrivateArea>();
            return area != null && Enabled().Exists(ward => Utils.DistanceXZ(ward.GetPosition(), point) <= area.m_radius);
        }

        private static List<ZDO> Enabled()
        {
            var wards = new List<ZDO>();
            if (ZDOMan.instance == null)
            {
                return wards;
            }
            int cursor = 0;
            while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative(Prefab, wards, ref cursor))
            {
            }
            wards.RemoveAll(ward => !ward.GetBool(ZDOVars.s_enabled, false));
            return wards;
        }
    }
}
