/*
 * Each test places an encounter tablet through the EndgameEncounterTests helpers and enters its
 * encounter, sometimes with rare magic effects on the tablet. It then moves the player or a
 * creature and advances the world with StandInWorld.Frames. Finally it asserts what the room did:
 * hazard positions, health changes, teleports, flags and status effects. Room and Hazard search
 * the live scene each time they are called, so they only work after Enter has built the room.
 */
using System.Linq;
using EpicLoot;
using HarmonyLib;
using StarLevelSystem.modules;
using UnityEngine;
using ValheimEndgame;
using Xunit;
using Object = UnityEngine.Object;

namespace Tests
{
    /// <summary>What a started encounter brings into its room: tablet hazards, totems and creature modifiers, the grove's deer, map, music and water, arcane gates, the room catcher, traps and ballistae.</summary>
    public class EndgameRoomFeatureTests : Started
    {
        /// <summary>
        /// First is used, so this throws if no EndgameRoom with that RoomId exists yet.
        /// </summary>
        private static Transform Room(string id) => Object.FindObjectsOfType<EndgameRoom>().First(room => room.RoomId == id).transform;

        /// <summary>
        /// Single throws on zero matches and on two or more, so it only suits a kind of hazard the
        /// tablet spawns once; kind "trap" matches prefab "VE_Hazard_trap".
        /// </summary>
        private static GameObject Hazard(string kind) => Object.FindObjectsOfType<ZNetView>().Select(view => view.gameObject).Single(o => Utils.GetPrefabName(o) == "VE_Hazard_" + kind);

        [Fact]
        public void ATabletsHazardsAndTotemsStandAtItsRoomsHazardPositionsAndItsCreaturesCarryItsLevelsAndModifiers()
        {
            var magic = new MagicItem { Rarity = ItemRarity.Rare };
            // The last effect's result is checked at the end of the test: every creature at level
            // 4 or 5 with the "Big" modifier.
            magic.Effects.AddRange(new[] { new MagicItemEffect("VE_BearTraps", 1f), new MagicItemEffect("VE_HealthTotems", 1f), new MagicItemEffect("VE_SLS_0_426967", 1f) });
            EndgameEncounterTests.Enter(EndgameEncounterTests.PlaceTablet("ve_givetablet 2 Ashlands", magic));
            Transform room = Room("ashlands_gate");
            GameObject trap = Hazard("trap"), totem = Hazard("health");
            // A hazard stands 0.9 m below its room's marker: the trap under Hazard1, the totem
            // under Hazard2, within 1 cm.
            Assert.True(Vector3.Distance(room.Find("Hazard1").position + Vector3.down * .9f, trap.transform.position) < .01f);
            Assert.True(Vector3.Distance(room.Find("Hazard2").position + Vector3.down * .9f, totem.transform.position) < .01f);
            Player player = Player.m_localPlayer;
            // One metre from the totem; after 150 frames the player's health must be lower than
            // before.
            player.transform.position = totem.transform.position + Vector3.right;
            float health = player.GetHealth();
            StandInWorld.Frames(150);
            Assert.True(player.GetHealth() < health);
            // 900 pickaxe damage destroys the totem; Unity's overloaded equality makes the
            // destroyed object compare equal to null on the assertion below.
            totem.GetComponent<Destructible>().Damage(new HitData { m_damage = { m_pickaxe = 900f } });
            StandInWorld.Frames(5);
            Assert.True(totem == null);
            // Health is read again only after the totem is gone, so the unchanged value over the
            // next 150 frames shows the effect stopped with it.
            health = player.GetHealth();
            StandInWorld.Frames(150);
            Assert.Equal(health, player.GetHealth());

            // The extra frames give the room time to spawn its creatures before they are
            // collected.
            StandInWorld.Frames(200);
            Character[] creatures = Character.GetAllCharacters().Where(c => !c.IsPlayer()).ToArray();
            Assert.NotEmpty(creatures);
            Assert.All(creatures, c => Assert.True(c.GetLevel() is 4 or 5 && APIReciever.GetAllModifiersForCreature(c).ContainsKey("Big")));
        }

        [Fact]
        public void InsideItsRoomTheMapShowsTheMapRoomTheRoomMusicPlaysAndASwimmerPastTheWorldsEdgeLives()
        {
            EndgameEncounterTests.Enter(EndgameEncounterTests.PlaceTablet("ve_givetablet 1 Ashlands"));
            // While the player is inside, the minimap is centred on the test map room's site.
            Assert.Equal(EndgameRunTests.MapRoomSite, Minimap.instance.m_mapCenter);
            Assert.Equal("Ashland - Fortress", MusicMan.instance.m_currentMusic.m_clips[0].name);
            Transform gate = Room("ashlands_gate");
            // The water shader's edge must reach past twice the gate's flat distance from the
            // world origin; a gate 100 m out needs an edge above 200.
            Assert.True(gate.Find("Water").GetComponent<WaterVolume>().m_waterSurface.material.GetFloat("_WaterEdge") > 2f * Utils.DistanceXZ(Vector3.zero, gate.position));
            // With continuous music off, the room's track stops once its clip has played out (the blank clip has no length).
            Settings.ContinousMusic = false;
            // The finally block puts continuous music back on even when the assertion fails, so
            // later tests are unaffected.
            try
            {
                StandInWorld.Frames(2);
                Assert.Null(MusicMan.instance.m_currentMusic);
            }
            finally { Settings.ContinousMusic = true; }

            Player player = Player.m_localPlayer;
            // The player is dropped at the room's water; 50 frames later it must be swimming and
            // still alive.
            player.transform.position = Room("ashlands_gate").Find("Water").position;
            StandInWorld.Frames(50);
            Assert.True(player.IsSwimming());
            Assert.False(player.IsDead());
        }

        [Fact]
        public void TheGroveDeersHeadTurnsTowardAPlayerInItsRoom()
        {
            // The second run's grove room is built after the first run's was torn down, which destroyed that room's head rig.
            for (int run = 0; run < 2; run++)
            {
                // From the second pass on, the previous encounter is ended and 600 frames pass
                // before a new tablet is placed.
                if (run > 0) { Run("ve_endencounter"); StandInWorld.Frames(600); }
                EndgameEncounterTests.Enter(EndgameEncounterTests.PlaceTablet("ve_givetablet 1 Ashlands uber_eikthyr_grove"));
                Transform room = Room("uber_eikthyr_grove");
                // The player stands 12 m along x from the room's origin.
                Player.m_localPlayer.transform.position = room.position + new Vector3(12f, 0f, 0f);
                StandInWorld.Frames(200);
                // DeltaAngle brings the head's local yaw into the -180..180 range, so -6 degrees
                // is compared rather than 354, to two decimal places.
                Assert.Equal(-6f, Mathf.DeltaAngle(0f, room.Find("Blueprint/Interior/VE_EikthyrGroveDeer/Grove Deer Head").localRotation.eulerAngles.y), 2);
            }
        }

        [Fact]
        public void WalkingIntoAnArcaneGateTakesThePlayerToItsPartnerWhichSendsThemBackOnlyOnceTheyHaveLeftIt()
        {
            EndgameEncounterTests.Enter(EndgameEncounterTests.PlaceTablet("ve_givetablet 1 Ashlands"));
            Transform gates = Room("ashlands_gate").Find("ArcanePortals");
            Vector3 a = gates.Find("Gate_A").position, b = gates.Find("Gate_B").position;
            Player player = Player.m_localPlayer;
            player.transform.position = a;
            StandInWorld.Frames(150);
            // After 150 frames on Gate_A the player must stand exactly on Gate_B.
            Assert.Equal(b, player.transform.position);
            // Stepping 3 m off Gate_B and then back onto it is what sends the player back to
            // Gate_A.
            player.transform.position = b + Vector3.right * 3f;
            StandInWorld.Frames(5);
            player.transform.position = b;
            StandInWorld.Frames(5);
            Assert.Equal(a, player.transform.position);
        }

        [Fact]
        public void ACreaturePushedOutOfItsRoomIsPutBackOnTheFloorAtOneOfItsSpawns()
        {
            EndgameEncounterTests.Enter(EndgameEncounterTests.PlaceTablet("ve_givetablet 1 Ashlands"));
            StandInWorld.Frames(300);
            Transform room = Room("ashlands_gate");
            Character creature = Character.GetAllCharacters().First(c => !c.IsPlayer());
            // The creature is moved 24 m along x and 1 m up from the room's origin.
            creature.transform.position = room.position + new Vector3(24f, 1f, 0f);
            // The run's own once-a-second check for escaped creatures would come later than this frame.
            StandInWorld.Frames(1);
            // The creature must land 0.8 m below either Spawn1 or Spawn2, within 1 cm.
            Assert.Contains(new[] { "Spawn1", "Spawn2" }, spawn => Vector3.Distance(room.Find(spawn).position + Vector3.down * .8f, creature.transform.position) < .01f);
        }

        [Fact]
        public void AnArmedTrapIsSetOffByAParticipantWhoWalksOntoItAndNotByACreature()
        {
            var magic = new MagicItem { Rarity = ItemRarity.Rare };
            magic.Effects.Add(new MagicItemEffect("VE_BearTraps", 1f));
            EndgameEncounterTests.Enter(EndgameEncounterTests.PlaceTablet("ve_givetablet 2 Ashlands", magic));
            StandInWorld.Frames(300);
            Trap trap = Object.FindObjectsOfType<Trap>().First();
            // Reads the Trap's private m_triggered field by reflection each time it is called.
            bool SetOff() => (bool)AccessTools.Field(typeof(Trap), "m_triggered").GetValue(trap);
            // The creature goes onto the trap first and must not set it off; only then does the
            // player step on.
            Character.GetAllCharacters().First(c => !c.IsPlayer()).transform.position = trap.transform.position;
            StandInWorld.Frames(5);
            Assert.False(SetOff());
            Player.m_localPlayer.transform.position = trap.transform.position;
            StandInWorld.Frames(5);
            Assert.True(SetOff());
        }

        [Fact]
        public void AShamanShieldKeepsItsTimeLeftWhenItsCreatureComesBackToItsOwner()
        {
            var magic = new MagicItem { Rarity = ItemRarity.Rare };
            magic.Effects.Add(new MagicItemEffect("VE_ShamanShields", 1f));
            EndgameEncounterTests.Enter(EndgameEncounterTests.PlaceTablet("ve_givetablet 2 Ashlands", magic));
            StandInWorld.Frames(300);
            Character creature = Character.GetAllCharacters().First(c => !c.IsPlayer());
            // Status effects are looked up by the stable hash of their name.
            int shield = "GoblinShaman_shield".GetStableHashCode();
            // Six of the shield's ten seconds on, the creature passes to a peer and back.
            while (creature.GetSEMan().GetStatusEffect(shield).m_time < 6f) StandInWorld.Frames();
            ZDO zdo = creature.GetComponent<ZNetView>().GetZDO();
            // Ownership passes to peer 7 for one frame and then back to this session; afterwards
            // the shield must still be present and VE_ShieldBroken must stay false.
            zdo.SetOwner(7L);
            StandInWorld.Frames();
            zdo.SetOwner(ZDOMan.GetSessionID());
            StandInWorld.Frames(2);
            Assert.True(creature.GetSEMan().HaveStatusEffect(shield));
            Assert.False(zdo.GetBool("VE_ShieldBroken"));
        }

        [Fact]
        public void ABallistasShotsAreTaggedForItsRunAndHitItsParticipantsButNotItsCreatures()
        {
            var magic = new MagicItem { Rarity = ItemRarity.Rare };
            magic.Effects.Add(new MagicItemEffect("VE_Ballistae", 1f));
            EndgameEncounterTests.Enter(EndgameEncounterTests.PlaceTablet("ve_givetablet 2 Ashlands", magic));
            Turret ballista = Object.FindObjectsOfType<Turret>().First();
            // The turret shoots as the game's turret does when it fires.
            Projectile Shoot()
            {
                AccessTools.Method(typeof(Turret), "ShootProjectile").Invoke(ballista, null);
                // Invokes the turret's private ShootProjectile and takes the Projectile from its
                // private m_lastProjectile.
                return ((GameObject)AccessTools.Field(typeof(Turret), "m_lastProjectile").GetValue(ballista)).GetComponent<Projectile>();
            }
            Player player = Player.m_localPlayer;
            Projectile shot = Shoot();
            // The shot's ZDO carries the slot tag "ballista-shot" under VE_HazardSlot.
            Assert.Equal("ballista-shot", shot.m_nview.GetZDO().GetString("VE_HazardSlot"));
            // OnHit is called directly with the player's collider, and m_didHit records whether
            // the hit counted.
            shot.OnHit(player.GetCollider(), player.transform.position, false, Vector3.up);
            Assert.True(shot.m_didHit);
            // The 300 frames let creatures spawn; a second shot at one of them must not count as a
            // hit.
            StandInWorld.Frames(300);
            Character creature = Character.GetAllCharacters().First(c => !c.IsPlayer());
            shot = Shoot();
            shot.OnHit(creature.GetCollider(), creature.transform.position, false, Vector3.up);
            Assert.False(shot.m_didHit);
        }

        [Fact]
        public void AnOrbTotemsFireballHitsAParticipantOnItsOrbit()
        {
            var magic = new MagicItem { Rarity = ItemRarity.Rare };
            magic.Effects.Add(new MagicItemEffect("VE_FireballTotems", 1f));
            EndgameEncounterTests.Enter(EndgameEncounterTests.PlaceTablet("ve_givetablet 2 Ashlands", magic));
            GameObject totem = Hazard("fireball");
            Player player = Player.m_localPlayer;
            // On the orbit: its four fireballs circle the totem 5 m out, 1 m up.
            player.transform.position = totem.transform.position + Vector3.right * 5f;
            // FeedWell is called before the 150-frame wait, and afterwards the player's health
            // must be below 5000.
            EndgameEncounterTests.FeedWell(player);
            StandInWorld.Frames(150);
            Assert.True(player.GetHealth() < 5000f);
        }
    }
}
