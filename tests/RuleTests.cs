using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using StandIn;
using UnityEngine;
using Xunit;

/// <summary>The rules that the jobs rest on, through the scenes of the fixture's app.</summary>
[Collection("app")]
public class RuleTests
{
    private readonly AppFixture app;

    public RuleTests(AppFixture app) => this.app = app;

    private static SceneController Scene => SceneController.active;
    private static Log Log => AppFixture.Log;

    /// <summary>
    /// Big-endian floats laid end to end, as the server encodes them.
    /// </summary>
    private static byte[] F(params float[] values) =>
        values.SelectMany(v => { byte[] b = new byte[4]; BinaryPrimitives.WriteSingleBigEndian(b, v); return b; }).ToArray();

    private static byte[] I(int value)
    {
        byte[] b = new byte[4];
        BinaryPrimitives.WriteInt32BigEndian(b, value);
        return b;
    }

    private static byte[] Msg(params byte[][] parts) => parts.SelectMany(p => p).ToArray();

    [Fact]
    public void SetConfigBytesDecodeIntoEachSceneConfig()
    {
        // The offset of 2 skips the first two bytes. Then come the array length 2, the floats, and
        // two colors of 3 bytes each; 51 / 255 = 0.2.
        FlashingConfig flashing = (FlashingConfig)MsgParser.ByteArrayToObj(Msg(new byte[] { 8, 0 }, I(2), F(8, 12, 4, 2, 0.02f),
            new byte[] { 255, 0, 0, 0, 51, 255 }), 2, typeof(FlashingConfig));
        Assert.Equal(new[] { 8f, 12f }, flashing.freqs);
        Assert.Equal((4f, 2f, 0.02f), (flashing.stimTime, flashing.restTime, flashing.color2Time));
        Assert.Equal(new Color(1, 0, 0), flashing.color1);
        Assert.Equal(new Color(0, 0.2f, 1), flashing.color2);

        // "/é.png" is 7 UTF-8 bytes, as é takes two. The base class fields come first: url,
        // projectShape 1, cylinderRad, wrapMode 2, offsetPos, scale, rot, then waveShape 3, freq,
        // oscilPos, oscilScale, oscilRot and duration.
        ImageConfig image = (ImageConfig)MsgParser.ByteArrayToObj(Msg(I(7), Encoding.UTF8.GetBytes("/é.png"), new byte[] { 1 },
            F(5), new byte[] { 2 }, F(1, 2, 3, 4, 90), new byte[] { 3 }, F(0.5f, 5, 6, 7, 8, 45, 10)), 0, typeof(ImageConfig));
        Assert.Equal("/é.png", image.url);
        Assert.Equal((ProjectionShape.CYLINDER, 5f, TextureWrapMode.Mirror), (image.projectShape, image.cylinderRad, image.wrapMode));
        Assert.Equal((new Vector2(1, 2), new Vector2(3, 4), 90f), (image.offsetPos, image.scale, image.rot));
        Assert.Equal((WaveShape.INVERSE_SINE, 0.5f, new Vector2(5, 6), new Vector2(7, 8), 45f),
            (image.waveShape, image.freq, image.oscilPos, image.oscilScale, image.oscilRot));
        Assert.Equal(10f, image.duration);

        // A url length of 0 gives an empty string; playbackSpeed and the audioEnabled byte follow
        // the base fields.
        VideoConfig video = (VideoConfig)MsgParser.ByteArrayToObj(Msg(I(0), new byte[] { 0 }, F(0), new byte[] { 0 },
            F(0, 0, 1, 1, 0), new byte[] { 0 }, F(0, 0, 0, 1, 1, 0, 1.5f), new byte[] { 1 }), 0, typeof(VideoConfig));
        Assert.Equal(("", 1.5f, true), (video.url, video.playbackSpeed, video.audioEnabled));

        // The length claims 1000 floats, but only 8 bytes follow.
        Assert.Throws<ArgumentOutOfRangeException>(() =>
            MsgParser.ByteArrayToObj(Msg(I(1000), F(8, 12)), 0, typeof(FlashingConfig)));
    }

    [Fact]
    public void CustomTimerCountsRunningTimeOnlyAndSkipsBackNoFurtherThanZero()
    {
        CustomTimer timer = new CustomTimer();
        timer.Start();
        Host.Step(2);
        timer.Stop();
        Host.Step(5);
        timer.Start();
        Host.Step(1);
        // 2 s running, 5 s stopped and not counted, then 1 s running.
        AppFixture.Near(3, timer.ActiveTime);
        // Skipping back stops at 0 rather than going negative.
        timer.AddTime(-10);
        AppFixture.Near(0, timer.ActiveTime);
        Host.Step(1);
        timer.AddTime(5);
        AppFixture.Near(6, timer.ActiveTime);
    }

    [Fact]
    public void FlashPatternProgressAndSkipsMoveBetweenBlocks()
    {
        // Each frequency has 2 s of stimulus and 1 s of rest, 6 s in all, so the SkipNext before
        // Run must be ignored and 1 s gives 1/6.
        app.Configure(0, typeof(FlashPatternManager), "{\"freqs\":[8,12],\"stimTime\":2,\"restTime\":1}");
        Scene.SkipNext();
        Scene.Run();
        Host.Step(1);
        AppFixture.Near(1 / 6f, Scene.GetStatus());
        Scene.SkipNext();  // rest of 8 Hz
        AppFixture.Near(1 / 3f, Scene.GetStatus());
        Scene.SkipNext();  // 12 Hz
        AppFixture.Near(1 / 2f, Scene.GetStatus());
        Scene.SkipPrev();  // within 0.4 s: back to the rest before
        AppFixture.Near(1 / 3f, Scene.GetStatus());
        Host.Step(0.5f);
        Scene.SkipPrev();  // later: the same block again
        AppFixture.Near(1 / 3f, Scene.GetStatus());

        // With a 0.2 s rest the run is 4.4 s long. Two skips land on 12 Hz at 2.2 s, and the short
        // rest is passed over on the way back to 0.
        app.Configure(0, typeof(FlashPatternManager), "{\"freqs\":[8,12],\"stimTime\":2,\"restTime\":0.2}");
        Scene.Run();
        Scene.SkipNext();
        Scene.SkipNext();
        Scene.SkipPrev();  // the rest before is under 0.5 s: back to 8 Hz
        AppFixture.Near(0, Scene.GetStatus());
    }

    [Fact]
    public void SceneStatesIgnoreSkipsBeforeRunAndStopPausesWhileResetRestarts()
    {
        app.Configure(0, typeof(FlashPatternManager), "{\"freqs\":[8],\"stimTime\":2,\"restTime\":2}");
        Scene.SkipNext();
        Assert.Equal(0, Scene.GetStatus());
        Scene.Run();
        Host.Step(1);
        Scene.Stop();
        Host.Step(1);
        Scene.Run();
        // 1 s run, 1 s paused, of a 4 s total: 1/4.
        AppFixture.Near(0.25f, Scene.GetStatus());
        Scene.Reset();
        Scene.Run();
        Assert.Equal(0, Scene.GetStatus());
    }

    [Fact]
    public void FinishedRestartsWithLoopStayingPausedIfPausedElseReportsFinished()
    {
        app.Configure(0, typeof(FlashPatternManager), "{\"freqs\":[8],\"stimTime\":2,\"restTime\":2}");
        SceneController.loopEnabled = true;
        Scene.Run();
        Host.Step(1);
        Scene.Stop();
        Scene.SkipNext();
        // The second skip passes the end with loop on, so the scene restarts at 0 and stays paused
        // through the next second.
        Scene.SkipNext();  // past the end while paused
        Assert.Equal(0, Scene.GetStatus());
        Host.Step(1);
        Assert.Equal(0, Scene.GetStatus());

        SceneController.loopEnabled = false;
        int mark = Log.Mark;
        Scene.SkipNext();
        Scene.SkipNext();
        AppFixture.Until(() => Log.Since(mark).Contains("App #1: FINISHED"));
    }

    [Fact]
    public void OscillationWeightsFollowEachWaveShape()
    {
        app.Configure(1, typeof(ImageStim), "{\"scale\":{\"x\":1,\"y\":1}}");
        float[] weights = { 0, 0.25f, 0.8536f, 0.6464f };  // at a quarter of the triangle's rise
        for (int shape = 0; shape < 4; ++shape)
        {
            Scene.SetConfig(new ImageConfig { url = "", freq = 1, waveShape = (WaveShape)shape, oscilPos = new Vector2(1, 0),
                scale = new Vector2(1, 1), oscilScale = new Vector2(3, 1), oscilRot = 40 });
            // Steps to 0.125 s past the next whole second, the same phase of the 1 Hz wave for
            // every shape.
            Host.Step((float)(Math.Ceiling(Time.time) + 0.125 - Time.time));
            float w = weights[shape];
            // A weight of 0 gives -oscilPos and 1 gives +oscilPos in offset; rotation is 40
            // degrees times the weight, in radians.
            AppFixture.Near((w * 2 - 1) * 0.2306f, ((Vector2)JobTests.StimMaterial.values["_Offset"]).x);
            AppFixture.Near(40 * w * Mathf.PI / 180, (float)JobTests.StimMaterial.values["_Rot"]);
        }
    }

    [Fact]
    public void ImageFetchFitsSvgsKeepsTheImageOn404AndMapsWssToHttps()
    {
        app.Configure(1, typeof(ImageStim), "{\"url\":\"/b.svg\",\"scale\":{\"x\":1,\"y\":1}}");
        AppFixture.Until(() => JobTests.StimMaterial.GetTexture("_MainTex")?.width == 3000);
        // 3000 by 2250 is 4:3, so x scale is 4/3 of y.
        Assert.Equal(2250, JobTests.StimMaterial.GetTexture("_MainTex").height);
        Vector2 scale = (Vector2)JobTests.StimMaterial.values["_Scale"];
        AppFixture.Near(0.2306f * 4 / 3, scale.x);
        AppFixture.Near(0.2306f, scale.y);

        int mark = Log.Mark;
        app.Server.Command("SET_CONFIG 1 {\"url\":\"/missing.png\"}");
        AppFixture.Until(() => Log.Since(mark).Contains($"Error (404) while fetching http://{app.Address}/missing.png"));
        // After a 404 the previous texture stays.
        Assert.Equal(3000, JobTests.StimMaterial.GetTexture("_MainTex").width);

        string wsUrl = ConfigApp.config.wsUrl;
        ConfigApp.config.wsUrl = "wss://" + app.Address;
        try
        {
            Scene.SetConfig(new ImageConfig { url = "/a.png" });
            AppFixture.Until(() => Log.Since(mark).Contains($"Connection failed: https://{app.Address}/a.png"));
        }
        finally
        {
            // Restores wsUrl so later tests connect normally.
            ConfigApp.config.wsUrl = wsUrl;
        }
    }

    [Fact]
    public void ImageSkipsMoveFiveSecondsAndFinishPastTheDuration()
    {
        app.Configure(1, typeof(ImageStim), "{\"duration\":12}");
        SkipsOf12sMoveFiveSecondsAndFinishWithinFiveOfTheEnd();
    }

    [Fact]
    public void VideoSkipsMoveFiveSecondsAndFinishWithinFiveOfTheEnd()
    {
        app.Configure(2, typeof(VideoStim), "{\"url\":\"/v.mp4\",\"playbackSpeed\":1}");
        AppFixture.Until(() => JobTests.StimMaterial.GetTexture("_MainTex") is RenderTexture);
        SkipsOf12sMoveFiveSecondsAndFinishWithinFiveOfTheEnd();
    }

    private static void SkipsOf12sMoveFiveSecondsAndFinishWithinFiveOfTheEnd()
    {
        Scene.Run();
        Scene.SkipNext();
        // Each skip moves 5 s of 12; going back stops at 0; a skip from 10 s, within 5 s of the
        // end, finishes.
        AppFixture.Near(5 / 12f, Scene.GetStatus());
        Scene.SkipPrev();
        Scene.SkipPrev();
        AppFixture.Near(0, Scene.GetStatus());
        Scene.SkipNext();
        Scene.SkipNext();
        AppFixture.Near(10 / 12f, Scene.GetStatus());
        int mark = Log.Mark;
        Scene.SkipNext();
        AppFixture.Until(() => Log.Since(mark).Contains("App #1: FINISHED"));
    }
}
