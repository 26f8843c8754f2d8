/*
 * Stopwatch over Time.time that sums the time spent between Start and Stop calls; Reset clears the
 * sum without changing whether it runs.
 */
using System;
using UnityEngine;

public class CustomTimer
{
    private bool active;
    private float accumActiveTime;
    private float lastStartTime;

    public float ActiveTime => accumActiveTime + (active ? Time.time - lastStartTime : 0);

    public CustomTimer()
    {
        Reset();
    }

    public void Start()
    {
        active = true;
        lastStartTime = Time.time;
    }

    public void Stop()
    {
        active = false;
        accumActiveTime += Time.time - lastStartTime;
    }

    public void Reset()
    {
        accumActiveTime = 0;
        lastStartTime = Time.time;
    }

    public void AddTime(float time)
    {
        if (active)
        {
            // The running span is folded into the sum first, so the clamp at zero covers it: a sum
            // of 3 with 1 s running and AddTime(-5) gives 0.
            Stop();
            Start();
        }

        accumActiveTime = Math.Max(accumActiveTime + time, 0);
    }
}
