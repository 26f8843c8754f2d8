/*
 * Base for the per-platform player component: one instance registers itself as the static config
 * in Awake, and the app calls it to set stream, tracking and debug options. Subclasses supply the
 * VR-specific parts, the texture scaling factor and recentering. SetDebugMode reads the tracking
 * mode stored by SetTrackingMode, so tracking must be set first.
 */
using System;
using UnityEngine;

public enum TrackingMode { DISABLED, ROTATION, ROTATION_POSITION }

public enum DebugMode { DISABLED, ENABLED, ENABLED_WITH_CAMERA }

public abstract class BaseConfigPlayer : MonoBehaviour
{
    public static BaseConfigPlayer config;

    public GameObject streamCamera;

    private TrackingMode trackMode;

    public abstract float TextureScaling { get; }

    void Awake()
    {
        config = this;
    }

    void OnDestroy()
    {
        config = null;
    }

    /// <summary>
    /// The default mapping hands the URL back unchanged and synchronously.
    /// </summary>
    public virtual void MapUrl(string url, Action<string> callback)
    {
        callback(url);
    }

    public void ConfigStream(bool enabled, int framerate)
    {
        streamCamera.GetComponent<VideoStream>().Framerate = framerate;
        streamCamera.SetActive(enabled);
    }

    public void SetDebugMode(DebugMode debugMode)
    {
        SetEnabledDebug(debugMode != DebugMode.DISABLED);
        SetEnabledDebugCamera(debugMode == DebugMode.ENABLED_WITH_CAMERA && trackMode != TrackingMode.DISABLED);
    }

    public void SetTrackingMode(TrackingMode trackMode)
    {
        this.trackMode = trackMode;
        SetTrackingModeVR(trackMode);
    }

    protected abstract void SetEnabledDebug(bool enabled);

    protected abstract void SetEnabledDebugCamera(bool enabled);

    protected abstract void SetTrackingModeVR(TrackingMode trackMode);

    public abstract void Recenter();
}
