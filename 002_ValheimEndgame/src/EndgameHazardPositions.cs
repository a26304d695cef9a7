/*
 * Lists the hazard and totem kinds an endgame room can place, and pairs one kind with the scene
 * transforms where it appears; the position array defaults to empty, not null.
 */
using System;
using UnityEngine;

namespace ValheimEndgame
{
    public enum EndgameHazardKind
    {
        BearTraps,
        Ballistae,
        Tentacles,
        BroodPods,
        Roots,
        BurningGround,
        MovementTotem,
        AttackTotem,
        EitrTotem,
        HealthTotem,
        ProtectionTotem,
        FrostTotem,
        FireQuadrant0,
        FireQuadrant1,
        FireQuadrant2,
        FireQuadrant3
    }

    [Serializable]
    public sealed class EndgameHazardPositions
    {
        public EndgameHazardKind Kind;
        public Transform[] Positions = Array.Empty<Transform>();
    }
}
