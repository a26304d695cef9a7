/*
 * Each Update reads whether the horde is active from the pillar's record and its loaded owner run.
 * It records when that answer flips and turns the time since into a brightness level. One level
 * drives the stone's emission, the light's intensity, and the hum's volume and playback. The
 * sparks follow only the lit flag. Awake takes the material's emission colour and the light's
 * intensity as level 1 and applies level 0, so the pillar starts dark.
 */
using System.Linq;
using UnityEngine;
using Jotunn.Managers;

namespace ValheimEndgame
{
    // Lights the pillar's runes while the horde is active: the stone's emission, its light, a hum and sparks
    // rise to a peak, settle into a slow pulse, and fade when the horde ends.
    internal sealed class FrozenHordePillarRunes : MonoBehaviour
    {
        private const string StoneName = "Stone";
        private const string LightName = "Point light";
        private const string SparksName = "Rune sparks";
        // The game's boss stone whose active effect lends the sparks their materials.
        private const string SparkSource = "BossStone_Eikthyr";
        private const float RiseSeconds = 0.18f;
        private const float SettleSeconds = 1.6f;
        /// <summary>
        /// Level at the end of the rise as a multiple of the base emission, so the stone is
        /// overbright before settling near 1.
        /// </summary>
        private const float Peak = 2.2f;
        private const float FadeSeconds = 2f;
        /// <summary>
        /// With PulseSeconds the settled level swings between 0.92 and 1.08 over a 4 s cycle.
        /// </summary>
        private const float PulseDepth = 0.08f;
        private const float PulseSeconds = 4f;
        private const float HumVolume = 0.7f;
        private static readonly Vector3 HumPosition = new Vector3(0, 2.8f, 0);
        /// <summary>
        /// Apply writes the same colour to both property names, so a shader that reads either one
        /// gets it.
        /// </summary>
        private static readonly int EmissionColor = Shader.PropertyToID("_EmissionColor");
        private static readonly int EmissiveColor = Shader.PropertyToID("_EmissiveColor");

        private ZNetView net;
        private MeshRenderer stone;
        private Light lamp;
        private AudioSource hum;
        /// <summary>
        /// Stays empty unless the game materials were copied, so Spark then loops over nothing.
        /// </summary>
        private ParticleSystem[] sparks = new ParticleSystem[0];
        private MaterialPropertyBlock block;
        private Color glow;
        /// <summary>
        /// level starts at -1 so the first Apply(0) is not skipped as unchanged.
        /// </summary>
        private float lampIntensity, level = -1, changed, fadeFrom;
        private bool known, lit;

        private void Awake()
        {
            net = GetComponent<ZNetView>();
            stone = transform.Find(StoneName)?.GetComponent<MeshRenderer>();
            lamp = transform.Find(LightName)?.GetComponent<Light>();
            block = new MaterialPropertyBlock();
            if (stone != null)
            {
                glow = stone.sharedMaterial.GetColor(EmissionColor);
            }
            if (lamp != null)
            {
                lampIntensity = lamp.intensity;
            }
            // Null when the sound prefab or the AudioMan is missing; Apply checks for it.
            hum = FrozenHordeSounds.Attach(FrozenHordeSounds.RuneLoopSound, transform, HumPosition);
            // The sparks are used only once they carry the game's materials.
            Transform group = transform.Find(SparksName);
            if (group != null && UseGameMaterials(group))
            {
                sparks = group.GetComponentsInChildren<ParticleSystem>(true);
            }
            Apply(0);
        }

        // Gives this pillar's sparks the materials of BossStone_Eikthyr's active effect, matched by path.
        private static bool UseGameMaterials(Transform group)
        {
            GameObject source = PrefabManager.Instance.GetPrefab(SparkSource);
            GameObject effect = source == null ? null : source.GetComponent<BossStone>()?.m_activeEffect;
            if (effect == null)
            {
                Debug.LogWarning("[Valheim Endgame] No active effect on " + SparkSource
                    + ": the Frozen Horde pillar has no rune sparks.");
                return false;
            }
            foreach (ParticleSystemRenderer ours in group.GetComponentsInChildren<ParticleSystemRenderer>(true))
            {
                string path = ours.name;
                // Builds the renderer's path below the group, e.g. "Sparks" under "Glow" gives
                // "Glow/Sparks", for Transform.Find on the effect.
                for (Transform above = ours.transform.parent; above != group; above = above.parent)
                {
                    path = above.name + "/" + path;
                }
                ParticleSystemRenderer theirs = effect.transform.Find(path)?.GetComponent<ParticleSystemRenderer>();
                // One unmatched path rejects all the sparks, even though renderers before it
                // already received the materials.
                if (theirs == null)
                {
                    Debug.LogWarning("[Valheim Endgame] No " + path + " in " + SparkSource
                        + "'s active effect: the Frozen Horde pillar has no rune sparks.");
                    return false;
                }
                ours.sharedMaterial = theirs.sharedMaterial;
                ours.trailMaterial = theirs.trailMaterial;
            }
            return true;
        }

        private void Update()
        {
            if (!net.IsValid())
            {
                return;
            }
            ZDO source = net.GetZDO();
            RoomRun owner = EncounterIdentity.LoadedOwner(source);
            // A pillar whose owner run is not loaded reads as inactive.
            bool active = owner != null && FrozenHorde.Active(source, owner);
            if (!known)
            {
                known = true;
                lit = active;
                // On first sight the pillar starts settled or already faded, without the rise.
                changed = active ? Time.time - RiseSeconds - SettleSeconds : Time.time - FadeSeconds;
            }
            else if (active != lit)
            {
                lit = active;
                changed = Time.time;
                // The fade starts from the current level, even mid-rise; Max turns the initial -1
                // into 0.
                fadeFrom = Mathf.Max(level, 0);
            }
            Apply(Level(Time.time - changed));
            Spark(lit);
        }

        private void Spark(bool on)
        {
            foreach (ParticleSystem particles in sparks)
            {
                // Play and Stop are called only on a change; StopEmitting lets the particles
                // already out finish.
                if (on && !particles.isEmitting)
                {
                    particles.Play(false);
                }
                else if (!on && particles.isEmitting)
                {
                    particles.Stop(false, ParticleSystemStopBehavior.StopEmitting);
                }
            }
        }

        // Rises sharply to a peak before settling into a slow pulse, and fades smoothly when unlit.
        private float Level(float age)
        {
            if (!lit)
            {
                // SmoothStep clamps, so the level stays at 0 after FadeSeconds; at 1 s the fade is
                // halfway.
                return Mathf.Lerp(fadeFrom, 0, Mathf.SmoothStep(0, 1, age / FadeSeconds));
            }
            if (age < RiseSeconds)
            {
                float remaining = 1 - age / RiseSeconds;
                // Cubic ease-out from 0 to Peak: at 0.09 s remaining is 0.5, giving 2.2 × 0.875 =
                // 1.925.
                return Peak * (1 - remaining * remaining * remaining);
            }
            float settle = Mathf.Clamp01((age - RiseSeconds) / SettleSeconds);
            // The phase counts from the moment of lighting, because age does.
            float breath = 1 + PulseDepth * Mathf.Sin(age * 2 * Mathf.PI / PulseSeconds);
            // Weight 1-(1-settle)² moves from Peak to the pulse; at settle 0 it is exactly Peak,
            // matching the end of the rise, and at 0.5 it is 0.75 of the way.
            return Mathf.Lerp(Peak, breath, 1 - (1 - settle) * (1 - settle));
        }

        private void Apply(float value)
        {
            // Approximately skips repeated work once the faded level holds at 0.
            if (Mathf.Approximately(value, level))
            {
                return;
            }
            level = value;
            if (stone != null)
            {
                // Only the emission is scaled, so the stone keeps its texture colours.
                Color light = glow * value;
                block.SetColor(EmissionColor, light);
                block.SetColor(EmissiveColor, light);
                stone.SetPropertyBlock(block);
            }
            if (lamp != null)
            {
                lamp.intensity = lampIntensity * value;
                // One threshold, 0.001, turns the light and the hum off together.
                lamp.enabled = value > 0.001f;
            }
            if (hum != null)
            {
                // Clamped, so the overbright peak plays the hum at HumVolume.
                hum.volume = HumVolume * Mathf.Clamp01(value);
                if (value > 0.001f && !hum.isPlaying)
                {
                    hum.Play();
                }
                else if (value <= 0.001f && hum.isPlaying)
                {
                    hum.Stop();
                }
            }
        }
    }
}
