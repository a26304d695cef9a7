/*
 * Defines a frozen horde encounter event and loads the materials its visuals use. Validate and
 * Number check the parameters. PrepareEncounter stores one serialized creature entry per room and
 * index in the snapshot parameters, and BuildStage later reads them back. BuildStage spawns a
 * monolith, then the creatures and their ice once the monolith's timer is running. A per-room flag
 * holding the run id keeps a room from being rebuilt in the same run, and AddRewards turns counted
 * kills into Frost Shards. FrozenHordeAssets picks a platform bundle, takes two materials from it
 * and unloads it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace ValheimEndgame
{
    internal sealed class FrozenHordeEvent : EncounterEvent
    {
        internal const string EventId = "frozen_horde";

        internal override string Id => EventId;
        internal override string OfferingBase => "FreezeGland";
        internal override string OfferingName => "Frozen Horde Offering";
        internal override string OfferingDescription => "Adds a frozen horde to each stage. Start its monolith to raise the horde, break the ice off the enemies you choose before time runs out, then fight them when they wake.";

        /// <summary>
        /// NumberStyles.None rejects signs, spaces and separators. A missing key, unparsable text
        /// or a value outside 1 to maximum all throw the same message: for example "7" for
        /// creatures with maximum 6 throws.
        /// </summary>
        internal static int Number(IReadOnlyDictionary<string, string> parameters,
            string key, int maximum)
        {
            if (!parameters.TryGetValue(key, out var text) ||
                !int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture,
                    out var value) || value < 1 || value > maximum)
            {
                throw new ArgumentException(key + " must be between 1 and " + maximum + ".");
            }
            return value;
        }

        internal override void Validate(IReadOnlyDictionary<string, string> parameters)
        {
            // Any key outside the three names is rejected. Number then throws on a missing key, so
            // all three must be present.
            foreach (var name in parameters.Keys)
            {
                if (name != "creatures" && name != "duration" && name != "currencyPerKill")
                {
                    throw new ArgumentException("Unknown parameter " + name);
                }
            }
            Number(parameters, "creatures", 6);
            Number(parameters, "duration", 60);
            Number(parameters, "currencyPerKill", 100);
        }

        internal override string TierProblem(IReadOnlyDictionary<string, string> parameters,
            int tier)
        {
            // A null result means no problem. A message is returned when the shard item prefab is
            // not found in ObjectDB.
            return ObjectDB.instance.GetItemPrefab("ve_frost_shards") == null
                ? "Frost Shards are unavailable."
                : null;
        }

        internal override string RewardText(IReadOnlyDictionary<string, string> parameters,
            int tier)
        {
            int each = Number(parameters, "currencyPerKill", 100);
            // Creatures is read straight from the dictionary without a check, so this relies on
            // parameters that Validate has accepted.
            return each + " Frost Shard" + (each == 1 ? "" : "s") +
                " per released enemy killed, collected after completing the encounter. " +
                "Spend them on idols at Drelthor. Adds " + parameters["creatures"] +
                " horde creatures per stage.";
        }

        internal override void PrepareEncounter(EncounterDefinition definition,
            EventSnapshot snapshot)
        {
            int creatures = Number(snapshot.Parameters, "creatures", 6);
            // This is the last wave whose index is a multiple of 3 and has no boss entry, or 0 if
            // no wave qualifies. For example, with 9 waves where wave 6 holds the boss, the
            // candidates are 0 and 3, so lastBosslessWave is 3.
            int lastBosslessWave = Enumerable.Range(0, definition.Waves.Count)
                .Where(index => index % 3 == 0 &&
                    !definition.Waves[index].Any(entry => entry.Role == "boss"))
                .DefaultIfEmpty(0)
                .Last();
            // Each room covers three waves, so 7 waves give rooms 0, 1 and 2 (starting at waves 0,
            // 3 and 6). With no waves, no entries are written.
            for (int room = 0; room * 3 < definition.Waves.Count; ++room)
            {
                // Each room draws from its first wave, but never from a wave past lastBosslessWave. In the
                // 9-wave example, room 2 uses Min(6, 3) = 3, so its horde has no boss entries.
                var pool = definition.Waves[Math.Min(room * 3, lastBosslessWave)];
                // Picks are made with replacement, so one source can appear several times. Amount
                // is forced to 1 while the star range is copied, and the creature{room}_{index}
                // keys are the ones BuildStage reads back.
                for (int index = 0; index < creatures; ++index)
                {
                    var source = pool[UnityEngine.Random.Range(0, pool.Count)];
                    snapshot.Parameters[$"creature{room}_{index}"] = Yaml.Writer.Serialize(new CreatureEntry
                    {
                        Prefab = source.Prefab,
                        Amount = 1,
                        MinStars = source.MinStars,
                        MaxStars = source.MaxStars
                    });
                }
            }
        }

        internal override void BuildStage(EventStage stage)
        {
            const string monolithPrefab = "ve_event_horde_monolith";
            const string icePrefab = "ve_event_horde_ice";
            // The flag counts as set only when it holds the current run id, so a value left by
            // another run does not skip the build.
            string doneFlag = "VE_Hazard_Event/" + Id + "/" + stage.Snapshot.Slot +
                "/complete/Room/" + stage.RoomIndex;
            if (stage.Run.SavedData.GetString(doneFlag, "") == stage.Run.RunId)
            {
                return;
            }

            // This key ties the monolith, creatures and ice of one slot and room within this run
            // together.
            string group = stage.Run.RunId + ":" + Id + ":" + stage.Snapshot.Slot +
                ":" + stage.RoomIndex;
            int count = Number(stage.Parameters, "creatures", 6);
            stage.SpawnOnce("monolith", monolithPrefab, instance =>
            {
                var zdo = instance.GetComponent<ZNetView>().GetZDO();
                zdo.Set("VE_HordeKey", group);
                zdo.Set("VE_HordeAnchor", true);
                zdo.Set("VE_HordeCount", count);
                zdo.Set("VE_HordeDuration", Number(stage.Parameters, "duration", 60));
                zdo.Set("VE_HordeEvent", Id);
                zdo.Set("VE_HordeSlot", stage.Snapshot.Slot);
                zdo.Set("VE_HordeRoom", stage.RoomIndex);
            });
            // The monolith is found again among the active room records by its anchor flag and
            // group key, and its timer is read from that record.
            var anchor = stage.Run.ActiveRoomRecords().FirstOrDefault(record =>
                record.GetBool("VE_HordeAnchor", false) &&
                record.GetString("VE_HordeKey", "") == group);
            // Returning here saves no flag, so the stage is built again on a later pass once the
            // timer starts.
            if (anchor == null || FrozenHorde.EndSeconds(anchor) <= 0D)
            {
                return; // It has not started; the player decides when.
            }
            // After expiry the room is marked done without spawning the horde.
            if (FrozenHorde.Expired(anchor))
            {
                stage.Run.SaveEventFlag(doneFlag);
                return;
            }
            // Each member lookup needs the group, the index, a non-anchor record and a
            // VE_HazardSlot equal to this slot string. If no such record exists, that creature
            // gets no ice.
            for (int index = 0; index < count; ++index)
            {
                string slot = "Event/" + Id + "/" + stage.Snapshot.Slot + "/horde" + index +
                    "/Room/" + stage.RoomIndex;
                // The room index must match the one PrepareEncounter used when writing the key, or
                // the lookup fails.
                var entry = Yaml.CompatibleReader.Deserialize<CreatureEntry>(
                    stage.Parameters["creature" + stage.RoomIndex + "_" + index]);
                stage.SpawnOnce("horde" + index, entry.Prefab, instance =>
                {
                    var zdo = instance.GetComponent<ZNetView>().GetZDO();
                    zdo.Set("VE_HordeKey", group);
                    zdo.Set("VE_HordeIndex", index);
                    SlsIntegration.Apply(instance.GetComponent<Character>(), entry,
                        stage.Run.Effects);
                    instance.AddComponent<FrozenHordeMember>();
                });
                var member = stage.Run.ActiveRoomRecords().FirstOrDefault(record =>
                    record.GetString("VE_HordeKey", "") == group &&
                    record.GetInt("VE_HordeIndex", -1) == index &&
                    !record.GetBool("VE_HordeAnchor", false) &&
                    record.GetString("VE_HazardSlot", "") == slot);
                if (member == null)
                {
                    continue;
                }
                stage.SpawnOnce("ice" + index, icePrefab, instance =>
                {
                    instance.transform.position = member.GetPosition();
                    var zdo = instance.GetComponent<ZNetView>().GetZDO();
                    zdo.SetPosition(instance.transform.position);
                    zdo.Set("VE_HordeKey", group);
                    zdo.Set("VE_HordeIndex", index);
                    // Scale the ice to enclose the creature.
                    var creature = ZNetScene.instance.FindInstance(member.m_uid);
                    Character character = creature == null ? null :
                        creature.GetComponent<Character>();
                    if (character != null)
                    {
                        // The size has floors of 2.5 wide and 3.5 high, then is divided by those
                        // same floors. For example, radius 2 at scale 1.5 gives 7.2 wide, or x
                        // scale 2.88, while height 2 at scale 1 gives 2.4, raised to 3.5, or y
                        // scale 1. Without a Character, the scale is neither changed nor stored.
                        float spread = Mathf.Max(2.5f, character.GetRadius() *
                            character.transform.localScale.x * 2.4f);
                        float height = Mathf.Max(3.5f, character.GetHeight() *
                            character.transform.localScale.y * 1.2f);
                        Vector3 scale = new Vector3(spread / 2.5f, height / 3.5f, spread / 2.5f);
                        instance.transform.localScale = scale;
                        zdo.Set("VE_HordeIceScale", scale);
                    }
                });
            }
            // The flag is saved even when some members had no record and got no ice.
            stage.Run.SaveEventFlag(doneFlag);
        }

        internal override bool BuildsAfterClear => true;

        internal override bool AcceptProgress(int room, string key)
        {
            // Accepts rooms 0 to 14 and only the keys horde0 to horde5, which match the spawn keys
            // up to the six-creature maximum. For example, "horde6" and "horde10" are rejected.
            return room >= 0 && room < 15 && key.Length == 6 &&
                key.StartsWith("horde", StringComparison.Ordinal) &&
                key[5] >= '0' && key[5] <= '5';
        }

        internal override void AddRewards(EventRewards rewards)
        {
            // The shards are split into stacks of at most 999: 2500 gives 999, 999 and 502. Zero
            // or a negative total adds nothing.
            int currency = Currency(rewards.Parameters, rewards.Counter("kills"));
            while (currency > 0)
            {
                int stack = Math.Min(currency, 999);
                rewards.Add("ve_frost_shards", stack);
                currency -= stack;
            }
        }

        internal static int Currency(IReadOnlyDictionary<string, string> parameters, int kills)
        {
            // Checked arithmetic throws OverflowException instead of wrapping when kills times the
            // rate exceeds int range.
            return checked(kills * Number(parameters, "currencyPerKill", 100));
        }
    }

    /// <summary>
    /// Both materials stay null when Load returns early or fails, so callers check the Supported
    /// properties before use.
    /// </summary>
    internal static class FrozenHordeAssets
    {
        internal static Material Ice { get; private set; }
        internal static Material FrostScreen { get; private set; }

        /// <summary>
        /// These are false when the material, its shader, or support for that shader on the current
        /// device is missing.
        /// </summary>
        internal static bool IceSupported => Ice != null && Ice.shader != null &&
            Ice.shader.isSupported;
        internal static bool FrostScreenSupported => FrostScreen != null &&
            FrostScreen.shader != null && FrostScreen.shader.isSupported;

        internal static void Load()
        {
            // Without a graphics device there is nothing to load.
            if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null)
            {
                return;
            }
            // The macOS editor and player get the osx bundle, and every other platform gets the
            // windows one.
            RuntimePlatform platform = Application.platform;
            string resource = platform == RuntimePlatform.OSXEditor ||
                platform == RuntimePlatform.OSXPlayer ? "ValheimEndgame.hordelook_osx" :
                "ValheimEndgame.hordelook_windows";
            using var stream = typeof(Plugin).Assembly.GetManifestResourceStream(resource) ??
                throw new InvalidOperationException(
                    "Frozen horde look bundle missing: " + resource);
            // The resource stream is copied into memory because AssetBundle.LoadFromMemory takes a
            // byte array.
            using var copy = new System.IO.MemoryStream();
            stream.CopyTo(copy);
            var bundle = AssetBundle.LoadFromMemory(copy.ToArray()) ??
                throw new InvalidOperationException(
                    "Cannot load the frozen horde look bundle " + resource);
            try
            {
                Ice = Load(bundle, "VE_Look_HordeIce");
                FrostScreen = Load(bundle, "VE_HordeFrostScreen");
            }
            finally
            {
                // Unload(false) releases the bundle but keeps the materials already loaded from
                // it. The finally block runs this even when a material is missing and throws.
                bundle.Unload(false);
            }
            // An unsupported shader only logs a warning, so loading still completes.
            if (!IceSupported)
            {
                Debug.LogWarning("[Valheim Endgame] The frozen horde ice shader is not " +
                    "supported on this graphics device. Frozen creatures show only the " +
                    "frost crust.");
            }
            if (!FrostScreenSupported)
            {
                Debug.LogWarning("[Valheim Endgame] The frozen horde screen shader is not " +
                    "supported on this graphics device. The screen effect is off.");
            }
        }

        private static Material Load(AssetBundle bundle, string name)
        {
            // A missing material throws instead of returning null, so Ice and FrostScreen are
            // never assigned a missing asset.
            return bundle.LoadAsset<Material>(name) ??
                throw new InvalidOperationException(
                    "Frozen horde look bundle material missing: " + name);
        }
    }
}
