/*
 * Runs a flashing pattern that, for each configured frequency in turn, flashes for stimTime and
 * then shows black for restTime, and finishes after the last rest. freqPos and resting mark the
 * current phase, and the timer measures the time spent in it, so a coroutine restarted after a
 * pause or skip waits only for the remainder. Config changes and skips restart the coroutine only
 * while it exists, that is while the pattern runs.
 */
using System.Collections;
using UnityEngine;

public class FlashPatternManager : AbstractScene<FlashingConfig>
{
    private CustomTimer timer;
    private Flash flash;

    private int freqPos;
    private bool resting;

    private Coroutine patternCoroutine;

    private void Start()
    {
        timer = new CustomTimer();
        flash = GetComponent<Flash>();

        ResetEstim();
        UpdateConfig();
    }

    public override float GetStatus()
    {
        // Example: 4 frequencies, stimTime 5, restTime 5, resting at freqPos 1 for 2 s gives
        // (5+2)/10 = 0.7 and a status of (1+0.7)/4 = 0.425.
        float freqProgress = ((resting ? config.stimTime : 0) + timer.ActiveTime) / (config.stimTime + config.restTime);

        return (freqPos + freqProgress) / config.freqs.Length;
    }

    protected override void UpdateConfig()
    {
        flash.Color1 = config.color1;
        flash.Color2 = config.color2;
        flash.Color2Time = config.color2Time;
        config.stimTime = Mathf.Max(config.stimTime, 0.001f);

        if (config.freqs.Length == 0)
        {
            // With no frequencies, a single 1 Hz entry with a 0.001 s flash is used, so the
            // pattern ends almost at once.
            config.freqs = new float[] { 1 };
            config.stimTime = 0.001f;
        }

        RestartCoroutine();
    }

    private void RestartCoroutine()
    {
        if (patternCoroutine != null)
        {
            StopCoroutine(patternCoroutine);
            patternCoroutine = StartCoroutine(RunPattern());
        }
    }

    protected override void RunEstim()
    {
        patternCoroutine = StartCoroutine(RunPattern());
        timer.Start();
    }

    protected override void StopEstim()
    {
        flash.StopFlash();
        StopCoroutine(patternCoroutine);
        patternCoroutine = null;
        timer.Stop();
    }

    protected override void SkipNextStim()
    {
        if (resting)
            ++freqPos;
        
        resting = !resting;
        timer.Reset();

        if (freqPos < config.freqs.Length)
            RestartCoroutine();
        else
            Finished();
    }

    protected override void SkipPrevStim()
    {
        if (freqPos > 0 || resting)
        {
            // Pressed within 0.4 s of a phase start, it steps back one phase, or two when the
            // phase before is shorter than 0.5 s. Later presses restart the current phase.
            if (timer.ActiveTime < 0.4f)
            {
                if ((resting ? config.stimTime : config.restTime) < 0.5f && freqPos > 0)
                    --freqPos;
                else
                {
                    if (!resting)
                        --freqPos;

                    resting = !resting;
                }
            }
        }

        timer.Reset();
        RestartCoroutine();
    }

    protected override void ResetEstim()
    {
        freqPos = 0;
        resting = false;
        timer.Reset();
    }

    private IEnumerator RunPattern()
    {
        while (freqPos < config.freqs.Length)
        {
            if (resting)
            {
                flash.StopFlash();
                MsgPanel.active.SetColor(Color.black);
                yield return new WaitForSeconds(config.restTime - timer.ActiveTime);
                ++freqPos;
            }
            else
            {
                flash.Freq = config.freqs[freqPos];
                flash.StartFlash();
                MsgPanel.active.Disable();
                yield return new WaitForSeconds(config.stimTime - timer.ActiveTime);
            }

            timer.Reset();
            resting = !resting;
        }

        Finished();
    }
}
