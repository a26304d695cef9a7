using System.Linq;
using UnityEngine;
using UnityEngine.Audio;
using Jotunn.Managers;

namespace ValheimEndgame
{
    // The horde's own sounds. They ride the game's SFX mixer group, borrowed from a live SFX prefab, so the
    // effects volume setting governs them.
    internal static class FrozenHordeSounds
    {
        internal const string StartPrefab = "sfx_ve_horde_start";
        internal const string IceBreakPrefab = "sfx_ve_horde_icebreak";
        // The pillar's rune hum.
        internal const string RuneLoopPrefab = "sfx_ve_pillar_runes_loop";
        // A game SFX prefab on the SFX mixer group.
        private const string MixerSource = "sfx_rock_destroyed";

        /// <summary>
        /// Any of these left null makes Play and Attach do nothing for that sound.
        /// </summary>
        internal static GameObject StartSound, IceBreakSound, RuneLoopSound;
        private static AudioMixerGroup mixerGroup;

        internal static void Play(GameObject prefab, Vector3 position)
        {
            // Nothing spawns while there is no AudioMan instance.
            if (prefab == null || AudioMan.instance == null)
            {
                return;
            }
            GameObject instance = Object.Instantiate(prefab, position, Quaternion.identity);
            Route(instance);
            ZSFX sound = instance.GetComponent<ZSFX>();
            // The longest clip at the lowest pitch, plus a margin.
            float length = sound.m_audioClips.Max(clip => clip.length) / Mathf.Max(sound.m_minPitch, 0.1f);
            Object.Destroy(instance, length + 0.5f);
        }

        // Routed to the mixer group before it makes a sound.
        internal static AudioSource Attach(GameObject prefab, Transform parent, Vector3 localPosition)
        {
            if (prefab == null || AudioMan.instance == null)
            {
                return null;
            }
            GameObject instance = Object.Instantiate(prefab, parent);
            instance.transform.localPosition = localPosition;
            Route(instance);
            return instance.GetComponent<AudioSource>();
        }

        private static void Route(GameObject sound)
        {
            AudioMixerGroup group = SfxGroup();
            if (group != null)
            {
                // Without a group, the sound keeps its prefab's own output.
                sound.GetComponent<AudioSource>().outputAudioMixerGroup = group;
            }
        }

        private static AudioMixerGroup SfxGroup()
        {
            if (mixerGroup != null)
            {
                return mixerGroup;
            }
            // Only a found group is cached. A failed lookup runs again, and warns again, on the
            // next sound.
            GameObject prefab = ZNetScene.instance?.GetPrefab(MixerSource);
            mixerGroup = prefab?.GetComponentInChildren<AudioSource>(true)?.outputAudioMixerGroup;
            if (mixerGroup == null)
            {
                Debug.LogWarning("[Valheim Endgame] No mixer group on " + MixerSource
                    + ": the Frozen Horde sounds ignore the effects volume setting.");
            }
            return mixerGroup;
        }
    }
}
