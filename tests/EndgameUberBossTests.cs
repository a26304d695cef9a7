using System;
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;
using ValheimEndgame;
using Xunit;
using Object = UnityEngine.Object;

namespace Tests
{
    /// <summary>Each Uber boss fought in its arena, from a tier-15 tablet with the boss's offering, to its kill on the leaderboard.</summary>
    public class EndgameUberBossTests : Started
    {
        /// <summary>
        /// Starts a tier-15 run as a player does, with the boss's offering in the altar panel's offering slot, skips
        /// each stage room's waves with ve_nextroom and walks on to the arena. There the boss must stand at the arena's
        /// boss point; fight runs the boss's own check, then every guardian and creature is struck down until the exit
        /// opens, and the kill must count on the world's leaderboard.
        /// </summary>
        private static void Fight(string offering, long world, Action<Character> fight, string arena = "uber_arena")
        {
            StandInWorld.Start(world);
            EndgameEncounterTests.Enter(EndgameEncounterTests.Offer("ve_givetablet 15 Ashlands", offering));
            Player player = Player.m_localPlayer;
            for (int room = 0; room < 3; room++)
            {
                Run("ve_nextroom");
                EndgameEncounterTests.ClearRoom();
                EndgameEncounterTests.Use(EndgameEncounterTests.Portal("Enter next room"));
            }
            EndgameEncounterTests.FeedWell(player);
            StandInWorld.Frames(50);
            Character boss = Character.GetAllCharacters().Single(c => c.name.StartsWith("VE_Uber"));
            Assert.Equal(0f, Utils.DistanceXZ(Room(arena).BossSpawn.position, boss.transform.position), 3);

            fight(boss);
            foreach (Destructible guardian in Object.FindObjectsOfType<Destructible>()) guardian.Damage(new HitData { m_damage = { m_chop = 1e7f } });
            EndgameEncounterTests.ClearRoom();
            string kills = File.ReadAllText(Path.Combine(Paths.BepInExRootPath, "data", "ValheimEndgame", $"leaderboard-{world}.yaml"));
            Assert.Contains("UberKills:\n    " + Utils.GetPrefabName(boss.gameObject) + ": 1\n", kills);
        }

        private static EndgameRoom Room(string id) => Object.FindObjectsOfType<EndgameRoom>().Single(room => room.RoomId == id);
        private static EndgameRoom Arena => Room("uber_arena");

        private static void Hurt(Character character, float fraction) => EndgameEncounterTests.Hit(character, character.GetMaxHealth() * fraction);

        /// <summary>The boss attacks with its weapon of that name, as its AI does.</summary>
        internal static void Attack(Character boss, string weapon)
        {
            var humanoid = (Humanoid)boss;
            humanoid.EquipItem(humanoid.GetInventory().GetAllItems().Single(item => item.m_dropPrefab.name == weapon));
            humanoid.StartAttack(null, false);
        }

        private static GameObject[] Spawned(string prefab) =>
            Object.FindObjectsOfType<ZNetView>().Select(view => view.gameObject).Where(o => o.name == prefab + "(Clone)").ToArray();

        [Fact]
        public void UberEikthyrSummonsHeldyrAtItsGroveMarkersAndCallsAStormCloudOverThePlayer()
        {
            Fight("boss_eikthyr", 9301, eikthyr =>
            {
                Hurt(eikthyr, 0.55f);
                StandInWorld.Frames(400);
                EndgameRoom grove = Room("uber_eikthyr_grove");
                Assert.Equal(grove.HeldyrSpawns.Select(m => (m.position.x, m.position.z)), Spawned("VE_Eikthyr_Heldyr").Select(s => (s.transform.position.x, s.transform.position.z)));
                Player player = Player.m_localPlayer;
                Vector3 cloud = Spawned("VE_Eikthyr_StormCloud").Single().transform.position;
                Assert.Equal((player.transform.position.x, player.transform.position.z), (cloud.x, cloud.z));
                Assert.True(player.GetHealth() < player.GetMaxHealth());

                // The vortex's first pulse pulls a player 10 m off toward the boss, down to its 6 m minimum.
                player.transform.position = eikthyr.transform.position - Vector3.right * 10f;
                Attack(eikthyr, "VE_Eikthyr_Vortex");
                StandInWorld.Frames(200);
                Assert.Equal(6f, Utils.DistanceXZ(eikthyr.transform.position, player.transform.position), 3);
            }, "uber_eikthyr_grove");
        }

        [Fact]
        public void UberElderIsShieldedByItsNestsOnTheArenasPilePoints()
        {
            Fight("boss_elder", 9302, elder =>
            {
                StandInWorld.Frames(100);
                Assert.Equal(Arena.PileSpawns.Select(p => (p.position.x, p.position.z)), Spawned("VE_Elder_ProtectiveNest").Select(n => (n.transform.position.x, n.transform.position.z)));
                // The shield shows on the Elder and each nest links to it.
                Assert.True(elder.transform.Find("vfx_GoblinShield").gameObject.activeSelf && Spawned("VE_Elder_ProtectiveNest").All(n => n.transform.Find("vfx_ExtensionConnection") != null));
                Hurt(elder, 0.5f);
                Assert.Equal(elder.GetMaxHealth(), elder.GetHealth());

                // A player who comes close sends it off with a teleport, the ghost's death effect where it left and where it lands.
                Vector3 from = elder.transform.position;
                Player.m_localPlayer.transform.position = from + Vector3.right * 4f;
                StandInWorld.Frames(300);
                Assert.Equal(new[] { from, elder.transform.position }, Object.FindObjectsOfType<Transform>().Where(t => t.name == "vfx_ghost_death(Clone)").Select(t => t.position));
            });
        }

        [Fact]
        public void UberBonemassRaisesARockWaveTowardThePlayer()
        {
            Fight("boss_bonemass", 9303, bonemass =>
            {
                StandInWorld.Frames(400);
                Assert.NotEmpty(Spawned("VE_Uber_RisingRock"));
                Player player = Player.m_localPlayer;
                Assert.True(player.GetHealth() < player.GetMaxHealth());
            });
        }

        [Fact]
        public void UberModerSummonsFlyingWyvernsAtHalfHealth()
        {
            Fight("boss_moder", 9304, moder =>
            {
                Hurt(moder, 0.55f);
                StandInWorld.Frames(400);
                Assert.Equal(2, Spawned("VE_Moder_Wyvern").Count(w => w.transform.position.y > moder.transform.position.y + 8f));

                // Below 30% health its fire phase makes it immune to fire, and to fire only.
                Hurt(moder, 0.2f);
                StandInWorld.Frames(30);
                float health = moder.GetHealth();
                moder.Damage(new HitData { m_damage = { m_fire = 1000f } });
                Assert.Equal(health, moder.GetHealth());
                moder.Damage(new HitData { m_damage = { m_frost = 1000f } });
                Assert.Equal(health - 1000f, moder.GetHealth());
            });
        }

        [Fact]
        public void UberYagluthEruptsUnderThePlayer()
        {
            Fight("boss_yagluth", 9305, yagluth =>
            {
                StandInWorld.Frames(400);
                Player player = Player.m_localPlayer;
                Assert.Equal(player.transform.position, Spawned("VE_fx_LightningStrike").Single().transform.position);
                Assert.Equal(player.GetMaxHealth() - 800f, player.GetHealth());

                // While its beam plays, it turns toward the player, from facing away to facing them.
                player.transform.position = yagluth.transform.position + Vector3.right * 10f;
                yagluth.transform.rotation = Quaternion.LookRotation(-Vector3.right);
                Attack(yagluth, "VE_Yagluth_BeamSweep");
                StandInWorld.Frames(200);
                Assert.Equal(0f, Vector3.Angle(Vector3.right, yagluth.transform.forward), 1);
            });
        }

        [Fact]
        public void UberQueenHatchesVampiricTicksAtItsHealthBracketsAndUnderminesWhereItBurrows()
        {
            Fight("boss_queen", 9306, queen =>
            {
                Hurt(queen, 0.55f);
                StandInWorld.Frames(60);
                Assert.Equal(8, Spawned("VE_VampiricTick").Length);
                // Below its undermine health the queen burrows with its teleport: the hive nest and the undermine stay where it went down.
                var teleport = new ItemDrop.ItemData { m_dropPrefab = new GameObject("SeekerQueen_Teleport") };
                teleport.m_shared.m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon;
                teleport.m_shared.m_attack.m_attackProjectile = new GameObject("burrow", typeof(Burrow));
                Humanoid humanoid = (Humanoid)queen;
                Vector3 from = queen.transform.position;
                humanoid.GetInventory().AddItem(teleport);
                Attack(queen, "SeekerQueen_Teleport");
                humanoid.OnAttackTrigger();
                GameObject undermine = Spawned("VE_Undermine").Single(), nest = Spawned("VE_HiveNest").Single();
                Assert.All(new[] { undermine, nest }, o => Assert.Equal((from.x, from.z), (o.transform.position.x, o.transform.position.z)));
                Assert.Same(queen, undermine.GetComponent<Projectile>().m_owner);
                // The nest's first larva comes 3 s after the burrow, and breaking the nest kills its brood.
                StandInWorld.Frames(140);
                Assert.Empty(Spawned("VE_Legion_Larva"));
                StandInWorld.Frames(20);
                GameObject larva = Spawned("VE_Legion_Larva").Single();
                nest.GetComponent<Destructible>().Damage(new HitData { m_damage = { m_pickaxe = 1e4f } });
                StandInWorld.Frames(2);
                Assert.True(larva == null);
                // Six seekers of hers raise the Legion shield at her size, and it shows again after her behaviours were paused.
                for (int i = 0; i < 6; i++)
                    Object.Instantiate(ZNetScene.instance.GetPrefab("VE_Legion_Seeker"), from + Vector3.right * 5f, Quaternion.identity).GetComponent<ZNetView>().GetZDO().Set("VE_UberBossOwner", queen.GetZDOID());
                StandInWorld.Frames(60);
                Assert.Equal(Vector3.one * 2f, queen.transform.Find("vfx_GoblinShield").localScale);
                MonoBehaviour behaviour = queen.GetComponents<MonoBehaviour>().Single(b => b.GetType().Name == "UberQueen");
                behaviour.enabled = false;
                StandInWorld.Frames();
                behaviour.enabled = true;
                StandInWorld.Frames();
                Assert.True(queen.transform.Find("vfx_GoblinShield").gameObject.activeSelf);
            });
        }

        [Fact]
        public void UberFaderSummonsAtItsHealthBracketsAndItsMinionsDieWithIt()
        {
            Fight("boss_fader", 9307, fader =>
            {
                StandInWorld.Frames(100);
                foreach (GameObject cross in Spawned("VE_Fader_ProtectiveCross")) cross.GetComponent<Destructible>().Damage(new HitData { m_damage = { m_pickaxe = 1e4f } });
                Hurt(fader, 0.4f);
                StandInWorld.Frames();
                GameObject[] minions = Spawned("VE_Fader_Charred").Concat(Spawned("VE_Fader_CharredArcher")).ToArray();
                Assert.Equal(4, minions.Length);
                Hurt(fader, 1f);
                StandInWorld.Frames(2);
                Assert.All(minions, minion => Assert.True(minion == null));
            });
        }

        /// <summary>The teleport's trigger in the game carries the queen off; here it carries it 8 m.</summary>
        private sealed class Burrow : MonoBehaviour, IProjectile
        {
            public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo) =>
                owner.transform.position += Vector3.back * 8f;
            public string GetTooltipString(int itemQuality) => "";
        }
    }
}
