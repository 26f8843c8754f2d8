// The start: the host's part of running the app in src/ on the engine stand-in. It builds the three
// scenes as the scene files would (objects, components, inspector values), loads "Flashing" and
// runs the frame loop until Ctrl+C. Arguments: [debugMode] [trackMode], by name.
using System;
using System.Threading;
using StandIn;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SpatialTracking;
using UnityEngine.UI;
using UnityEngine.Video;

public static class Program
{
    public static void Main(string[] args)
    {
        Scenes.Register(args.Length > 0 ? Enum.Parse<DebugMode>(args[0], true) : DebugMode.DISABLED,
            args.Length > 1 ? Enum.Parse<TrackingMode>(args[1], true) : TrackingMode.ROTATION);
        // The keyboard is the console: each line typed is the fullscreen key, which the player's
        // input bindings hand to ConfigPlayer.ToggleFullscreen.
        new Thread(() =>
        {
            while (Console.ReadLine() != null)
                if (ConfigApp.remoteControl != null)
                    UpdateSyncer.AddSingleUpdate(() => (BaseConfigPlayer.config as ConfigPlayer)?.ToggleFullscreen(
                        new InputAction.CallbackContext { performed = true }));
        }) { IsBackground = true }.Start();
        Host.LoadScene("Flashing");
        Host.Run();
    }
}

/// <summary>The three scenes, each as its scene file lays it out.</summary>
public static class Scenes
{
    public static void Register(DebugMode debugMode, TrackingMode trackMode)
    {
        Host.RegisterScene("Flashing", () =>
        {
            GameObject stim = new GameObject("Flashing");
            stim.AddComponent<Renderer>();
            stim.AddComponent<Flash>();
            stim.AddComponent<FlashPatternManager>();
            AddCommon(debugMode, trackMode);
        });
        Host.RegisterScene("Image", () =>
        {
            GameObject stim = new GameObject("Image");
            stim.AddComponent<MeshFilter>();
            stim.AddComponent<Renderer>();
            ImageStim image = stim.AddComponent<ImageStim>();
            image.projectionShapes = new[] { new Mesh { name = "Plane" }, new Mesh { name = "Cylinder" } };
            GameObject svg = new GameObject("SVGRenderer");
            svg.AddComponent<SpriteRenderer>();
            image.svgRenderer = svg.AddComponent<SVGRenderer>();
            Child(svg, "SVGCamera").AddComponent<Camera>();
            AddCommon(debugMode, trackMode);
        });
        Host.RegisterScene("Video", () =>
        {
            GameObject stim = new GameObject("Video");
            stim.AddComponent<MeshFilter>();
            stim.AddComponent<Renderer>();
            stim.AddComponent<VideoPlayer>();
            stim.AddComponent<VideoStim>().projectionShapes =
                new[] { new Mesh { name = "Plane" }, new Mesh { name = "Cylinder" } };
            AddCommon(debugMode, trackMode);
        });
    }

    /// <summary>The message panel, the player and the ConfigApp, which every scene holds.</summary>
    private static void AddCommon(DebugMode debugMode, TrackingMode trackMode)
    {
        GameObject panel = new GameObject("MsgPanel");
        panel.AddComponent<Image>();
        panel.AddComponent<MsgPanel>();
        Child(panel, "Text").AddComponent<Text>();
        Child(panel, "Spinner");

        GameObject player = new GameObject("Player");
        ConfigPlayer configPlayer = player.AddComponent<ConfigPlayer>();
        player.AddComponent<DebugCamera>().enabled = false;
        player.AddComponent<PlayerInput>();
        GameObject head = Child(player, "Head");
        head.tag = "MainCamera";
        head.AddComponent<TrackedPoseDriver>();
        head.AddComponent<Camera>();
        configPlayer.fpsCounter = Child(player, "FPSCounter");
        configPlayer.fpsCounter.AddComponent<Text>();
        configPlayer.fpsCounter.AddComponent<FPSCounter>();
        configPlayer.fpsCounter.SetActive(false);
        configPlayer.streamCamera = Child(player, "StreamCamera");
        configPlayer.streamCamera.AddComponent<Camera>();
        configPlayer.streamCamera.AddComponent<VideoStream>();
        configPlayer.streamCamera.SetActive(false);

        ConfigApp app = new GameObject("ConfigApp").AddComponent<ConfigApp>();
        app.debugMode = debugMode;
        app.trackMode = trackMode;
    }

    private static GameObject Child(GameObject parent, string name)
    {
        GameObject child = new GameObject(name);
        child.transform.SetParent(parent.transform);
        return child;
    }
}
