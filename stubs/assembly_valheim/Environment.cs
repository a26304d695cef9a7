// Stand-in for the game's environment and location pieces (assembly_valheim): EnvMan keeps the
// forced environment, a MusicVolume asks MusicMan for its music while the local player is inside
// (MusicMan plays the music's clip in its music source), a sound plays its clip as it starts, CircleProjector, Teleport and BossStone hold their settings.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

/// <summary>One weather setting: its light, fog, wind, sound and the cold it brings.</summary>
[Serializable]
public class EnvSetup
{
    public string m_name = "";
    public bool m_default = true;
    public bool m_isWet;
    public bool m_isFreezing;
    public bool m_isFreezingAtNight;
    public bool m_isCold;
    public bool m_isColdAtNight;
    public Color m_ambColorNight, m_ambColorDay;
    public Color m_fogColorNight, m_fogColorMorning, m_fogColorDay, m_fogColorEvening;
    public Color m_fogColorSunNight, m_fogColorSunMorning, m_fogColorSunDay, m_fogColorSunEvening;
    public float m_fogDensityNight, m_fogDensityMorning, m_fogDensityDay, m_fogDensityEvening;
    public Color m_sunColorNight, m_sunColorMorning, m_sunColorDay, m_sunColorEvening;
    public float m_lightIntensityDay = 1.2f;
    public float m_lightIntensityNight;
    public float m_windMin;
    public float m_windMax = 1f;
    public GameObject m_envObject;
    public GameObject[] m_psystems = new GameObject[0];
    public AudioClip m_ambientLoop;
    public float m_ambientVol = 0.3f;

    public EnvSetup Clone() => (EnvSetup)MemberwiseClone();
}

/// <summary>The weather: the defined environments, the one forced from outside and the debug one.</summary>
public class EnvMan : MonoBehaviour
{
    public static EnvMan instance { get; private set; }
    public List<EnvSetup> m_environments = new List<EnvSetup>();
    public float m_transitionDuration = 2f;
    public string m_debugEnv = "";
    private string m_forceEnv = "";
    private EnvSetup m_currentEnv;

    public void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public EnvSetup GetEnv(string name) => m_environments.FirstOrDefault(e => e.m_name == name);
    public void AppendEnvironment(EnvSetup env) => m_environments.Add(env);

    /// <summary>The environment that overrides the biome's weather: the debug one, else the forced one.</summary>
    public string GetEnvironmentOverride() => !string.IsNullOrEmpty(m_debugEnv) ? m_debugEnv : m_forceEnv;

    public void SetForceEnvironment(string env) => m_forceEnv = env ?? "";

    public void ForceInstantEnvironmentSwitch() => m_currentEnv = GetEnv(GetEnvironmentOverride()) ?? m_currentEnv;

    private void Update()
    {
        string name = GetEnvironmentOverride();
        if (!string.IsNullOrEmpty(name))
        {
            m_currentEnv = GetEnv(name) ?? m_currentEnv;
        }
    }
}

/// <summary>An area that forces its environment while the local player is inside.</summary>
public class EnvZone : MonoBehaviour
{
    public static EnvZone s_triggered;
    public string m_environment = "";
}

/// <summary>Music that plays while the local player is inside its bounds.</summary>
public class MusicVolume : MonoBehaviour
{
    public string m_musicName = "";
    public bool m_loopMusic;
    public bool m_isLooping;
    public bool m_stopMusicOnExit;
    public bool m_addRadiusFromLocation = true;
    public Room m_sizeFromRoom;
    public Bounds m_boundsInner;
    private bool m_inside;

    /// <summary>The local player entering its bounds asks for its music, looping if it loops.</summary>
    private void Update()
    {
        Player player = Player.m_localPlayer;
        bool inside = player != null && new Bounds(transform.TransformPoint(m_boundsInner.center), m_boundsInner.size).Contains(player.transform.position);
        if (inside && !m_inside)
        {
            m_isLooping = m_loopMusic;
            MusicMan.instance?.LocationMusic(m_musicName);
        }
        m_inside = inside;
    }
}

/// <summary>The music player: its tracks by name and the location music playing now.</summary>
public class MusicMan : MonoBehaviour
{
    [Serializable]
    public class NamedMusic
    {
        public string m_name = "";
        public AudioClip[] m_clips = new AudioClip[0];
        public float m_volume = 1f;
        public bool m_loop;
        public bool m_ambientMusic;
    }

    public static MusicMan instance { get; private set; }
    public List<NamedMusic> m_music = new List<NamedMusic>();
    public Dictionary<int, NamedMusic> m_musicHashes = new Dictionary<int, NamedMusic>();
    public string m_locationMusic;
    public NamedMusic m_currentMusic;
    public NamedMusic m_queuedMusic;
    public NamedMusic m_lastStartedMusic;
    public AudioSource m_musicSource;
    public float m_musicFadeTime = 3f;
    public float m_resetMusicTimer;

    private void Awake()
    {
        instance = this;
        m_musicSource = GetComponent<AudioSource>();
    }

    /// <summary>The location music asked for is the music playing: a music started plays its clip in the music source.</summary>
    private void Update()
    {
        NamedMusic music = string.IsNullOrEmpty(m_locationMusic) ? null : FindMusic(m_locationMusic);
        if (music != null && music != m_currentMusic)
        {
            m_lastStartedMusic = music;
            m_musicSource.clip = music.m_clips.Length > 0 ? music.m_clips[0] : null;
            m_musicSource.Play();
        }
        else if (music == null && m_currentMusic != null)
        {
            m_musicSource.Stop();
        }
        m_currentMusic = music;
    }

    public NamedMusic FindMusic(string name) => m_musicHashes.TryGetValue(name.GetStableHashCode(), out NamedMusic music) ? music : null;

    public void LocationMusic(string name) => m_locationMusic = name;
}

/// <summary>A ring of marker pieces around its object, as a range indicator.</summary>
public class CircleProjector : MonoBehaviour
{
    public float m_radius = 5f;
    public int m_nrOfSegments = 20;
    public GameObject m_prefab;
    public float m_speed = 0.1f;
    public float m_turns = 1f;
    public LayerMask m_mask;
}

public class Teleport : MonoBehaviour, Hoverable, Interactable
{
    public string m_hoverText = "$location_enter";
    public string m_enterText = "";
    public Teleport m_targetPoint;

    public string GetHoverText() => Localization.instance.Localize("[<color=yellow><b>$KEY_Use</b></color>] " + m_hoverText);
    public string GetHoverName() => "";

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || m_targetPoint == null || !(character is Player player))
        {
            return false;
        }
        player.TeleportTo(m_targetPoint.transform.position, m_targetPoint.transform.rotation, false);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

/// <summary>A boss altar stone: its item stand, its carved mesh and the effect shown once it is lit.</summary>
public class BossStone : MonoBehaviour
{
    public ItemStand m_itemStand;
    public MeshRenderer m_mesh;
    public GameObject m_activeEffect;

    private void Start()
    {
        if (m_activeEffect != null)
        {
            m_activeEffect.SetActive(m_itemStand != null && m_itemStand.HaveAttachment());
        }
    }
}

/// <summary>A carved runestone: the name, topic and text it shows, and the map pin reading it gives.</summary>
public class RuneStone : MonoBehaviour
{
    public string m_name = "Rune stone";
    public string m_topic = "";
    public string m_text = "";
    public string m_locationName = "";
    public string m_pinName = "";
    public Minimap.PinType m_pinType = Minimap.PinType.Boss;
    public bool m_showMap;
}

/// <summary>A standing tree: felled, it becomes a log that falls away from the blow.</summary>
public class TreeBase : MonoBehaviour
{
    public GameObject m_trunk;
    public GameObject m_logPrefab;
    public EffectList m_destroyedEffect = new EffectList();

    public void SpawnLog(Vector3 hitDir)
    {
        if (m_logPrefab == null)
        {
            return;
        }
        Transform trunk = m_trunk != null ? m_trunk.transform : transform;
        GameObject log = Object.Instantiate(m_logPrefab, trunk.position, trunk.rotation);
        Rigidbody body = log.GetComponent<Rigidbody>();
        if (body != null)
        {
            body.linearVelocity = hitDir;
        }
    }
}

public class TreeLog : MonoBehaviour { }
public class MineRock : MonoBehaviour { }
public class MineRock5 : MonoBehaviour { }

/// <summary>A body of water and its surface.</summary>
public class WaterVolume : MonoBehaviour
{
    public MeshRenderer m_waterSurface;
}

// Ground snapping, drops on destruction, light flicker and range, effect fading: behaviours the
// plugins only strip from or recognise on their clones.
public class SnapToGround : MonoBehaviour { }
public class DropOnDestroyed : MonoBehaviour { }
public class LightFlicker : MonoBehaviour { }
public class LightLod : MonoBehaviour { }
public class EffectFade : MonoBehaviour { }

/// <summary>A sound effect: one of its clips at a pitch within its range.</summary>
public class ZSFX : MonoBehaviour
{
    public AudioClip[] m_audioClips = new AudioClip[0];
    public float m_minPitch = 1f;

    /// <summary>A game sound plays its clip on its audio source as it starts.</summary>
    private void Start()
    {
        AudioSource source = GetComponent<AudioSource>();
        source.clip = m_audioClips.FirstOrDefault();
        source.Play();
    }
}
