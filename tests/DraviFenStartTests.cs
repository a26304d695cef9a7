/*
 * Checks that the loader started DraviFen and that every type in its assembly marked with
 * HarmonyPatch ended up with at least one patch method applied under the plugin's own owner id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;
using Xunit;

namespace Tests
{
    public class DraviFenStartTests : Started
    {
        [Fact]
        public void LoaderStartsDraviFenWithEveryPatchClassApplied()
        {
            Assert.True(Chainloader.PluginInfos.ContainsKey("melravex.DraviFen"));
            Assembly plugin = typeof(DraviFen.DraviFenPlugin).Assembly;
            var declared = plugin.GetTypes().Where(t => t.GetCustomAttributes<HarmonyPatch>().Any()).ToHashSet();
            var applied = new HashSet<Type>();
            foreach (MethodBase method in Harmony.GetAllPatchedMethods())
            {
                Patches info = Harmony.GetPatchInfo(method);
                // All four patch kinds are gathered, so a class counts whichever kind it
                // contributes.
                foreach (Patch patch in info.Prefixes.Concat(info.Postfixes).Concat(info.Transpilers).Concat(info.Finalizers))
                {
                    // Patches owned by the separate compatibility id are not counted here.
                    if (patch.owner == "melravex.DraviFen")
                    {
                        applied.Add(patch.PatchMethod.DeclaringType);
                    }
                }
            }
            // The count is pinned, so adding or removing a patch class means updating this number.
            Assert.Equal(34, declared.Count);
            Assert.Empty(declared.Except(applied));
        }
    }
}
