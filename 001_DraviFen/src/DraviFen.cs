/*
 * Lets a player fly and build with the hammer without materials while standing where a Free Build
 * Ward permits it, through Harmony patches on Player, Terminal, Hud and Piece. Flight reuses the
 * game's debug-fly toggle. The wardfly command, or a plain fly typed by a non-admin inside a ward,
 * turns it on and records the flyer. CheckBoundary and logout turn it off, and patched flight
 * queries report the recorded flyer as flying. Each hammer placement is wrapped in an Attempt held
 * in a static field. A check at the ghost's final position decides whether that placement is free,
 * SetCreator tags the new piece's ZDO, and DropResources skips refunds for tagged pieces.
 */
using BepInEx;
using BepInEx.Configuration;
using EpicLoot;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Managers;
using Jotunn.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Security.Cryptography;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Networking;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace DraviFen
{
    internal static class FreeBuildFlight
    {
        private const string Command = "wardfly";
        /// <summary>
        /// Harmony ID that the fly prefix is ordered before and the flight-state postfix is ordered
        /// after.
        /// </summary>
        private const string ServerDevcommands = "server_devcommands";
        /// <summary>
        /// Reads and writes the player's private debug-fly flag directly. This is the game's own
        /// flight state, as opposed to the patched queries below, which also count the ward flyer.
        /// </summary>
        private static readonly AccessTools.FieldRef<Player, bool> NativeFlight =
            AccessTools.FieldRefAccess<Player, bool>("m_debugFly");
        /// <summary>
        /// The player whose flight this class turned on, or null. Only this player is reported as
        /// flying by WardFlightState, and only this player's flight is switched off by Stop.
        /// </summary>
        private static Player _flyer;

        internal static void Register()
        {
            // Typing wardfly again while ward flight is on switches it off. Otherwise the command
            // checks that the player is alive, networked and inside a permitting ward before
            // turning flight on.
            new Terminal.ConsoleCommand(Command, "Toggle flight inside a Free Build Ward that permits you.",
                delegate(Terminal.ConsoleEventArgs args)
                {
                    Player player = Player.m_localPlayer;
                    if (player == null)
                    {
                        return;
                    }
                    if (player == _flyer)
                    {
                        Stop();
                        return;
                    }
                    // IsNone means the player has no network object yet, so ward flight is refused
                    // until it has one.
                    if (player.IsDead() || player.GetZDOID().IsNone() ||
                        !FreeBuildWard.Permits(player.transform.position))
                    {
                        args.Context.AddString("Flight requires an active Free Build Ward that lists you.");
                        return;
                    }
                    // Flight that is already on from another source is left alone and not
                    // recorded, so Stop never switches off flight that this class did not start.
                    if (NativeFlight(player) || player.IsDebugFlying())
                    {
                        args.Context.AddString("Flight is already on.");
                        return;
                    }
                    // The result of ToggleDebugFly is treated as the new flight state, and only a
                    // true result records the player as the flyer.
                    if (player.ToggleDebugFly())
                    {
                        _flyer = player;
                    }
                });
        }

        /// <summary>
        /// Rewrites a plain fly command to wardfly for a non-admin standing in a permitting ward.
        /// Admins and players outside any ward keep the game's own fly handling.
        /// </summary>
        [HarmonyPatch(typeof(Terminal), nameof(Terminal.TryRunCommand))]
        private static class RouteFlyCommand
        {
            /// <summary>
            /// HarmonyBefore orders this prefix ahead of prefixes from server_devcommands, so those
            /// see the rewritten text. Spaces and letter case are ignored, e.g. " FLY " matches.
            /// </summary>
            [HarmonyBefore(ServerDevcommands)]
            private static void Prefix(ref string text)
            {
                if (!String.Equals(text.Trim(), "fly", StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }
                Player player = Player.m_localPlayer;
                if (player != null && !FreeBuildWard.LocalAdmin && FreeBuildWard.Permits(player.transform.position))
                {
                    text = Command;
                }
            }
        }

        /// <summary>
        /// Ends ward flight once its conditions fail: the flyer object is destroyed, is no longer
        /// the local player, has no network object, is dead, or stands where no ward permits
        /// flight.
        /// </summary>
        internal static void CheckBoundary()
        {
            Player flyer = _flyer;
            // Unity's overloaded equality makes a destroyed Player compare equal to null.
            // Assigning null then drops the stale reference without calling ToggleDebugFly on a
            // destroyed object.
            if (flyer == null)
            {
                _flyer = null;
                return;
            }
            if (flyer != Player.m_localPlayer || flyer.GetZDOID().IsNone() || flyer.IsDead())
            {
                Stop();
                return;
            }
            // Only this case shows a message, because the player is still present to read it.
            if (!FreeBuildWard.Permits(flyer.transform.position))
            {
                Stop();
                flyer.Message(MessageHud.MessageType.Center, "Ward flight ended. No active ward permits flight here.");
            }
        }

        /// <summary>
        /// Ends ward flight on logout, so a flyer reference does not outlive the session.
        /// </summary>
        [HarmonyPatch(typeof(Game), nameof(Game.Logout))]
        private static class EndSession
        {
            private static void Prefix()
            {
                Stop();
            }
        }

        /// <summary>
        /// Keeps _flyer in step when flight is switched off by any caller, such as the game's own
        /// fly command. A false result means flight is now off.
        /// </summary>
        [HarmonyPatch(typeof(Player), nameof(Player.ToggleDebugFly))]
        private static class ForgetEndedFlight
        {
            private static void Postfix(Player __instance, bool __result)
            {
                if (!__result && __instance == _flyer)
                {
                    _flyer = null;
                }
            }
        }

        /// <summary>
        /// Clears _flyer before toggling, so the ForgetEndedFlight postfix finds no match and
        /// _flyer stays cleared even if the toggle throws. The toggle only runs while the native
        /// flag is on, so Stop never turns flight on for a player whose flight has already ended.
        /// </summary>
        internal static void Stop()
        {
            Player flyer = _flyer;
            _flyer = null;
            if (flyer != null && !flyer.GetZDOID().IsNone() && NativeFlight(flyer))
            {
                flyer.ToggleDebugFly();
            }
        }

        /// <summary>
        /// Pass-through postfixes on both debug-fly queries. Each returns the original result, or
        /// true for the recorded flyer, so game code that asks these methods counts ward flight as
        /// debug flight.
        /// </summary>
        [HarmonyPatch]
        private static class WardFlightState
        {
            private static IEnumerable<MethodBase> TargetMethods()
            {
                yield return AccessTools.Method(typeof(Player), "IsDebugFlying");
                yield return AccessTools.Method(typeof(Player), "InDebugFlyMode");
            }

            /// <summary>
            /// Ordered after server_devcommands' postfixes so they do not overwrite this answer.
            /// The object casts make the test a plain reference comparison that skips Unity's
            /// overloaded equality.
            /// </summary>
            [HarmonyAfter(ServerDevcommands)]
            private static bool Postfix(bool result, Player __instance)
            {
                return result || (object)__instance == (object)_flyer;
            }
        }
    }

    internal static class FreeBuildPlacement
    {
        /// <summary>
        /// ZDO key for the flag that marks a piece as placed without materials. ConstructionRefund
        /// reads it.
        /// </summary>
        private static readonly int FreePiece = "Braterel_FreeBuildPiece".GetStableHashCode();
        /// <summary>
        /// The hammer placement in progress. TryPlace sets it for the length of one TryPlacePiece
        /// call, and it is null otherwise.
        /// </summary>
        private static Attempt _attempt;
        private static readonly AccessTools.FieldRef<Player, GameObject> Ghost =
            AccessTools.FieldRefAccess<Player, GameObject>("m_placementGhost");
        private static readonly AccessTools.FieldRef<Piece, ZNetView> View =
            AccessTools.FieldRefAccess<Piece, ZNetView>("m_nview");
        /// <summary>
        /// The HaveRequirements overload that the hammer transpiler searches for in
        /// UpdatePlacement.
        /// </summary>
        private static readonly MethodInfo Requirements = AccessTools.Method(typeof(Player), "HaveRequirements",
            new[] { typeof(Piece), typeof(Player.RequirementMode) });

        /// <summary>
        /// For CanBuild checks at a ghost standing in a permitting ward, the check runs against the
        /// ghost's Piece with an empty requirement list, so it passes without materials. The
        /// finalizer puts the list back even if the original method throws.
        /// </summary>
        [HarmonyPatch(typeof(Player), nameof(Player.HaveRequirements),
            new[] { typeof(Piece), typeof(Player.RequirementMode) })]
        private static class CheckMaterials
        {
            [HarmonyPriority(Priority.First)]
            private static void Prefix(Player __instance, ref Piece piece,
                Player.RequirementMode mode, out PreviewCost __state)
            {
                __state = mode == Player.RequirementMode.CanBuild ? PreviewCost.Apply(__instance, ref piece) : null;
            }

            private static void Finalizer(PreviewCost __state)
            {
                if (__state != null)
                {
                    __state.Restore();
                }
            }
        }

        /// <summary>
        /// Does the same swap for the build HUD, for any requirement mode, so the piece info lists
        /// no materials wherever placement would be free.
        /// </summary>
        [HarmonyPatch(typeof(Hud), nameof(Hud.SetupPieceInfo))]
        private static class ShowMaterials
        {
            [HarmonyPriority(Priority.First)]
            private static void Prefix(ref Piece piece, out PreviewCost __state)
            {
                __state = PreviewCost.Apply(Player.m_localPlayer, ref piece);
            }

            private static void Finalizer(PreviewCost __state)
            {
                if (__state != null)
                {
                    __state.Restore();
                }
            }
        }

        /// <summary>
        /// Holds one ghost Piece's requirement array while it is swapped out. The field gets a new
        /// empty array rather than being emptied in place, so the saved array and any other Piece
        /// holding it stay untouched until Restore puts it back.
        /// </summary>
        private sealed class PreviewCost
        {
            private readonly Piece _ghost;
            private readonly Piece.Requirement[] _resources;

            private PreviewCost(Piece ghost)
            {
                _ghost = ghost;
                _resources = ghost.m_resources;
                ghost.m_resources = new Piece.Requirement[0];
            }

            /// <summary>
            /// Returns null and leaves piece unchanged unless the player is a placement candidate
            /// with an active ghost of the same name standing in a permitting ward. In that case
            /// piece is redirected to the ghost's Piece.
            /// </summary>
            internal static PreviewCost Apply(Player player, ref Piece piece)
            {
                if (player == null || !FreeAtGhost(player, piece))
                {
                    return null;
                }
                piece = Ghost(player).GetComponent<Piece>();
                return new PreviewCost(piece);
            }

            internal void Restore()
            {
                _ghost.m_resources = _resources;
            }
        }

        /// <summary>
        /// State for one hammer placement. Free is set at the final ghost check, and Marked is set
        /// once SetCreator has tagged the new piece's ZDO.
        /// </summary>
        private sealed class Attempt
        {
            internal readonly Piece Piece;
            internal bool Free;
            internal bool Marked;

            internal Attempt(Piece piece)
            {
                Piece = piece;
            }
        }

        /// <summary>
        /// Rewrites three points in UpdatePlacement. The first material check becomes
        /// CheckBeforeSnap. The TryPlacePiece call becomes TryPlace, with an extra out flag stored
        /// in a new local. That flag is then ORed into the free-build global key lookup that
        /// follows, so the rest of the method acts as if that key were set whenever the piece was
        /// placed free. Each ThrowIfInvalid makes the patch fail instead of emitting partial code.
        /// </summary>
        [HarmonyPatch(typeof(Player), "UpdatePlacement")]
        private static class HammerCost
        {
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions, ILGenerator generator)
            {
                LocalBuilder placed = generator.DeclareLocal(typeof(bool));
                CodeMatcher matcher = new CodeMatcher(instructions);
                matcher
                    .MatchStartForward(new CodeMatch(i => i.Calls(Requirements)))
                        .ThrowIfInvalid("Hammer material check missing")
                        .SetInstructionAndAdvance(CodeInstruction.Call(typeof(HammerCost), nameof(CheckBeforeSnap)))
                    .MatchStartForward(new CodeMatch(i => i.Calls(AccessTools.Method(typeof(Player), "TryPlacePiece"))))
                        .ThrowIfInvalid("Hammer placement missing")
                        .InsertAndAdvance(new CodeInstruction(OpCodes.Ldloca, placed))
                        .SetInstructionAndAdvance(CodeInstruction.Call(typeof(HammerCost), nameof(TryPlace)));
                MethodInfo freeBuildKey = AccessTools.Method(typeof(Piece), "FreeBuildKey");
                MethodInfo getKey = AccessTools.Method(typeof(ZoneSystem), nameof(ZoneSystem.GetGlobalKey),
                    new[] { typeof(GlobalKeys) });
                // MatchEndForward leaves the cursor on the GetGlobalKey call, and Advance(1)
                // inserts right after it, where its bool is on the stack. For example, key false
                // and placed-free true gives true.
                matcher
                    .MatchEndForward(new CodeMatch(i => i.Calls(freeBuildKey)), new CodeMatch(i => i.Calls(getKey)))
                        .ThrowIfInvalid("Hammer free-build key missing")
                        .Advance(1)
                        .Insert(new CodeInstruction(OpCodes.Ldloc, placed), new CodeInstruction(OpCodes.Or));
                return matcher.InstructionEnumeration();
            }

            /// <summary>
            /// Skips the material check for any candidate, wherever its ghost stands. The real
            /// check is repeated by CheckFinalPoint inside TryPlacePiece, at the ghost's final
            /// position.
            /// </summary>
            private static bool CheckBeforeSnap(Player player, Piece piece, Player.RequirementMode mode)
            {
                return IsCandidate(player, piece) || player.HaveRequirements(piece, mode);
            }

            /// <summary>
            /// Non-candidates place as usual. For a candidate, a fresh Attempt is published for the
            /// call and the previous one is restored afterward, even on an exception. free is true
            /// only if the piece was placed and SetCreator marked it.
            /// </summary>
            private static bool TryPlace(Player player, Piece piece, out bool free)
            {
                free = false;
                if (!IsCandidate(player, piece))
                {
                    return player.TryPlacePiece(piece);
                }
                Attempt saved = _attempt;
                Attempt current = new Attempt(piece);
                _attempt = current;
                try
                {
                    bool placed = player.TryPlacePiece(piece);
                    free = placed && current.Marked;
                    return placed;
                }
                finally
                {
                    _attempt = saved;
                }
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.TryPlacePiece), new[] { typeof(Piece) })]
        private static class FinalPlacement
        {
            // Skipping the original makes TryPlacePiece return false, so only local admins can
            // place the ward piece itself.
            private static bool Prefix(Player __instance, Piece piece)
            {
                if (piece.name != "BraterelFreeBuildWard" || FreeBuildWard.LocalAdmin)
                {
                    return true;
                }
                __instance.Message(MessageHud.MessageType.Center, "Only admins can place a Free Build Ward.");
                return false;
            }

            // Inserts a call to CheckFinalPoint right after the ghost update. A false result makes
            // the method return false at once; otherwise execution jumps to the label on the
            // instruction that originally followed.
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions, ILGenerator generator)
            {
                Label proceed = generator.DefineLabel();
                CodeMatcher matcher = new CodeMatcher(instructions);
                matcher.MatchEndForward(new CodeMatch(i => i.Calls(AccessTools.Method(typeof(Player), "UpdatePlacementGhost"))))
                    .ThrowIfInvalid("Final placement ghost update missing")
                    .Advance(1).AddLabels(proceed).Insert(
                        new CodeInstruction(OpCodes.Ldarg_0),
                        new CodeInstruction(OpCodes.Ldarg_1),
                        CodeInstruction.Call(typeof(FreeBuildPlacement), nameof(CheckFinalPoint)),
                        new CodeInstruction(OpCodes.Brtrue, proceed),
                        new CodeInstruction(OpCodes.Ldc_I4_0),
                        new CodeInstruction(OpCodes.Ret));
                return matcher.InstructionEnumeration();
            }
        }

        /// <summary>
        /// A placement is a candidate only when wards are active, the piece is the local player's
        /// selected piece, the build tool is the hammer, the piece is gated by the FreeBuild global
        /// key, and it has a ZNetView. The ghost position is not checked here.
        /// </summary>
        private static bool IsCandidate(Player player, Piece piece)
        {
            return FreeBuildWard.Active && player == Player.m_localPlayer && piece != null &&
                player.GetSelectedPiece() == piece &&
                player.GetBuildTool().name == PieceTables.Hammer &&
                piece.FreeBuildKey() == GlobalKeys.FreeBuild &&
                piece.GetComponent<ZNetView>() != null;
        }

        /// <summary>
        /// Adds the ghost checks: the ghost must exist, be active, carry the piece's name and stand
        /// where a ward permits it.
        /// </summary>
        private static bool FreeAtGhost(Player player, Piece piece)
        {
            if (!IsCandidate(player, piece))
            {
                return false;
            }
            GameObject preview = Ghost(player);
            return preview != null && preview.activeSelf && preview.name == piece.name &&
                FreeBuildWard.Permits(preview.transform.position);
        }

        /// <summary>
        /// Acts only inside TryPlace's attempt for the same piece, and other placements pass
        /// through. Free is decided here, at the ghost's final position. The following
        /// HaveRequirements call goes through CheckMaterials, so a free ghost passes, and any other
        /// placement needs real materials or disabled placement cost.
        /// </summary>
        private static bool CheckFinalPoint(Player player, Piece piece)
        {
            Attempt attempt = _attempt;
            if (attempt == null || attempt.Piece != piece)
            {
                return true;
            }
            attempt.Free = FreeAtGhost(player, piece);
            if (player.PlacementCostDisabled || player.HaveRequirements(piece, Player.RequirementMode.CanBuild))
            {
                return true;
            }
            player.Message(MessageHud.MessageType.Center, "$msg_missingrequirement");
            return false;
        }

        /// <summary>
        /// Tags the piece created by the current free attempt. The prefab hash and the ghost
        /// position must both match, so other pieces created during the same call are not tagged,
        /// and Marked prevents a second tag.
        /// </summary>
        [HarmonyPatch(typeof(Piece), nameof(Piece.SetCreator))]
        private static class MarkPlacedPiece
        {
            private static void Postfix(Piece __instance, long uid)
            {
                Attempt attempt = _attempt;
                if (attempt == null || !attempt.Free || attempt.Marked ||
                    Player.m_localPlayer.GetPlayerID() != uid)
                {
                    return;
                }
                ZDO zdo = View(__instance).GetZDO();
                if (zdo == null || zdo.GetPrefab() != attempt.Piece.name.GetStableHashCode() ||
                    __instance.transform.position != Ghost(Player.m_localPlayer).transform.position)
                {
                    return;
                }
                zdo.Set(FreePiece, true);
                attempt.Marked = true;
            }
        }

        /// <summary>
        /// Returning false skips the original, so removing a tagged piece drops no materials.
        /// Pieces without a valid view or without the flag refund as usual.
        /// </summary>
        [HarmonyPatch(typeof(Piece), nameof(Piece.DropResources))]
        private static class ConstructionRefund
        {
            private static bool Prefix(Piece __instance)
            {
                ZNetView view = View(__instance);
                return view == null || !view.IsValid() || !view.GetZDO().GetBool(FreePiece, false);
            }
        }
    }
}
