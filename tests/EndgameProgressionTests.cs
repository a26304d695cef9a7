/*
 * Tests the server side of tier quests, the leaderboard and encounter completion by feeding Jotunn
 * RPC packages into ZRoutedRpc and reading the replies a peer receives from its Outbox, and the
 * client side by receiving the server's packages. Join makes a connected peer with a player ZDO
 * carrying a player id; Receive wraps a package as a routed call does and runs 30 frames; Call
 * clears the outbox first so only that call's reply comes back. Stopping and restarting with the
 * same seed shows what lasts in files under the BepInEx paths. Store tests drive StoreGui buttons
 * and purchases directly.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx;
using Jotunn.Managers;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using ValheimEndgame;
using Xunit;
using YamlDotNet.Serialization;

namespace Tests
{
    /// <summary>Valheim Endgame's tier quests, leaderboard, encounter rewards, the Dungeon Master's shop and profile cleanup.</summary>
    public class EndgameProgressionTests : Started
    {
        /// <summary>
        /// Connects a peer for the uid and host and binds it to a new Player ZDO, so the server
        /// sees that peer's character with the given player id.
        /// </summary>
        private static ZNetPeer Join(long uid, string host, long playerId)
        {
            ZNetPeer peer = ZNet.instance.Connect(uid, host, "Peer" + uid);
            // Tests reuse player id 5005 from another host to check that an identity stays with
            // its first account.
            ZDO body = ZDOMan.instance.CreateNewZDO(Vector3.zero, "Player".GetStableHashCode());
            body.Set(ZDOVars.s_playerID, playerId);
            ZNet.instance.SetPeerCharacter(peer, body.m_uid);
            return peer;
        }

        /// <summary>Delivers a sender's package for a Jotunn RPC as its routed call arrives, and lets the handler run.</summary>
        private static void Receive(long sender, string rpc, ZPackage package)
        {
            var wrapper = new ZPackage();
            // The routed call carries the package nested; SetPos(0) rewinds so the handler reads
            // from the start instead of the end.
            wrapper.Write(package);
            wrapper.SetPos(0);
            ZRoutedRpc.instance.Receive(sender, "JotunnRPC_" + rpc, wrapper);
            StandInWorld.Frames(30);
        }

        /// <summary>Delivers a peer's package for a Jotunn RPC and returns the server's reply package to that peer, or null.</summary>
        private static ZPackage Call(ZNetPeer peer, string rpc, ZPackage package)
        {
            // Replies left from earlier calls are cleared, so only this call's reply is returned,
            // or null when the server sends none.
            peer.Outbox.Clear();
            Receive(peer.m_uid, rpc, package);
            return peer.Outbox.Where(call => call.Key == "JotunnRPC_" + rpc).Select(call => call.Value.ReadPackage()).LastOrDefault();
        }

        private static string Quest(ZNetPeer peer, string action, int tier = 0, string transaction = "")
        {
            // Action, tier and transaction are written in the order the TierQuests handler reads
            // them; the reply is a YAML text.
            var package = new ZPackage();
            package.Write(action);
            package.Write(tier);
            package.Write(transaction);
            return Call(peer, "TierQuests", package).ReadString();
        }

        /// <summary>
        /// Includes inactive children and takes the last match when several share a name.
        /// </summary>
        private static T Find<T>(string name) where T : Component => StoreGui.instance.GetComponentsInChildren<T>(true).Last(found => found.name == name);

        private static void Click(string name)
        {
            // A null event is enough for the button to invoke its onClick listeners.
            Find<Button>(name).OnPointerClick(null);
            StandInWorld.Frames();
        }

        /// <summary>
        /// Sums stack sizes across every slot holding the prefab.
        /// </summary>
        private static int Count(string prefab) => Player.m_localPlayer.GetInventory().GetAllItems().Where(item => item.m_dropPrefab.name == prefab).Sum(item => item.m_stack);

        private static void Buy(Trader.TradeItem item)
        {
            // Selecting the trade item directly skips the store list; BuySelectedItem then applies
            // the price check.
            StoreGui.instance.m_selectedItem = item;
            StoreGui.instance.BuySelectedItem();
        }

        private static string Board(ZPackage board)
        {
            // A board package is a header string and a row count, then per row an id, a name, 15
            // longs shown summed, and an int; 6006, "Peer81", fifteen longs summing to 1 and 0
            // give " 6006:Peer81:1:0".
            string text = board.ReadString();
            for (int rows = board.ReadInt(); rows > 0; rows--)
            {
                text += " " + board.ReadLong() + ":" + board.ReadString() + ":" + Enumerable.Range(0, 15).Sum(_ => board.ReadLong()) + ":" + board.ReadInt();
            }
            return text;
        }

        /// <summary>
        /// "." stops at a newline, so only the rest of the message line is taken; an empty string
        /// comes back when there is none.
        /// </summary>
        private static string Message(string reply) => Regex.Match(reply, @"\nmessage: (.*)").Groups[1].Value;

        [Fact]
        public void TierQuestsAnswerAPeerFromTheLedgerThatOutlivesTheWorld()
        {
            StandInWorld.Start(9101);
            // The quest catalog lives in the config folder and is deleted in finally, so a later
            // test starts from a freshly written catalog.
            string quests = Path.Combine(Paths.ConfigPath, "ValheimEndgame", "quests.yaml");
            try
            {
                ZNetPeer peer = Join(71, "peer.host", 5005);
                string status = Quest(peer, "status");
                // The status call writes the default catalog, whose tier 3 reward is a tier 4
                // tablet.
                Assert.Contains("prefab: ve_tablet_tier04", File.ReadAllText(quests));
                Assert.Contains("- tier: 15", status);
                Assert.Equal("Only an admin can set Endgame progress.", Message(Quest(peer, "setProgress", 3)));

                ZNet.instance.AddAdmin("peer.host");
                // Tiers 0 to 15 are accepted; 16 is refused.
                Assert.Equal("Progress tier must be 0–15.", Message(Quest(peer, "setProgress", 16)));
                Assert.Equal("Progress tier set to 3.", Message(Quest(peer, "setProgress", 3)));
                // With progress set to 3, tier 3 counts as complete and tier 4 does not.
                Assert.Equal("Complete this tier before claiming its reward.", Message(Quest(peer, "claim", 4)));
                Assert.Equal("This encounter reward is unavailable or already claimed.", Message(Quest(peer, "encounter", 0, Guid.NewGuid().ToString("N"))));
                string claim = Quest(peer, "claim", 3);
                // The receipt is 32 word characters, the "N" form of a Guid.
                string transaction = Regex.Match(claim, @"transaction: (\w{32})").Groups[1].Value;
                Assert.Contains("prefab: ve_tablet_tier04", claim);
                Assert.Equal("Unknown reward receipt.", Message(Quest(peer, "ack", 3, Guid.NewGuid().ToString("N"))));
                // Acknowledging with the receipt marks the reward delivered; a random receipt is
                // unknown.
                Assert.Contains("delivered: true", Quest(peer, "ack", 3, transaction));
                Assert.Equal("Reward already claimed.", Message(Quest(peer, "claim", 3)));

                // The next world start reads the ledger again, and an edited quest catalog.
                File.WriteAllText(quests, Regex.Replace(File.ReadAllText(quests), @"ve_tablet_tier05(\s+quantity:) 1", "Coins$1 250"));
                StandInWorld.Stop();
                StandInWorld.Start(9101);
                // Same player id from a different host is refused, even after the restart.
                Assert.Equal("Character identity belongs to a different account.", Message(Quest(Join(72, "other.host", 5005), "status")));
                peer = Join(73, "peer.host", 5005);
                ZNet.instance.AddAdmin("peer.host");
                // The tier 3 claim survives the restart in the ledger.
                Assert.Equal("Reward already claimed.", Message(Quest(peer, "claim", 3)));
                Assert.Equal("Progress tier set to 4.", Message(Quest(peer, "setProgress", 4)));
                // The restart read the edited catalog: tier 4's reward, which was a tier 5 tablet,
                // is now 250 Coins.
                string coins = Quest(peer, "claim", 4);
                Assert.Matches(@"prefab: Coins\s+quantity: 250", coins);

                // That peer's client puts the claimed reward into its inventory and acknowledges it.
                StandInWorld.Stop();
                // server: false starts as a client; uid 1 is the server peer the reply comes from.
                StandInWorld.Start(9101, server: false);
                ZNetPeer server = ZNet.instance.Connect(1L, "server", "Server");
                StandInWorld.SpawnLocalPlayer(Vector3.zero, 5005, "Peer73");
                var reply = new ZPackage();
                reply.Write(coins);
                Receive(1L, "TierQuests", reply);
                Assert.Equal(250, Count("Coins"));
                // The client's answer to a delivered reward is an "ack" action to the server.
                Assert.Equal("ack", server.Outbox.Last(call => call.Key == "JotunnRPC_TierQuests").Value.ReadPackage().ReadString());

                // A completed tier raises the progress tier only when the tiers before it are completed.
                string next = coins.Replace("delivery: *o0", "delivery:");
                foreach (int tier in new[] { 6, 5 })
                {
                    // Each pass adds a tier after 4 in the completed list: first 6, leaving 5
                    // missing, then 5.
                    next = next.Replace("  - 4\n", "  - 4\n  - " + tier + "\n");
                    reply = new ZPackage();
                    reply.Write(next);
                    Receive(1L, "TierQuests", reply);
                    // With 6 alone no progress message appears; once 5 is added the tiers run
                    // unbroken and progress rises.
                    Assert.Equal(tier == 5, MessageHud.instance.m_messages.Any(message => message.StartsWith("Progress tier")));
                }
                Assert.Contains(MessageHud.instance.m_messages, message => message.StartsWith("Progress tier 6."));
            }
            finally
            {
                File.Delete(quests);
            }
        }

        [Fact]
        public void TheDungeonMasterSellsByProgressTierAndItsPanelClaimsTheReward()
        {
            StandInWorld.Start(9102);
            Inventory inventory = Player.m_localPlayer.GetInventory();
            // Cheats must be on for the ve_setplayertier console command.
            Terminal.m_cheat = true;
            Run("ve_setplayertier 3");
            Trader trader = UnityEngine.Object.Instantiate(PrefabManager.Instance.GetPrefab("VE_DungeonMaster")).GetComponent<Trader>();
            StoreGui.instance.Show(trader);
            StandInWorld.Frames();
            var goods = trader.GetAvailableItems();
            // At progress 3 the first two goods are the tablets for tiers 3 and 4.
            Assert.Equal(new[] { "Endgame Tablet — Tier 3", "Endgame Tablet — Tier 4" }, goods.Take(2).Select(item => item.m_name));
            Assert.Contains(goods, item => item.m_prefab?.name == "ve_offering_frozen_horde");
            Assert.Contains(goods, item => item.m_prefab?.name == "Upgrader0Weapon");

            // The panel beside the store: tier 3 is done, and its claim button delivers the reward once.
            Click("Tier3");
            Assert.Equal("Completed", Find<TMP_Text>("QuestState").text);
            Click("ClaimReward");
            // Claiming tier 3 delivers its tier 4 tablet once, then disables the button.
            Assert.Equal(1, Count("ve_tablet_tier04"));
            Assert.Equal("Reward claimed", Find<TMP_Text>("QuestState").text);
            Assert.False(Find<Button>("ClaimReward").interactable);
            Click("Tier4");
            Assert.Equal("Incomplete", Find<TMP_Text>("QuestState").text);
            Assert.False(Find<Button>("ClaimReward").interactable);

            // Tablets cost 500 coins a tier, offerings coins, idols Frost Shards; too little buys nothing.
            inventory.AddItem("Coins", 999, 1, 0, 0L, "");
            // At 500 coins a tier the tier 3 tablet costs 1500, so 999 buys nothing and 999 + 501
            // = 1500 buys it with 0 left.
            Buy(goods[0]);
            Assert.Equal(0, Count("ve_tablet_tier03"));
            inventory.AddItem("Coins", 501, 1, 0, 0L, "");
            Buy(goods[0]);
            Assert.Equal(1, Count("ve_tablet_tier03"));
            Assert.Equal(0, Count("Coins"));
            inventory.AddItem("Coins", 1000, 1, 0, 0L, "");
            Buy(goods.First(item => item.m_prefab?.name == "ve_offering_frozen_horde"));
            Assert.Equal(1, Count("ve_offering_frozen_horde"));
            inventory.AddItem("ve_frost_shards", 99, 1, 0, 0L, "");
            // The idol costs 100 Frost Shards: 99 fails, 99 + 1 buys it and uses them all.
            Buy(goods.First(item => item.m_prefab?.name == "Upgrader0Weapon"));
            Assert.Equal(0, Count("Upgrader0Weapon"));
            inventory.AddItem("ve_frost_shards", 1, 1, 0, 0L, "");
            Buy(goods.First(item => item.m_prefab?.name == "Upgrader0Weapon"));
            Assert.Equal(1, Count("Upgrader0Weapon"));
            Assert.Equal(0, Count("ve_frost_shards"));
            StoreGui.instance.Hide();
        }

        [Fact]
        public void TheLeaderboardKeepsItsPlayersAcrossARestartAndCountsOnlyTheRunTheRoomHolds()
        {
            StandInWorld.Start(9103);
            ZNetPeer peer = Join(81, "peer.host", 6006);
            StandInWorld.Frames();
            // The roster pass saves the players and sends the peer its own progress.
            ZPackage progress = peer.Outbox.Last(call => call.Key == "JotunnRPC_PersonalProgress").Value.ReadPackage();
            Assert.Equal(6006L, progress.ReadLong());
            Assert.Equal(0L, Enumerable.Range(0, 15).Sum(_ => progress.ReadLong()));

            // A completed map room run is counted for the run id the room holds; other ids are refused.
            string run = Guid.NewGuid().ToString("N");
            // A map room LocationProxy ZDO carries a completed tier 3 run: run id, completion
            // time, the YAML list of completing players, and the YAML-serialized tier definition
            // and tablet effects.
            ZDO room = ZDOMan.instance.CreateNewZDO(Vector3.zero, "LocationProxy".GetStableHashCode());
            room.Set(ZDOVars.s_location, "MWL_MapRoom1".GetStableHashCode());
            room.Set("VE_Room_RunId", run);
            room.Set("VE_Room_Tier", 3);
            room.Set("VE_Room_CompletedAt", DateTime.UtcNow.Ticks);
            room.Set("VE_Room_CompletionPlayers", "- Id: 6006\n  Name: Peer81\n");
            room.Set("VE_Room_Definition", new Serializer().Serialize(Plugin.Instance.Catalog.Resolve(3)));
            room.Set("VE_Room_Effects", new Serializer().Serialize(new TabletEffects()));
            // Only the id the room holds is answered with that id; a malformed id and a random
            // Guid get no reply.
            foreach (string claimed in new[] { "not-a-run", Guid.NewGuid().ToString("N"), run })
            {
                var completion = new ZPackage();
                completion.Write(room.m_uid);
                completion.Write(claimed);
                ZPackage reply = Call(peer, "EncounterCompletion", completion);
                Assert.Equal(claimed == run ? run : null, reply?.ReadString());
            }
            // Peer81 has one completion counted; the local player 1001, Tester, has none.
            Assert.Equal(" 6006:Peer81:1:0 1001:Tester:0:0", Board(Call(peer, "Leaderboard", new ZPackage())));

            StandInWorld.Stop();
            StandInWorld.Start(9103);
            ZPackage board = Call(Join(82, "other.host", 6007), "Leaderboard", new ZPackage());
            // Reading a copy leaves board itself unread for the client delivery below; after the
            // restart the players are still listed.
            Assert.StartsWith(" 6006:Peer81:1:0 1001:Tester:0:0", Board(new ZPackage(board.GetArray())));

            // A client shows the server's board on the compendium page, asking for it as the page opens.
            StandInWorld.Stop();
            StandInWorld.Start(9103, server: false);
            ZNetPeer server = ZNet.instance.Connect(1L, "server", "Server");
            TextsDialog dialog = UnityEngine.Object.FindObjectOfType<TextsDialog>();
            dialog.UpdateTextsList();
            // Opening the Endgame Leaderboard page sends the Leaderboard request to the server.
            dialog.ShowText(dialog.m_texts.Single(page => page.m_topic == "Endgame Leaderboard"));
            Assert.Contains(server.Outbox, call => call.Key == "JotunnRPC_Leaderboard");
            Receive(1L, "Leaderboard", board);
            string table = dialog.GetComponentsInChildren<TMP_Text>(true).Single(text => text.name == "Table").text;
            // Name and count sit in one table line, the count placed by a TextMeshPro pos tag.
            Assert.Contains("Peer81<pos=260>1", table);
            Assert.Contains("No Uber boss kills recorded yet.", table);
        }

        [Fact]
        public void AnEncounterRewardIsCollectedAtTheDungeonMasterAndRetiredAtTheNextProfileSave()
        {
            string run = Guid.NewGuid().ToString("N"), death = Guid.NewGuid().ToString("N"), held = Guid.NewGuid().ToString("N");
            var rewards = new Inventory("Rewards", null, 8, 8);
            rewards.AddItem("Coins", 60, 1, 0, 0L, "");
            rewards.AddItem("Wood", 20, 1, 0, 0L, "");
            var items = new ZPackage();
            // The rewards are saved to a package and written base64-encoded into the ledger below.
            rewards.Save(items);
            // The ledger as the server saved it when the run completed.
            string ledger = Path.Combine(Paths.BepInExRootPath, "data", "ValheimEndgame", "quests-9104.yaml");
            Directory.CreateDirectory(Path.GetDirectoryName(ledger));
            // Version 2 ledger for player 1001: tier 2 completed, no claims, one uncollected
            // reward for the run, which is also listed among rewarded runs.
            File.WriteAllText(ledger, $"version: 2\nplayers:\n- id: 1001\n  account: local\n  completed: [2]\n  claims: []\n  encounterRewards:\n" +
                $"  - {{run: {run}, tier: 2, height: 8, completedAt: {DateTime.UtcNow.Ticks}, items: {Convert.ToBase64String(items.GetArray())}, collected: false}}\nrewardedRuns: [{run}]\n");
            StandInWorld.Start(9104);
            Player player = Player.m_localPlayer;
            StoreGui.instance.Show(UnityEngine.Object.Instantiate(PrefabManager.Instance.GetPrefab("VE_DungeonMaster")).GetComponent<Trader>());
            StandInWorld.Frames();
            Click("RewardsTab");
            Assert.Equal("1 encounter reward(s) ready to collect.", Find<TMP_Text>("EncounterSummary").text);
            // Each reward has a button named after its run id, which opens its items.
            Click("EncounterReward_" + run);

            // The rewards open as a container that cannot be closed while it holds anything.
            Container container = InventoryGui.instance.m_currentContainer;
            Assert.Equal(2, container.GetInventory().NrOfItems());
            // A move click on the player's own item deposits nothing into the rewards.
            ItemDrop.ItemData stone = player.GetInventory().AddItem("Stone", 5, 1, 0, 0L, "");
            // The Move modifier on an item in the player's own grid would normally move it to the
            // open container; here it stays put.
            InventoryGui.instance.OnSelectedItem(InventoryGui.instance.m_playerGrid, stone, stone.m_gridPos, InventoryGrid.Modifier.Move);
            Assert.Equal(2, container.GetInventory().NrOfItems());
            Assert.Equal(5, Count("Stone"));
            InventoryGui.instance.Hide();
            // Hiding is refused while the rewards hold items, and the container stays open.
            Assert.Equal("Take every reward item before closing.", MessageHud.instance.m_messages.Last());
            Assert.Same(container, InventoryGui.instance.m_currentContainer);
            Assert.True(container.TakeAll(player));
            InventoryGui.instance.Hide();
            StandInWorld.Frames();
            // Once emptied, the container closes on Hide.
            Assert.Null(InventoryGui.instance.m_currentContainer);
            Assert.Equal(60, Count("Coins"));
            Assert.Equal(20, Count("Wood"));

            // The next profile save asks the server to retire the collected reward and the death records it may;
            // a death whose run a room still holds, and a record of another world, stay.
            ZDOMan.instance.CreateNewZDO(Vector3.zero, "LocationProxy".GetStableHashCode()).Set("VE_Room_RunId", held);
            // Death keys end in world seed and run id; 7 is another world.
            player.m_customData["melravex.ValheimEndgame.Deaths.9104." + death] = death + "|3";
            player.m_customData["melravex.ValheimEndgame.Deaths.9104." + held] = held + "|3";
            player.m_customData["melravex.ValheimEndgame.Deaths.7." + death] = death + "|3";
            player.m_customData["melravex.ValheimEndgame.HighestCompletedTier"] = "2";
            PlayerProfile profile = Game.instance.GetPlayerProfile();
            profile.SavePlayerData(player);
            Assert.True(profile.Save());
            StandInWorld.Frames();
            // Kept: the other world's death and the held run's death; removed: this world's unheld
            // death and the highest completed tier key.
            Assert.Equal(new[] { "melravex.ValheimEndgame.Deaths.7." + death, "melravex.ValheimEndgame.Deaths.9104." + held },
                player.m_customData.Keys.Where(key => key.StartsWith("melravex.ValheimEndgame.")).OrderBy(key => key));
            // The run id is left just once in the ledger after the collected reward is retired.
            Assert.Single(Regex.Matches(File.ReadAllText(ledger), run));
            StoreGui.instance.Hide();
        }
    }
}
