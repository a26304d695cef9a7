/*
 * Adds two attacks to the boss: a ground slam that shoves and fires five star projectiles, and a
 * vortex whose pulls are timed from a shared start tick. The owner's FixedUpdate watches the
 * animator and writes the vortex start into the ZDO once per cast. Each non-dedicated client's
 * Update, outside a CameraToolsReplay session, reads that tick and works out the seconds elapsed.
 * At each pulse time it plays a shrinking burst and may pull its own local player toward the boss.
 */
using HarmonyLib;
using System.Collections;
using UnityEngine;

namespace ValheimEndgame
{
    internal sealed class UberEikthyr : MonoBehaviour
    {
        private const string VortexStartKey = "VE_VortexStart";
        private const float VortexHoldStart = 2.08f;
        private const string PulseVisual = "fx_eikthyr_stomp";
        private static readonly int Floor = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");
        /// <summary>
        /// Seconds after the vortex start at which pulses fire; they must ascend, since Update
        /// walks them in order and stops at the first one not yet reached.
        /// </summary>
        private static readonly float[] PulseTimes = { 2.38f, 3.88f, 5.38f };
        private static EikthyrSettings Settings => Plugin.Instance?.Catalog?.UberEikthyr ?? Defaults;
        private static readonly EikthyrSettings Defaults = new EikthyrSettings();
        private Character character;
        private ZNetView view;
        private Animator animator;
        /// <summary>
        /// Set once the owner has stamped the current cast, so a vortex state lasting many steps
        /// writes its start only once.
        /// </summary>
        private bool holding;
        /// <summary>
        /// Start tick of the cast whose pulses this client is counting; a new tick in the ZDO
        /// resets pulsesShown, so a fresh cast plays all three pulses again.
        /// </summary>
        private long seenVortex;
        private int pulsesShown;

        private void Awake()
        {
            character = GetComponent<Character>();
            view = GetComponent<ZNetView>();
            animator = character.m_animator;
        }

        private void OnEnable() => UberBossRegistry.Loaded.Add(character);
        private void OnDisable() => UberBossRegistry.Loaded.Remove(character);

        private void FixedUpdate()
        {
            if (view == null || !view.IsValid() || !view.IsOwner() || character.IsDead()) return;
            AnimatorStateInfo info = animator.GetCurrentAnimatorStateInfo(0);
            UpdateVortexOwner(info.IsName("ve_vortex"));
        }

        // Syncs the start of the vortex cast through the boss ZDO (the owner runs this clock, peers read it).
        private void UpdateVortexOwner(bool active)
        {
            if (active && !holding)
            {
                holding = true;
                view.GetZDO().Set(VortexStartKey, ZNet.instance.GetTime().Ticks);
            }
            if (!active) holding = false;
        }

        // Landing shove plus a few star projectiles along the ground.
        internal void Slam(Vector3 origin)
        {
            GetComponent<BossShove>().Trigger(origin, Settings.SlamShoveRadius, Settings.SlamShoveForce);
            GameObject star = Jotunn.Managers.PrefabManager.Instance.GetPrefab("VE_StompLine");
            for (int i = 0; i < 5; i++)
            {
                // Five directions 72 degrees apart cover the full circle: 0, 72, 144, 216 and 288.
                Quaternion rotation = Quaternion.Euler(0f, i * 72f, 0f);
                Object.Instantiate(star, origin, rotation).GetComponent<IProjectile>()
                    .Setup(character, rotation * Vector3.forward, -1f, null, null, null);
            }
        }

        /// <summary>
        /// ZNet time ticks are 100 ns units, so dividing by 1e7 gives seconds; a gap of 23,800,000
        /// ticks is 2.38 s, the first pulse time.
        /// </summary>
        private float Elapsed() => (float)((ZNet.instance.GetTime().Ticks - view.GetZDO().GetLong(VortexStartKey, 0L)) / 1e7);

        private void Update()
        {
            if (view == null || !view.IsValid() || ZNet.instance.IsDedicated() || CameraToolsReplay.InSession) return;
            long start = view.GetZDO().GetLong(VortexStartKey, 0L);
            if (start == 0L) return;
            if (start != seenVortex)
            {
                seenVortex = start;
                pulsesShown = 0;
            }
            float elapsed = Elapsed();
            // After a stall the loop catches up on several pulses in one frame; with elapsed 4.0
            // both 2.38 and 3.88 are counted, but only 3.88 plays, since 2.38 is more than one
            // second behind.
            while (pulsesShown < PulseTimes.Length && elapsed >= PulseTimes[pulsesShown])
            {
                pulsesShown++;
                if (elapsed - PulseTimes[pulsesShown - 1] > 1f) continue; // late joiner: no ceremony for the past
                StartCoroutine(Implosion());
                Pull();
            }
        }

        private void Pull()
        {
            Player player = Player.m_localPlayer;
            if (player == null || character.IsDead() || !UberBossRegistry.Eligible(character, player)) return;
            // Points from the player to the boss and is flattened, so range is measured on the
            // ground plane and the pull stays horizontal.
            Vector3 toPlayer = transform.position - player.transform.position;
            toPlayer.y = 0f;
            float distance = toPlayer.magnitude;
            // The step is PullDistance but never brings the player inside PullMinimum; with
            // distance 10, PullDistance 6 and PullMinimum 5 it is min(6, 5) = 5, ending 5 units
            // from the boss.
            if (distance > Settings.PullRange || distance <= Settings.PullMinimum) return;
            Vector3 destination = player.transform.position
                + toPlayer.normalized * Mathf.Min(Settings.PullDistance, distance - Settings.PullMinimum);
            // Searches 2 above down to 3 below the new spot for floor; with no hit the player
            // keeps their old height.
            if (Physics.Raycast(destination + Vector3.up * 2f, Vector3.down, out RaycastHit floor, 5f, Floor, QueryTriggerInteraction.Ignore))
                destination.y = floor.point.y + 0.1f;
            // Transform and rigidbody are both moved and velocity is cleared, so the body arrives
            // with the transform and carries no earlier momentum.
            player.transform.position = destination;
            player.m_body.position = destination;
            player.m_body.linearVelocity = Vector3.zero;
        }

        private IEnumerator Implosion()
        {
            GameObject burst = UberBossAssets.LocalVisual(PulseVisual, null, transform.position, Quaternion.identity);
            if (burst == null) yield break;
            // Removing the visual's own TimedDestruction leaves its lifetime to this coroutine,
            // which destroys it after the shrink.
            foreach (TimedDestruction timer in burst.GetComponentsInChildren<TimedDestruction>(true))
                Object.Destroy(timer);
            const float duration = 0.7f;
            for (float time = 0f; time < duration; time += Time.deltaTime)
            {
                if (burst == null) yield break;
                burst.transform.position = transform.position;
                // Scale falls linearly from 3.5 to 0.15 over 0.7 s; at 0.35 s it is about 1.83.
                burst.transform.localScale = Vector3.one * Mathf.Lerp(3.5f, 0.15f, time / duration);
                yield return null;
            }
            Object.Destroy(burst);
        }
    }
}
