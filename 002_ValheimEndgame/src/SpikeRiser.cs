/*
 * Animates a child named Rock along its local Y axis purely from the time since the component
 * started; without that child it does nothing.
 */
using UnityEngine;

namespace ValheimEndgame
{
    /// <summary>
    /// Drives a buried rock up into sight, holds it there briefly and sinks it back.
    /// </summary>
    internal sealed class SpikeRiser : MonoBehaviour
    {
        private const float Depth = -3.5f;
        private const float Height = 1.2f;
        private const float RiseTime = 0.2f;
        private const float HoldTime = 1.2f;
        private const float SinkTime = 0.8f;

        private Transform rock;
        private float age;

        private void Awake()
        {
            rock = transform.Find("Rock");
            if (rock != null) rock.localPosition = new Vector3(0f, Depth, 0f);
        }

        private void Update()
        {
            if (rock == null) return;
            age += Time.deltaTime;
            float altitude;
            // Timeline: it goes from -3.5 to 1.2 in the first 0.2 s, holds until 1.4 s, then falls
            // back to -3.5 by 2.2 s, where Lerp's clamp keeps it.
            if (age < RiseTime) altitude = Mathf.Lerp(Depth, Height, age / RiseTime);
            else if (age < RiseTime + HoldTime) altitude = Height;
            else altitude = Mathf.Lerp(Height, Depth, (age - RiseTime - HoldTime) / SinkTime);
            rock.localPosition = new Vector3(0f, altitude, 0f);
        }
    }
}
