/*
 * Settings of a flashing pattern: frequencies, phase durations and two colors.
 */
using UnityEngine;

[System.Serializable]
public class FlashingConfig
{
    public float[] freqs;
    public float stimTime;
    public float restTime;
    public float color2Time;
    public Color color1;
    public Color color2;
}
