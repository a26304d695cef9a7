using UnityEngine;

namespace DraviFen.CreatureOwnership;

/// <summary>
/// Marks a ward piece whose placement ghost may stand next to players.
/// </summary>
internal sealed class CreatureOwnerWard : MonoBehaviour
{
}
