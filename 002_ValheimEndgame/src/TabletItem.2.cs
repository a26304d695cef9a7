/*
 * Registers tablet items with Jotunn and wires up their runtime behaviour. Register loads the
 * embedded asset bundle and keeps its four tablet models, clones one item for each numbered tier
 * from 1 to 15, and then registers configured encounter tablets and their recipes from the
 * catalog. RegisterConfigured can run again later: it replaces existing recipes and drops those
 * whose tablets have left the catalog. Harmony postfixes initialize tablet data on dropped and
 * cloned items, choose icons, and add tablet lines to tooltips. VisualPrefabs must be filled
 * before any item is registered, because every clone is made from it.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;

namespace ValheimEndgame
{
    internal static class TabletItem
    {
        /// <summary>
        /// Definitions of configured tablet prefabs, used when the live catalog has no answer. A
        /// key's presence also marks a prefab as already cloned, so reruns do not register it
        /// twice.
        /// </summary>
        private static readonly Dictionary<string, EventDefinition> registered =
            new Dictionary<string, EventDefinition>();
        /// <summary>
        /// Recipes this class has added, keyed by tablet prefab, so reruns can remove and replace
        /// them.
        /// </summary>
        private static readonly Dictionary<string, CustomRecipe> recipes =
            new Dictionary<string, CustomRecipe>();

        // Four bundled tablet models for tiers 1-4, 5-9, 10-14 and 15.
        // VisualIndex(item) picks one.
        private static readonly GameObject[] VisualPrefabs = new GameObject[4];

        internal static EventDefinition Definition(string prefab)
        {
            // The live catalog wins; registered covers lookups made while the plugin instance or
            // its catalog is null.
            EventDefinition definition = Plugin.Instance?.Catalog?.ForTablet(prefab);
            if (definition != null) return definition;
            return registered.TryGetValue(prefab, out EventDefinition value) ? value : null;
        }

        internal static void RegisterConfigured(EventCatalog catalog)
        {
            // There is nothing to clone from until Register has loaded the models, so earlier
            // calls do nothing.
            if (VisualPrefabs[0] == null) return;
            foreach (EventDefinition definition in catalog.Events
                .Where(d => d.Tablet != null))
            {
                EncounterTablet tablet = definition.Tablet;
                bool firstAssignment = !registered.ContainsKey(tablet.Prefab);
                registered[tablet.Prefab] = definition;
                // A new configured prefab is cloned from the tier 1–4 model. RegisterItem reads
                // the definition through Definition, so the definition must be stored first.
                if (firstAssignment) RegisterItem(tablet.Prefab, 0);

                GameObject visualBase = Jotunn.Managers.PrefabManager.Instance
                    .GetPrefab(tablet.Prefab);
                // Re-applies the name, description and custom data to the prefab's shared item
                // data, so edited catalog entries take effect on reruns.
                ItemDrop.ItemData borrowedData = visualBase.GetComponent<ItemDrop>().m_itemData;
                ConfigureItem(borrowedData, tablet.Prefab);

                // When the scene and object database already exist, the prefab is registered in
                // them directly so it is usable at once.
                if (ZNetScene.instance != null)
                {
                    Jotunn.Managers.PrefabManager.Instance.RegisterToZNetScene(visualBase);
                }
                if (ObjectDB.instance != null &&
                    ObjectDB.instance.GetItemPrefab(tablet.Prefab) == null)
                {
                    Jotunn.Managers.ItemManager.Instance.RegisterItemInObjectDB(visualBase);
                }

                // The old recipe is removed before any new one is added, so repeated runs do not
                // stack duplicates.
                if (recipes.TryGetValue(tablet.Prefab, out CustomRecipe existing))
                {
                    Jotunn.Managers.ItemManager.Instance.RemoveRecipe(existing);
                    recipes.Remove(tablet.Prefab);
                }

                // Disabled events and tablets with no ingredients keep their item but get no
                // recipe.
                if (!definition.Enabled || tablet.Ingredients.Count == 0) continue;
                RecipeConfig config = new RecipeConfig
                {
                    Item = tablet.Prefab,
                    CraftingStation = tablet.CraftingStation,
                    MinStationLevel = tablet.StationLevel,
                    Requirements = tablet.Ingredients
                        .Select(pair => new RequirementConfig(pair.Key, pair.Value, 0,
                            recover: true))
                        .ToArray()
                };
                CustomRecipe recipe = new CustomRecipe(config);
                if (!Jotunn.Managers.ItemManager.Instance.AddRecipe(recipe))
                {
                    throw new InvalidOperationException(
                        "Tablet recipe registration failed: " + tablet.Prefab);
                }
                recipes.Add(tablet.Prefab, recipe);
                // In a loaded world the recipe is resolved and added to ObjectDB now, and the fix
                // flags are cleared because its references are already resolved.
                if (ZNetScene.instance != null && ObjectDB.instance != null)
                {
                    recipe.Recipe.FixReferences();
                    recipe.FixReference = false;
                    recipe.FixRequirementReferences = false;
                    ObjectDB.instance.m_recipes.Add(recipe.Recipe);
                }
            }

            // ToArray takes a snapshot of the keys so entries can be removed while looping; this
            // drops recipes whose tablet left the catalog.
            foreach (string name in recipes.Keys.Where(name => catalog.ForTablet(name) == null)
                .ToArray())
            {
                Jotunn.Managers.ItemManager.Instance.RemoveRecipe(recipes[name]);
                recipes.Remove(name);
            }
        }

        internal static string PrefabName(int tier)
        {
            if (tier < 1 || tier > 15) throw new ArgumentOutOfRangeException(nameof(tier));
            // For example, tier 7 gives ve_tablet_tier07; tiers outside 1–15 throw.
            return "ve_tablet_tier" + tier.ToString("00", CultureInfo.InvariantCulture);
        }

        internal static int VisualIndex(ItemDrop.ItemData item)
        {
            int tier = Tablet.TierOf(item);
            // Tiers below 5, including 0, map to 0; 5–9 map to 1, 10–14 map to 2, and 15 or more
            // map to 3.
            return tier < 15 ? (tier < 10 ? (tier < 5 ? 0 : 1) : 2) : 3;
        }

        internal static GameObject VisualPrefab(ItemDrop.ItemData item) =>
            VisualPrefabs[VisualIndex(item)];

        internal static ItemDrop.ItemData Create(int tier)
        {
            GameObject prefab = Jotunn.Managers.PrefabManager.Instance.GetPrefab(PrefabName(tier));
            // The Clone postfix has already run Initialize, but it ran before the drop prefab and
            // stack were set, so Initialize runs again below.
            ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = 1;
            Tablet.Initialize(item);
            return item;
        }

        internal static void Register()
        {
            using Stream bundleStream = Assembly.GetExecutingAssembly()
                .GetManifestResourceStream("ValheimEndgame.tablets");
            using MemoryStream bundleData = new MemoryStream();
            // The resource stream is copied into memory because LoadFromMemory takes a byte array.
            bundleStream.CopyTo(bundleData);
            AssetBundle bundle = AssetBundle.LoadFromMemory(bundleData.ToArray());
            if (bundle == null) throw new InvalidOperationException(
                "Cannot load the Endgame tablet bundle.");
            try
            {
                string[] visualNames =
                {
                    "ve_tablet_tier01", "ve_tablet_tier05",
                    "ve_tablet_tier10", "ve_tablet_tier15"
                };
                for (int i = 0; i < visualNames.Length; i++)
                {
                    GameObject visual = bundle.LoadAsset<GameObject>(visualNames[i]);
                    // Each model needs an ItemDrop with exactly one icon and an attach child:
                    // SelectIcon reads icon 0, and TabletVisual instantiates attach. A missing
                    // ItemDrop yields null here, so it fails the check as well.
                    if (visual == null ||
                        visual.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_icons.Length != 1
                        || visual.transform.Find("attach") == null)
                    {
                        throw new InvalidOperationException(
                            "Tablet visual prefab is incomplete: " + visualNames[i]);
                    }
                    VisualPrefabs[i] = visual;
                    // Renamed after loading so the model no longer shares a name with the tier
                    // prefab cloned from it, such as ve_tablet_tier01.
                    visual.name = visualNames[i] + "_visual";
                }

                // Registration depends on the visual prefabs loaded above.
                for (int tier = 1; tier <= 15; tier++)
                {
                    // Uses the same tier-to-model mapping as VisualIndex.
                    RegisterItem(PrefabName(tier), tier >= 15 ? 3 : tier >= 10 ? 2
                        : tier >= 5 ? 1 : 0);
                }

                EventCatalog catalog = Plugin.Instance.ApplyFeatureSettings(
                    ConfigurationLoader.Load(Plugin.ConfigurationDirectory, false));
                RegisterConfigured(catalog);

                CustomLocalization localization = LocalizationManager.Instance.GetLocalization();
                string language = "English";
                localization.AddTranslation(ref language,
                    new Dictionary<string, string>
                    {
                        ["item_endgame_tablet_description"] =
                            "Place this tablet on the tablet stand. Activate the altar to "
                            + "enter rooms matching its theme.",
                        ["endgame_tablet_tier"] = "Tier"
                    });
            }
            finally
            {
                // Unload(false) frees the bundle but keeps its loaded assets, which VisualPrefabs
                // and the clones still use.
                bundle.Unload(false);
            }
        }

        private static void RegisterItem(string name, int visual)
        {
            GameObject prefab = Jotunn.Managers.PrefabManager.Instance.CreateClonedPrefab(
                name, VisualPrefabs[visual]);
            ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData;
            item.m_dropPrefab = prefab;
            // Tablets never stack.
            item.m_shared.m_maxStackSize = 1;
            ConfigureItem(item, name);
            if (!Jotunn.Managers.ItemManager.Instance.AddItem(new CustomItem(prefab, false)))
            {
                throw new InvalidOperationException("Tablet registration failed: " + name);
            }
        }

        private static void ConfigureItem(ItemDrop.ItemData item, string name)
        {
            int tier = Tablet.TierFromPrefab(name);
            EventDefinition definition = Definition(name);
            EncounterTablet tablet = definition?.Tablet;
            // Configured tablets get a token per prefab; numbered tiers share a tier token, for
            // example tier 3 gives item_endgame_tablet_tier03.
            string token = tablet != null
                ? "item_endgame_tablet_" + name
                : "item_endgame_tablet_tier" + tier.ToString("00", CultureInfo.InvariantCulture);
            item.m_shared.m_name = "$" + token;
            CustomLocalization localization = LocalizationManager.Instance.GetLocalization();
            string language = "English";
            localization.AddTranslation(ref language, new Dictionary<string, string>
            {
                [token] = tablet != null ? tablet.Name
                    : "Endgame Tablet — Tier " + tier
            });
            item.m_shared.m_description = tablet != null
                ? tablet.Description : "$item_endgame_tablet_description";
            // Custom data is replaced outright, starting at 7 attempts. When a definition exists,
            // its theme and attempt count overwrite those values.
            item.m_customData = new Dictionary<string, string>
            {
                ["melravex.ValheimEndgame.Attempts"] = 7.ToString(CultureInfo.InvariantCulture)
            };
            if (definition != null)
            {
                item.m_customData["melravex.ValheimEndgame.Theme"] = definition.Theme;
                item.m_customData["melravex.ValheimEndgame.Attempts"] = definition.Attempts
                    .ToString(CultureInfo.InvariantCulture);
            }
        }

        [HarmonyPatch(typeof(ItemDrop), nameof(ItemDrop.Awake))]
        [HarmonyPostfix]
        private static void InitializeDroppedTablet(ItemDrop __instance)
        {
            // Only objects whose prefab name yields a nonzero tier are treated as tablets.
            if (Tablet.TierFromPrefab(Utils.GetPrefabName(__instance.gameObject)) == 0) return;
            Tablet.Initialize(__instance.m_itemData);
            // Guards against adding a second visual component if Awake runs again on the same
            // object.
            if (__instance.GetComponent<TabletVisual>() == null)
            {
                __instance.gameObject.AddComponent<TabletVisual>();
            }
        }

        [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetIcon))]
        [HarmonyPostfix]
        private static void SelectIcon(ItemDrop.ItemData __instance, ref Sprite __result)
        {
            int tier = Tablet.TierOf(__instance);
            if (tier == 0) return;
            Sprite artwork = VisualPrefab(__instance).GetComponent<ItemDrop>()
                .m_itemData.m_shared.m_icons[0];
            // Items with a definition keep the plain model artwork. Others get the numbered icon,
            // which itself falls back to that artwork.
            __result = Definition(__instance.m_dropPrefab.name) != null ? artwork
                : TabletIcons.Get(artwork, tier);
        }

        [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.Clone))]
        [HarmonyPostfix]
        private static void InitializeTabletCopy(ItemDrop.ItemData __result)
        {
            Tablet.Initialize(__result);
        }

        // Appends tier, theme, room and attempt lines after the weight row
        // (or at the end if that row is absent).
        [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip), new[]
        {
            typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float),
            typeof(int), typeof(bool)
        })]
        [HarmonyPostfix]
        [HarmonyAfter("randyknapp.mods.epicloot")]
        private static void AppendTier(ItemDrop.ItemData item, ref string __result)
        {
            // Leaves tooltips of non-tablet items untouched.
            if (Tablet.TierOf(item) == 0) return;
            Tablet.Initialize(item);
            Tablet record = Tablet.Read(item);
            if (record == null) return;

            EventDefinition definition = Definition(record.Prefab);
            string tier = definition?.Tablet != null
                ? definition.Tablet.Name
                : record.Tier.ToString(CultureInfo.InvariantCulture);
            string theme = record.Theme ?? "Random on creation";
            string extra = "\n" + Localization.instance.Localize("$endgame_tablet_tier")
                + ": <color=orange>" + tier + "</color>"
                + "\nTheme: " + theme
                + (record.Room != null ? "\nRoom: " + record.Room : "")
                + "\nAttempts: "
                + record.Attempts.ToString(CultureInfo.InvariantCulture);

            // Looks for the weight row first as the raw token, then as localized "Weight:" text,
            // and inserts at that row's newline. For example, in "…Weight: 1\nValue" the new lines
            // go between "Weight: 1" and "\nValue".
            int weight = __result.IndexOf("$item_weight", StringComparison.Ordinal);
            if (weight < 0)
            {
                weight = __result.IndexOf(
                    Localization.instance.Localize("$item_weight") + ":",
                    StringComparison.Ordinal);
            }
            int line = weight < 0 ? -1 : __result.IndexOf('\n', weight);
            __result = line < 0 ? __result + extra : __result.Insert(line, extra);
        }
    }
}
