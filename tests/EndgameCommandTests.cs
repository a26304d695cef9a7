/*
 * Types each Endgame console command into the game console through Run and compares the text it
 * returns. Some tests also check the resulting HUD messages, tab-completion options or inventory
 * contents. Each command is exercised with a valid line and with lines that should draw its usage
 * help.
 */
using System.Linq;
using Xunit;

namespace Tests
{
    /// <summary>Valheim Endgame's console commands, each typed into the game console.</summary>
    public class EndgameCommandTests : Started
    {
        [Fact]
        public void SetPlayerTierSetsProgressAndNamesTheTiersOnSale()
        {
            string output = Run("ve_setplayertier 3");

            // Tier 3 names the tablets of its own tier and of the next tier as on sale.
            Assert.Equal("Requested progress tier 3. The Dungeon Master would sell Tier 3 and Tier 4.", output);
            Assert.Contains("Progress tier set to 3.", MessageHud.instance.m_messages);
        }

        [Fact]
        public void SetPlayerTierAnswersABadLineWithItsHelp()
        {
            // A missing argument, an out-of-range tier and an extra argument each draw the usage
            // text.
            Assert.All(new[] { "ve_setplayertier", "ve_setplayertier 16", "ve_setplayertier 3 4" },
                line => Assert.StartsWith("ve_setplayertier <0-15>:", Run(line)));
        }

        [Fact]
        public void GiveTabletOffersTheLoadedThemesAndRefusesBadLines()
        {
            // Tab completion offers only the themes loaded, here a single one.
            Assert.Equal(new[] { "Ashlands" }, Terminal.commands["ve_givetablet"].GetTabOptions());

            Assert.Equal("Added Tier 3 Ashlands tablet with 7 attempts.", Run("ve_givetablet 3 Ashlands"));
            Assert.All(new[] { "ve_givetablet 3", "ve_givetablet 16 Ashlands" },
                line => Assert.StartsWith("ve_givetablet <1-15> <theme> [room id]:", Run(line)));
        }

        [Fact]
        public void GiveOfferingAddsTheStack()
        {
            Assert.Equal("Added 3 Uber Eikthyr Offering.", Run("ve_giveoffering boss_eikthyr 3"));

            var item = Player.m_localPlayer.GetInventory().GetAllItems().Single(i => i.m_dropPrefab.name == "ve_offering_boss_eikthyr");
            Assert.Equal(3, item.m_stack);
            // Items given by the command are flagged as cheated.
            Assert.True(item.m_cheated);
        }

        [Fact]
        public void GiveOfferingRefusesABadCountAndListsTheEventsForAnUnknownOne()
        {
            // A missing event, a count of 11 and a signed count each draw the usage text.
            Assert.All(new[] { "ve_giveoffering", "ve_giveoffering boss_eikthyr 11", "ve_giveoffering boss_eikthyr +3" },
                line => Assert.StartsWith("ve_giveoffering <event id> [count]:", Run(line)));
            // The event list is sorted and is the same list tab completion offers.
            string events = "boss_bonemass, boss_eikthyr, boss_elder, boss_fader, boss_moder, boss_queen, boss_yagluth, buff_shrine, fallen_warrior, frozen_horde, test_marker";
            Assert.Equal("Specify an event: " + events, Run("ve_giveoffering nope"));
            Assert.Equal(events, string.Join(", ", Terminal.commands["ve_giveoffering"].GetTabOptions()));
            // An unknown event adds no offering to the inventory.
            Assert.DoesNotContain(Player.m_localPlayer.GetInventory().GetAllItems(), i => i.m_dropPrefab?.name == "ve_offering_boss_eikthyr");
        }

        [Fact]
        public void RewardOddsShowsRollsAndChances()
        {
            // With 11 rolls, the at-least-one chance is 1 − (1 − p)^11. For legendary, 1 − 0.95^11
            // ≈ 1 − 0.5688 = 43.12%. For rare, 1 − 0.85^11 ≈ 83.27%. For common, 1 − 0.20^11
            // rounds to 100.00%.
            Assert.Equal("Tier 5: 11 reward rolls; modifier difficulty 50%.\n"
                + "legendary: 5.00 % per roll; 43.12 % for at least one in the completed encounter.\n"
                + "rare: 15.00 % per roll; 83.27 % for at least one in the completed encounter.\n"
                + "common: 80.00 % per roll; 100.00 % for at least one in the completed encounter.", Run("ve_rewardodds 5 50"));
        }

        [Fact]
        public void RewardOddsAnswersABadLineWithItsHelp()
        {
            // A negative or NaN bonus is refused just as an out-of-range tier is.
            Assert.All(new[] { "ve_rewardodds", "ve_rewardodds 16", "ve_rewardodds 5 -1", "ve_rewardodds 5 NaN" },
                line => Assert.StartsWith("ve_rewardodds <1-15> [modifier bonus percent]:", Run(line)));
        }

        [Fact]
        public void UberLookSwitchesTheLookAndRefusesAnUnknownOne()
        {
            // The look name is matched regardless of case and echoed in lowercase.
            Assert.Equal("Uber boss look: none", Run("ve_uberlook NONE"));
            Assert.Equal("Uber boss look: none. Options: none, ascendant", Run("ve_uberlook"));
            Assert.Equal("Unknown look. Options: none, ascendant", Run("ve_uberlook glow"));
            Assert.Equal("Uber boss look: ascendant", Run("ve_uberlook ascendant"));
        }

        [Fact]
        public void UberTuneSetsTheValueOrAnswersWithItsHelp()
        {
            // The material count depends on what is loaded, so only its digits are matched.
            Assert.Matches(@"^Set _GlowBase = 1\.2 on \d+ materials\.$", Run("ve_ubertune _GlowBase 1.2"));
            Assert.All(new[] { "ve_ubertune _GlowBase", "ve_ubertune _GlowBase x" },
                line => Assert.StartsWith("ve_ubertune <property> <value>:", Run(line)));
        }

        [Fact]
        public void EndEncounterFindsNoEncounterWhereNoRoomLoads()
        {
            // With no room loaded, no altar or room can be found near the player.
            Assert.Equal("No available encounter here. Stand inside your room or within 6 metres of its altar.", Run("ve_endencounter"));
        }

        [Fact]
        public void ClearRoomFindsNoActiveRoomWhereNoRoomLoads()
        {
            Assert.Equal("Stand inside the active room of your encounter.", Run("ve_clearroom"));
        }

        [Fact]
        public void NextWaveFindsNoActiveRoomOrAnswersAnArgumentWithItsHelp()
        {
            Assert.Equal("Stand inside the active room of your encounter.", Run("ve_nextwave"));
            Assert.StartsWith("Clear the current wave for development.", Run("ve_nextwave 1"));
        }

        [Fact]
        public void NextRoomFindsNoActiveRoomOrAnswersAnArgumentWithItsHelp()
        {
            Assert.Equal("Stand inside the active room of your encounter.", Run("ve_nextroom"));
            Assert.StartsWith("Complete the current room for development:", Run("ve_nextroom 1"));
        }
    }
}
