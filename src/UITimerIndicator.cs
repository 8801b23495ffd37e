/*
 * Fills an image over a set duration with a cubic ease-in, then starts again; Set restarts it with
 * a new duration.
 */
using UnityEngine;
using UnityEngine.UI;

public class UITimerIndicator : MonoBehaviour
{
    float timer;
    float targetTime = 2.5f;
    // Start is called before the first frame update
    void Start()
    {
        
    }

    public void Set(float time)
    {
        timer = 0;
        targetTime = time;
    }

    void LateUpdate()
    {
        timer += Time.deltaTime;
        float percent = timer / targetTime;
        // Halfway through, the fill is 0.125.
        float fill = Mathf.Pow(percent,3);

        GetComponent<Image>().fillAmount = fill;
        if (percent >= 1)
        {
            timer = 0;
        }
    }
}
