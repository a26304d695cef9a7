// Stand-in for the optional cameraTools plugin: the replay and staging hooks other mods bind by
// reflection. The replay keeps the objects it is told to record and the builders of recorded
// structures by name prefix; staging keeps the room provider and the staged-creature callback.
using System;
using System.Collections.Generic;
using BepInEx;
using UnityEngine;

namespace cameraTools
{
    [BepInPlugin(PluginGuid, "cameraTools", "1.0.0")]
    public class CameraTools : BaseUnityPlugin
    {
        public const string PluginGuid = "modAuthorName.cameraTools";
    }
}

namespace cameraTools.Replay
{
    public static class ReplayHooks
    {
        public const int Version = 1;

        /// <summary>Objects recorded into the running session, by the name they were recorded under.</summary>
        public static readonly List<KeyValuePair<string, GameObject>> Recorded = new List<KeyValuePair<string, GameObject>>();
        public static readonly Dictionary<string, Func<string, Vector3, Quaternion, GameObject>> Builders = new Dictionary<string, Func<string, Vector3, Quaternion, GameObject>>();

        public static bool Replaying { get; set; }
        public static bool InSession { get; set; }

        public static void Visual(GameObject instance, string name)
        {
            if (InSession)
            {
                Recorded.Add(new KeyValuePair<string, GameObject>(name, instance));
            }
        }

        public static void Structure(GameObject instance, string name) => Visual(instance, name);

        public static void Builder(string prefix, Func<string, Vector3, Quaternion, GameObject> build) => Builders[prefix] = build;
    }
}

namespace cameraTools.Staging
{
    public static class StageHooks
    {
        public const int Version = 1;

        public static Func<string[]> Rooms;
        public static Func<string, Vector3, GameObject> Build;
        public static Func<GameObject, Vector3[]> Anchors;
        public static Action<GameObject, bool> Staged;

        public static void RoomProvider(Func<string[]> rooms, Func<string, Vector3, GameObject> build, Func<GameObject, Vector3[]> anchors)
        {
            Rooms = rooms;
            Build = build;
            Anchors = anchors;
        }

        public static void StagedCreatures(Action<GameObject, bool> staged) => Staged = staged;
    }
}
