/*
 * Checks a bundled room blueprint and turns it into a location container, returning null with a
 * warning when the first checks fail. After cloning, it fixes references, repairs shaders and
 * changes "Interior" environments to "Crypt". It then requires the environment zone and music
 * volumes to sit on the room boundary, checks both gates for animators and marks the result
 * static. Failures after cloning throw instead of skipping the room.
 */
using System;
using System.Linq;
using BepInEx;
using Jotunn;
using Jotunn.Managers;
using SoftReferenceableAssets;
using UnityEngine;

namespace ValheimEndgame;

/// <summary>Creates registered prefabs from the bundled room blueprints.</summary>
internal static class RoomPrefab
{
    internal static GameObject Prepare(GameObject sourceRoom)
    {
        EndgameRoom definition = sourceRoom.GetComponent<EndgameRoom>();
        // Only these pre-clone checks are caught; later exceptions reach the caller.
        try
        {
            if (definition == null)
                throw new InvalidOperationException("EndgameRoom component is missing.");
            definition.ValidateReferences();
            if (definition.Entrance.GetComponent<Teleport>() == null || definition.Exit.GetComponent<Teleport>() == null)
                throw new InvalidOperationException("Assigned entrance and exit must have Teleport components.");
        }
        catch (InvalidOperationException error)
        {
            Debug.LogWarning("[Valheim Endgame] Skipping room " + sourceRoom.name + ": " + error.Message);
            return null;
        }

        GameObject gameObject = ZoneManager.Instance.CreateLocationContainer(sourceRoom);
        gameObject.FixReferences(true);
        RoomShaders.Repair(gameObject);
        foreach (EnvZone zone in gameObject.GetComponentsInChildren<EnvZone>(true))
            if (zone.m_environment == "Interior") zone.m_environment = "Crypt";
        EndgameRoom endgameRoom = gameObject.GetComponent<EndgameRoom>();
        // Revalidated on the clone because FixReferences has just rewritten its references.
        endgameRoom.ValidateReferences();
        EnvZone[] authoredZones = gameObject.GetComponentsInChildren<EnvZone>(true);
        // Exactly one environment zone is allowed, and it must be on the boundary object itself.
        if (authoredZones.Length != 1 || authoredZones[0].gameObject != endgameRoom.Boundary.gameObject)
            throw new InvalidOperationException("Room environment must use the Room Boundary: " + endgameRoom.RoomId);
        foreach (MusicVolume music in gameObject.GetComponentsInChildren<MusicVolume>(true))
        {
            if (music.gameObject != endgameRoom.Boundary.gameObject)
                throw new InvalidOperationException("Room music must use the Room Boundary: " + endgameRoom.RoomId);
            // Music bounds are taken only from the boundary box's center and size, with the
            // room-size and location-radius sources switched off.
            music.m_sizeFromRoom = null;
            music.m_addRadiusFromLocation = false;
            music.m_boundsInner = new Bounds(endgameRoom.Boundary.center, endgameRoom.Boundary.size);
        }
        if (endgameRoom.Gate.GetComponentInChildren<Animator>(true) == null)
            throw new InvalidOperationException("Assigned room gate has no Animator: " + endgameRoom.RoomId);
        if (endgameRoom.EntranceGate.GetComponentInChildren<Animator>(true) == null)
            throw new InvalidOperationException("Assigned entrance gate has no Animator: " + endgameRoom.RoomId);
        RoomKit.MakeStatic(gameObject, false);
        return gameObject;
    }
}
