using UnityEngine;

/// <summary>
/// Plays the music on its AudioSource at the music volume times the master volume.
/// </summary>
[RequireComponent(typeof(AudioSource))]
public class MusicManager : MonoSingleton<MusicManager>
{
    private float musicVolume = 1f;

    public void SetMusicVolume(float volume)
    {
        musicVolume = volume;
    }

    public void OnVolumeChanged()
    {
        GetComponent<AudioSource>().volume = musicVolume * SoundManager.masterVolume;
    }
}
