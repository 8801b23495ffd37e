/*
 * Builds one button per track in LevelManager.Levels the first time the menu opens. The init flag
 * keeps later openings from adding duplicate buttons. Clicking a button selects that track and
 * goes back up the menu hierarchy.
 */
using UnityEngine;
using UnityEngine.UI;

public class LevelSelectController : MonoBehaviour
{
    public Transform buttonRoot;
    public GameObject levelButtonPrefab;
    
    private bool init;




    private void OnEnable()
    {
        if (!init)
            LoadLevels();
    }

    void LoadLevels()
    {
        init = true;
        Debug.Log("loaded levels: ");


        foreach (TrackDef level in MonoSingleton<LevelManager>.Instance.Levels)
        {
            GameObject buttonObject = Instantiate(this.levelButtonPrefab);
            // Passing false keeps the prefab's local layout under the root.
            buttonObject.transform.SetParent(this.buttonRoot, false);

            LevelButton button = buttonObject.GetComponent<LevelButton>();

            button.trackName.text = level.friendlyName.ToUpper();
            button.trackImage.sprite = level.trackImage;

            // Each closure captures the track from its own loop iteration.
            button.GetComponent<AnimatedButton>().onClick.AddListener(delegate { MonoSingleton<LevelManager>.Instance.SelectLevel(level); MenuStateController.Instance.BackInHierarchy(); Debug.Log("todo: select correct level"); });
        }
    }

    // Update is called once per frame
    void Update()
    {

    }
}
