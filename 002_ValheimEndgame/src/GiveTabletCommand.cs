/*
 * Cheat command ve_givetablet creates a numbered tier tablet stamped with a theme, and optionally
 * one room, and places it in the local player's inventory. The themes offered are those of enabled
 * rooms whose assets are loaded, and the rooms offered for a theme are the loaded rooms mapped to
 * it. Two Harmony prefixes on the terminal's tab-cycle and search methods replace the completion
 * options while the input starts with the command. They list themes after a valid tier, then the
 * rooms of a recognised theme.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using Jotunn.Entities;

namespace ValheimEndgame
{
    internal sealed class GiveTabletCommand : ConsoleCommand
    {
        public override string Name => "ve_givetablet";
        public override string Help => "ve_givetablet <1-15> <theme> [room id]: give yourself one tablet with seven attempts. A room id fixes the tablet to that room.";
        public override bool IsCheat => true;
        /// <summary>
        /// Default completion for this command's arguments is the list of available themes.
        /// </summary>
        public override List<string> CommandOptionList() => AvailableThemes();

        private static List<string> AvailableThemes()
        {
            var rooms = Plugin.Instance?.Catalog?.Rooms;
            // The list is empty until room assets have loaded. Themes are de-duplicated and sorted
            // with ordinal comparison.
            return rooms == null || !RoomAssets.HasLoadedRooms
                ? []
                : rooms.EnabledRooms
                    .Where(RoomAssets.HasRoom)
                    .Select(id => rooms.ThemeFor(id))
                    .Distinct(StringComparer.Ordinal)
                    .OrderBy(theme => theme, StringComparer.Ordinal)
                    .ToList();
        }

        /// <summary>
        /// Draws on every loaded room mapped to the theme, not only on enabled rooms, sorted by
        /// ordinal id.
        /// </summary>
        private static List<string> ThemeRooms(string theme)
        {
            var rooms = Plugin.Instance?.Catalog?.Rooms;
            return rooms == null
                ? []
                : RoomAssets.LoadedRooms
                    .Where(id => rooms.ThemeFor(id) == theme)
                    .OrderBy(id => id, StringComparer.Ordinal)
                    .ToList();
        }

        /// <summary>
        /// An exact match wins. A case-insensitive match is used only when it is unique, so with
        /// both "Crypt" and "crypt" configured, a request for "CRYPT" returns null.
        /// </summary>
        private static string MatchTheme(List<string> themes, string requested)
        {
            var exact = themes.FirstOrDefault(value => value == requested);
            if (exact != null)
                return exact;
            var caseInsensitive = themes.Where(value =>
                string.Equals(value, requested, StringComparison.OrdinalIgnoreCase)).ToArray();
            return caseInsensitive.Length == 1 ? caseInsensitive[0] : null;
        }

        [HarmonyPatch(typeof(Terminal), "tabCycle")]
        [HarmonyPrefix]
        private static void CompleteTab(Terminal __instance, ref string word,
            ref List<string> options, bool usePrefix) =>
            CompleteTheme(__instance, ref word, ref options, usePrefix);

        [HarmonyPatch(typeof(Terminal), "updateSearch")]
        [HarmonyPrefix]
        private static void CompleteSearch(Terminal __instance, ref string word,
            ref List<string> options, bool usePrefix) =>
            CompleteTheme(__instance, ref word, ref options, usePrefix);

        private static void CompleteTheme(Terminal __instance, ref string word,
            ref List<string> options, bool usePrefix)
        {
            // Completion that uses a prefix is left unchanged.
            if (usePrefix)
                return;
            var input = __instance.m_input.text;
            const string prefix = "ve_givetablet ";
            if (!input.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                return;
            // Once the input starts with the command, the options are cleared, so nothing else is
            // suggested even while the tier is missing or invalid.
            options = [];
            var arguments = input[prefix.Length..];
            var tierEnd = arguments.IndexOf(' ');
            // The tier must be plain digits followed by a space. For example, "ve_givetablet 7 "
            // reads tier 7, while "+7" or "16" stops completion.
            if (tierEnd < 0 || !int.TryParse(arguments[..tierEnd],
                NumberStyles.None, CultureInfo.InvariantCulture, out var tier) || tier is < 1 or > 15)
                return;
            var requested = arguments[(tierEnd + 1)..];
            var themes = AvailableThemes();
            // A theme is recognised only once a space follows it. For "3 Crypt Hall" the word to
            // complete is "Hall" among the Crypt rooms; until then, the whole remainder is the
            // word and themes are offered.
            var theme = themes.FirstOrDefault(value =>
                requested.StartsWith(value + " ", StringComparison.OrdinalIgnoreCase));
            word = theme == null ? requested : requested[(theme.Length + 1)..];
            if (theme == null)
                options = themes;
            else
                options = ThemeRooms(theme);
        }

        public override void Run(string[] args)
        {
            var terminal = Console.instance;
            if (args.Length < 2 || !int.TryParse(args[0], NumberStyles.None, CultureInfo.InvariantCulture, out var tier) || tier is < 1 or > 15) { terminal.AddString(Help); return; }
            var player = Player.m_localPlayer;
            if (player == null) { terminal.AddString("Enter a world before giving yourself a tablet."); return; }
            if (Plugin.Instance?.Catalog?.Rooms == null || !RoomAssets.HasLoadedRooms) { terminal.AddString("Room configuration and prefabs are not ready."); return; }
            var themes = AvailableThemes();
            // Everything after the tier is first tried as the theme, which allows theme names that
            // contain spaces.
            var theme = MatchTheme(themes, string.Join(" ", args.Skip(1)));
            string exactRoom = null;
            // If that fails, the last argument is taken as a room id and the rest as the theme.
            // For example, "5 Deep Crypt C1" gives theme "Deep Crypt" and room "C1".
            if (theme == null && args.Length > 2)
            {
                theme = MatchTheme(themes, string.Join(" ", args.Skip(1).Take(args.Length - 2)));
                exactRoom = args[^1];
                // A room that is not loaded for that theme is rejected with the valid list. If the
                // theme still does not match, control falls through to the theme message.
                if (theme != null && !ThemeRooms(theme).Contains(exactRoom))
                {
                    terminal.AddString("Specify a loaded " + theme + " room: " + string.Join(", ", ThemeRooms(theme)));
                    return;
                }
            }
            if (theme == null)
            {
                terminal.AddString("Specify an available theme: " + string.Join(", ", themes));
                return;
            }
            // Theme and Room are set on the Tablet read from the new item, and Save writes them
            // back onto the item before it is offered to the inventory.
            var item = TabletItem.Create(tier);
            var tablet = Tablet.Read(item);
            tablet.Theme = theme;
            tablet.Room = exactRoom;
            tablet.Save();
            item.m_cheated = true;
            var inventory = player.GetInventory();
            // CanAddItem is checked first, so a full inventory only produces a message.
            if (!inventory.CanAddItem(item, 1) || !inventory.AddItem(item)) { terminal.AddString("Your inventory has no room for a tablet."); return; }
            player.ShowPickupMessage(item, 1);
            terminal.AddString($"Added Tier {tier} {exactRoom ?? theme} tablet with {tablet.Attempts} attempts.");
        }
    }
}
