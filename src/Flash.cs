/*
 * Flashes a material between two colors: at each period start it shows Color2, then returns to
 * Color1 after Color2Time. With Freq 10 and Color2Time 0.02, Color2 shows from 0 to 0.02 s and
 * again from 0.1 s.
 */
using UnityEngine;

public class Flash : MonoBehaviour
{
    private float period;
    private Material material;
    private bool flashing;
    private bool color2Active;
    private float tChangeColor2;
    private float tChange;

    public Color Color1 { get; set; }
    public Color Color2 { get; set; }
    public float Color2Time { get; set; }
    public float Freq { set => period = 1 / value; }

    public void Awake()
    {
        material = GetComponent<Renderer>().material;
        flashing = false;
    }

    public void StartFlash()
    {
        if (flashing)
            return;

        flashing = true;
        color2Active = false;
        tChange = Time.time;

        Update();
    }

    public void StopFlash()
    {
        flashing = false;
    }

    private void Update()
    {
        if (flashing)
        {
            if (color2Active && Time.time >= tChangeColor2)
                SetColor(false);

            if (Time.time >= tChange)
            {
                tChangeColor2 = tChange + Color2Time;
                // The next change advances one period from the scheduled time rather than from the
                // current frame, so frame jitter does not pile up.
                tChange += period;

                SetColor(true);
            }
        }
    }

    private void SetColor(bool enableColor2)
    {
        color2Active = enableColor2;
        material.SetColor("_Color", enableColor2 ? Color2 : Color1);
    }
}
