using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Plays the game's 2D sounds by clip name on its AudioSource, at the sound volume times the
/// master volume.
/// </summary>
[RequireComponent(typeof(AudioSource))]
public class SoundManager : MonoSingleton<SoundManager>
{
    public static float masterVolume = 1f;

    public List<AudioClip> sounds = new List<AudioClip>();

    private float soundVolume = 1f;

    public void PlaySound2D(string soundName)
    {
        AudioClip clip = sounds.Find(s => s != null && s.name == soundName);
        if (clip == null)
        {
            Debug.LogWarning("sound not found: " + soundName);
            return;
        }
        GetComponent<AudioSource>().PlayOneShot(clip);
    }

    public void SetSoundVolume(float volume)
    {
        soundVolume = volume;
    }

    public void OnVolumeChanged()
    {
        GetComponent<AudioSource>().volume = soundVolume * masterVolume;
    }
}
