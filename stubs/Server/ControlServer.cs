// Stand-in for the control server: registers apps over WebSocket, sends the newest one the commands
// typed on its console, prints what the apps report, writes their stream frames to files and
// serves the files of a folder over HTTP.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using UnityEngine;

public class ControlServer
{
    /// <summary>Known app ids, one a line, in the working folder.</summary>
    private const string IDS_FILE = "app-ids.txt";

    /// <summary>Indexed by the scene id of SET_CONFIG.</summary>
    private static readonly Type[] sceneConfigs = { typeof(FlashingConfig), typeof(ImageConfig), typeof(VideoConfig) };

    private readonly List<int> ids = new List<int>();
    private readonly WebApplication web;
    private WebSocket newest;

    public static void Main(string[] args)
    {
        ControlServer server = new ControlServer(args);
        server.web.Lifetime.ApplicationStarted.Register(() =>
            Console.WriteLine("Control server on " + string.Join(", ", server.web.Urls) + "; type commands here"));
        new Thread(() =>
        {
            string line;
            while ((line = Console.ReadLine()) != null)
                server.Command(line);
        }) { IsBackground = true }.Start();
        server.web.Run();
    }

    /// <summary>Takes --urls (default http://127.0.0.1:5000) and --files (default the working folder).</summary>
    public ControlServer(string[] args)
    {
        if (File.Exists(IDS_FILE))
            ids.AddRange(File.ReadAllLines(IDS_FILE).Where(l => l.Length > 0).Select(int.Parse));

        WebApplicationBuilder builder = WebApplication.CreateBuilder(args);
        builder.Logging.ClearProviders();
        builder.WebHost.UseShutdownTimeout(TimeSpan.FromSeconds(1));
        web = builder.Build();
        if (builder.Configuration["urls"] == null)
            web.Urls.Add("http://127.0.0.1:5000");

        web.UseWebSockets();
        web.Use(async (context, next) =>
        {
            if (!context.WebSockets.IsWebSocketRequest)
                await next();
            else if (context.Request.Query.ContainsKey("stream"))
                await Stream(await context.WebSockets.AcceptWebSocketAsync(), context.Request.Query["id"]);
            else
                await App(await context.WebSockets.AcceptWebSocketAsync(), context.Request.Query["id"]);
        });
        web.UseStaticFiles(new StaticFileOptions
        {
            FileProvider = new PhysicalFileProvider(Path.GetFullPath(builder.Configuration["files"] ?? ".")),
            ServeUnknownFileTypes = true,
            DefaultContentType = "application/octet-stream"
        });
        ((IApplicationBuilder)web).Run(context =>
        {
            context.Response.StatusCode = 404;
            context.Response.ContentType = "text/plain";
            return context.Response.WriteAsync("Not found");
        });
    }

    public Task StartAsync() => web.StartAsync();

    public Task StopAsync() => web.StopAsync();

    /// <summary>A Command by name; SET_CONFIG takes a scene id and that scene's config as JSON.</summary>
    public void Command(string line)
    {
        string[] words = line.Trim().Split(' ', 3);
        try
        {
            List<byte> msg = new List<byte> { (byte)Enum.Parse<global::Command>(words[0]) };
            if (msg[0] == (byte)global::Command.SET_CONFIG)
            {
                msg.Add(byte.Parse(words[1]));
                Encode(msg, JsonUtility.FromJson(words.Length > 2 ? words[2] : "{}", sceneConfigs[msg[1]]));
            }
            if (newest == null)
                Console.WriteLine("No app connected");
            else
                newest.SendAsync(msg.ToArray(), WebSocketMessageType.Binary, true, CancellationToken.None).Wait();
        }
        catch (Exception e)
        {
            Console.WriteLine("Not sent: " + e.Message);
        }
    }

    /// <summary>Big-endian; base class fields first, each class's fields in declaration order.</summary>
    private static void Encode(List<byte> msg, object value)
    {
        byte[] number = new byte[4];
        switch (value)
        {
            case bool b:
                msg.Add((byte)(b ? 1 : 0));
                break;
            case byte b:
                msg.Add(b);
                break;
            case Enum e:
                msg.Add(Convert.ToByte(e));
                break;
            case int i:
                BinaryPrimitives.WriteInt32BigEndian(number, i);
                msg.AddRange(number);
                break;
            case float f:
                BinaryPrimitives.WriteSingleBigEndian(number, f);
                msg.AddRange(number);
                break;
            case Vector2 v:
                Encode(msg, v.x);
                Encode(msg, v.y);
                break;
            case Color c:
                msg.AddRange(new[] { c.r, c.g, c.b }.Select(x => (byte)Math.Round(Math.Clamp(x, 0, 1) * 255)));
                break;
            case string s:
                Encode(msg, Encoding.UTF8.GetBytes(s));
                break;
            case Array array:
                Encode(msg, array.Length);
                foreach (object item in array)
                    Encode(msg, item);
                break;
            default:
                List<Type> hierarchy = new List<Type>();
                for (Type t = value.GetType(); t != typeof(object); t = t.BaseType)
                    hierarchy.Insert(0, t);
                foreach (Type t in hierarchy)
                    foreach (FieldInfo field in t.GetFields(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                        Encode(msg, field.GetValue(value));
                break;
        }
    }

    /// <summary>Answers a new app with its id and a known one with "OK", then sends CONTROL_CONNECTED.</summary>
    private async Task App(WebSocket socket, string id)
    {
        string answer;
        lock (ids)
        {
            if (string.IsNullOrEmpty(id))
            {
                ids.Add(ids.DefaultIfEmpty(0).Max() + 1);
                File.AppendAllText(IDS_FILE, ids[^1] + "\n");
                answer = id = ids[^1].ToString();
            }
            else
                answer = int.TryParse(id, out int known) && ids.Contains(known) ? "OK" : "UNKNOWN";
        }
        Console.WriteLine($"App #{id}: {answer}");
        await socket.SendAsync(Encoding.UTF8.GetBytes(answer), WebSocketMessageType.Text, true, CancellationToken.None);
        if (answer == "UNKNOWN")
        {
            await socket.CloseAsync(WebSocketCloseStatus.PolicyViolation, "unknown id", CancellationToken.None);
            return;
        }
        await socket.SendAsync(new[] { (byte)global::Command.CONTROL_CONNECTED }, WebSocketMessageType.Binary, true,
            CancellationToken.None);
        newest = socket;

        DateTime lastStatus = DateTime.MinValue;
        byte[] buffer = new byte[64];
        try
        {
            WebSocketReceiveResult result;
            while ((result = await socket.ReceiveAsync(buffer, CancellationToken.None)).MessageType != WebSocketMessageType.Close)
            {
                AppMessage msg = (AppMessage)buffer[0];
                if (msg != AppMessage.STATUS)
                    Console.WriteLine($"App #{id}: {msg}");
                else if (DateTime.Now - lastStatus >= TimeSpan.FromSeconds(1))
                {
                    lastStatus = DateTime.Now;
                    Console.WriteLine($"App #{id}: STATUS {BinaryPrimitives.ReadSingleBigEndian(buffer.AsSpan(1)):F3}");
                }
            }
            await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
        }
        catch (WebSocketException) { }
        Console.WriteLine($"App #{id}: disconnected");
    }

    /// <summary>Writes each frame to stream-ID.jpg and prints how many arrive each second.</summary>
    private async Task Stream(WebSocket socket, string id)
    {
        byte[] buffer = new byte[1 << 16];
        MemoryStream frame = new MemoryStream();
        DateTime second = DateTime.Now;
        int count = 0;
        try
        {
            WebSocketReceiveResult result;
            while ((result = await socket.ReceiveAsync(buffer, CancellationToken.None)).MessageType != WebSocketMessageType.Close)
            {
                frame.Write(buffer, 0, result.Count);
                if (!result.EndOfMessage)
                    continue;
                File.WriteAllBytes($"stream-{id}.jpg", frame.ToArray());
                frame.SetLength(0);
                ++count;
                if (DateTime.Now - second >= TimeSpan.FromSeconds(1))
                {
                    Console.WriteLine($"Stream #{id}: {count} frames/s");
                    second = DateTime.Now;
                    count = 0;
                }
            }
            await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
        }
        catch (WebSocketException) { }
    }
}
