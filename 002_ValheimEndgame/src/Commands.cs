/*
 * Registers developer console commands that give offerings and tablets, show reward odds, set the
 * quest progress tier, and switch or tune the Uber boss look. Each Run checks its argument count
 * and ranges first and prints Help on any failure, then checks that the local player and the
 * needed catalogs exist before acting. The tablet command also adds Harmony prefixes on Terminal's
 * tabCycle and updateSearch. After "ve_givetablet <tier> ", completion offers themes, then the
 * rooms of the chosen theme. Themes come from the room catalog and include only rooms whose
 * prefabs are loaded.
 */
using HarmonyLib;
using System.Linq;
using System.Collections.Generic;
using System.Globalization;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
namespace ValheimEndgame
{
    internal sealed class GiveOfferingCommand : ConsoleCommand
    {
        public override string Name => "ve_giveoffering"; public override string Help => "ve_giveoffering <event id> [count]: give yourself offerings for an encounter event.";
        public override bool IsCheat => true;
        /// <summary>
        /// Sorted event ids serve both as completion options and as the list printed when an
        /// unknown id is given.
        /// </summary>
        public override List<string> CommandOptionList() => EncounterEvents.All.Select(delegate (EncounterEvent e) {
            return e.Id;
        }).OrderBy(delegate (string id) {
            return id;
        }).ToList();
        public override void Run(string[] args)
        {
            var terminal = Console.instance; var count = 1;
            // Because && binds tighter than ||, the count is parsed only when a second argument
            // exists, so one argument keeps count 1. NumberStyles.None rejects signs, spaces and
            // separators, and the range is 1 to 10, so "ve_giveoffering x 11" prints Help.
            if (args.Length < 1 || args.Length > 2 || args.Length == 2 && (!int.TryParse(args[1], NumberStyles.None, CultureInfo.InvariantCulture, out count) || count < 1 || count > 10)) { terminal.AddString(Help); return; }
            var e = EncounterEvents.Get(args[0]); if (e == null) { terminal.AddString("Specify an event: " + string.Join(", ", CommandOptionList())); return; }
            var p = Player.m_localPlayer; if (p == null) { terminal.AddString("Enter a world before giving yourself offerings."); return; }
            // The stack is built on a clone of the prefab's item data rather than the prefab's own
            // data. The drop prefab is set on it, and the stack is flagged as cheated.
            var prefab = PrefabManager.Instance.GetPrefab(e.OfferingPrefab); var item = prefab.GetComponent<ItemDrop>().m_itemData.Clone(); item.m_dropPrefab = prefab; item.m_stack = count; item.m_cheated = true;
            // Room for the whole stack is checked before adding. If either the check or the add
            // fails, only the no-room message is printed.
            var inventory = p.GetInventory(); if (!inventory.CanAddItem(item, count) || !inventory.AddItem(item)) { terminal.AddString("Your inventory has no room for the offerings."); return; }
            terminal.AddString(string.Format("Added {0} {1}.", count, e.OfferingName));
        }
    }
    internal sealed class GiveTabletCommand : ConsoleCommand
    {
        public override string Name => "ve_givetablet";
        public override string Help => "ve_givetablet <1-15> <theme> [room id]: give yourself one tablet with seven attempts. A room id fixes the tablet to that room.";
        public override bool IsCheat => true;
        public override List<string> CommandOptionList() => AvailableThemes();
        /// <summary>
        /// Returns the distinct themes of enabled rooms whose prefabs are loaded, sorted ordinally,
        /// or an empty list before the catalog or prefabs are ready. For example, enabled rooms a
        /// (forest), b (forest) and c (swamp) with c unloaded give ["forest"].
        /// </summary>
        private static List<string> AvailableThemes()
        {
            var r = Plugin.Instance?.Catalog?.Rooms;
            if (r == null || !RoomAssets.HasLoadedRooms) return new List<string>();
            return r.EnabledRooms.Where(RoomAssets.HasRoom).Select(delegate (string id) {
                return r.ThemeFor(id);
            }).Distinct(System.StringComparer.Ordinal).OrderBy(delegate (string theme) {
                return theme;
            }, System.StringComparer.Ordinal).ToList();
        }
        /// <summary>
        /// Lists loaded room ids whose theme equals the given one exactly, sorted ordinally; the
        /// list is empty when no room catalog exists.
        /// </summary>
        private static List<string> ThemeRooms(string theme)
        {
            var r = Plugin.Instance?.Catalog?.Rooms;
            if (r == null) return new List<string>();
            return RoomAssets.LoadedRooms.Where(delegate (string id) {
                return r.ThemeFor(id) == theme;
            }).OrderBy(delegate (string id) {
                return id;
            }, System.StringComparer.Ordinal).ToList();
        }
        /// <summary>
        /// An exact match wins. Otherwise the theme is accepted only if exactly one theme matches
        /// case-insensitively, so "FOREST" against both "Forest" and "forest" yields null.
        /// </summary>
        private static string MatchTheme(List<string> themes, string requested)
        {
            var exact = themes.FirstOrDefault(delegate (string value) { return value == requested; });
            if (exact != null) return exact;
            var caseInsensitive = themes.Where(delegate (string value) {
                return string.Equals(value, requested, System.StringComparison.OrdinalIgnoreCase);
            }).ToArray();
            return caseInsensitive.Length == 1 ? caseInsensitive[0] : null;
        }
        /// <summary>
        /// Both prefixes run before the terminal's own method and share one routine, so tab cycling
        /// and search suggestions see the same replaced word and options.
        /// </summary>
        [HarmonyPatch(typeof(Terminal), "tabCycle")]
        [HarmonyPrefix]
        private static void CompleteTab(Terminal __instance, ref string word, ref List<string> options, bool usePrefix) { CompleteTheme(__instance, ref word, ref options, usePrefix); }
        [HarmonyPatch(typeof(Terminal), "updateSearch")]
        [HarmonyPrefix]
        private static void CompleteSearch(Terminal __instance, ref string word, ref List<string> options, bool usePrefix) { CompleteTheme(__instance, ref word, ref options, usePrefix); }
        /// <summary>
        /// With input "ve_givetablet 3 Dark Forest ro" and a theme "Dark Forest", the word becomes
        /// "ro" and the options become that theme's rooms. With "ve_givetablet 3 Dar", no theme is
        /// followed by a space, so the word stays "Dar" and the options are all themes.
        /// </summary>
        private static void CompleteTheme(Terminal __instance, ref string word, ref List<string> options, bool usePrefix)
        {
            if (usePrefix) return;
            var input = __instance.m_input.text;
            const string prefix = "ve_givetablet ";
            if (!input.StartsWith(prefix, System.StringComparison.OrdinalIgnoreCase)) return;
            // Options are cleared before the tier is checked, so a missing or invalid tier leaves
            // no suggestions for this command.
            options = new List<string>();
            // Preserve complete themes, including spaces, while ignoring the room argument.
            var arguments = input.Substring(prefix.Length);
            var secondSeparator = arguments.IndexOf(' ');
            if (secondSeparator < 0 || !int.TryParse(arguments.Substring(0, secondSeparator), NumberStyles.None, CultureInfo.InvariantCulture, out var tier) || tier < 1 || tier > 15) return;
            var requested = arguments.Substring(secondSeparator + 1);
            var themes = AvailableThemes();
            // A theme is selected only once a space follows it, and the first theme in ordinal
            // order whose name plus a space prefixes the text is chosen.
            var selectedTheme = themes.FirstOrDefault(delegate (string value) { return requested.StartsWith(value + " ", System.StringComparison.OrdinalIgnoreCase); });
            // The word is cut to the text after the theme so the terminal matches room ids against
            // it, not the whole argument string.
            word = selectedTheme == null ? requested : requested.Substring(selectedTheme.Length + 1);
            if (selectedTheme == null) options = themes;
            else options = ThemeRooms(selectedTheme);
        }
        public override void Run(string[] args)
        {
            var terminal = Console.instance;
            // At least a tier and one theme word are required; the tier uses the same 1 to 15,
            // sign-free parse as completion.
            if (args.Length < 2 || !int.TryParse(args[0], NumberStyles.None, CultureInfo.InvariantCulture, out var tier) || tier < 1 || tier > 15)
            { terminal.AddString(Help); return; }
            var player = Player.m_localPlayer;
            if (player == null) { terminal.AddString("Enter a world before giving yourself a tablet."); return; }
            if (Plugin.Instance?.Catalog?.Rooms == null || !RoomAssets.HasLoadedRooms)
            { terminal.AddString("Room configuration and prefabs are not ready."); return; }
            var themes = AvailableThemes();
            // Prefer all remaining arguments as the theme; otherwise treat everything before the last argument as the theme and the last as the room.
            var theme = MatchTheme(themes, string.Join(" ", args.Skip(1)));
            string fixedRoom = null;
            // For example, "ve_givetablet 5 Dark Forest crypt01" fails as the theme "Dark Forest
            // crypt01", then resolves the theme "Dark Forest" with the room "crypt01".
            if (theme == null && args.Length > 2)
            {
                theme = MatchTheme(themes, string.Join(" ", args.Skip(1).Take(args.Length - 2)));
                fixedRoom = args[args.Length - 1];
                // A room must be among the loaded rooms of the matched theme, otherwise those
                // rooms are listed and no tablet is made.
                if (theme != null && !ThemeRooms(theme).Contains(fixedRoom))
                {
                    terminal.AddString("Specify a loaded " + theme + " room: " + string.Join(", ", ThemeRooms(theme)));
                    return;
                }
            }
            if (theme == null)
            { terminal.AddString("Specify an available theme: " + string.Join(", ", themes)); return; }
            // Theme and Room are set on the tablet read from the new item and saved before the
            // item reaches the inventory. A null Room leaves the tablet unfixed to any room.
            var item = TabletItem.Create(tier); var tablet = Tablet.Read(item); tablet.Theme = theme; tablet.Room = fixedRoom; tablet.Save(); item.m_cheated = true;
            var inventory = player.GetInventory();
            if (!inventory.CanAddItem(item, 1) || !inventory.AddItem(item)) { terminal.AddString("Your inventory has no room for a tablet."); return; }
            // The message names the fixed room when one was given, otherwise the theme.
            player.ShowPickupMessage(item, 1); terminal.AddString(string.Format("Added Tier {0} {1} tablet with {2} attempts.", tier, fixedRoom ?? theme, tablet.Attempts));
        }
    }
    internal sealed class RewardOddsCommand : ConsoleCommand
    {
        public override string Name => "ve_rewardodds";
        public override string Help => "ve_rewardodds <1-15> [modifier bonus percent]: show completion reward rolls and rarity probabilities.";
        public override void Run(string[] args)
        {
            // The tier uses the default int parse, but the bonus must be a finite
            // invariant-culture number from 0 to 10000. The bonus is parsed only when a second
            // argument exists and otherwise stays 0.
            var bonus = 0d; if (args.Length < 1 || args.Length > 2 || !int.TryParse(args[0], out var tier) || tier < 1 || tier > 15 || args.Length == 2 && (!double.TryParse(args[1], NumberStyles.Float, CultureInfo.InvariantCulture, out bonus) || double.IsNaN(bonus) || double.IsInfinity(bonus) || bonus < 0 || bonus > 10000)) { Console.instance.AddString(Help); return; }
            var catalog = Plugin.Instance?.Catalog?.Rewards; if (catalog == null) { Console.instance.AddString("Enter a world with a valid reward configuration first."); return; }
            Console.instance.AddString(string.Format("Tier {0}: {1} reward rolls; modifier difficulty {2:0.##}%.", tier, catalog.Rolls(tier, bonus), bonus));
            // Per-roll probabilities come from the tier alone, while the at-least-one figure also
            // passes the bonus. P2 shows two decimals of a percent, so 0.0125 is printed as 1.25%.
            foreach (var rarity in catalog.EffectiveProbabilities(tier)) Console.instance.AddString(string.Format("{0}: {1:P2} per roll; {2:P2} for at least one in the completed encounter.", rarity.Key, rarity.Value, catalog.AtLeastOne(tier, bonus, rarity.Value)));
        }
    }
    internal sealed class SetPlayerTierCommand : ConsoleCommand
    {
        public override string Name => "ve_setplayertier";
        public override string Help => "ve_setplayertier <0-15>: admin only. Mark Tiers 1 to N completed for you in this world's quest ledger. 0 resets progression.";
        public override bool IsCheat => true;
        public override void Run(string[] args)
        {
            var terminal = Console.instance; int tier;
            // Tier 0 is accepted here and, per Help, resets progression; the parse rejects signs
            // and spaces.
            if (args.Length != 1 || !int.TryParse(args[0], NumberStyles.None, CultureInfo.InvariantCulture, out tier) || tier < 0 || tier > 15) { terminal.AddString(Help); return; }
            if (Player.m_localPlayer == null || QuestService.Instance == null) { terminal.AddString("Enter a world before setting your progress tier."); return; }
            QuestService.Instance.SetProgress(tier);
            // The message reports what TabletProgression.Describe returns for the requested tier.
            terminal.AddString(string.Format("Requested progress tier {0}. The Dungeon Master would sell {1}.", tier, TabletProgression.Describe(tier)));
        }
    }
    internal sealed class UberLookCommand : ConsoleCommand
    {
        public override string Name => "ve_uberlook";
        public override string Help => "ve_uberlook <" + string.Join("|", AscendantLook.Looks) + ">: turn the Uber boss visual treatment off or on for every loaded Uber boss on this client.";
        public override bool IsCheat => true;
        public override List<string> CommandOptionList()
        {
            return AscendantLook.Looks.ToList();
        }
        public override void Run(string[] args)
        {
            // With no argument the command only reports the current look and the options.
            if (args.Length == 0)
            {
                Console.instance.AddString("Uber boss look: " + AscendantLook.Current + ". Options: " + string.Join(", ", AscendantLook.Looks));
                return;
            }
            // Input is lower-cased and then checked exactly against Looks, so "ON" and "on" are
            // treated the same.
            var look = args[0].ToLowerInvariant();
            if (!AscendantLook.Looks.Contains(look))
            {
                Console.instance.AddString("Unknown look. Options: " + string.Join(", ", AscendantLook.Looks));
                return;
            }
            AscendantLook.SetLook(look);
            Console.instance.AddString("Uber boss look: " + look);
        }
    }
    internal sealed class UberTuneCommand : ConsoleCommand
    {
        public override string Name => "ve_ubertune";
        public override string Help => "ve_ubertune <property> <value>: set a float on every loaded Uber boss look material, e.g. ve_ubertune _GlowBase 1.2.";
        public override bool IsCheat => true;
        public override void Run(string[] args)
        {
            // The property name is not checked here; the value must parse as an invariant-culture
            // float, and arguments after the second are ignored.
            if (args.Length < 2 || !float.TryParse(args[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
            {
                Console.instance.AddString(Help);
                return;
            }
            // The count shown is whatever AscendantLook.Tune returns for the property and value.
            Console.instance.AddString("Set " + args[0] + " = " + value + " on " + AscendantLook.Tune(args[0], value) + " materials.");
        }
    }
}
