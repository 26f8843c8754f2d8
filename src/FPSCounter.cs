/*
 * Shows frames per second averaged over windows of updateTime unscaled seconds: 7 frames over
 * 0.105 s display as FPS: 66.
 */
using UnityEngine;
using UnityEngine.UI;

public class FPSCounter : MonoBehaviour
{
    public double updateTime = 0.1;

    private double accumTime;
    private int framesCount;
    private Text textComponent;

    public void Start()
    {
        textComponent = GetComponent<Text>();
    }

    public void Update()
    {
        // Unscaled time keeps the reading independent of Time.timeScale.
        accumTime += Time.unscaledDeltaTime;
        ++framesCount;

        if (accumTime > updateTime)
        {
            textComponent.text = "FPS: " + (int)(framesCount / accumTime);
            accumTime = 0;
            framesCount = 0;
        }
    }
}
