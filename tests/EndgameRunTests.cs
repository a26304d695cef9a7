/*
 * These tests cover tablets, the map room altar, the encounter RPCs from a peer and the Valkyrie
 * ride, with no room layout loaded. MakeTablet and PlaceMapRoom build their fixtures the way the
 * game does. Send plays a connected fake peer: it delivers a routed Jotunn RPC as if it came from
 * that peer, then reads the server's answer from the peer's outbox. The tests assert on tooltips,
 * HUD messages, reply contents and the player's final position.
 */
using System.Linq;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using ValheimEndgame;
using Xunit;
using Object = UnityEngine.Object;

namespace Tests
{
    /// <summary>Tablets, the map room altar, the encounter run and the world around it, with no room layout loaded.</summary>
    public class EndgameRunTests : Started
    {
        /// <summary>
        /// This uid is used to connect the fake peer and to own the ZDOs that must belong to it.
        /// </summary>
        private const long Peer = 7L;

        /// <summary>A tablet as ve_givetablet makes it: created for a tier, then given a theme.</summary>
        private static ItemDrop.ItemData MakeTablet(int tier, string theme)
        {
            // TabletItem and Tablet are looked up by name in the plugin assembly and called by
            // reflection. Create takes the tier, Read wraps the item, and Save is invoked after
            // the Theme is set.
            var item = (ItemDrop.ItemData)AccessTools.Method(typeof(Plugin).Assembly.GetType("ValheimEndgame.TabletItem"), "Create").Invoke(null, new object[] { tier });
            Traverse tablet = Traverse.Create(AccessTools.Method(typeof(Plugin).Assembly.GetType("ValheimEndgame.Tablet"), "Read").Invoke(null, new object[] { item }));
            tablet.Property("Theme").SetValue(theme);
            tablet.Method("Save").GetValue();
            return item;
        }

        /// <summary>Where the tests place the map room: well away from the spawn, so a player walks there to use its altar.</summary>
        internal static readonly Vector3 MapRoomSite = new Vector3(0f, 0f, 60f);

        /// <summary>Places the map room as the game places a location: a proxy holding its hash, the location inside.</summary>
        internal static ZDO PlaceMapRoom(Vector3 position)
        {
            GameObject proxy = StandInWorld.Spawn("LocationProxy", position);
            ZDO record = proxy.GetComponent<ZNetView>().GetZDO();
            // The proxy's ZDO holds the location's stable hash under s_location. The location
            // prefab is instantiated as a child of the proxy, and one frame lets it start.
            record.Set(ZDOVars.s_location, "MWL_MapRoom1".GetStableHashCode());
            Object.Instantiate(ZoneManager.Instance.GetCustomLocation("MWL_MapRoom1").Prefab, proxy.transform);
            StandInWorld.Frames();
            return record;
        }

        /// <summary>Walks the player from where it stands to beside the map room's tablet stand.</summary>
        internal static TabletStand WalkToTabletStand()
        {
            TabletStand stand = Object.FindObjectOfType<TabletStand>();
            // The player is placed 1 m to the right of the first TabletStand found.
            Player.m_localPlayer.transform.position = stand.transform.position + Vector3.right;
            StandInWorld.Frames();
            return stand;
        }

        /// <summary>Delivers a Jotunn package from the peer and returns the package the server answered with, if any.</summary>
        private static ZPackage Send(ZNetPeer peer, string rpc, ZPackage package)
        {
            // The outbox is cleared first so only replies to this call are read. SingleOrDefault
            // gives null when there is no reply and throws if there are two.
            peer.Outbox.Clear();
            var routed = new ZPackage();
            // The caller's package is nested inside another package and received under
            // "JotunnRPC_" plus the name, from the peer's uid. Three frames pass for the server to
            // handle it.
            routed.Write(package);
            ZRoutedRpc.instance.Receive(peer.m_uid, "JotunnRPC_" + rpc, new ZPackage(routed.GetArray()));
            StandInWorld.Frames(3);
            return peer.Outbox.Where(call => call.Key == "JotunnRPC_" + rpc).Select(call => call.Value.ReadPackage()).SingleOrDefault();
        }

        [Fact]
        public void ATabletShowsItsTierThemeAndAttemptsThroughACopyAndADrop()
        {
            ItemDrop.ItemData tablet = MakeTablet(7, "Ash");
            // Tier 7 is shown in orange, and the attempts line also reads 7 for this tier.
            const string shown = "Tier: <color=orange>7</color>\nTheme: Ash\nAttempts: 7";
            Assert.Contains(shown, tablet.GetTooltip());
            // A clone must keep the tablet's data and show the same tooltip.
            Assert.Contains(shown, tablet.Clone().GetTooltip());

            // The tablet is dropped 1 m along x; after one frame the drop must carry its
            // TabletVisual child.
            ItemDrop drop = ItemDrop.DropItem(tablet, 1, new Vector3(1f, 0f, 0f), Quaternion.identity);
            StandInWorld.Frames();
            Assert.NotNull(drop.transform.Find("TabletVisual"));
            Player player = Player.m_localPlayer;
            Assert.True(player.Pickup(drop.gameObject));
            ItemDrop.ItemData picked = player.GetInventory().GetAllItems().Last();
            // After pickup the item's prefab name carries the tier as two digits.
            Assert.Equal("ve_tablet_tier07", picked.m_dropPrefab.name);
            Assert.Contains(shown, picked.GetTooltip());
            // The tier group's artwork with the tier number drawn over it.
            Assert.Equal("ve_tablet_icon_7", picked.GetIcon().name);
        }

        [Fact]
        public void TheAltarPanelOpensFromTheTabletStandAndRefusesWhatIsNotATablet()
        {
            PlaceMapRoom(MapRoomSite);
            Player player = Player.m_localPlayer;
            ItemDrop.ItemData tablet = MakeTablet(3, "Ash");
            player.GetInventory().AddItem(tablet);
            // The wood is used to check that the altar refuses an item that is not a tablet.
            ItemDrop.ItemData wood = player.GetInventory().AddItem("Wood", 5, 1, 0, 0L, "");

            Assert.True(WalkToTabletStand().Interact(player, false, false));
            InventoryGui gui = InventoryGui.instance;
            Transform panel = gui.transform.Find("EndgameAltar");
            // The altar panel must replace the crafting panel inside the open inventory.
            Assert.True(InventoryGui.IsVisible() && panel.gameObject.activeSelf && !gui.m_crafting.gameObject.activeSelf);
            Assert.Contains("No tablet", panel.Find("TabletName").GetComponent<TMPro.TMP_Text>().text);

            // The tablet is selected for a move, then wood is set up as the dragged item, and the
            // tablet slot is clicked. The two messages refuse the tablet, because no Ash room is
            // loaded, and refuse the wood.
            gui.OnSelectedItem(gui.m_playerGrid, tablet, tablet.m_gridPos, InventoryGrid.Modifier.Move);
            gui.SetupDragItem(wood, player.GetInventory(), 5);
            panel.Find("TabletSlot").GetComponent<UIInputHandler>().m_onLeftDown(null);
            StandInWorld.Frames(5);
            Assert.Equal(new[] { "No enabled, loaded rooms for tablet theme: Ash", "Only encounter tablets and offerings fit in the altar." },
                MessageHud.instance.m_messages.TakeLast(2));
            // Both refusals leave the items in the player's inventory.
            Assert.True(player.GetInventory().ContainsItem(tablet) && player.GetInventory().ContainsItem(wood));
        }

        [Fact]
        public void EncounterActionsAndRoomOccupancyFromAPeerGetTheAnswersForAnAltarWithNoRoomLoaded()
        {
            ZDO altar = PlaceMapRoom(MapRoomSite);
            // The peer gets a player character ZDO that it owns, with player id 2002, registered
            // as its character.
            ZNetPeer peer = ZNet.instance.Connect(Peer, "client", "Client");
            ZDO character = ZDOMan.instance.CreateNewZDO(new Vector3(1f, 0f, 0f), "Player".GetStableHashCode());
            character.SetOwner(Peer);
            character.Set(ZDOVars.s_playerID, 2002L);
            ZNet.instance.SetPeerCharacter(peer, character.m_uid);
            // As EncounterTravel.Request sends it: operation, token, altar, its revision, portal.
            string Ask(int operation)
            {
                var package = new ZPackage();
                package.Write(operation); package.Write("token"); package.Write(altar.m_uid); package.Write(altar.DataRevision); package.Write(0);
                ZPackage reply = Send(peer, "EncounterAction", package);
                return reply == null ? null : reply.ReadString() + ": " + reply.ReadString();
            }
            // Operations 0 to 2 each get a token-prefixed answer, while operation 3 gets no reply
            // at all.
            Assert.Equal("token: Only the player preparing this encounter can start it.", Ask(0));
            Assert.Equal("token: The encounter is unavailable. Its saved altar link was retained.", Ask(1));
            Assert.Equal("token: The encounter is unavailable. Its saved altar link was retained.", Ask(2));
            Assert.Null(Ask(3));

            // An altar saved with a placed tablet, in a world whose rooms no longer load.
            var slot = new Inventory("Tablet", null, 1, 1);
            slot.AddItem(MakeTablet(3, "Ash"));
            var saved = new ZPackage();
            slot.Save(saved);
            altar.Set("VE_Room_Tablet", saved.GetBase64());
            altar.Set("VE_Room_Player", 2002L);
            Assert.Equal("token: Encounter rooms are unavailable: Ash", Ask(0));

            // As RoomOccupancy.Request sends it for a run record the peer owns: no room cleared, none reported empty.
            ZDO run = ZDOMan.instance.CreateNewZDO(Vector3.zero, "VE_EncounterController".GetStableHashCode());
            run.SetOwner(Peer);
            run.Set("VE_Room_RunId", "run");
            var request = new ZPackage();
            request.Write(run.m_uid); request.Write("run");
            ZPackage answer = Send(peer, "RoomOccupancy", request);
            // The answer echoes the run's ZDOID and run id, followed by a 0 count.
            Assert.Equal((run.m_uid, "run", 0), (answer.ReadZDOID(), answer.ReadString(), answer.ReadInt()));
        }

        [Fact]
        public void AnEncounterCreatureFightsAsABossForItsRun()
        {
            GameObject creature = StandInWorld.Spawn("Eikthyr", new Vector3(5f, 0f, 0f));
            // Setting VE_Encounter is enough: after one frame the creature is in the Boss faction
            // and stops attacking player objects.
            creature.GetComponent<ZNetView>().GetZDO().Set("VE_Encounter", "run");
            StandInWorld.Frames();
            Assert.Equal(Character.Faction.Boss, creature.GetComponent<Character>().m_faction);
            Assert.False(creature.GetComponent<MonsterAI>().m_attackPlayerObjects);
        }

        [Fact]
        public void AValkyrieRideAskedByAPeerIsAnsweredWithTheMapRoomLanding()
        {
            ZDO room = PlaceMapRoom(MapRoomSite);
            ZNetPeer peer = ZNet.instance.Connect(Peer, "client", "Client");
            // The peer's reference point is 400 m out, and the platform's ZDO is created there.
            peer.m_refPos = new Vector3(400f, 0f, 0f);
            ZDO platform = ZDOMan.instance.CreateNewZDO(peer.m_refPos, "StartPlatform".GetStableHashCode());
            var request = new ZPackage();
            request.Write(platform.m_uid);
            // The first request is refused until the platform's ZDO stores the trophy's hash under
            // s_item.
            Assert.Equal("The Chiselled Platform must hold its sacrifice first.", Send(peer, "ValkyrieRide", request).ReadString());

            platform.Set(ZDOVars.s_item, "TrophyEikthyr".GetStableHashCode());
            ZPackage reply = Send(peer, "ValkyrieRide", request);
            // A granted ride answers with an empty message followed by the map room's position.
            Assert.Equal(("", room.GetPosition()), (reply.ReadString(), reply.ReadVector3()));
        }

        [Fact]
        public void ATrophyOnTheStartPlatformCallsAValkyrieToTheMapRoomLanding()
        {
            // The map room is 400 m from the platform, which stands at the origin.
            ZDO room = PlaceMapRoom(new Vector3(0f, 0f, 400f));
            GameObject platform = StandInWorld.Spawn("StartPlatform", Vector3.zero);
            Player player = Player.m_localPlayer;
            Assert.True(platform.GetComponent<ItemStand>().UseItem(player, player.GetInventory().AddItem("TrophyEikthyr", 1, 1, 0, 0L, "")));
            StandInWorld.Frames();
            Transform ride = platform.transform.Find("ValkyrieRide");
            Assert.EndsWith("( $item_trophyeikthyr )\n[<color=yellow><b>$KEY_Use</b></color>] Ride a Valkyrie to Drelthor's Machine", ride.GetComponent<Hoverable>().GetHoverText());
            // An enabled ward 3 m away turns the hover text into no access. Interact still returns
            // true but opens no popup.
            GameObject ward = StandInWorld.Spawn("guard_stone", new Vector3(3f, 0f, 0f));
            ward.GetComponent<PrivateArea>().SetEnabled(true);
            Assert.EndsWith("$piece_noaccess", ride.GetComponent<Hoverable>().GetHoverText());
            Assert.True(ride.GetComponent<Interactable>().Interact(player, false, false) && !UnifiedPopup.IsVisible());

            ward.GetComponent<PrivateArea>().SetEnabled(false);
            // The hammer is put away: no ride in build mode.
            player.UnequipItem(player.GetInventory().GetAllItems().First());
            // YesHandler confirms the ride popup as if the player clicked yes.
            Assert.True(ride.GetComponent<Interactable>().Interact(player, false, false));
            ((YesNoPopup)UnifiedPopup.Top).YesHandler();
            // The distant teleport to the takeoff (8 s), then 300 m of flight at 15 m/s.
            StandInWorld.Frames(1600);
            Assert.Equal("A Valkyrie carries you to Drelthor's Machine.", MessageHud.instance.m_messages.Last());
            // Only x and z are compared, so the landing height does not matter.
            Assert.Equal((room.GetPosition().x, room.GetPosition().z), (player.transform.position.x, player.transform.position.z));

            // The drop lets the player go: back at the platform, they ride again.
            player.transform.position = Vector3.zero;
            // A second ride from the platform must land at the same place.
            Assert.True(ride.GetComponent<Interactable>().Interact(player, false, false));
            ((YesNoPopup)UnifiedPopup.Top).YesHandler();
            StandInWorld.Frames(1600);
            Assert.Equal((room.GetPosition().x, room.GetPosition().z), (player.transform.position.x, player.transform.position.z));
        }
    }
}
