/*
 * Runs the options screen from the start scene with PlayerPrefs redirected to a temp file, so
 * saved settings carry over when Start rebuilds the program within one test. Row and the test
 * build row and category prefabs with the named children the controllers look up. The screen is
 * wired while inactive and built when activated. Each change is checked on its engine setting, and
 * the restart checks what was saved on close.
 */
using System;
using System.IO;
using System.Linq;
using Servers;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

// The options screen from its start: rows per category, settings applied, saved on close, loaded at the next start.
public class OptionsTests : IDisposable
{
    readonly BackendServer server = new BackendServer();
    /// <summary>
    /// A new file per instance keeps saved prefs apart between tests; Dispose deletes it.
    /// </summary>
    readonly string prefs = Path.Combine(Path.GetTempPath(), "kart-options-" + Guid.NewGuid() + ".json");

    public OptionsTests()
    {
        server.Start();
    }

    public void Dispose()
    {
        StandIn.Reset();
        server.Dispose();
        File.Delete(prefs);
    }

    // The engine starts at the resolution set last.
    void Start()
    {
        // Read before Reset and applied after it, so a restart keeps the resolution the options
        // changed.
        var last = Screen.currentResolution;
        StandIn.Reset();
        Screen.SetResolution(last.width, last.height, true);
        // Set before the scene is built so the settings load from this file.
        PlayerPrefs.StandInFile = prefs;
        StartScene.Build();
        Assert.True(StandIn.RunUntil(() => MenuStateController.Instance != null && MenuStateController.Instance.currentMenuState != "", 20f));
    }

    static GameObject Row(string name)
    {
        var row = StandIn.Prefab(name).AddComponent<SettingsItemController>();
        row.nameText = StartScene.Child<TextMeshProUGUI>(row, "Name");
        row.valueText = StartScene.Child<TextMeshProUGUI>(row, "Value");
        row.sliderFill = StartScene.Child<Image>(row, "Fill");
        row.toggleOn = StartScene.Child<Transform>(row, "On").gameObject;
        return row.gameObject;
    }

    static float Volume<T>() where T : Component => UnityEngine.Object.FindObjectOfType<T>().GetComponent<AudioSource>().volume;

    [Fact]
    public void OptionsBuildRowsApplyChangesSaveOnCloseAndLoadAtTheNextStart()
    {
        Start();
        // The default music volume is 0.8.
        Assert.Equal(0.8f, Volume<MusicManager>(), 3);

        var screen = new GameObject("Options");
        // Wired while inactive, so the rows are built only once all prefabs and categories are
        // set.
        screen.SetActive(false);
        var options = screen.AddComponent<OptionsMenuController>();
        options.contentRoot = screen.transform;
        options.togglePrefab = Row("Toggle");
        options.sliderPrefab = Row("Slider");
        options.selectionPrefab = Row("Selection");
        var panel = StandIn.Prefab("Category").AddComponent<SlotContainer>();
        panel.header = StartScene.Child<TextMeshProUGUI>(panel, "Header");
        panel.contentRoot = StartScene.Child<Transform>(panel, "Rows");
        options.categoryContainerPrefab = panel.gameObject;
        options.categories.AddRange(new[] { "AUDIO", "GRAPHICS" });

        // Activating a second time must not add rows again: each category still has three rows.
        screen.SetActive(true);
        screen.SetActive(false);
        screen.SetActive(true);
        StandIn.Frame();
        var panels = screen.GetComponentsInChildren<SlotContainer>();
        Assert.Equal(new[] { "AUDIO", "GRAPHICS" }, panels.Select(p => p.header.text));
        Assert.Equal(new[] { 3, 3 }, panels.Select(p => p.contentRoot.childCount));
        SettingsItemController Find(string id) => screen.GetComponentsInChildren<SettingsItemController>().Single(r => r.nameText.text == id);

        // One step back is HIGH, which scales the native width by 0.75, e.g. 1920 × 0.75 = 1440.
        Find("RESOLUTION").OnPreviousSelection();
        Assert.Equal("HIGH", Find("RESOLUTION").valueText.text);
        Assert.Equal((int)(SettingsApplyController.nativeWidth * 0.75f), Screen.width);
        Find("TEXTURE_QUALITY").OnPreviousSelection();
        Assert.Equal(1, QualitySettings.masterTextureLimit);
        // The first toggle turns anti-aliasing off and the second back on, which sets 2.
        Find("ANTI_ALIASING").OnToggle();
        Assert.False(Find("ANTI_ALIASING").toggleOn.activeSelf);
        Find("ANTI_ALIASING").OnToggle();
        Assert.Equal(2, QualitySettings.antiAliasing);
        // The master volume scales music: 0.5 × 0.25 = 0.125. Sound takes the master's 0.5, and
        // the music row shows 25%.
        Find("MASTER_VOLUME").OnSliderChanged(0.5f);
        Find("MUSIC_VOLUME").OnSliderChanged(0.25f);
        Assert.Equal("25%", Find("MUSIC_VOLUME").valueText.text);
        Assert.Equal(0.5f, Volume<SoundManager>(), 3);
        Assert.Equal(0.125f, Volume<MusicManager>(), 3);

        // Closing the screen saves; the restart then loads selection 2 and 1 and both volumes.
        screen.SetActive(false);
        Start();
        var settings = SettingsManager.Instance;
        Assert.Equal(2, settings.GetSetting("RESOLUTION").CurrentSelection);
        Assert.Equal(1, settings.GetSetting("TEXTURE_QUALITY").CurrentSelection);
        Assert.Equal(0.5f, Volume<SoundManager>(), 3);
        Assert.Equal(0.125f, Volume<MusicManager>(), 3);
        // Presets still scale from the display's size, not from the reduced one restored.
        Assert.Equal(1920, SettingsApplyController.nativeWidth);
    }
}
