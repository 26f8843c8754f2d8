using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using StandIn;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// The app as example/ starts it (scenes "Flashing", "Image", "Video" on the engine stand-in),
/// registered with the server stand-in in this process, both in a temporary working folder.
/// Everything printed goes to Log.
/// </summary>
public sealed class AppFixture
{
    public static readonly Log Log = new Log();
    public readonly string Folder = Directory.CreateTempSubdirectory().FullName;
    public readonly string Address = FreeAddress();
    public ControlServer Server;

    public AppFixture()
    {
        Environment.CurrentDirectory = Folder;
        Console.SetOut(Log);
        File.WriteAllText("config.json", "{\"wsUrl\":\"ws://" + Address + "\",\"streamFramerate\":5}");
        using (FileStream png = File.Create("a.png"))
            new StbImageWriteSharp.ImageWriter().WritePng(new byte[200 * 100 * 4], 200, 100,
                StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, png);
        File.WriteAllText("b.svg", "<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"400\" height=\"300\"/>");
        Process.Start("ffmpeg", "-loglevel error -f lavfi -i testsrc=size=64x48:rate=10:duration=12 " +
            "-f lavfi -i sine=duration=12 -shortest v.mp4").WaitForExit();
        StartServer();
        Scenes.Register(DebugMode.DISABLED, TrackingMode.ROTATION);
        Host.LoadScene("Flashing");
        Until(() => Log.Text.Contains("App: #1") && Log.Text.Contains("STATUS"));
    }

    public void StartServer()
    {
        Server = new ControlServer(new[] { "--urls", "http://" + Address, "--files", Folder });
        Server.StartAsync().Wait();
    }

    /// <summary>Runs frames of delta seconds, with real time between them, until done.</summary>
    public static void Until(Func<bool> done, float delta = 0.01f, double seconds = 20)
    {
        Stopwatch clock = Stopwatch.StartNew();
        while (!done())
        {
            if (clock.Elapsed.TotalSeconds >= seconds)
                Assert.Fail("timed out; log:\n" + Log.Text[^Math.Min(Log.Text.Length, 3000)..]);
            Host.Step(delta);
            Thread.Sleep(2);
        }
    }

    public static void Near(float expected, float actual, float tolerance = 0.003f) =>
        Assert.InRange(actual, expected - tolerance, expected + tolerance);

    /// <summary>
    /// Sends SET_CONFIG and waits until that scene runs with it. The scene is loaded anew, so its
    /// stimulus starts from NONE, and looping is off.
    /// </summary>
    public void Configure(int scene, Type stim, string json)
    {
        SceneController.loopEnabled = false;
        if (SceneController.active?.GetType() == stim)
            Configure((scene + 1) % 3, scene == 1 ? typeof(VideoStim) : typeof(ImageStim), "{}");
        int mark = Log.Mark;
        Server.Command($"SET_CONFIG {scene} {json}");
        Until(() => Log.Since(mark).Contains("SET_CONFIG") && SceneController.active?.GetType() == stim);
        Host.Step(0.01f);
        Host.Step(0.01f);
    }

    /// <summary>Sends a command and waits until the app has logged it.</summary>
    public void Send(string command)
    {
        int mark = Log.Mark;
        Server.Command(command);
        Until(() => Log.Since(mark).Contains(command));
    }

    public static string FreeAddress()
    {
        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return "127.0.0.1:" + port;
    }
}

public sealed class Log : TextWriter
{
    private readonly StringBuilder text = new StringBuilder();

    public override Encoding Encoding => Encoding.UTF8;
    public string Text => Since(0);
    public int Mark { get { lock (text) return text.Length; } }

    public override void Write(char value) { lock (text) text.Append(value); }

    public override void Write(string value) { lock (text) text.Append(value); }

    public string Since(int mark) { lock (text) return text.ToString(mark, text.Length - mark); }
}

[CollectionDefinition("app")]
public class AppCollection : ICollectionFixture<AppFixture> { }
