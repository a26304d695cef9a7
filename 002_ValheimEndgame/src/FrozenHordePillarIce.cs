/*
 * Runs the pillar's ice fragments through a state machine that every Update feeds from the
 * networked record. An end time above zero means a horde has started, and running also needs it
 * unexpired. The first look picks intact, instantly hung or removed. From Intact a start lifts the
 * fragments to their hang poses. Lifting and Hanging fall into Falling once the run stops, and
 * Falling destroys the ice when it finishes. The per-fragment arrays are indexed by child index,
 * so every loop depends on the Ice children staying in the same order. One material is built on
 * first use and shared by every pillar.
 */
using UnityEngine;

namespace ValheimEndgame
{
    // The pillar's ice while the horde runs: its fragments lift out and drift, each about its own axis, and
    // once the horde ends they fall outward, skid to a stop and shrink away.
    internal sealed class FrozenHordePillarIce : MonoBehaviour
    {
        private const string IceName = "Ice";
        private const float LiftSeconds = 0.9f;
        private const float DriftDegreesPerSecond = 4f;
        private const float Gravity = 9.81f;
        private const float SkidFriction = 3f;
        private const float LandedHeight = 0.15f;
        private const float LieSeconds = 1.6f;
        private const float ShrinkSeconds = 0.8f;
        /// <summary>
        /// Unknown holds only until the first Update reads the record.
        /// </summary>
        private enum State { Unknown, Intact, Lifting, Hanging, Falling }

        /// <summary>
        /// Static, so every pillar shares one instance.
        /// </summary>
        private static Material look;
        private ZNetView net;
        private Transform ice;
        private State state;
        /// <summary>
        /// Time.time when the current state began; Lift and Fall measure their progress from it.
        /// </summary>
        private float changed;
        private Vector3[] restPositions = new Vector3[0];
        private Quaternion[] restRotations = new Quaternion[0];
        private Vector3[] hangPositions = new Vector3[0];
        private Quaternion[] hangRotations = new Quaternion[0];
        private Vector3[] driftAxes = new Vector3[0];
        private Vector3[] velocities = new Vector3[0];
        private Vector3[] scales = new Vector3[0];

        private void Awake()
        {
            net = GetComponent<ZNetView>();
            ice = transform.Find(IceName);
            Material sheen = Look();
            // Without a supported ice material or an Ice child, the renderers keep their own
            // materials.
            if (sheen == null || ice == null)
            {
                return;
            }
            foreach (MeshRenderer renderer in ice.GetComponentsInChildren<MeshRenderer>(true))
            {
                renderer.sharedMaterial = sheen;
            }
        }

        private static Material Look()
        {
            if (look != null)
            {
                return look;
            }
            if (!FrozenHordeAssets.IceSupported)
            {
                return null;
            }
            // Sets the properties on a copy so the FrozenHordeAssets.Ice asset itself is left
            // unchanged.
            look = new Material(FrozenHordeAssets.Ice) { name = "VE_PillarIce" };
            look.SetFloat("_Extrude", 0);
            look.SetFloat("_Opacity", 0.45f);
            look.SetFloat("_BumpTiling", 1);
            return look;
        }

        private void Update()
        {
            // Once Remove clears ice, this pillar stops updating for good.
            if (ice == null || !net.IsValid())
            {
                return;
            }
            ZDO record = net.GetZDO();
            bool active = FrozenHorde.EndSeconds(record) > 0;
            // Active but not running means the horde has ended.
            bool running = active && !FrozenHorde.Expired(record);
            switch (state)
            {
                case State.Unknown:
                    // First sight of this pillar.
                    if (!active)
                    {
                        Enter(State.Intact);
                    }
                    else if (running)
                    {
                        // Already running: the hang is set instantly, with no rise and no start
                        // sound.
                        Hang(true, record);
                    }
                    else
                    {
                        // Already ended: the ice is removed at once, without the fall.
                        Remove();
                    }
                    break;
                case State.Intact:
                    if (active)
                    {
                        // The horde just began, so it gets the visible rise.
                        Hang(false, record);
                    }
                    break;
                case State.Lifting:
                    // Lift still moves this frame before the check; Drop reads live positions, so
                    // a drop mid-rise falls from where the fragments are.
                    Lift();
                    if (!running)
                    {
                        Drop();
                    }
                    break;
                case State.Hanging:
                    Drift();
                    if (!running)
                    {
                        Drop();
                    }
                    break;
                case State.Falling:
                    Fall();
                    break;
            }
        }

        private void Enter(State next)
        {
            state = next;
            changed = Time.time;
        }

        private void Hang(bool instantly, ZDO record)
        {
            int count = ice.childCount;
            restPositions = new Vector3[count];
            restRotations = new Quaternion[count];
            hangPositions = new Vector3[count];
            hangRotations = new Quaternion[count];
            driftAxes = new Vector3[count];
            // From the record, so clients and every later load hang the same pillar the same way.
            System.Random random = new System.Random(record.m_uid.GetHashCode());
            // Maps NextDouble's [0, 1) onto [min, max), e.g. 0.5 in Range(0.35f, 0.8f) gives
            // 0.575.
            float Range(float min, float max) { return min + (float)random.NextDouble() * (max - min); }
            for (int index = 0; index < count; index++)
            {
                Transform fragment = ice.GetChild(index);
                // The colliders stay off while the fragments hang and fall, until the whole Ice
                // object is destroyed.
                foreach (Collider collider in fragment.GetComponents<Collider>())
                {
                    collider.enabled = false;
                }
                restPositions[index] = fragment.localPosition;
                restRotations[index] = fragment.localRotation;
                Vector3 away = new Vector3(fragment.localPosition.x, 0, fragment.localPosition.z);
                // A fragment within 0.1 of the axis (squared length under 0.01), e.g. at (0.05, 0,
                // 0.05) with 0.005, is pushed forward instead of along a near-zero vector.
                away = away.sqrMagnitude < 0.01f ? Vector3.forward : away.normalized;
                // Out from the centre and up.
                hangPositions[index] = fragment.localPosition + away * Range(0.35f, 0.8f) + Vector3.up * Range(0.25f, 1f);
                // A roll, pitch and yaw of up to 25 degrees about the fragment's own axes.
                hangRotations[index] = fragment.localRotation * Quaternion.Euler(Range(-25f, 25f), Range(-25f, 25f), Range(-25f, 25f));
                // One random unit axis per fragment, which Drift turns about.
                driftAxes[index] = new Vector3(Range(-1f, 1f), Range(-1f, 1f), Range(-1f, 1f)).normalized;
                if (instantly)
                {
                    fragment.localPosition = hangPositions[index];
                    fragment.localRotation = hangRotations[index];
                }
            }
            if (instantly)
            {
                Enter(State.Hanging);
            }
            else
            {
                Enter(State.Lifting);
                // The start sound plays only with the visible rise, 2 units above the pillar.
                FrozenHordeSounds.Play(FrozenHordeSounds.StartSound, transform.position + Vector3.up * 2);
            }
        }

        private void Lift()
        {
            // Cubic ease-out: halfway through the 0.9 s, fraction 0.5 gives 1 - 0.125 = 0.875 of
            // the rise.
            float fraction = Mathf.Clamp01((Time.time - changed) / LiftSeconds);
            float eased = 1 - Mathf.Pow(1 - fraction, 3);
            for (int index = 0; index < restPositions.Length; index++)
            {
                Transform fragment = ice.GetChild(index);
                fragment.localPosition = Vector3.LerpUnclamped(restPositions[index], hangPositions[index], eased);
                fragment.localRotation = Quaternion.SlerpUnclamped(restRotations[index], hangRotations[index], eased);
            }
            if (fraction >= 1)
            {
                Enter(State.Hanging);
            }
        }

        // Each about its own axis, so they turn against one another rather than together.
        private void Drift()
        {
            // Every fragment turns by the same angle, scaled by frame time, but each about its own
            // axis.
            float turn = DriftDegreesPerSecond * Time.deltaTime;
            for (int index = 0; index < driftAxes.Length; index++)
            {
                ice.GetChild(index).Rotate(driftAxes[index], turn, Space.Self);
            }
        }

        private void Drop()
        {
            int count = ice.childCount;
            velocities = new Vector3[count];
            scales = new Vector3[count];
            for (int index = 0; index < count; index++)
            {
                Transform fragment = ice.GetChild(index);
                // Measured from the axis at the fragment's own height, so the push has no vertical
                // part and the drop comes from gravity alone.
                Vector3 outward = fragment.position - new Vector3(transform.position.x, fragment.position.y, transform.position.z);
                // Outward from the pillar's axis.
                velocities[index] = (outward.sqrMagnitude < 0.01f ? transform.forward : outward.normalized) * 0.3f;
                // Each fragment's scale at the moment of dropping, which Fall shrinks towards
                // zero.
                scales[index] = fragment.localScale;
            }
            Enter(State.Falling);
        }

        private void Fall()
        {
            float elapsed = Time.time - changed;
            // 2.4 s is LieSeconds plus ShrinkSeconds, when the shrink reaches zero.
            if (elapsed >= 2.4f)
            {
                Remove();
                return;
            }
            float delta = Time.deltaTime;
            // Lies a while, then shrinks away.
            float fraction = 1 - Mathf.SmoothStep(0, 1, (elapsed - LieSeconds) / ShrinkSeconds);
            // The floor sinks with the shrink, from LandedHeight above the pillar base down to the
            // base.
            float floor = transform.position.y + LandedHeight * fraction;
            for (int index = 0; index < velocities.Length; index++)
            {
                Transform fragment = ice.GetChild(index);
                // Velocity is updated before position, so gravity acts from the first frame.
                velocities[index].y -= Gravity * delta;
                Vector3 position = fragment.position + velocities[index] * delta;
                if (position.y < floor)
                {
                    // Landed: stop falling and skid out sideways.
                    position.y = floor;
                    velocities[index].y = 0;
                    // At 60 frames per second this keeps about 0.95 of the sideways speed per
                    // frame; Max stops a long frame (over 1/3 s) from reversing it.
                    float slowing = Mathf.Max(0, 1 - SkidFriction * delta);
                    velocities[index].x *= slowing;
                    velocities[index].z *= slowing;
                }
                fragment.position = position;
                fragment.localScale = scales[index] * fraction;
            }
        }

        private void Remove()
        {
            // Destroys the whole Ice object with every fragment in it.
            Destroy(ice.gameObject);
            ice = null;
        }
    }
}
