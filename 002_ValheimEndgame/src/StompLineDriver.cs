using UnityEngine;

namespace ValheimEndgame
{
    // Turns the piece along the given heading and sets up every child Aoe
    // for the owner.
    internal sealed class StompLineDriver : MonoBehaviour, IProjectile
    {
        public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
        {
            // Only the flat heading is used; near-zero velocity keeps the current rotation. Child
            // Aoes get only the owner and hitNoise.
            var heading = velocity;
            heading.y = 0f;
            if (heading.sqrMagnitude > 0.001f) transform.rotation = Quaternion.LookRotation(heading);
            var aoes = GetComponentsInChildren<Aoe>(true);
            foreach (var aoe in aoes)
                aoe.Setup(owner, Vector3.zero, hitNoise, null, null, null);
        }

        public string GetTooltipString(int itemQuality) { return ""; }
    }
}
