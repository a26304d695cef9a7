/*
 * These tests check the plugin's startup and world teardown. The first compares the types carrying
 * HarmonyPatch attributes with the patches Harmony reports for Plugin.Guid, then checks that
 * items, commands, config keys, prefabs, effects, the location and music are registered. The
 * second watches the private EncounterObjects registry grow when an object is tagged and empty
 * when the world stops.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using ValheimEndgame;
using Xunit;

namespace Tests
{
    public class EndgameStartTests : Started
    {
        private static readonly Assembly Endgame = typeof(Plugin).Assembly;

        [Fact]
        public void LoaderStartsValheimEndgameWithEveryPatchAndRegistration()
        {
            // A type counts as declared if it, or any method it declares, carries HarmonyPatch.
            // The test expects exactly 41 such types.
            var declared = Endgame.GetTypes().Where(type => type.IsDefined(typeof(HarmonyPatch), false)
                || type.GetMethods(AccessTools.allDeclared).Any(method => method.IsDefined(typeof(HarmonyPatch), false))).ToHashSet();
            // A type counts as applied when any of its methods is a prefix, postfix, transpiler or
            // finalizer owned by Plugin.Guid. Every declared type must appear here.
            var applied = Harmony.GetAllPatchedMethods().Select(Harmony.GetPatchInfo)
                .SelectMany(info => info.Prefixes.Concat(info.Postfixes).Concat(info.Transpilers).Concat(info.Finalizers))
                .Where(patch => patch.owner == Plugin.Guid).Select(patch => patch.PatchMethod.DeclaringType).ToHashSet();
            Assert.Equal(41, declared.Count);
            Assert.Empty(declared.Except(applied));

            // Tier prefabs 1 to 15 are named with two digits, from ve_tablet_tier01 to
            // ve_tablet_tier15.
            Assert.All(Enumerable.Range(1, 15), tier => Assert.NotNull(ObjectDB.instance.GetItemPrefab("ve_tablet_tier" + tier.ToString("00"))));
            Assert.All(new[] { "ve_endencounter", "ve_clearroom", "ve_setplayertier", "ve_givetablet", "ve_giveoffering", "ve_rewardodds",
                "ve_uberlook", "ve_ubertune", "ve_nextwave", "ve_nextroom" }, command => Assert.True(Terminal.commands.ContainsKey(command)));
            string settings = File.ReadAllText(Path.Combine(Paths.ConfigPath, Plugin.Guid + ".cfg"));
            Assert.Contains("FrozenHordeScreenEffect = True", settings);
            Assert.Contains("FrozenHordeScreenEffectStrength = 1", settings);

            Assert.NotNull(ObjectDB.instance.GetItemPrefab("VE_MapRoomKey"));
            Assert.All(new[] { "VE_MapRoomDoor", "VE_EncounterController", "VE_Hazard_fire_pulse_fx", "VE_Hazard_mistile", "VE_UberEikthyr",
                "VE_UberFader", "VE_Eikthyr_Heldyr", "ve_offering_fallen_warrior", "ve_event_horde_monolith" },
                prefab => Assert.NotNull(ZNetScene.instance.GetPrefab(prefab)));
            Assert.NotNull(ObjectDB.instance.GetStatusEffect("VE_ValkyrieLanding".GetStableHashCode()));
            Assert.Contains(EpicLoot.API.MagicEffects.Keys, effect => effect.StartsWith("VE_"));
            Assert.NotNull(ZoneManager.Instance.GetCustomLocation("MWL_MapRoom1"));
            Assert.NotNull(MusicMan.instance.FindMusic("ve_ashlands_fortress"));
        }

        [Fact]
        public void LeavingTheWorldDropsItsEncounterObjects()
        {
            Type objects = Endgame.GetType("ValheimEndgame.EncounterObjects");
            // The static members dictionary is read by reflection. Tagging a spawned object with
            // VE_Encounter adds one entry, and StandInWorld.Stop must clear it.
            var members = (IDictionary)objects.GetField("members", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            StandInWorld.Spawn("Haldor", UnityEngine.Vector3.zero).GetComponent<ZNetView>().GetZDO().Set("VE_Encounter", "run");
            Assert.Single(members);

            StandInWorld.Stop();

            Assert.Empty(members);
        }
    }
}
