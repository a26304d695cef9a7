/*
 * Runs offering events inside a real encounter and checks what each one places and does, through
 * the game's own objects. Most tests use the EndgameEncounterTests helpers to offer on the altar
 * and enter the first room, find event objects with Placed and move on with NextStage. Time passes
 * only through StandInWorld.Frames, so the frame counts decide how much of each countdown or buff
 * has run. Placed orders objects by squared distance to the player, so the room the player stands
 * in comes first.
 */
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using EpicLoot;
using TMPro;
using UnityEngine;
using ValheimEndgame;
using Xunit;
using Object = UnityEngine.Object;

namespace Tests
{
    /// <summary>Offering events placed with the tablet, each inside a room of an encounter started as a player starts it.</summary>
    public class EndgameOfferingEventTests : Started
    {
        /// <summary>The placed objects of a prefab, nearest to the player first.</summary>
        private static GameObject[] Placed(string prefab) => Object.FindObjectsOfType<ZNetView>().Select(view => view.gameObject)
            .Where(placed => Utils.GetPrefabName(placed) == prefab)
            .OrderBy(placed => (placed.transform.position - Player.m_localPlayer.transform.position).sqrMagnitude).ToArray();

        /// <summary>Clears the room by console and walks through its exit to the next stage.</summary>
        private static void NextStage()
        {
            // The frames give the cleared room time to open its exit; First throws if no "Enter
            // next room" portal is found yet.
            Run("ve_nextroom");
            StandInWorld.Frames(100);
            Vector3 at = Player.m_localPlayer.transform.position;
            // Ordering by squared distance to the position taken before the search picks the exit
            // closest to the player.
            EndgameEncounterTests.Use(Object.FindObjectsOfType<RoomPortal>().Where(portal => portal.GetHoverName() == "Enter next room")
                .OrderBy(portal => (portal.transform.position - at).sqrMagnitude).First());
        }

        [Fact]
        public void AShrineGrantsItsBuffOncePerPlayerInsideTheRoomForItsDuration()
        {
            // Offer runs the console line and places the buff_shrine offering on the altar; Enter
            // takes the player into the encounter that starts.
            EndgameEncounterTests.Enter(EndgameEncounterTests.Offer("ve_givetablet 1 Ashlands", "buff_shrine"));
            GameObject shrine = Placed("ve_event_buff_shrine").Single();
            var hover = shrine.GetComponent<Hoverable>();
            // The shrine kind is read from its hover name: the health shrine must give
            // regeneration ×1.25 and no speed change, any other kind regeneration ×1 and speed
            // +0.1.
            bool healthShrine = hover.GetHoverName() == "Shrine of Health Regeneration";
            Assert.EndsWith(" for 120 seconds\n[<color=yellow><b>$KEY_Use</b></color>] Receive the buff (once per player)", hover.GetHoverText());

            Player player = Player.m_localPlayer;
            // Standing on the shrine puts the player inside its room, where the buff is granted.
            player.transform.position = shrine.transform.position;
            Assert.True(shrine.GetComponent<Interactable>().Interact(player, false, false));
            StandInWorld.Frames(50);
            // Single also proves that exactly one VE_Shrine_ effect is on the player.
            var buff = (SE_Stats)player.GetSEMan().GetStatusEffects().Single(effect => effect.name.StartsWith("VE_Shrine_"));
            Assert.Equal((120f, healthShrine ? 1.25f : 1f, healthShrine ? 0f : 0.1f), (buff.m_ttl, buff.m_healthRegenMultiplier, buff.m_speedModifier));
            // A second use grants nothing: the running buff keeps its clock.
            shrine.GetComponent<Interactable>().Interact(player, false, false);
            StandInWorld.Frames();
            // Assert.Same checks identity, so a fresh effect instance with a reset 120 second
            // timer would fail here.
            Assert.Same(buff, player.GetSEMan().GetStatusEffect(buff.NameHash()));

            // The world origin is outside the room; one frame later the buff is gone, well before
            // its 120 seconds.
            player.transform.position = Vector3.zero;
            StandInWorld.Frames();
            Assert.DoesNotContain(buff, player.GetSEMan().GetStatusEffects());
        }

        [Fact]
        public void AFallenWarriorDuelsInTheFirstStageAndItsDefeatRewardsASetRunestone()
        {
            // The seed fixes the world, and with it the ledger file quests-9401.yaml read below.
            StandInWorld.Start(9401);
            EndgameEncounterTests.Enter(EndgameEncounterTests.Offer("ve_givetablet 1 Ashlands", "fallen_warrior"));
            var warrior = Placed("FallenWarrior").Single().GetComponent<Character>();
            Assert.Equal(Character.Faction.Boss, warrior.m_faction);
            // 1e7 damage kills the warrior in one hit, which counts as its defeat.
            EndgameEncounterTests.Hit(warrior, 1e7f);
            StandInWorld.Frames(10);

            // Three more stages pass and none holds a warrior, so the duel happens only in the
            // first stage.
            for (int stage = 0; stage < 3; stage++)
            {
                NextStage();
                Assert.Empty(Placed("FallenWarrior"));
            }
            // This fourth clear ends the tier, so no portal is used after it.
            Run("ve_nextroom");
            StandInWorld.Frames(100);
            Assert.Equal("Tier 1 complete.", MessageHud.instance.m_messages.Last());
            string ledger = File.ReadAllText(Path.Combine(Paths.BepInExRootPath, "data", "ValheimEndgame", "quests-9401.yaml"));
            // The ledger's single "items: " line holds the rewards as a base64 ZPackage, which the
            // ZPackage string constructor turns back into bytes for Inventory.Load.
            string items = ledger.Split('\n').Single(line => line.TrimStart().StartsWith("items: ")).Split(": ")[1];
            var rewards = new Inventory("Rewards", null, 8, 4);
            rewards.Load(new ZPackage(items));
            // The reward must hold an item whose custom data value ends with "|StandInSet3".
            Assert.Contains(rewards.GetAllItems(), item => item.m_customData.Values.Any(magic => magic.EndsWith("|StandInSet3")));
        }

        [Fact]
        public void AFrozenHordeStartsAtItsMonolithAndPaysShardsForEachReleasedEnemyKilled()
        {
            EndgameEncounterTests.Enter(EndgameEncounterTests.Offer("ve_givetablet 1 Ashlands", "frozen_horde"));
            // The rewards HUD is active from the encounter's start and counts Frost Shards from 0.
            Transform hud = Hud.instance.transform.Find("hudroot/FrozenHordeRewards");
            TMP_Text shards = hud.Find("Currency").GetComponent<TMP_Text>();
            Assert.True(hud.gameObject.activeSelf);
            Assert.Equal("0 Frost Shards", shards.text);

            GameObject monolith = Placed("ve_event_horde_monolith").Single();
            Player player = Player.m_localPlayer;
            player.transform.position = monolith.transform.position;
            Assert.True(monolith.GetComponent<Interactable>().Interact(player, false, false));
            // Its start sound plays on the game's SFX mixer group; the frost filter is on the camera while the countdown runs.
            StandInWorld.Frames(2);
            // The local helper matches spawned sources by their "(Clone)" name; Single fails if
            // the sound is missing or has played twice.
            AudioSource Sound(string name) => Object.FindObjectsOfType<AudioSource>().Single(source => source.name == name + "(Clone)");
            Assert.Equal(("SFX", true), (Sound("sfx_ve_horde_start").outputAudioMixerGroup.name, Sound("sfx_ve_horde_start").isPlaying));
            // After 60 frames in all the countdown is still running, so the overlay is enabled and
            // the horde is frozen.
            StandInWorld.Frames(58);
            Assert.True(GameCamera.instance.GetComponents<Behaviour>().Single(filter => filter.GetType().Name == "FrozenHordeOverlay").enabled);
            // Horde members are marked by a non-empty VE_HordeKey string on their ZDO; there must
            // be six, each with its own ice shell.
            Character[] members = Character.GetAllCharacters().Where(c => c.m_nview.GetZDO().GetString("VE_HordeKey", "").Length > 0).ToArray();
            GameObject[] shells = Placed("ve_event_horde_ice");
            Assert.Equal((6, 6), (members.Length, shells.Length));
            Assert.NotNull(player.GetSEMan().GetStatusEffect("VE_HordeStatus_frozen_horde_0".GetStableHashCode()));
            // While frozen, a 10 damage hit leaves the member's health unchanged.
            float health = members[0].GetHealth();
            EndgameEncounterTests.Hit(members[0], 10f);
            Assert.Equal(health, members[0].GetHealth());

            // Breaking one shell chooses its enemy; the others stay frozen and go when the countdown ends.
            int index = shells[0].GetComponent<ZNetView>().GetZDO().GetInt("VE_HordeIndex");
            // The shell's VE_HordeIndex, read before the hit, names the enemy it releases.
            EndgameEncounterTests.Hit(shells[0].transform, 1e4f);
            StandInWorld.Frames(15);
            // The shell's ice shatters with its sound, in a frost cloud.
            Assert.Equal("SFX", Sound("sfx_ve_horde_icebreak").outputAudioMixerGroup.name);
            Assert.All(new[] { "vfx_frozengd_destroyed(Clone)", "fx_frostcloud(Clone)" }, effect => Assert.NotNull(GameObject.Find(effect)));
            // 2 + 58 + 15 + 2985 = 3060 frames after the interaction the countdown has ended;
            // destroyed members compare equal to null, so the released one is the only survivor.
            StandInWorld.Frames(2985);
            Character chosen = members.Single(m => m != null);
            Assert.Equal(index, chosen.m_nview.GetZDO().GetInt("VE_HordeIndex"));
            EndgameEncounterTests.Hit(chosen, 1e7f);
            StandInWorld.Frames(20);
            // One released enemy killed pays 10 Frost Shards.
            Assert.Equal("10 Frost Shards", shards.text);
        }

        [Fact]
        public void AnUberBossOfferingEndsTheRunInItsArenaWithTheOtherOfferingsEventsOnEveryStagesFloor()
        {
            // A tier 15 tablet, the tier an Uber boss offering needs.
            Run("ve_givetablet 15 Ashlands");
            // Enchanted rare with Epic Loot, the tablet holds two offerings.
            Player.m_localPlayer.GetInventory().GetAllItems().Last().SaveMagicItem(new MagicItem { Rarity = ItemRarity.Rare });
            // The tablet is given above, so placing it runs no line.
            EndgameEncounterTests.Enter(EndgameEncounterTests.Offer("", "boss_eikthyr", "buff_shrine"));
            Assert.Contains("Tier 15. Ten waves, ending with Uber Eikthyr.", MessageHud.instance.m_messages);
            // Stages 0 to 3 are checked, with NextStage after the first three only, so the loop
            // ends standing in the fourth stage.
            for (int stage = 0; ; stage++)
            {
                StandInWorld.Frames(60);
                // No room has event markers, so each stage's shrine stands on a position generated on its floor.
                Vector3 shrine = Placed("ve_event_buff_shrine").First().transform.position;
                // A ray from one unit above the shrine must hit ground within two units, the same
                // collider named "Floor" that the player stands on.
                Assert.True(Physics.Raycast(shrine + Vector3.up, Vector3.down, out RaycastHit floor, 2f));
                Assert.True(Physics.Raycast(Player.m_localPlayer.transform.position + Vector3.up, Vector3.down, out RaycastHit under, 2f));
                Assert.Equal(("Floor", under.collider), (floor.collider.name, floor.collider));
                if (stage == 3) break;
                NextStage();
            }
            // The last stage's room run is the Uber Eikthyr arena, and the boss is placed there.
            Assert.Contains("uber_eikthyr_grove", Object.FindObjectsOfType<RoomRun>().Select(run => run.RoomName));
            Assert.Single(Placed("VE_UberEikthyr"));
        }

        [Fact]
        public void TheAltarTakesOfferingsWithinTheTabletsTierAndSlots()
        {
            // Without Enter, only the altar's answers to the three offerings are checked.
            EndgameEncounterTests.Offer("ve_givetablet 1 Ashlands", "boss_eikthyr", "buff_shrine", "frozen_horde");
            // The boss offering is refused for tier 1, the shrine is placed, and the horde is
            // refused because the tablet's single slot is taken.
            Assert.Equal(new[] { "Uber Eikthyr Offering works on tiers 15–15.", "Offering placed.", "This tablet allows 1 offering." }, MessageHud.instance.m_messages.TakeLast(3));
            // Refused offerings stay in the inventory, in their original order.
            Assert.Equal(new[] { "ve_offering_boss_eikthyr", "ve_offering_frozen_horde" },
                Player.m_localPlayer.GetInventory().GetAllItems().Select(item => item.m_dropPrefab.name).Where(name => name.StartsWith("ve_offering_")));
        }
    }
}
