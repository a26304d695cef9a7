/*
 * Steers the boss's beam by rotating its rigidbody toward the nearest eligible player at no more
 * than 55 degrees per second and by updating its look direction. It keeps the boss in the shared
 * registry of loaded bosses while the component is enabled.
 */
using UnityEngine;

namespace ValheimEndgame
{
    internal sealed class UberYagluth : MonoBehaviour
    {
        private const float TurnRate = 55f;
        private Character character;
        private ZNetView view;
        private Animator animator;

        private void Awake()
        {
            character = GetComponent<Character>();
            view = GetComponent<ZNetView>();
            animator = character.m_animator;
        }

        private void OnEnable() => UberBossRegistry.Loaded.Add(character);
        private void OnDisable() => UberBossRegistry.Loaded.Remove(character);

        // Once per physics step and only while ve_beam plays, the owner turns the body toward the nearest
        // eligible player. The aim is kept flat, so the boss never tilts.
        private void FixedUpdate()
        {
            if (view == null || !view.IsValid() || !view.IsOwner() || character.IsDead()) return;
            if (!animator.GetCurrentAnimatorStateInfo(0).IsName("ve_beam")) return;
            Player target = null;
            float closest = float.MaxValue;
            foreach (Player player in Player.GetAllPlayers())
            {
                if (!UberBossRegistry.Eligible(character, player)) continue;
                // Squared distances order players the same way as true distances but skip a square
                // root; on a tie the earlier player is kept.
                float squared = (player.transform.position - transform.position).sqrMagnitude;
                if (squared >= closest) continue;
                closest = squared;
                target = player;
            }
            if (target == null) return;
            Vector3 toTarget = target.transform.position - transform.position;
            toTarget.y = 0f;
            // A target almost straight above or below leaves a near-zero flat vector with no
            // usable facing, so the turn is skipped.
            if (toTarget.sqrMagnitude < 0.01f) return;
            Quaternion wanted = Quaternion.LookRotation(toTarget);
            // The turn is capped per step; with a 0.02 s step it is 55 × 0.02 = 1.1 degrees.
            character.m_body.rotation = Quaternion.RotateTowards(
                character.m_body.rotation, wanted, TurnRate * Time.fixedDeltaTime);
            character.SetLookDir(toTarget, 0f);
        }
    }
}
