/*
 * Adds the Ashlands Fortress score as named music and stops looping room music when continuous
 * music is off. RegisterFortress resolves the clip once through a static soft reference. It adds
 * the entry to both the music list and the hash lookup so the music can be found by name.
 * RoomMusicPlayback polls its volume every frame.
 */
using System;
namespace ValheimEndgame;
using Jotunn.Managers;
using SoftReferenceableAssets;
using UnityEngine;

/// <summary>Native Ashlands Fortress score exposed as a selectable room theme.</summary>
internal static class RoomMusic
{
  private const string FortressMusic = "ve_ashlands_fortress";
  private static SoftReference<AudioClip> fortressClip;

  internal static void RegisterFortress()
  {
    // Dedicated servers skip registration, and a name that is already registered returns early, so
    // repeat calls add nothing.
    if (ZNet.instance != null && ZNet.instance.IsDedicated())
      return;
    MusicMan musicMan = MusicMan.instance;
    if (musicMan.FindMusic(FortressMusic) != null)
      return;
    // The reference is resolved and loaded once and then reused. An unresolvable or failed clip
    // throws instead of registering silent music.
    if (!fortressClip.IsValid)
    {
      fortressClip = AssetManager.Instance.GetSoftReference<AudioClip>("Ashland - Fortress");
      if (!fortressClip.IsValid)
        throw new InvalidOperationException("Native Ashlands Fortress music clip is unavailable.");
      fortressClip.Load();
    }
    AudioClip clip = fortressClip.Asset;
    if (clip == null)
      throw new InvalidOperationException("Native Ashlands Fortress music clip failed to load.");
    MusicMan.NamedMusic named = new()
    {
      m_name = FortressMusic,
      m_clips = new[] { clip },
      m_volume = .2f,
      m_ambientMusic = true,
      m_loop = Settings.ContinousMusic
    };
    musicMan.m_music.Add(named);
    musicMan.m_musicHashes.Add(FortressMusic.GetStableHashCode(), named);
  }
}

/// <summary>
/// With continuous music off, stops a looping room volume once its track has ended
/// or is waiting to restart, and clears the matching location music.
/// </summary>
internal sealed class RoomMusicPlayback : MonoBehaviour
{
  private MusicVolume volume;
  internal void Configure(MusicVolume music) => volume = music;

  private void Update()
  {
    MusicMan musicMan = MusicMan.instance;
    if (volume == null || musicMan == null || Settings.ContinousMusic || !volume.m_isLooping)
      return;
    string trackName = volume.m_musicName;
    bool current = musicMan.m_currentMusic?.m_name == trackName;
    bool pending = musicMan.m_queuedMusic?.m_name == trackName;
    AudioSource source = musicMan.m_musicSource;
    // For example, a 120 s clip at time 117.5 with a 3 s fade has 2.5 s left, which counts as
    // ended. A restart is pending when the track is neither current nor queued but was the last
    // one started and the reset timer is running.
    bool finiteTrackEnded = current && source != null && source.clip != null &&
      (!source.isPlaying || source.clip.length - source.time <= musicMan.m_musicFadeTime);
    bool restartPending = !current && !pending &&
      musicMan.m_lastStartedMusic?.m_name == trackName && musicMan.m_resetMusicTimer > 0f;
    if (finiteTrackEnded || restartPending)
    {
      // After this the volume no longer loops, so later frames return at the first check.
      volume.m_isLooping = false;
      if (musicMan.m_locationMusic == trackName)
        musicMan.LocationMusic(null);
    }
  }
}
