using System;
using System.IO;
using System.Linq;
using ValheimEndgame;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace Tests
{
    public class EndgameEventTests : Started
    {
        private const long Peer = 7L;

        /// <summary>Runs an action and returns what was logged meanwhile.</summary>
        private static string Logged(Action action)
        {
            TextWriter output = System.Console.Out;
            var log = new StringWriter();
            System.Console.SetOut(log);
            try { action(); }
            finally { System.Console.SetOut(output); }
            return log.ToString();
        }

        private static GameObject Spawn(string prefab, float x = 5f) => StandInWorld.Spawn(prefab, new Vector3(x, 0f, 0f));

        /// <summary>A routed call from the peer to an object, as the game delivers one.</summary>
        private static void Call(Component target, string method, Action<ZPackage> write)
        {
            var package = new ZPackage();
            write(package);
            package.SetPos(0);
            ZRoutedRpc.instance.Receive(Peer, target.GetComponent<ZNetView>().GetZDO().m_uid, method, package);
        }

        private static void Hit(Component target, HitData hit) => Call(target, "RPC_Damage", hit.Serialize);

        [Fact]
        public void UberBossesWearTheAscendantLookThatTheConsoleSwitchesAndTunes()
        {
            GameObject boss = Spawn("VE_UberEikthyr");
            StandInWorld.Frames();
            Transform visual = boss.transform.Find("Visual");
            Assert.NotNull(visual.Find("VE_EikthyrAscendant_Part"));
            Assert.Equal("Set _Surge = 0.5 on 2 materials.", Run("ve_ubertune _Surge 0.5"));

            Assert.Equal("Uber boss look: none", Run("ve_uberlook none"));
            Assert.Null(visual.Find("VE_EikthyrAscendant_Part"));
            Run("ve_uberlook ascendant");
            Assert.NotNull(visual.Find("VE_EikthyrAscendant_Part"));
        }

        [Fact]
        public void TheElderOwnersCurseRootsAnEligiblePlayerOncePerCast()
        {
            ZNet.instance.Connect(Peer, "peer", "Peer");
            ZNetView elder = Spawn("VE_UberElder").GetComponent<ZNetView>();
            elder.GetZDO().SetOwner(Peer);
            Player player = Player.m_localPlayer;
            void Curse(int sequence) => Call(player, "VE_ElderCurse", p => { p.Write(elder.GetZDO().m_uid); p.Write(sequence); p.Write(ZNet.instance.GetTime().Ticks); });
            int curse = "VE_ElderMovementCurse".GetStableHashCode();

            elder.GetZDO().SetOwner(Peer + 1);
            Curse(1);
            Assert.False(player.GetSEMan().HaveStatusEffect(curse));
            elder.GetZDO().SetOwner(Peer);
            Curse(1);
            Assert.True(player.GetSEMan().HaveStatusEffect(curse));
            Assert.Equal(elder.GetZDO().m_uid, player.m_nview.GetZDO().GetZDOID("VE_ElderCurseBoss"));
            player.GetSEMan().RemoveStatusEffect(curse);
            Curse(1);
            Assert.False(player.GetSEMan().HaveStatusEffect(curse));
        }

        [Fact]
        public void ProtectiveObjectsShieldTheBossAndAFailedPlacementLeavesItOpen()
        {
            Character boss = Spawn("VE_UberBonemass").GetComponent<Character>();
            StandInWorld.Frames();
            float health = boss.GetHealth();
            Hit(boss, new HitData(100f));
            Assert.Equal(health, boss.GetHealth());

            string log = Logged(() => StandInWorld.Frames(60));
            Assert.Contains("Protective object placement failed: No reachable floor for every protective object around Uber Bonemass.", log);
            Hit(boss, new HitData(100f));
            Assert.Equal(health - 100f, boss.GetHealth());
        }

        [Fact]
        public void UberFaderSummonsAtItsHealthBracketsAndItsMinionsDieWithIt()
        {
            Character fader = Spawn("VE_UberFader").GetComponent<Character>();
            StandInWorld.Frames();
            fader.SetHealth(fader.GetMaxHealth() * 0.5f);
            StandInWorld.Frames();
            Character[] minions = Character.GetAllCharacters().Where(c => c.m_nview.GetZDO().GetZDOID("VE_UberBossOwner") == fader.GetZDOID()).ToArray();
            Assert.Equal(new[] { "VE_Fader_Charred", "VE_Fader_Charred", "VE_Fader_Charred", "VE_Fader_CharredArcher" }, minions.Select(m => Utils.GetPrefabName(m.gameObject)));

            fader.SetHealth(0f);
            StandInWorld.Frames(2);
            Assert.All(minions, minion => Assert.True(minion == null));
        }

        [Fact]
        public void ModersFirePhaseTurnsItsFrostProjectilesToFire()
        {
            Character moder = Spawn("VE_UberModer").GetComponent<Character>();
            StandInWorld.Frames();
            moder.SetHealth(moder.GetMaxHealth() * 0.25f);
            StandInWorld.Frames(30);
            Assert.True(moder.m_nview.GetZDO().GetBool("VE_ModerFire"));
            Assert.Equal(HitData.DamageModifier.Immune, moder.m_damageModifiers.m_fire);

            var projectile = new GameObject("shot").AddComponent<Projectile>();
            projectile.Setup(moder, Vector3.forward, -1f, new HitData { m_damage = { m_frost = 40f } }, null, null);
            Assert.Equal(40f, projectile.m_damage.m_fire);
            Assert.Equal(0f, projectile.m_damage.m_frost);
            Assert.Equal("VE_Moder_GroundFire", projectile.m_spawnOnHit.name);
        }

        [Fact]
        public void UberCreaturesArmThemselvesWithTheirFamilysOwnWeapons()
        {
            Humanoid heldyr = Spawn("VE_Eikthyr_Heldyr").GetComponent<Humanoid>();
            StandInWorld.Frames();
            ItemDrop.ItemData antler = heldyr.GetInventory().GetAllItems().Single();
            Assert.Equal("VE_Heldyr_Antler", antler.m_dropPrefab.name);
            Assert.NotSame(antler.m_dropPrefab.GetComponent<ItemDrop>().m_itemData.m_shared, antler.m_shared);
        }
    }
}
