/*
 * Tests a builder-permission feature in a simulated world. A server reads a YAML builders list and
 * sends a boolean flag to each connected peer. Clients use that flag to allow flight and
 * material-free building inside active wards. Helpers write the builders file with ever-later
 * modification times, connect fake peers that record every flag they get, and start client worlds
 * that already hold a flag. Each test begins in the world the base constructor starts, and
 * disposal deletes the builders file before stopping that world.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class FreeBuildTests : Started, IDisposable
    {
        /// <summary>
        /// The RPC name that Peer listens on and Client calls; if either name differs from what the
        /// code under test uses, the received lists stay empty and clients get no flag.
        /// </summary>
        private const string Permission = "Braterel_FreeBuildPermission";
        /// <summary>
        /// The ID written into most builders files; one theory case lists the same digits one
        /// short, to check that a near miss does not match it.
        /// </summary>
        private const string Listed = "76561198000000001";
        private static readonly string Builders = Path.Combine(Paths.ConfigPath, "FreeBuildBuilders.yml");

        /// <summary>
        /// Implemented explicitly so that disposal through IDisposable deletes the file first and
        /// then runs the base Dispose, which stops the world.
        /// </summary>
        void IDisposable.Dispose()
        {
            // Without this, the next test's world could read this test's builders; File.Delete
            // does not throw when the file is absent, so tests that never write it still dispose.
            File.Delete(Builders);
            Dispose();
        }

        /// <summary>Connects a peer and keeps every permission flag the server sends it.</summary>
        private static List<bool> Peer(string steamId)
        {
            var received = new List<bool>();
            // The peer's numeric id and its host name both come from the ID string, and long.Parse
            // throws if that string is not numeric.
            ZNetPeer peer = ZNet.instance.Connect(long.Parse(steamId), steamId, "Peer" + steamId);
            // Every flag is appended, so the tests assert the whole sequence of sends, and an
            // extra or missing send changes the list.
            peer.m_rpc.Remote.Register<bool>(Permission, (rpc, permitted) => received.Add(permitted));
            return received;
        }

        /// <summary>
        /// Static and never reset, so each write is stamped later than every earlier write, even
        /// one made in an earlier test.
        /// </summary>
        private static int _edits;

        /// <summary>Writes the builders file as an edit made later than the last one.</summary>
        private static void Write(string text)
        {
            File.WriteAllText(Builders, text);
            // Each write adds one more minute to a fixed base, so the first write is base plus 1
            // minute and the second is base plus 2. A reread therefore sees a newer time even when
            // two writes land in the same clock tick.
            File.SetLastWriteTimeUtc(Builders, new DateTime(2030, 1, 1).AddMinutes(++_edits));
        }

        /// <summary>Past the 2 s between reads of the builders file.</summary>
        private static void Poll() => StandInWorld.Frames(101);

        /// <summary>A client world whose server has sent this player's builder flag.</summary>
        private static Player Client(bool permitted)
        {
            StandInWorld.Start(server: false);
            ZNetPeer server = ZNet.instance.Connect(1L, "server", "Server");
            // The package holds a single bool and is rewound to position 0 so the handler reads it
            // from the start. Handling it on the server connection stands in for the server's
            // send.
            var package = new ZPackage();
            package.Write(permitted);
            package.SetPos(0);
            server.m_rpc.Handle(Permission, package);
            // One frame lets the client act on the flag before the player is returned.
            StandInWorld.Frames();
            return Player.m_localPlayer;
        }

        private static ZDO Ward(Vector3 at)
        {
            GameObject ward = StandInWorld.Spawn("BraterelFreeBuildWard", at);
            // Only enabled wards count; tests that spawn the prefab without this call get an
            // inactive ward.
            ward.GetComponent<PrivateArea>().SetEnabled(true);
            return ward.GetComponent<ZNetView>().GetZDO();
        }

        /// <summary>
        /// Matches on the stable hash of the prefab name, so dropped items such as Wood are counted
        /// the same way as placed pieces.
        /// </summary>
        private static List<ZDO> Placed(string prefab) =>
            ZDOMan.instance.GetObjects().Where(zdo => zdo.GetPrefab() == prefab.GetStableHashCode()).ToList();

        private static void Place(string piece)
        {
            Player.m_localPlayer.SetSelectedPiece(piece);
            // Pressing attack places the selected piece, and the frame lets the placement resolve.
            ZInput.Press("Attack");
            StandInWorld.Frames();
        }

        private static string LastMessage() => MessageHud.instance.m_messages.LastOrDefault();

        [Fact]
        public void AnEditOfTheBuildersFileReachesConnectedClients()
        {
            // The trailing comment after the ID checks that comments on an entry line are ignored.
            Write("builders:\n  - " + Listed + "  # Sigrun\n");
            List<bool> listed = Peer(Listed);
            List<bool> other = Peer("76561198000000002");
            Poll();
            Assert.Equal(new[] { true }, listed);
            // Emptying the list sends false to the peer that was granted. The unlisted peer, never
            // granted, receives nothing at all.
            Write("builders: []\n");
            Poll();
            Assert.Equal(new[] { true, false }, listed);
            Assert.Empty(other);
        }

        [Fact]
        public void DedicatedServerWritesTheTemplateWhenTheFileIsMissing()
        {
            StandInWorld.Start();
            ZNet.instance.SetDedicated(true);
            StandInWorld.Frames();
            // EndsWith allows for any text the template puts before the empty list.
            Assert.EndsWith("builders: []\n", File.ReadAllText(Builders));
        }

        /// <summary>
        /// Each case starts from a granting file. A well-formed replacement keeps the flag true
        /// with no new send, while a malformed one revokes it. The list with a non-ID entry revokes
        /// even though the listed ID is still in it.
        /// </summary>
        [Theory]
        [InlineData("builders:\n- Steam_" + Listed + "\n", true)]
        [InlineData("builders:\n  - \"" + Listed + "\"  # Sigrun\n", true)]
        [InlineData("  builders:\n  - " + Listed + "\n", false)]
        [InlineData("builders: " + Listed + "\n", false)]
        [InlineData("builders: []\n  - " + Listed + "\n", false)]
        [InlineData("builders:\n  - " + Listed + "\n  - Sigrun\n", false)]
        [InlineData("builders:\n  - 7656119800000001\n", false)]
        [InlineData("# builders:\n#   - " + Listed + "\n", false)]
        public void OnlyAWellFormedBuildersFileGrants(string text, bool granted)
        {
            Write("builders:\n  - " + Listed + "\n");
            List<bool> listed = Peer(Listed);
            Poll();
            Write(text);
            Poll();
            // In a granting case, an unchanged result must not resend the flag.
            Assert.Equal(granted ? new[] { true } : new[] { true, false }, listed);
        }

        [Fact]
        public void FreebuildwardsListsEveryWard()
        {
            ZDO active = Ward(new Vector3(10f, 2f, -30f));
            // Old per-ward accounts are stored on the ward. The history entry gives a display name
            // to one ID, which is printed in parentheses, and the other ID is printed bare.
            active.Set("Braterel_FreeBuildAccounts", "Steam_" + Listed + ",Steam_76561198000000002");
            ZNet.World.m_playerHistory.Add(new World.PlayerHistoryEntry
            {
                m_id = new Splatform.PlatformUserID(new Splatform.Platform("Steam"), Listed), m_displayName = "Sigrun",
            });
            // This ward is never enabled, so it is reported as inactive with no old builders.
            ZDO inactive = StandInWorld.Spawn("BraterelFreeBuildWard", new Vector3(-5f, 0f, 5f)).GetComponent<ZNetView>().GetZDO();
            Assert.Equal(
                "Free Build Wards: 2. Builders now come only from FreeBuildBuilders.yml.\n" +
                "  " + active.m_uid + " at 10,2,-30 active; old per-ward builders: Steam_" + Listed + " (Sigrun), Steam_76561198000000002\n" +
                "  " + inactive.m_uid + " at -5,0,5 inactive; old per-ward builders: none",
                Run("freebuildwards"));
        }

        [Fact]
        public void FreebuildwardsRunsOnlyOnTheServer()
        {
            Client(true);
            // Client(true) starts a client world, so the command refuses even for a listed
            // builder.
            Assert.Equal("Run freebuildwards on the server console.", Run("freebuildwards"));
        }

        [Fact]
        public void WardflyTogglesFlightInsideAPermittingWard()
        {
            Player player = Client(true);
            Ward(Vector3.zero);
            Run("wardfly");
            Assert.True(player.IsDebugFlying());
            Run("wardfly");
            Assert.False(player.IsDebugFlying());
        }

        [Fact]
        public void TypedFlyBecomesWardflyForANonAdminInsideAWard()
        {
            Player player = Client(true);
            Ward(Vector3.zero);
            Run("fly");
            Assert.True(player.IsDebugFlying());
        }

        [Fact]
        public void LeavingTheWardEndsWardFlight()
        {
            Player player = Client(true);
            Ward(Vector3.zero);
            Run("wardfly");
            // Fifty units from the ward at the origin is outside its area, and one frame is enough
            // for flight to end with the message.
            player.transform.position = new Vector3(50f, 0f, 0f);
            StandInWorld.Frames();
            Assert.False(player.IsDebugFlying());
            Assert.Equal("Ward flight ended. No active ward permits flight here.", LastMessage());
        }

        [Fact]
        public void DeathEndsWardFlight()
        {
            Player player = Client(true);
            Ward(Vector3.zero);
            Run("wardfly");
            player.SetHealth(0f);
            StandInWorld.Frames();
            // A respawned player can start ward flight again, and the death itself must not
            // produce the leaving message.
            Player next = StandInWorld.SpawnLocalPlayer(Vector3.zero);
            Run("wardfly");
            Assert.True(next.IsDebugFlying());
            Assert.DoesNotContain("Ward flight ended. No active ward permits flight here.", MessageHud.instance.m_messages);
        }

        [Fact]
        public void LogoutEndsWardFlight()
        {
            Player player = Client(true);
            Ward(Vector3.zero);
            Run("wardfly");
            Game.instance.Logout();
            StandInWorld.Frames();
            Assert.False(player.IsDebugFlying());
        }

        [Fact]
        public void FlightFromAnotherSourceIsLeftAlone()
        {
            Player player = Client(true);
            Ward(Vector3.zero);
            // Flight turned on directly is not ward flight, so wardfly refuses, and leaving the
            // ward does not turn it off.
            player.ToggleDebugFly();
            Assert.Equal("Flight is already on.", Run("wardfly"));
            player.transform.position = new Vector3(50f, 0f, 0f);
            StandInWorld.Frames();
            Assert.True(player.IsDebugFlying());
        }

        [Fact]
        public void AListedBuilderPlacesFreeInsideAWardAndDismantlingDropsNothing()
        {
            Client(true);
            Ward(Vector3.zero);
            Place("piece_workbench");
            ZDO bench = Assert.Single(Placed("piece_workbench"));
            Assert.True(bench.GetBool("Braterel_FreeBuildPiece"));
            // Dismantling a free piece must drop no Wood.
            ZNetScene.instance.FindInstance(bench).GetComponent<Piece>().DropResources();
            Assert.Empty(Placed("Wood"));
        }

        [Fact]
        public void OutsideEveryActiveWardThePieceCostsItsMaterials()
        {
            Player player = Client(true);
            Ward(new Vector3(100f, 0f, 0f));
            // Neither ward covers the player: the enabled one is 100 units away and the one at the
            // origin is never enabled.
            StandInWorld.Spawn("BraterelFreeBuildWard", Vector3.zero);
            Assert.Equal("Flight requires an active Free Build Ward that lists you.", Run("wardfly"));
            // The first bench uses all ten Wood, which the count of 0 confirms. The second
            // placement then fails with the missing-requirement message and adds no bench.
            player.GetInventory().AddItem("Wood", 10, 1, 0, 0L, "");
            Place("piece_workbench");
            ZDO bench = Assert.Single(Placed("piece_workbench"));
            Assert.False(bench.GetBool("Braterel_FreeBuildPiece"));
            Assert.Equal(0, player.GetInventory().CountItems("$item_wood"));
            Place("piece_workbench");
            Assert.Single(Placed("piece_workbench"));
            Assert.Equal("$msg_missingrequirement", LastMessage());
        }

        [Fact]
        public void APlayerWhoIsNotListedNeitherFliesNorBuildsFree()
        {
            Player player = Client(false);
            Ward(Vector3.zero);
            Assert.Equal("Flight requires an active Free Build Ward that lists you.", Run("wardfly"));
            Place("piece_workbench");
            // The unlisted player has no materials either, so nothing is placed.
            Assert.Empty(Placed("piece_workbench"));
            Assert.False(player.IsDebugFlying());
        }

        [Fact]
        public void AnAdminPlacesTheWard()
        {
            // This test makes no Client call, so it runs in the world the base constructor starts;
            // one coin is added before placing.
            Player.m_localPlayer.GetInventory().AddItem("Coins", 1, 1, 0, 0L, "");
            Place("BraterelFreeBuildWard");
            Assert.Single(Placed("BraterelFreeBuildWard"));
        }

        [Fact]
        public void ANonAdminCannotPlaceTheWard()
        {
            Client(true);
            Ward(Vector3.zero);
            Place("BraterelFreeBuildWard");
            // The single match is the ward spawned by Ward(Vector3.zero), so the attempted
            // placement added nothing.
            Assert.Single(Placed("BraterelFreeBuildWard"));
            Assert.Equal("Only admins can place a Free Build Ward.", LastMessage());
        }
    }
}
