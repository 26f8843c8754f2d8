/*
 * Scenes controlled remotely derive from AbstractScene, which sets the static active controller on
 * Awake and clears it on OnDestroy, so commands always reach the loaded scene. It keeps a NONE,
 * RUNNING or STOPPED state and turns Run, Stop, Reset and skip into calls to the subclass hooks.
 * Finished either restarts the scene when looping is on or sends FINISHED.
 */
using System;
using UnityEngine;
using AppConfig = ConfigApp.AppConfig;

/// <summary>
/// NONE means nothing started since the last finish; STOPPED means paused and resumable.
/// </summary>
public enum StimState { NONE, RUNNING, STOPPED }

public abstract class SceneController : MonoBehaviour {
    public static SceneController active = null;
    public static bool loopEnabled = false;

    public abstract void Run();

    public abstract void Stop();

    public abstract void Reset();

    public abstract void SkipNext();

    public abstract void SkipPrev();

    public abstract float GetStatus();  // [0.0, 1.0] progress percent

    public abstract Type GetConfigType();

    public abstract void SetConfig(object newConfig);
}

public abstract class AbstractScene<ConfigT> : SceneController {
    [SerializeField] protected ConfigT config;
    private StimState stimState = StimState.NONE;

    private void Awake() {
        SceneController.active = this;
    }

    private void OnDestroy() {
        SceneController.active = null;
    }

    public override void SkipNext() {
        if (stimState == StimState.NONE) return;
        this.SkipNextStim();
    }

    public override void SkipPrev() {
        if (stimState == StimState.NONE) return;
        this.SkipPrevStim();
    }

    public override void SetConfig(object newConfig) {
        config = (ConfigT)newConfig;
        this.UpdateConfig();
    }

    public override Type GetConfigType() {
        return typeof(ConfigT);
    }

    /// <summary>
    /// From NONE the stimulation is reset first so it starts from the beginning; from STOPPED it
    /// resumes without a reset; while RUNNING the call does nothing.
    /// </summary>
    public override void Run() {
        if (stimState != StimState.RUNNING) {
            if (stimState == StimState.NONE) {
                this.ResetEstim();
            }
            stimState = StimState.RUNNING;
            MsgPanel.active.Disable();
            this.RunEstim();
        }
    }

    public override void Stop() {
        if (stimState == StimState.RUNNING) {
            stimState = StimState.STOPPED;
            MsgPanel.active.SetColor(Color.black);
            this.StopEstim();
        }
    }

    /// <summary>
    /// After a reset from RUNNING the state is STOPPED, so the next Run resumes from the reset
    /// position without resetting again.
    /// </summary>
    public override void Reset() {
        Stop();
        this.ResetEstim();
    }

    protected virtual void UpdateConfig() { }

    protected abstract void SkipNextStim();  // called only if stimulating

    protected abstract void SkipPrevStim();  // called only if stimulating

    protected abstract void RunEstim();

    protected abstract void StopEstim();

    protected abstract void ResetEstim();

    /// <summary>
    /// With looping on and a running scene, this resets and runs again. If the scene was stopped
    /// when it finished, it is reset and left STOPPED. With looping off, the state becomes NONE and
    /// FINISHED goes to the server.
    /// </summary>
    protected void Finished() {
        StimState prevState = stimState;
        Stop();
        stimState = StimState.NONE;
        if (SceneController.loopEnabled) {
            Run();
            if (prevState != StimState.RUNNING) {
                Stop();
            }
        } else {
            ConfigApp.remoteControl.SendMessage(AppMessage.FINISHED);
        }
    }
}
