/*
 * Turns a bundled room prefab into a prepared location container, or returns null for a room that
 * fails validation. The source must carry an EndgameRoom with valid references and Teleport
 * components on its entrance and exit; a failure is logged and the room skipped. The copy then
 * gets its references fixed, shaders repaired, "Interior" environment zones changed to "Crypt", a
 * check that the gate has an Animator, and is made static.
 */
namespace ValheimEndgame;

using System;
using Jotunn;
using Jotunn.Managers;
using UnityEngine;

internal static class RoomPrefab
{
    internal static GameObject Prepare(GameObject sourceRoom)
    {
        // Only the source checks are caught; an exception after the copy, such as a gate without
        // an Animator, reaches the caller.
        try
        {
            var source = sourceRoom.GetComponent<EndgameRoom>();
            if (source == null) throw new InvalidOperationException("EndgameRoom component is missing.");
            source.ValidateReferences();
            if (source.Entrance.GetComponent<Teleport>() == null ||
                source.Exit.GetComponent<Teleport>() == null)
                throw new InvalidOperationException("Assigned entrance and exit must have Teleport components.");
        }
        catch (InvalidOperationException error)
        {
            Debug.LogWarning("[Valheim Endgame] Skipping room " +
                sourceRoom.name + ": " + error.Message);
            return null;
        }
        var room = ZoneManager.Instance.CreateLocationContainer(sourceRoom);
        PrefabExtension.FixReferences(room, true);
        RoomShaders.Repair(room);
        foreach (var zone in room.GetComponentsInChildren<EnvZone>(true))
            if (zone.m_environment == "Interior") zone.m_environment = "Crypt";
        var definition = room.GetComponent<EndgameRoom>();
        // References are checked again on the copy, after FixReferences and the shader repair have
        // changed it.
        definition.ValidateReferences();
        if (definition.Gate.GetComponentInChildren<Animator>(true) == null)
            throw new InvalidOperationException("Assigned room gate has no Animator: " + definition.RoomId);
        RoomKit.MakeStatic(room, false);
        return room;
    }
}
