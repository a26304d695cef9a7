using System.Collections.Generic;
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
