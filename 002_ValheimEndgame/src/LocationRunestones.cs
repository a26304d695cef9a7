/*
 * Creates a named runestone prefab by cloning the Mistlands boss-hint rune. Its title and text are
 * added as English translations keyed by the lower-cased prefab name, and the stone points at
 * those keys. A name that is already registered returns at once.
 */
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace ValheimEndgame
{
    internal static class LocationRunestones
    {
        internal static void Register(string prefabName, string title, string text)
        {
            if (PrefabManager.Instance.GetPrefab(prefabName) != null)
                return;

            GameObject prefab = PrefabManager.Instance.CreateClonedPrefab(prefabName, "RuneStone_Mistlands_bosshint");
            // For example, "VE_MapRoomRunestone" gives the keys "ve_maproomrunestone" and
            // "ve_maproomrunestone_text". The stone fields reference these keys with a "$" prefix.
            string loc = prefabName.ToLowerInvariant();
            LocalizationManager.Instance.GetLocalization().AddTranslation("English", new Dictionary<string, string>
            {
                [loc] = title, [loc + "_text"] = text
            });
            RuneStone stone = prefab.GetComponent<RuneStone>();
            stone.m_name = "$" + loc;
            stone.m_topic = "$" + loc;
            stone.m_text = "$" + loc + "_text";
            stone.m_pinName = "";
            stone.m_pinType = Minimap.PinType.Icon4;
            stone.m_locationName = "";
            stone.m_showMap = false;
            PrefabManager.Instance.AddPrefab(new CustomPrefab(prefab, false));
        }
    }
}
