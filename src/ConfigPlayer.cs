/*
 * Player setup for the Cardboard VR build. It raises the frame rate cap, hides the cursor, keeps
 * the screen awake, toggles fullscreen from an input action, and implements the base class hooks
 * for debug, tracking and recentering.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SpatialTracking;
using Google.XR.Cardboard;

public class ConfigPlayer : BaseConfigPlayer
{
    public GameObject fpsCounter;

    private DebugCamera debugCamera;

    public override float TextureScaling => 0.2306f;

    void Start()
    {
        // The target frame rate only takes effect while vSync is off.
        Application.targetFrameRate = 180;
        QualitySettings.vSyncCount = 0;

        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = false;

        Screen.sleepTimeout = SleepTimeout.NeverSleep;
    }
    
    public void ToggleFullscreen(InputAction.CallbackContext context)
    {
        // Only the performed phase of the action switches, so one press toggles once.
        if (context.performed)
        {
            if (Screen.fullScreen)
                Screen.SetResolution(1280, 720, false);
            else
            {
                Resolution res = Screen.currentResolution;
                Screen.SetResolution(res.width, res.height, true);
            }
        }
    }

    protected override void SetEnabledDebug(bool enabled)
    {
        fpsCounter.SetActive(enabled);
    }

    protected override void SetEnabledDebugCamera(bool enabled)
    {
        debugCamera = GetComponent<DebugCamera>();
        // The debug camera is never enabled on Android. The reference is kept only while the
        // camera is enabled, which lets Recenter choose between it and the Cardboard API.
        debugCamera.enabled = enabled && Application.platform != RuntimePlatform.Android;

        if (!debugCamera.enabled)
            debugCamera = null;
    }

    protected override void SetTrackingModeVR(TrackingMode trackMode)
    {
        var poseDriver = transform.GetChild(0).GetComponent<TrackedPoseDriver>();
        poseDriver.enabled = trackMode != TrackingMode.DISABLED;

        if (poseDriver.enabled)
            poseDriver.trackingType = trackMode == TrackingMode.ROTATION_POSITION ? TrackedPoseDriver.TrackingType.RotationAndPosition : TrackedPoseDriver.TrackingType.RotationOnly;
    }

    public override void Recenter()
    {
        if (debugCamera != null)
            debugCamera.ResetRotation();
        else
            Api.Recenter();
    }
}
