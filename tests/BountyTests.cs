using System.Collections.Generic;
using System.IO;
using System.Linq;
using DraviFen.BodyBounties;
using Jotunn.Managers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Body retrieval bounties. The host (player 1001 "Tester") is server and local player at once,
    /// so its requests run from the window, the NPC and the tombstone as a player uses them; the
    /// remote player "Rider" (2002) sends request packages and answers the server's replies.
    /// </summary>
    public class BountyTests : Started
    {
        /// <summary>
        /// Ledger states in the order of their stored integers, so State() turns the number into a
        /// name; a freshly posted bounty is stored as 1, which is "Posted", as the list test
        /// checks.
        /// </summary>
        static readonly string[] States = { "Reserving", "Posted", "Accepted", "Collecting", "InTransit", "Delivered", "Reclaimed", "Cancelled", "Refunding" };
        /// <summary>
        /// Static and incremented before each Start, so the first constructed test runs in world
        /// 7001, the next in 7002, and each gets its own ledger file named by that uid.
        /// </summary>
        static long _world = 7000;
        readonly ZNetPeer _rider;
        readonly ZDO _riderBody;
        readonly BountyNpc _npc;

        Player Host => Player.m_localPlayer;
        /// <summary>
        /// The NPC's ZDO uid as text; rider requests pass it as Port to name the NPC they are
        /// acting at.
        /// </summary>
        string Npc => _npc.GetComponent<ZNetView>().GetZDO().m_uid.ToString();

        public BountyTests()
        {
            // Each test gets its own world, so its own ledger.
            StandInWorld.Start(++_world);
            StandInWorld.Frames();
            _npc = StandInWorld.Spawn("BraterelBountyNPC", new Vector3(3, 0, 0)).GetComponent<BountyNpc>();
            _rider = ZNet.instance.Connect(900001, "rider.host", "Rider");
            // The rider's body stands at (1,0,1), about 2.24 m from the NPC at (3,0,0), since
            // (1-3)² + 1² = 5; the refusal test moves it to x = 30 so that a delivery is rejected
            // as too far.
            _riderBody = ZDOMan.instance.CreateNewZDO(new Vector3(1, 0, 1), "Player".GetStableHashCode());
            // The player id 2002 on the body is what ties the rider's peer to rider-owned
            // tombstones and bounties, as in RiderPosts.
            _riderBody.Set(ZDOVars.s_playerID, 2002L);
            ZNet.instance.SetPeerCharacter(_rider, _riderBody.m_uid);
            // The 100 Coins are the baseline for the sums below: posting 40 leaves 60, and a
            // delivered 40 reward brings the total to 140.
            Host.GetInventory().AddItem("Coins", 100, 1, 0, 0, "");
        }

        static TombStone Stone(long owner, string name, Vector3 at)
        {
            GameObject stone = StandInWorld.Spawn("Player_tombstone", at);
            // Every tombstone holds two stacks, 10 Wood and 5 Resin; the refund and reclaim tests
            // count them back, and adding a Stone later makes three stacks.
            stone.GetComponent<Container>().GetInventory().AddItem("Wood", 10, 1, 0, 0, "");
            stone.GetComponent<Container>().GetInventory().AddItem("Resin", 5, 1, 0, 0, "");
            stone.GetComponent<TombStone>().Setup(name, owner);
            StandInWorld.Frames();
            return stone.GetComponent<TombStone>();
        }

        /// <summary>
        /// Sums stack sizes over every inventory item whose drop prefab has that name, so split
        /// stacks count together and an absent item gives 0.
        /// </summary>
        static int Count(string item) => Player.m_localPlayer.GetInventory().GetAllItems().Where(i => i.m_dropPrefab.name == item).Sum(i => i.m_stack);

        /// <summary>A request as the routed RPC brings it, after the 0.1 s throttle on changes has passed.</summary>
        static void Ask(long sender, object message, int frames = 6)
        {
            StandInWorld.Frames(frames);
            var json = new ZPackage();
            json.Write(JsonConvert.SerializeObject(message));
            var package = new ZPackage();
            package.Write(json);
            package.SetPos(0);
            ZRoutedRpc.instance.Receive(sender, "Braterel_BountyRequest_v1", package);
        }

        List<JObject> Replies()
        {
            // Each reply is a package nesting another whose string is the JSON; clearing the
            // outbox means the next call sees only replies sent after this one.
            var replies = _rider.Outbox.Where(m => m.Key == "Braterel_BountyReply_v1").Select(m => JObject.Parse(m.Value.ReadPackage().ReadString())).ToList();
            _rider.Outbox.Clear();
            return replies;
        }

        /// <summary>
        /// Because Replies clears the outbox, only the newest reply with this action survives and
        /// all others since the last read are dropped; Last throws when none matches, which fails
        /// the test.
        /// </summary>
        JObject Reply(string action) => Replies().Last(r => (string)r["Action"] == action);

        /// <summary>
        /// Acknowledges a transaction reply by its Transaction.Id, reporting success as the rider's
        /// client would.
        /// </summary>
        void Receipt(JObject transaction) => Ask(_rider.m_uid, new { Action = "receipt", Id = (string)transaction["Transaction"]["Id"], Success = true });

        /// <summary>The newest bounty in this world's ledger file.</summary>
        static JToken Bounty() => JObject.Parse(File.ReadAllText(Path.Combine(Root, "save", "BraterelBodyBounties", ZNet.instance.GetWorldUID() + ".json")))["Bounties"]
            .Values().OrderBy(b => (long)b["PostedUtc"]).Last();

        /// <summary>
        /// For example, a stored State of 4 reads as "InTransit".
        /// </summary>
        static string State() => States[(int)Bounty()["State"]];

        static void Click(string title)
        {
            // Waits the same 6 frames as Ask so the 0.1 s throttle has passed; Single throws
            // unless exactly one button carries the title.
            StandInWorld.Frames(6);
            GUIManager.CustomGUIFront.GetComponentsInChildren<Button>().Single(b => b.name == title).onClick.Invoke();
            StandInWorld.Frames();
        }

        /// <summary>The host posts a bounty on a new tombstone of its own: NPC, Post bounty, the map pick, the reward.</summary>
        TombStone HostPosts(int reward)
        {
            TombStone stone = Stone(Host.GetPlayerID(), "Tester", new Vector3(-2, 0, 0));
            _npc.Interact(Host, false, false);
            Click("Post bounty");
            // The map pick uses the same coordinates as the tombstone just placed at (-2,0,0).
            ZInput.pointerPosition = new Vector3(-2, 0, 0);
            Minimap.instance.OnMapLeftClick();
            GUIManager.CustomGUIFront.GetComponentInChildren<TMP_InputField>().text = reward.ToString();
            Click("Reserve coins and post");
            return stone;
        }

        TombStone RiderPosts()
        {
            // Owner 2002 matches the rider body's player id, so this is the rider's own tombstone.
            TombStone stone = Stone(2002, "Rider", new Vector3(1, 0, -1));
            Ask(_rider.m_uid, new { Action = "stones", Port = Npc });
            JToken record = Reply("stones")["Records"].Single();
            // The Stone and Fingerprint come from the single record of the stones reply and are
            // sent back unchanged with the post.
            Ask(_rider.m_uid, new { Action = "post", Port = Npc, Stone = (string)record["Stone"], Fingerprint = (string)record["Fingerprint"], Reward = 40 });
            Receipt(Reply("transaction"));
            return stone;
        }

        void HostAcceptsAndCollects(TombStone stone)
        {
            _npc.Interact(Host, false, false);
            Click("Accept bounty");
            Click("Close");
            // Lets the throttle pass after the window closes, before the tombstone interaction.
            StandInWorld.Frames(6);
            stone.GetComponentInChildren<TombstoneBountyInteraction>().Interact(Host, false, false);
            Click("Confirm pickup");
        }

        /// <summary>The rider accepts, inspects and collects the host's bounty and takes the parcel.</summary>
        void RiderCollects()
        {
            string id = (string)Bounty()["Id"];
            Ask(_rider.m_uid, new { Action = "accept", Id = id });
            Ask(_rider.m_uid, new { Action = "inspect", Id = id });
            // Reply("confirm") also consumes the accept reply, which this flow does not need; the
            // fingerprint comes from the first confirm record.
            Ask(_rider.m_uid, new { Action = "collect", Id = id, Fingerprint = (string)Reply("confirm")["Records"][0]["Fingerprint"] });
            Receipt(Reply("transaction"));
        }

        [Fact]
        public void PostingAtTheNpcReservesTheCoinsAndAnnouncesTheBounty()
        {
            HostPosts(40);
            // 100 Coins minus the 40 reserved.
            Assert.Equal(60, Count("Coins"));
            Assert.Equal("Posted", State());
            Assert.Contains(Host.m_customData, pair => pair.Key.StartsWith("Braterel.BountyReceipt.") && pair.Value == "ok");
            // The rider's client shows the announcement in chat, as the host's own client does with it.
            ZPackage announcement = _rider.Outbox.Where(m => m.Key == "Braterel_BountyReply_v1").Select(m => m.Value)
                .Single(p => new ZPackage(p.GetArray()).ReadPackage().ReadString().Contains("\"announcement\""));
            // Feeds the rider's announcement back in with the host's own uid as sender, so the
            // host's client turns it into chat.
            ZRoutedRpc.instance.Receive(ZNet.GetUID(), "Braterel_BountyReply_v1", announcement);
            Assert.Equal("<color=#EBC66B>Tester posted a body retrieval bounty for 40 Coins. Open Body retrieval bounties in the compendium.</color>", Chat.instance.m_chatBuffer.Last());
        }

        [Fact]
        public void ListShowsOpenBountiesWithoutTheirContents()
        {
            HostPosts(40);
            Ask(_rider.m_uid, new { Action = "list" });
            JToken record = Reply("list")["Records"].Single();
            // State 1 is "Posted", and Contents is empty because an open bounty does not reveal
            // what the tombstone holds.
            Assert.Equal(("Tester", 40, 1, ""), ((string)record["OwnerName"], (int)record["Reward"], (int)record["State"], (string)record["Contents"]));
            Assert.Contains(GUIManager.CustomGUIFront.GetComponentsInChildren<TMP_Text>(), text => text.text == "Tester");
        }

        [Fact]
        public void CancelAtTheNpcRefundsTheReservedCoins()
        {
            HostPosts(40);
            Click("Cancel bounty");
            Assert.Equal((100, "Cancelled"), (Count("Coins"), State()));
        }

        [Fact]
        public void OwnerTakingTheirItemsBackRefundsTheBounty()
        {
            TombStone stone = HostPosts(40);
            Click("Close");
            stone.GetComponentInChildren<TombstoneBountyInteraction>().Interact(Host, false, false);
            // Taking the items back returns all 40 Coins and the 10 Wood at once.
            Assert.Equal((100, 10, "Cancelled"), (Count("Coins"), Count("Wood"), State()));
        }

        [Fact]
        public void AcceptAtTheNpcPinsTheBountyOnTheCollectorsMap()
        {
            TombStone stone = RiderPosts();
            Assert.StartsWith("<color=#EBC66B>Body retrieval bounty</color>\nRider — 40 Coins", stone.GetComponentInChildren<TombstoneBountyInteraction>().GetHoverText());
            _npc.Interact(Host, false, false);
            Click("Accept bounty");
            // The single accepting player is the host, whose player id is 1001.
            Assert.Equal(("Accepted", 1001L), (State(), (long)Bounty()["Accepted"].Single()));
            Assert.Contains(Minimap.instance.m_pins, pin => pin.m_name == "Bounty: Rider");
        }

        [Fact]
        public void CollectingFromTheTombstonePutsTheParcelInTheCollectorsInventory()
        {
            TombStone stone = RiderPosts();
            HostAcceptsAndCollects(stone);
            // The parcel replaces the tombstone's items, so the tombstone is left empty.
            Assert.Equal((1, "InTransit", 0), (Count("BraterelBountyParcel"), State(), stone.GetComponent<Container>().GetInventory().NrOfItems()));
            Ask(_rider.m_uid, new { Action = "stoneLoaded", Stone = stone.GetComponent<ZNetView>().GetZDO().m_uid.ToString() });
            Assert.True((bool)Reply("stoneStatus")["Success"]);
            Assert.Equal("Body retrieval transaction pending", stone.GetComponentInChildren<TombstoneBountyInteraction>().GetHoverText());
        }

        [Fact]
        public void DeliveringTheParcelAtTheNpcPaysTheReward()
        {
            HostAcceptsAndCollects(RiderPosts());
            _npc.Interact(Host, false, false);
            Click("Deliver parcel");
            // 100 Coins plus the rider's 40 reward, with the parcel handed in.
            Assert.Equal((140, 0, "Delivered"), (Count("Coins"), Count("BraterelBountyParcel"), State()));
        }

        [Fact]
        public void ReclaimAtTheNpcReturnsTheDeliveredContentsToTheOwner()
        {
            HostPosts(40);
            RiderCollects();
            Ask(_rider.m_uid, new { Action = "deliver", Id = (string)Bounty()["Id"], Port = Npc });
            JObject payment = Reply("transaction");
            Assert.Equal(("deliver", 40), ((string)payment["Transaction"]["Kind"], (int)payment["Transaction"]["Coins"]));
            Receipt(payment);
            _npc.Interact(Host, false, false);
            Click("My bounties");
            Click("Reclaim contents");
            // Both stacks come back to the host, who owns this bounty.
            Assert.Equal((10, 5, "Reclaimed"), (Count("Wood"), Count("Resin"), State()));
        }

        [Fact]
        public void PostingWithTooFewCoinsReservesNothing()
        {
            HostPosts(500);
            // A 500 reward exceeds the 100 Coins held, so the coin count is unchanged and the
            // bounty ends as Cancelled.
            Assert.Equal((100, "Cancelled"), (Count("Coins"), State()));
            Assert.Equal("Bounty transaction could not complete. Check inventory space, coins, and the required parcel.", MessageHud.instance.m_messages.Last());
        }

        [Fact]
        public void CollectorsAreRefusedWhatTheRulesForbid()
        {
            TombStone stone = HostPosts(40);
            string id = (string)Bounty()["Id"];
            Ask(_rider.m_uid, new { Action = "accept", Id = id });
            Replies();
            // A second accept within 0.1 s is dropped without a reply.
            Ask(_rider.m_uid, new { Action = "accept", Id = id }, 0);
            Assert.Empty(Replies());

            Ask(_rider.m_uid, new { Action = "inspect", Id = id });
            string fingerprint = (string)Reply("confirm")["Records"][0]["Fingerprint"];
            // One added Stone changes the contents, so the fingerprint taken before it no longer
            // matches.
            stone.GetComponent<Container>().GetInventory().AddItem("Stone", 1, 1, 0, 0, "");
            Ask(_rider.m_uid, new { Action = "collect", Id = id, Fingerprint = fingerprint });
            Assert.Equal("The contents changed. Inspect the tombstone again.", (string)Reply("error")["Error"]);

            Ask(_rider.m_uid, new { Action = "inspect", Id = id });
            Ask(_rider.m_uid, new { Action = "collect", Id = id, Fingerprint = (string)Reply("confirm")["Records"][0]["Fingerprint"] });
            JObject parcel = Reply("transaction");
            // The tombstone is locked while the parcel is pending: not even its owner takes from it.
            Assert.False(stone.GetComponent<Container>().TakeAll(Host));
            // The three stacks are Wood, Resin and the added Stone; none has moved to the host.
            Assert.Equal((0, 3), (Count("Wood"), stone.GetComponent<Container>().GetInventory().NrOfItems()));

            Receipt(parcel);
            // At x = 30 the body is 27 m from the NPC, so the delivery is refused and the state
            // stays InTransit.
            _riderBody.SetPosition(new Vector3(30, 0, 0));
            Ask(_rider.m_uid, new { Action = "deliver", Id = id, Port = Npc });
            Assert.Equal(("Use a nearby bounty NPC.", "InTransit"), ((string)Reply("error")["Error"], State()));
        }

        [Fact]
        public void TheLedgerOutlivesAWorldRestart()
        {
            HostPosts(40);
            long world = ZNet.instance.GetWorldUID();
            StandInWorld.Stop();
            // Starting with the same uid reads the same ledger file.
            StandInWorld.Start(world);
            StandInWorld.Frames();
            // The tombstone did not come back with the world, so the owner's join refunds the coins.
            Assert.Equal((40, "Cancelled"), (Count("Coins"), State()));
        }
    }
}
