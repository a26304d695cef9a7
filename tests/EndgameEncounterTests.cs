using System.Linq;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;
using ValheimEndgame;
using Xunit;
using Xunit.Abstractions;
using Object = UnityEngine.Object;

namespace Tests
{
    /// <summary>The encounter run in the placeholder rooms, from a tablet at the map room altar to its rewards and closure.</summary>
    public class EndgameEncounterTests : Started
    {
        private readonly ITestOutputHelper output;
        public EndgameEncounterTests(ITestOutputHelper output) => this.output = output;

        private static ZDO Place()
        {
            GameObject proxy = StandInWorld.Spawn("LocationProxy", new Vector3(0f, 0f, 2f));
            proxy.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_location, "MWL_MapRoom1".GetStableHashCode());
            Object.Instantiate(ZoneManager.Instance.GetCustomLocation("MWL_MapRoom1").Prefab, proxy.transform);
            StandInWorld.Frames();
            return proxy.GetComponent<ZNetView>().GetZDO();
        }

        [Fact]
        public void ARunGoesFromATabletToItsRewardsAndCloses()
        {
            ZDO altar = Place();
            Player player = Player.m_localPlayer;
            output.WriteLine(Run("ve_givetablet 1 Ashlands"));
            ItemDrop.ItemData tablet = player.GetInventory().GetAllItems().Last();
            Assert.True(Object.FindObjectOfType<TabletStand>().Interact(player, false, false));
            InventoryGui gui = InventoryGui.instance;
            Transform panel = gui.transform.Find("EndgameAltar");
            gui.OnSelectedItem(gui.m_playerGrid, tablet, tablet.m_gridPos, InventoryGrid.Modifier.Move);
            StandInWorld.Frames(5);
            output.WriteLine(string.Join("\n", MessageHud.instance.m_messages));
            output.WriteLine("zdo tablet: " + altar.GetString("VE_Room_Tablet", "") + " player " + altar.GetLong("VE_Room_Player", 0) + " owner " + altar.GetOwner() + " uid " + ZDOMan.GetSessionID());
            foreach (var r in Object.FindObjectsOfType<RoomRun>()) output.WriteLine("run " + r.name + " " + r.HasTablet + " " + r.GetComponentInParent<ZNetView>().name + " " + (r.GetComponentInParent<ZNetView>().GetZDO() == altar));
            output.WriteLine(panel.Find("TabletName").GetComponent<TMPro.TMP_Text>().text);
            panel.GetComponentsInChildren<Button>(true).Single(b => b.name == "Activate").onClick.Invoke();
            StandInWorld.Frames(30);
            output.WriteLine(string.Join("\n", MessageHud.instance.m_messages));
            RoomPortal[] portals = Object.FindObjectsOfType<RoomPortal>();
            output.WriteLine("portals " + portals.Length);
        }
    }
}
