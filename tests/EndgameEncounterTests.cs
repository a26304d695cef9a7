using System.IO;
using System.Linq;
using BepInEx;
using EpicLoot;
using UnityEngine;
using UnityEngine.UI;
using ValheimEndgame;
using Xunit;
using Object = UnityEngine.Object;

namespace Tests
{
    /// <summary>The encounter run in the placeholder rooms, from a tablet at the map room altar to its rewards and closure.</summary>
    public class EndgameEncounterTests : Started
    {
        /// <summary>
        /// The map room placed as a server admin places a location, the console line giving a tablet, and the
        /// altar panel opened from the tablet stand with the tablet moved into it; magic, if given, rolled on the tablet as Epic Loot keeps it.
        /// </summary>
        internal static Transform PlaceTablet(string line, MagicItem magic = null)
        {
            EndgameRunTests.PlaceMapRoom(EndgameRunTests.MapRoomSite);
            Player player = Player.m_localPlayer;
            Run(line);
            ItemDrop.ItemData tablet = player.GetInventory().GetAllItems().Last();
            if (magic != null) tablet.SaveMagicItem(magic);
            EndgameRunTests.WalkToTabletStand().Interact(player, false, false);
            InventoryGui gui = InventoryGui.instance;
            gui.OnSelectedItem(gui.m_playerGrid, tablet, tablet.m_gridPos, InventoryGrid.Modifier.Move);
            StandInWorld.Frames(5);
            return gui.transform.Find("EndgameAltar");
        }

        /// <summary>Places the tablet, gives each offering by console and drags it into the altar panel's next offering slot.</summary>
        internal static Transform Offer(string tablet, params string[] offerings)
        {
            Transform panel = PlaceTablet(tablet);
            InventoryGui gui = InventoryGui.instance;
            for (int slot = 0; slot < offerings.Length; slot++)
            {
                Run("ve_giveoffering " + offerings[slot]);
                gui.SetupDragItem(Player.m_localPlayer.GetInventory().GetAllItems().Last(), Player.m_localPlayer.GetInventory(), 1);
                panel.Find("OfferingSlot" + slot).GetComponent<UIInputHandler>().m_onLeftDown(null);
                StandInWorld.Frames(5);
            }
            return panel;
        }

        /// <summary>Strikes a creature or a breakable object as the player does.</summary>
        internal static void Hit(Component target, float damage)
        {
            var hit = new HitData { m_attacker = Player.m_localPlayer.GetZDOID() };
            hit.m_damage.m_blunt = damage;
            if (target is Character character) character.Damage(hit);
            else target.GetComponent<Destructible>().Damage(hit);
        }

        /// <summary>Makes the player a well-fed one, who outlives a hit.</summary>
        internal static void FeedWell(Player player)
        {
            player.m_health = 5000f;
            player.SetHealth(5000f);
        }

        /// <summary>Activates the placed tablet in the panel, runs the check given for the opened encounter, and enters the first portal.</summary>
        internal static void Enter(Transform panel, System.Action opened = null)
        {
            panel.GetComponentsInChildren<Button>(true).Single(b => b.name == "Activate").onClick.Invoke();
            StandInWorld.Frames(30);
            opened?.Invoke();
            Use(Portal("Enter room"));
        }

        internal static RoomPortal Portal(string hover) => Object.FindObjectsOfType<RoomPortal>().FirstOrDefault(p => p.Index == 0 && p.GetHoverName() == hover);

        /// <summary>Walks to a portal and uses it, then waits out the teleport.</summary>
        internal static void Use(RoomPortal portal)
        {
            Player.m_localPlayer.transform.position = portal.transform.position;
            StandInWorld.Frames();
            Assert.True(portal.Interact(Player.m_localPlayer, false, false));
            StandInWorld.Frames(600);
        }

        /// <summary>Kills the run's creatures as a player does, with damage, until the room's exit opens.</summary>
        internal static void ClearRoom()
        {
            for (int i = 0; i < 100 && Portal("Clear this room to unlock the exit") != null; i++)
            {
                StandInWorld.Frames(100);
                foreach (Character creature in Character.GetAllCharacters().Where(c => !c.IsPlayer()).ToArray())
                {
                    Hit(creature, 1e7f);
                }
            }
        }

        private static string Data(string file) => File.ReadAllText(Path.Combine(Paths.BepInExRootPath, "data", "ValheimEndgame", file));

        [Fact]
        public void ARunGoesFromATabletThroughItsRoomsToItsRewardsAndClosesItself()
        {
            StandInWorld.Start(9201);
            Transform panel = PlaceTablet("ve_givetablet 1 Ashlands");
            string shown = string.Join("\n", panel.GetComponentsInChildren<TMPro.TMP_Text>(true).Select(text => text.text));
            Assert.Contains("Offering slots:</color> 1", shown);
            Assert.Contains("Reward rolls</color><pos=72%>3", shown);
            Assert.Contains("a new Tier 2 tablet for each rewarded player", shown);

            // The encounter opens with the portal's opening sound at the altar.
            Enter(panel, () => Assert.Contains(Object.FindObjectsOfType<Transform>(), t => t.name == "SFX(Clone)" && t.position == Object.FindObjectsOfType<RoomRun>().Single(run => run.name == "Altar").transform.position));
            Assert.InRange(Player.m_localPlayer.transform.position.x, 10500f, 12000f);
            Vector3 firstRoom = Player.m_localPlayer.transform.position;
            for (int room = 0; room < 3; room++)
            {
                // The first room's waves die to damage; the next two are skipped as ve_nextroom does.
                if (room > 0) Run("ve_nextroom");
                ClearRoom();
                Use(Portal("Enter next room"));
            }
            ClearRoom();
            RoomRun altar = Object.FindObjectsOfType<RoomRun>().Single(run => run.name == "Altar");
            Assert.Equal(RoomState.Complete, altar.State);
            Assert.Equal(new[] { "Wave 10 of 10", "Room cleared. The exit gate is open.", "Progress tier 1. Dungeon Master tablets: Tier 1 and Tier 2.", "Tier 1 complete." },
                MessageHud.instance.m_messages.TakeLast(4));

            // An object of another run in the first room blocks the closure past its 30 s, and closure is retried until that object is gone.
            GameObject other = Object.Instantiate(ZNetScene.instance.GetPrefab("Stone"), firstRoom, Quaternion.identity);
            other.GetComponent<ZNetView>().GetZDO().Set("VE_Encounter", "another run");
            Use(Portal("Return to Dungeon Master"));
            Assert.Equal(EndgameRunTests.MapRoomSite, Player.m_localPlayer.transform.position);
            StandInWorld.Frames(1200);
            Assert.NotEqual(RoomState.Idle, altar.State);
            ZNetScene.instance.Destroy(other);
            StandInWorld.Frames(600);
            Assert.Equal((RoomState.Idle, false), (altar.State, altar.HasTablet));
            Assert.Single(Object.FindObjectsOfType<RoomRun>());
            Assert.Contains("encounterRewards:\n  - run: ", Data("quests-9201.yaml"));
            Assert.Contains("Completions:\n  - 1\n", Data("leaderboard-9201.yaml"));
        }

        [Fact]
        public void EachDeathInTheRoomCostsAnAttemptTheLastFailsTheRunAndTheTombstoneWaitsAtTheRecoveryPoint()
        {
            Enter(PlaceTablet("ve_givetablet 1 Ashlands"));
            RoomRun altar = Object.FindObjectsOfType<RoomRun>().Single(run => run.name == "Altar");
            for (int attempts = 6; attempts >= 0; attempts--)
            {
                var hit = new HitData();
                hit.m_damage.m_blunt = 1e7f;
                Player.m_localPlayer.Damage(hit);
                StandInWorld.Frames(50);
                // The game takes the body away and respawns the player at the world's start.
                ZNetScene.instance.Destroy(Player.m_localPlayer.gameObject);
                Game.instance.SpawnPlayer(Vector3.zero);
                if (attempts == 0) break;
                Assert.Contains($"Room 1 — Active — {attempts}/7 attempts", Portal("Enter room").GetHoverText());
                Use(Portal("Enter room"));
            }
            StandInWorld.Frames(600);
            Assert.Equal((RoomState.Idle, false), (altar.State, altar.HasTablet));
            Assert.Single(Object.FindObjectsOfType<RoomRun>());
            TombStone stone = Object.FindObjectOfType<TombStone>();
            Assert.Equal(altar.RecoveryPoint.position + Vector3.up * 0.2f, stone.transform.position);
            Assert.True(stone.Interact(Player.m_localPlayer, false, false));
            Assert.Equal("$item_hammer", Player.m_localPlayer.GetInventory().GetAllItems().Single().m_shared.m_name);
        }

        [Fact]
        public void TheRoomCommandsEndAWaveSkipARoomAndEndTheRunRecoveringBelongings()
        {
            Enter(PlaceTablet("ve_givetablet 1 Ashlands"));
            const string wave = "Clearing this wave. The room exit opens after its final wave.";
            Assert.Equal(wave, Run("ve_nextwave"));
            StandInWorld.Frames(200);
            Assert.Equal("Clearing this room and skipping its remaining waves. Use the exit when it opens.", Run("ve_nextroom"));
            StandInWorld.Frames(200);
            Use(Portal("Enter next room"));
            Assert.Equal(wave, Run("ve_clearroom"));
            StandInWorld.Frames(200);
            Assert.Equal(new[] { "Wave 1 of 10", "Wave 2 of 10", "Room cleared. The exit gate is open.", "Wave 4 of 10", "Wave 5 of 10" },
                MessageHud.instance.m_messages.TakeLast(5));

            Player player = Player.m_localPlayer;
            player.DropItem(player.GetInventory(), player.GetInventory().GetAllItems().Single(), 1);
            Assert.Equal("Ending encounter without completion credit. Returning you and recovering belongings beside the Dungeon Master.", Run("ve_endencounter"));
            StandInWorld.Frames(600);
            RoomRun altar = Object.FindObjectsOfType<RoomRun>().Single();
            Assert.Equal((RoomState.Idle, false), (altar.State, altar.HasTablet));
            Assert.Equal(EndgameRunTests.MapRoomSite, player.transform.position);
            Assert.Equal(altar.RecoveryPoint.position + Vector3.up * 0.2f, Object.FindObjectOfType<ItemDrop>().transform.position);
        }
    }
}
