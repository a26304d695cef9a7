using System.Linq;
using EpicLoot;
using StarLevelSystem.modules;
using UnityEngine;
using ValheimEndgame;
using Xunit;
using Object = UnityEngine.Object;

namespace Tests
{
    /// <summary>What a started encounter brings into its room: tablet hazards, totems and creature modifiers, the grove's deer, map, music and water.</summary>
    public class EndgameRoomFeatureTests : Started
    {
        private static Transform Room(string id) => Object.FindObjectsOfType<EndgameRoom>().First(room => room.RoomId == id).transform;

        private static GameObject Hazard(string kind) => Object.FindObjectsOfType<ZNetView>().Select(view => view.gameObject).Single(o => Utils.GetPrefabName(o) == "VE_Hazard_" + kind);

        [Fact]
        public void ATabletsHazardsAndTotemsStandAtItsRoomsHazardPositionsAndItsCreaturesCarryItsLevelsAndModifiers()
        {
            var magic = new MagicItem { Rarity = ItemRarity.Rare };
            magic.Effects.AddRange(new[] { new MagicItemEffect("VE_BearTraps", 1f), new MagicItemEffect("VE_HealthTotems", 1f), new MagicItemEffect("VE_SLS_0_426967", 1f) });
            EndgameEncounterTests.Enter(EndgameEncounterTests.PlaceTablet("ve_givetablet 2 Ashlands", magic));
            Transform room = Room("ashlands_gate");
            GameObject trap = Hazard("trap"), totem = Hazard("health");
            Assert.True(Vector3.Distance(room.Find("Hazard1").position + Vector3.down * .9f, trap.transform.position) < .01f);
            Assert.True(Vector3.Distance(room.Find("Hazard2").position + Vector3.down * .9f, totem.transform.position) < .01f);
            Player player = Player.m_localPlayer;
            player.transform.position = totem.transform.position + Vector3.right;
            float health = player.GetHealth();
            StandInWorld.Frames(150);
            Assert.True(player.GetHealth() < health);
            totem.GetComponent<Destructible>().Damage(new HitData { m_damage = { m_pickaxe = 900f } });
            StandInWorld.Frames(5);
            Assert.True(totem == null);
            health = player.GetHealth();
            StandInWorld.Frames(150);
            Assert.Equal(health, player.GetHealth());

            StandInWorld.Frames(200);
            Character[] creatures = Character.GetAllCharacters().Where(c => !c.IsPlayer()).ToArray();
            Assert.NotEmpty(creatures);
            Assert.All(creatures, c => Assert.True(c.GetLevel() is 4 or 5 && APIReciever.GetAllModifiersForCreature(c).ContainsKey("Big")));
        }

        [Fact]
        public void InsideItsRoomTheMapShowsTheMapRoomTheRoomMusicPlaysAndASwimmerPastTheWorldsEdgeLives()
        {
            EndgameEncounterTests.Enter(EndgameEncounterTests.PlaceTablet("ve_givetablet 1 Ashlands"));
            Assert.Equal(EndgameRunTests.MapRoomSite, Minimap.instance.m_mapCenter);
            Assert.Equal("Ashland - Fortress", MusicMan.instance.m_currentMusic.m_clips[0].name);

            Player player = Player.m_localPlayer;
            player.transform.position = Room("ashlands_gate").Find("Water").position;
            StandInWorld.Frames(50);
            Assert.True(player.IsSwimming());
            Assert.False(player.IsDead());
        }

        [Fact]
        public void TheGroveDeersHeadTurnsTowardAPlayerInItsRoom()
        {
            EndgameEncounterTests.Enter(EndgameEncounterTests.PlaceTablet("ve_givetablet 1 Ashlands uber_eikthyr_grove"));
            Transform room = Room("uber_eikthyr_grove");
            Player.m_localPlayer.transform.position = room.position + new Vector3(12f, 0f, 0f);
            StandInWorld.Frames(200);
            Assert.Equal(-6f, Mathf.DeltaAngle(0f, room.Find("Blueprint/Interior/VE_EikthyrGroveDeer/Grove Deer Head").localRotation.eulerAngles.y), 2);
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
            // A well-fed player, who outlives a hit.
            player.m_health = 5000f;
            player.SetHealth(5000f);
            StandInWorld.Frames(150);
            Assert.True(player.GetHealth() < 5000f);
        }
    }
}
