using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using StandIn;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SpatialTracking;
using UnityEngine.UI;
using Xunit;

/// <summary>What the app does, one test each, through example's scenes and the server stand-in.</summary>
[Collection("app")]
public class JobTests
{
    /// <summary>
    /// Two frequencies of one second each. The flashing test counts 8 + 12 green onsets, 0.02 s of
    /// green per flash and 0.5 s of rest.
    /// </summary>
    public const string FLASHING = "{\"freqs\":[8,12],\"stimTime\":1,\"restTime\":0.5,\"color2Time\":0.02," +
        "\"color1\":{\"r\":1,\"g\":0,\"b\":0},\"color2\":{\"r\":0,\"g\":1,\"b\":0}}";
    /// <summary>
    /// Equal to color2 of FLASHING, so a stimulus colour equal to it marks a flash; the alpha
    /// defaults to 1 on both sides.
    /// </summary>
    private static readonly Color GREEN = new Color(0, 1, 0);

    private readonly AppFixture app;

    /// <summary>
    /// xUnit passes the collection's single AppFixture, so state left by one test is seen by the
    /// next.
    /// </summary>
    public JobTests(AppFixture app) => this.app = app;

    /// <summary>
    /// Looked up on every use, because Configure loads the scene anew and SceneController.active
    /// changes.
    /// </summary>
    public static Material StimMaterial => SceneController.active.GetComponent<Renderer>().material;
    private static Log Log => AppFixture.Log;

    [Fact]
    public void ReconnectsAfterTheServerGoesAndRetriesAnUnknownIdEveryFourSeconds()
    {
        app.Configure(0, typeof(FlashPatternManager), FLASHING);
        app.Send("LOOP_ENABLE");
        app.Send("RUN");
        int mark = Log.Mark;
        app.Server.StopAsync().Wait();
        // Until keeps stepping, so this waits for the app to notice the lost socket and start
        // reconnecting.
        AppFixture.Until(() => Log.Since(mark).Contains("Connecting to server"));
        Assert.False(SceneController.loopEnabled);
        // With the server gone the run halts: half a second of app time leaves the status
        // unchanged.
        float status = SceneController.active.GetStatus();
        Host.Step(0.5f);
        Assert.Equal(status, SceneController.active.GetStatus());

        // A ControlServer reads app-ids.txt only when it is constructed. With the file gone, the
        // restarted server knows no ids and answers the app's id 1 with UNKNOWN.
        File.Delete("app-ids.txt");
        mark = Log.Mark;
        app.StartServer();
        List<DateTime> answers = new List<DateTime>();
        AppFixture.Until(() =>
        {
            // The time is taken when polling first sees each new UNKNOWN line, so it lags the real
            // answer by about one Until step.
            if (Regex.Matches(Log.Since(mark), "App #1: UNKNOWN").Count > answers.Count)
                answers.Add(DateTime.Now);
            return answers.Count == 2;
        });
        // The two rejections must be about four seconds apart; the range leaves room for polling
        // and connection time.
        Assert.InRange((answers[1] - answers[0]).TotalSeconds, 3.5, 5.5);

        app.Server.StopAsync().Wait();
        // Written before StartServer constructs the new server, so id 1 is known and answered OK.
        File.WriteAllText("app-ids.txt", "1\n");
        mark = Log.Mark;
        app.StartServer();
        AppFixture.Until(() => Log.Since(mark).Contains("App #1: OK") && Log.Since(mark).Contains("App: #1"));
    }

    [Fact]
    public void SendsTheProgressAsStatus()
    {
        // A 100 s stimTime keeps the run going for the whole test.
        app.Configure(0, typeof(FlashPatternManager), "{\"freqs\":[10],\"stimTime\":100}");
        app.Send("RUN");
        int mark = Log.Mark;
        // The server prints status at most once a second with three decimals. The pattern matches
        // a printed value of 0.001 up to 0.999, so "0.000" does not match.
        AppFixture.Until(() => Regex.IsMatch(Log.Since(mark), @"STATUS 0\.0*[1-9]"));

        // Another CONTROL_CONNECTED stops the interval it replaces.
        object first = Private(ConfigApp.remoteControl, "statusInterval");
        app.Send("CONTROL_CONNECTED");
        Assert.NotSame(first, Private(ConfigApp.remoteControl, "statusInterval"));
        Assert.False((bool)Private(first, "running"));
    }

    /// <summary>
    /// Finds a private field only if the runtime type declares it, since reflection does not return
    /// private fields of base classes; a missing name gives a NullReferenceException.
    /// </summary>
    private static object Private(object owner, string field) =>
        owner.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);

    [Fact]
    public void FlashesEachFrequencyForStimTimeWithRestsBetweenThenFinishes()
    {
        app.Configure(0, typeof(FlashPatternManager), FLASHING);
        int mark = Log.Mark;
        app.Server.Command("RUN");
        // A delta of 0 waits for RUN without advancing app time, so sampling starts at the first
        // frame of the run.
        AppFixture.Until(() => Log.Since(mark).Contains("RUN"), 0);

        Image panel = MsgPanel.active.GetComponent<Image>();
        List<float> flashes = new List<float>(), greenTimes = new List<float>();
        float restTime = 0, greenSince = 0;
        bool wasGreen = false;
        for (int i = 0; i < 2450; ++i)
        {
            // The panel covers the stimulus while black.
            bool green = StimMaterial.values["_Color"].Equals(GREEN) && !panel.color.Equals(Color.black);
            // A rising edge records the onset time; a falling edge records how long the green
            // lasted.
            if (green && !wasGreen)
                flashes.Add(greenSince = Time.time);
            else if (!green && wasGreen)
                greenTimes.Add(Time.time - greenSince);
            wasGreen = green;
            // Each 1 ms step spent behind the black panel adds to the rest total.
            restTime += panel.color.Equals(Color.black) ? 0.001f : 0;
            Host.Step(0.001f);
        }

        // freq × stimTime onsets: 8 in one second at 8 Hz and 12 in one second at 12 Hz.
        Assert.Equal(8 + 12, flashes.Count);
        // Onsets of one frequency are 1/8 = 0.125 s or 1/12 ≈ 0.083 s apart. Index 8, the first 12
        // Hz onset, is checked on its own below.
        for (int i = 1; i < flashes.Count; ++i)
            if (i != 8)
                AppFixture.Near(i < 8 ? 1 / 8f : 1 / 12f, flashes[i] - flashes[i - 1]);
        // Onsets 0 and 7 are 7/8 s apart, so adding 7/8 gives the time from the first 8 Hz onset
        // to the first 12 Hz onset. That must be stimTime 1 plus restTime 0.5.
        AppFixture.Near(1 + 0.5f, flashes[8] - flashes[7] + 7 / 8f);
        Assert.All(greenTimes, t => AppFixture.Near(0.02f, t));
        AppFixture.Near(0.5f, restTime);
        AppFixture.Until(() => Log.Since(mark).Contains("App #1: FINISHED"));
    }

    [Fact]
    public void LoopRestartsAtTheEndInsteadOfFinishingUntilDisabled()
    {
        app.Configure(0, typeof(FlashPatternManager), "{\"freqs\":[10],\"stimTime\":0.2,\"restTime\":0.1}");
        app.Send("LOOP_ENABLE");
        int mark = Log.Mark;
        app.Send("RUN");
        int restarts = 0;
        float last = 0;
        for (int i = 0; i < 100; ++i)
        {
            // 100 steps of 0.01 s give one second of app time.
            Host.Step(0.01f);
            System.Threading.Thread.Sleep(5);
            // A status lower than the last reading means the run started over.
            restarts += SceneController.active.GetStatus() < last ? 1 : 0;
            last = SceneController.active.GetStatus();
        }
        Assert.InRange(restarts, 2, 4);
        // While looping is on, no run reports FINISHED.
        Assert.DoesNotContain("FINISHED", Log.Since(mark));
        app.Send("LOOP_DISABLE");
        AppFixture.Until(() => Log.Since(mark).Contains("App #1: FINISHED"));
    }

    [Fact]
    public void ImageIsFetchedFittedAndShownForItsDuration()
    {
        int mark = Log.Mark;
        app.Configure(1, typeof(ImageStim), "{\"url\":\"/a.png\",\"scale\":{\"x\":1,\"y\":1},\"duration\":2," +
            "\"offsetPos\":{\"x\":1,\"y\":0},\"rot\":90,\"wrapMode\":1,\"projectShape\":1,\"cylinderRad\":5}");
        // a.png, which the fixture wrote as 200×100, is fetched from the server's file folder;
        // this waits until its texture is on the material.
        AppFixture.Until(() => StimMaterial.GetTexture("_MainTex")?.width == 200);
        Assert.Contains("App #1: PAUSED", Log.Since(mark));

        Vector2 scale = (Vector2)StimMaterial.values["_Scale"];
        // The test expects x = 0.2306 × 16/9 and y half of x, as the PNG is twice as wide as high.
        AppFixture.Near(0.2306f * 16 / 9, scale.x);
        AppFixture.Near(scale.x / 2, scale.y);
        Assert.Equal(new Vector2(0.2306f, 0), StimMaterial.values["_Offset"]);
        // rot 90 degrees is stored as π/2 radians.
        AppFixture.Near(Mathf.PI / 2, (float)StimMaterial.values["_Rot"]);
        Assert.Equal(new Vector2(0.5f, 1), StimMaterial.values["_ScaleAbsolute"]);
        Assert.Equal(1, StimMaterial.values["_EnableClip"]);
        // wrapMode 1 in the config is TextureWrapMode.Clamp, and projectShape 1 gives the mesh
        // named Cylinder.
        Assert.Equal(TextureWrapMode.Clamp, StimMaterial.GetTexture("_MainTex").wrapMode);
        Assert.Equal("Cylinder", SceneController.active.GetComponent<MeshFilter>().mesh.name);
        Assert.Equal(-16, SceneController.active.transform.localPosition.z);

        mark = Log.Mark;
        app.Send("RUN");
        // 1.9 s of a 2 s duration gives status 1.9 / 2 = 0.95.
        Host.Step(1.9f);
        AppFixture.Near(0.95f, SceneController.active.GetStatus());
        AppFixture.Until(() => Log.Since(mark).Contains("App #1: FINISHED"));
    }

    [Fact]
    public void VideoIsPreparedShownPlayedPausedResetAndFinished()
    {
        app.Configure(2, typeof(VideoStim), "{\"url\":\"/v.mp4\",\"scale\":{\"x\":1,\"y\":1},\"playbackSpeed\":2}");
        // The video shows once its RenderTexture is on the material, at the 64×48 size of the
        // fixture's v.mp4.
        AppFixture.Until(() => StimMaterial.GetTexture("_MainTex") is RenderTexture);
        Assert.Equal(new[] { 64, 48 }, new[] { StimMaterial.GetTexture("_MainTex").width, StimMaterial.GetTexture("_MainTex").height });

        int mark = Log.Mark;
        app.Send("RUN");
        AppFixture.Until(() => Log.Since(mark).Contains("Video: audio track 0 muted"), 0);
        float start = SceneController.active.GetStatus();
        for (int i = 0; i < 30; ++i)
            Host.Step(0.1f);
        // 30 steps of 0.1 s are 3 s of app time. At playbackSpeed 2 that is 6 s of the 12 s video,
        // so status rises by 0.5.
        AppFixture.Near(start + 0.5f, SceneController.active.GetStatus());
        app.Send("STOP");
        float paused = SceneController.active.GetStatus();
        // After STOP a full second leaves the status unchanged.
        Host.Step(1);
        Assert.Equal(paused, SceneController.active.GetStatus());
        app.Send("RESET");
        Assert.Equal(0, SceneController.active.GetStatus());
        app.Send("RUN");
        AppFixture.Until(() => Log.Since(mark).Contains("App #1: FINISHED"));
    }

    [Fact]
    public void StreamSendsFiveJpegFramesASecond()
    {
        int mark = Log.Mark;
        // The last count is used once at least two have been printed; it must be near the
        // streamFramerate of 5 in the fixture's config.json.
        AppFixture.Until(() => Regex.Matches(Log.Since(mark), @"Stream #1: (\d+) frames/s").Count >= 2);
        int rate = int.Parse(Regex.Matches(Log.Since(mark), @"Stream #1: (\d+) frames/s").Last().Groups[1].Value);
        Assert.InRange(rate, 4, 6);
        using FileStream file = File.OpenRead("stream-1.jpg");
        StbImageSharp.ImageInfo? frame = StbImageSharp.ImageInfo.FromStream(file);
        Assert.Equal(new[] { 400, 225 }, new[] { frame.Value.Width, frame.Value.Height });

        // When only the control socket drops, the reconnection closes the old stream socket.
        WS stream = (WS)Private(ConfigApp.remoteControl, "wsStream");
        ConfigApp.remoteControl.Close();
        AppFixture.Until(() => Private(ConfigApp.remoteControl, "wsStream") != stream);
        AppFixture.Until(() => !stream.IsConnected(), seconds: 2);
    }

    [Fact]
    public void RecenterResetsTheDebugCameraYawElseTheCardboardHeadPose()
    {
        app.Configure(0, typeof(FlashPatternManager), FLASHING);
        int mark = Log.Mark;
        app.Send("RECENTER");
        Assert.Contains("Cardboard: head pose recentered", Log.Since(mark));

        // A tilted rotation is set first; one step with the debug camera must give it a nonzero y,
        // which RECENTER then resets to identity.
        BaseConfigPlayer.config.transform.localRotation = new Quaternion(0.2f, 0, 0, 1);
        BaseConfigPlayer.config.SetDebugMode(DebugMode.ENABLED_WITH_CAMERA);
        Host.Step(0.01f);
        Assert.NotEqual(0, BaseConfigPlayer.config.transform.localRotation.y);
        mark = Log.Mark;
        app.Send("RECENTER");
        Assert.Equal(Quaternion.identity, BaseConfigPlayer.config.transform.localRotation);
        Assert.DoesNotContain("Cardboard", Log.Since(mark));
    }

    [Fact]
    public void DebugAndTrackingModesComeFromTheStartArguments()
    {
        // Configure loads the scene anew, so the new start arguments apply to it. The finally
        // block restores the fixture's modes for later tests.
        Scenes.Register(DebugMode.ENABLED, TrackingMode.ROTATION_POSITION);
        try
        {
            int mark = Log.Mark;
            app.Configure(1, typeof(ImageStim), "{}");
            ConfigPlayer player = (ConfigPlayer)BaseConfigPlayer.config;
            TrackedPoseDriver driver = player.transform.GetChild(0).GetComponent<TrackedPoseDriver>();
            Assert.True(player.fpsCounter.activeSelf);
            Assert.False(player.GetComponent<DebugCamera>().enabled);
            Assert.True(driver.enabled);
            Assert.Equal(TrackedPoseDriver.TrackingType.RotationAndPosition, driver.trackingType);
            AppFixture.Until(() => Regex.IsMatch(Log.Since(mark), @"FPS: \d+"));

            player.SetTrackingMode(TrackingMode.DISABLED);
            player.SetDebugMode(DebugMode.ENABLED_WITH_CAMERA);
            Assert.False(player.GetComponent<DebugCamera>().enabled);
            Assert.False(driver.enabled);
            player.SetTrackingMode(TrackingMode.ROTATION);
            Assert.Equal(TrackedPoseDriver.TrackingType.RotationOnly, driver.trackingType);
            player.SetDebugMode(DebugMode.DISABLED);
            Assert.False(player.fpsCounter.activeSelf);
        }
        finally
        {
            Scenes.Register(DebugMode.DISABLED, TrackingMode.ROTATION);
        }
    }

    [Fact]
    public void FullscreenTogglesBetweenWindowedAndNative()
    {
        ConfigPlayer player = (ConfigPlayer)BaseConfigPlayer.config;
        // The player starts fullscreen at the stub's 1920x1080; only a performed callback toggles,
        // so the second call, with performed false, changes nothing.
        player.ToggleFullscreen(new InputAction.CallbackContext { performed = true });
        Assert.Equal((1280, 720, false), (Screen.width, Screen.height, Screen.fullScreen));
        player.ToggleFullscreen(new InputAction.CallbackContext());
        Assert.Equal((1280, 720, false), (Screen.width, Screen.height, Screen.fullScreen));
        player.ToggleFullscreen(new InputAction.CallbackContext { performed = true });
        Assert.Equal((1920, 1080, true), (Screen.width, Screen.height, Screen.fullScreen));
    }

    [Fact]
    public void SaveFileWritesTheBodyThenCallsBack()
    {
        // The server serves files from the fixture's folder, which is the working folder, so this
        // file is reachable over HTTP.
        File.WriteAllText("served.txt", "body");
        bool called = false;
        Utils.SaveFile("http://" + app.Address + "/served.txt", "saved.txt",
            () => called = File.ReadAllText("saved.txt") == "body");
        AppFixture.Until(() => called);

        int mark = Log.Mark;
        // The missing file gets the server's 404. The callback is not run, so called stays true
        // from the first fetch, and no file is written.
        Utils.SaveFile("http://" + app.Address + "/missing.txt", "missing.txt", () => called = false);
        AppFixture.Until(() => Log.Since(mark).Contains("Fetch error"));
        Assert.True(called);
        Assert.False(File.Exists("missing.txt"));
    }
}
