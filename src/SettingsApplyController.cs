/*
 * Loads saved settings at startup, sets run-in-background and a 60 fps target, records the display
 * resolution, then applies the three volume settings and subscribes to
 * SettingsManager.OnSettingChanged. OnSettingChanged sends each setting key to its engine or audio
 * update, and keys it does not recognise do nothing. Resolution, anti-aliasing, texture quality
 * and language are applied only when their change event fires, not at startup. OnDestroy removes
 * the subscription, so the static event stops calling a destroyed object.
 */
using UnityEngine;
using UnityEngine.SceneManagement;

public class SettingsApplyController : MonoSingleton<SettingsApplyController>
{
    /// <summary>
    /// Defaults until OnAwake overwrites them with the display's largest resolution; resolution
    /// presets scale from these.
    /// </summary>
    public static int nativeWidth = 1280;
    public static int nativeHeight = 720;
    public override void OnAwake()
    {
        // Settings must be loaded before ApplySettings reads slider values through GetSetting.
        MonoSingleton<SettingsManager>.Instance.LoadSettings();

        Application.runInBackground = true;
        Application.targetFrameRate = 60;

        nativeWidth = Screen.resolutions[Screen.resolutions.Length - 1].width;
        nativeHeight = Screen.resolutions[Screen.resolutions.Length - 1].height;

        ApplySettings();
        SettingsManager.OnSettingChanged += OnSettingChanged;
    }

    void OnDestroy()
    {
        SettingsManager.OnSettingChanged -= OnSettingChanged;
    }
    
    void ApplySettings()
    {
        // Master goes first: it sets the static master volume and notifies both managers before
        // the channel volumes are applied.
        OnSettingChanged("MASTER_VOLUME");
        OnSettingChanged("SFX_VOLUME");
        OnSettingChanged("MUSIC_VOLUME");
    }

    /// <summary>
    /// The if statements are independent, but any given key matches at most one of them.
    /// </summary>
    void OnSettingChanged(string setting)
    {
        if(setting == "LANGUAGE")
        {
            UpdateLanguage();
        }

        if(setting == "ANTI_ALIASING")
        {
            UpdateAntiAliasing();
        }

        if (setting == "RESOLUTION")
        {
            UpdateResolution();
        }

        if (setting == "TEXTURE_QUALITY")
        {
            UpdateTextureQuality();
        }

        if (setting == "MASTER_VOLUME")
        {
            // Master volume goes into a static field instead of a setter, and both sound and music
            // managers are told to recompute.
            SoundManager.masterVolume = MonoSingleton<SettingsManager>.Instance.GetSetting("MASTER_VOLUME").SliderValue;

            MonoSingleton<SoundManager>.Instance.OnVolumeChanged();
            MonoSingleton<MusicManager>.Instance.OnVolumeChanged();
        }

        if (setting == "MUSIC_VOLUME")
        {
            float musicVolume = MonoSingleton<SettingsManager>.Instance.GetSetting("MUSIC_VOLUME").SliderValue;

            MonoSingleton<MusicManager>.Instance.SetMusicVolume(musicVolume);
            MonoSingleton<MusicManager>.Instance.OnVolumeChanged();
        }

        if (setting == "SFX_VOLUME")
        {
            float soundVolume = MonoSingleton<SettingsManager>.Instance.GetSetting("SFX_VOLUME").SliderValue;

            MonoSingleton<SoundManager>.Instance.SetSoundVolume(soundVolume);
            MonoSingleton<SoundManager>.Instance.OnVolumeChanged();
        }
    }

    void UpdateLanguage()
    {
        Debug.LogError("language change not implemented!");
    }

    void UpdateAntiAliasing()
    {
        // On gives 2x multisampling, and off disables it.
        QualitySettings.antiAliasing = MonoSingleton<SettingsManager>.Instance.GetSetting("ANTI_ALIASING").ToggleValue ? 2 : 0;
    }

    void UpdateTextureQuality()
    {
        Setting sett = MonoSingleton<SettingsManager>.Instance.GetSetting("TEXTURE_QUALITY");

        string val = sett.SelectionValues[sett.CurrentSelection];

        // The value is the number of top mip levels skipped: 2 gives quarter-size textures, 1
        // half-size, 0 full-size. Any other value leaves the current limit unchanged.
        if (val == "LOW")
        {
            QualitySettings.masterTextureLimit = 2;
        }
        else if (val == "MEDIUM")
        {
            QualitySettings.masterTextureLimit = 1;
        }
        else if (val == "HIGH")
        {
            QualitySettings.masterTextureLimit = 0;
        }
    }

    void UpdateResolution()
    {
        Debug.Log("update resolution");
        Setting sett = MonoSingleton<SettingsManager>.Instance.GetSetting("RESOLUTION");
        
        string val = sett.SelectionValues[sett.CurrentSelection];

        // With a native size of 1920x1080, LOW gives 480x270, MEDIUM 960x540 and HIGH 1440x810.
        // Any other value, including unknown ones, gives the full native size. Every preset asks
        // for fullscreen at 60 Hz.
        float w = nativeWidth;
        float h = nativeHeight;

        if (val == "LOW")
        {
            // The int casts truncate. For example, a width of 1366 at 0.25 gives 341.5, which
            // becomes 341.
            Screen.SetResolution((int)(w*0.25f), (int)(h * 0.25f), true, 60);
        }
        else if(val == "MEDIUM")
        {
            Screen.SetResolution((int)(w  *0.5f), (int)(h * 0.5f), true, 60);
        }
        else if (val == "HIGH")
        {
            Screen.SetResolution((int)(w *0.75f), (int)(h * 0.75f), true, 60);
        }
        else
        {
            Screen.SetResolution((int)(w * 1), (int)(h* 1), true, 60);
        }
    }
}
