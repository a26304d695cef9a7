/*
 * Optionally binds to a replay hooks type in another loaded assembly. Initialize finds the type by
 * assembly and type name and requires its Version constant to equal 1. It then turns the type's
 * static members into delegates and registers RoomInstance.Presentation as the builder for objects
 * prefixed VE_Room_. Until binding succeeds, or after it fails, Replaying and InSession read false
 * and Visual and Structure do nothing.
 */
using HarmonyLib;
using System;
using System.Reflection;
using UnityEngine;

namespace ValheimEndgame
{
    internal static class CameraToolsReplay
    {
        internal const string Guid = "modAuthorName.cameraTools";
        private const string HooksType = "cameraTools.Replay.ReplayHooks";
        private const int ContractVersion = 1;

        private static Func<bool> replaying;
        private static Func<bool> inSession;
        private static Action<GameObject, string> visual;
        private static Action<GameObject, string> structure;

        internal static bool Replaying => replaying != null && replaying();
        internal static bool InSession => inSession != null && inSession();
        internal static void Visual(GameObject instance, string name)
        {
            // Null instances are dropped here, while Structure passes them through.
            if (instance != null) visual?.Invoke(instance, name);
        }
        internal static void Structure(GameObject instance, string name)
            => structure?.Invoke(instance, name);

        internal static void Initialize()
        {
            Type hooks = null;
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (assembly.GetName().Name != "cameraTools") continue;
                hooks = assembly.GetType(HooksType, false);
                if (hooks != null) break;
            }
            // Without the hooks assembly, the bridge stays unbound and logs nothing.
            if (hooks == null) return;

            var version = hooks.GetField("Version", BindingFlags.Public | BindingFlags.Static)
                ?.GetRawConstantValue();
            if (!(version is int) || (int)version != ContractVersion)
            {
                Debug.LogWarning("[Valheim Endgame] This cameraTools has a different replay " +
                    "contract; rooms and boss visuals will not be recorded.");
                return;
            }
            try
            {
                // Delegate creation throws ArgumentException when a hook's signature differs from
                // the expected delegate type.
                replaying = Getter(hooks, "Replaying");
                inSession = Getter(hooks, "InSession");
                visual = Method<Action<GameObject, string>>(hooks, "Visual");
                structure = Method<Action<GameObject, string>>(hooks, "Structure");
                Method<Action<string, Func<string, Vector3, Quaternion, GameObject>>>(hooks, "Builder")(
                    "VE_Room_", RoomInstance.Presentation);
                Debug.Log("[Valheim Endgame] cameraTools found: replays record rooms and boss visuals.");
            }
            catch (Exception exception) when (exception is ArgumentException ||
                exception is InvalidOperationException || exception is MissingMethodException)
            {
                // Every delegate is cleared, so a bind that failed partway leaves no half-working
                // bridge.
                inSession = null;
                replaying = null;
                structure = null;
                visual = null;
                Debug.LogWarning("[Valheim Endgame] cameraTools replay contract could not be " +
                    "bound: " + exception.Message);
            }
        }

        /// <summary>
        /// Binds a public static bool property's getter. A missing property or getter becomes
        /// MissingMethodException, which Initialize catches.
        /// </summary>
        private static Func<bool> Getter(Type hooks, string name)
        {
            var property = hooks.GetProperty(name, BindingFlags.Public | BindingFlags.Static);
            var method = property?.GetGetMethod();
            if (method == null) throw new MissingMethodException(hooks.FullName, name);
            return Method<Func<bool>>(method);
        }

        private static T Method<T>(Type hooks, string name) where T : Delegate
            => Method<T>(hooks.GetMethod(name, BindingFlags.Public | BindingFlags.Static)
                ?? throw new MissingMethodException(hooks.FullName, name));

        private static T Method<T>(MethodInfo method) where T : Delegate
            => (T)Delegate.CreateDelegate(typeof(T), method);
    }
}
