using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx;
using Jotunn.Managers;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Tests
{
    /// <summary>Valheim Endgame's tier quests, leaderboard, encounter rewards, the Dungeon Master's shop and profile cleanup.</summary>
    public class EndgameProgressionTests : Started
    {
        private static ZNetPeer Join(long uid, string host, long playerId)
        {
            ZNetPeer peer = ZNet.instance.Connect(uid, host, "Peer" + uid);
            ZDO body = ZDOMan.instance.CreateNewZDO(Vector3.zero, "Player".GetStableHashCode());
            body.Set(ZDOVars.s_playerID, playerId);
            ZNet.instance.SetPeerCharacter(peer, body.m_uid);
            return peer;
        }

        /// <summary>Delivers a peer's package for a Jotunn RPC and returns the server's reply package to that peer, or null.</summary>
        private static ZPackage Call(ZNetPeer peer, string rpc, ZPackage package)
        {
            var wrapper = new ZPackage();
            wrapper.Write(package);
            wrapper.SetPos(0);
            peer.Outbox.Clear();
            ZRoutedRpc.instance.Receive(peer.m_uid, "JotunnRPC_" + rpc, wrapper);
            StandInWorld.Frames(15);
            return peer.Outbox.Where(call => call.Key == "JotunnRPC_" + rpc).Select(call => call.Value.ReadPackage()).LastOrDefault();
        }

        private static string Quest(ZNetPeer peer, string action, int tier = 0, string transaction = "")
        {
            var package = new ZPackage();
            package.Write(action);
            package.Write(tier);
            package.Write(transaction);
            return Call(peer, "TierQuests", package).ReadString();
        }

        private static T Find<T>(string name) where T : Component => StoreGui.instance.GetComponentsInChildren<T>(true).Last(found => found.name == name);

        private static void Click(string name)
        {
            Find<Button>(name).OnPointerClick(null);
            StandInWorld.Frames();
        }

        private static int Count(string prefab) => Player.m_localPlayer.GetInventory().GetAllItems().Where(item => item.m_dropPrefab.name == prefab).Sum(item => item.m_stack);

        private static void Buy(Trader.TradeItem item)
        {
            StoreGui.instance.m_selectedItem = item;
            StoreGui.instance.BuySelectedItem();
        }

        private static string Message(string reply) => Regex.Match(reply, @"\nmessage: (.*)").Groups[1].Value;

        [Fact]
        public void TierQuestsAnswerAPeerFromTheLedgerThatOutlivesTheWorld()
        {
            StandInWorld.Start(9101);
            string quests = Path.Combine(Paths.ConfigPath, "ValheimEndgame", "quests.yaml");
            try
            {
                ZNetPeer peer = Join(71, "peer.host", 5005);
                string status = Quest(peer, "status");
                Assert.Contains("prefab: ve_tablet_tier04", File.ReadAllText(quests));
                Assert.Contains("- tier: 15", status);
                Assert.Equal("Only an admin can set Endgame progress.", Message(Quest(peer, "setProgress", 3)));

                ZNet.instance.AddAdmin("peer.host");
                Assert.Equal("Progress tier must be 0–15.", Message(Quest(peer, "setProgress", 16)));
                Assert.Equal("Progress tier set to 3.", Message(Quest(peer, "setProgress", 3)));
                Assert.Equal("Complete this tier before claiming its reward.", Message(Quest(peer, "claim", 4)));
                string claim = Quest(peer, "claim", 3);
                string transaction = Regex.Match(claim, @"transaction: (\w{32})").Groups[1].Value;
                Assert.Contains("prefab: ve_tablet_tier04", claim);
                Assert.Equal("Unknown reward receipt.", Message(Quest(peer, "ack", 3, Guid.NewGuid().ToString("N"))));
                Assert.Contains("delivered: true", Quest(peer, "ack", 3, transaction));
                Assert.Equal("Reward already claimed.", Message(Quest(peer, "claim", 3)));

                // The next world start reads the ledger again, and an edited quest catalog.
                File.WriteAllText(quests, Regex.Replace(File.ReadAllText(quests), @"ve_tablet_tier05(\s+quantity:) 1", "Coins$1 250"));
                StandInWorld.Stop();
                StandInWorld.Start(9101);
                Assert.Equal("Character identity belongs to a different account.", Message(Quest(Join(72, "other.host", 5005), "status")));
                peer = Join(73, "peer.host", 5005);
                ZNet.instance.AddAdmin("peer.host");
                Assert.Equal("Reward already claimed.", Message(Quest(peer, "claim", 3)));
                Assert.Equal("Progress tier set to 4.", Message(Quest(peer, "setProgress", 4)));
                Assert.Matches(@"prefab: Coins\s+quantity: 250", Quest(peer, "claim", 4));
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
            Terminal.m_cheat = true;
            Run("ve_setplayertier 3");
            Trader trader = UnityEngine.Object.Instantiate(PrefabManager.Instance.GetPrefab("VE_DungeonMaster")).GetComponent<Trader>();
            StoreGui.instance.Show(trader);
            StandInWorld.Frames();
            var goods = trader.GetAvailableItems();
            Assert.Equal(new[] { "Endgame Tablet — Tier 3", "Endgame Tablet — Tier 4" }, goods.Take(2).Select(item => item.m_name));
            Assert.Contains(goods, item => item.m_prefab?.name == "ve_offering_frozen_horde");
            Assert.Contains(goods, item => item.m_prefab?.name == "Upgrader0Weapon");

            // The panel beside the store: tier 3 is done, and its claim button delivers the reward once.
            Click("Tier3");
            Assert.Equal("Completed", Find<TMP_Text>("QuestState").text);
            Click("ClaimReward");
            Assert.Equal(1, Count("ve_tablet_tier04"));
            Assert.Equal("Reward claimed", Find<TMP_Text>("QuestState").text);
            Assert.False(Find<Button>("ClaimReward").interactable);
            Click("Tier4");
            Assert.Equal("Incomplete", Find<TMP_Text>("QuestState").text);
            Assert.False(Find<Button>("ClaimReward").interactable);

            // Tablets cost 500 coins a tier, offerings coins, idols Frost Shards; too little buys nothing.
            inventory.AddItem("Coins", 999, 1, 0, 0L, "");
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
            Buy(goods.First(item => item.m_prefab?.name == "Upgrader0Weapon"));
            Assert.Equal(0, Count("Upgrader0Weapon"));
            inventory.AddItem("ve_frost_shards", 1, 1, 0, 0L, "");
            Buy(goods.First(item => item.m_prefab?.name == "Upgrader0Weapon"));
            Assert.Equal(1, Count("Upgrader0Weapon"));
            Assert.Equal(0, Count("ve_frost_shards"));
            StoreGui.instance.Hide();
        }
    }
}
