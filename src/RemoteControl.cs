/*
 * Connects the app to a control server over a WebSocket, runs the one-byte commands the server
 * sends against the active scene, and sends status, one-byte messages and stream frames back. The
 * constructor fills the command table and calls WSConnect. The first received message is taken as
 * the app id or a reconnect reply, and every later message is dispatched by RunCommand. When the
 * socket closes, the status interval stops and a new connection is tried after RECONNECT_DELAY. WS
 * queues received bytes from any thread and delivers them on the main thread through UpdateSyncer,
 * and WS_CS implements it with ClientWebSocket plus separate send and receive threads.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using UnityEngine;
using UnityEngine.SceneManagement;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;

using AppConfig = ConfigApp.AppConfig;

public enum Command {
    RUN, STOP, RESET, SKIP_NEXT, SKIP_PREV, LOOP_ENABLE, LOOP_DISABLE, RECENTER, SET_CONFIG, CONTROL_CONNECTED
}

public enum AppMessage { STATUS, FINISHED, PAUSED }

public class RemoteControl {
    /// <summary>
    /// Wait between a closed socket and the next connection attempt; Utils.Delay takes it as a
    /// uint.
    /// </summary>
    public const int RECONNECT_DELAY = 4000;  // ms

    /// <summary>
    /// Keyed by the first byte of each message; each handler gets the whole message, so any payload
    /// starts at index 1.
    /// </summary>
    private Dictionary<Command, Action<byte[]>> commandActions;

    private Action<string> updateIdCallback;
    private AppConfig config;
    private WS ws, wsStream;

    /// <summary>
    /// Starts at 0, so a first SET_CONFIG for scene 0 applies its config at once without loading a
    /// scene.
    /// </summary>
    private byte activeSceneId;
    /// <summary>
    /// Holds a SET_CONFIG message whose scene is still loading, until LoadedScene applies it.
    /// </summary>
    private byte[] pendingConfigMsg;
    private Utils.IInterval statusInterval;  // send app status to Server

    /// <summary>
    /// Indexed by the scene id byte: 0 is "Flashing", 1 "Image", 2 "Video".
    /// </summary>
    private static string[] sceneNames = { "Flashing", "Image", "Video" };

    // updateIdCallback(string id)
    public RemoteControl(AppConfig config, Action<string> updateIdCallback) {
        // Define functions here, so they can access this object in closure
        commandActions = new Dictionary<Command, Action<byte[]>>() {
            { Command.RUN, msg => { SceneController.active.Run(); } },
            { Command.STOP, msg => { SceneController.active.Stop(); } },
            { Command.RESET, msg => { SceneController.active.Reset(); } },
            { Command.SKIP_NEXT, msg => { SceneController.active.SkipNext(); } },
            { Command.SKIP_PREV, msg => { SceneController.active.SkipPrev(); } },
            { Command.LOOP_ENABLE, msg => { SceneController.loopEnabled = true; } },
            { Command.LOOP_DISABLE, msg => { SceneController.loopEnabled = false; } },
            { Command.RECENTER, msg => { BaseConfigPlayer.config.Recenter(); } },
            { Command.SET_CONFIG, SetConfig },
            { Command.CONTROL_CONNECTED, msg => { ControlConnected(); } }
        };

        this.config = config;
        this.updateIdCallback = updateIdCallback;
        WSConnect();
    }

    /// <summary>
    /// The URL is config.wsUrl plus "?app", and "&amp;id=&lt;appId&gt;" only when an id is already
    /// known, so an app id of 7 gives "&lt;wsUrl&gt;?app&amp;id=7".
    /// </summary>
    private void WSConnect() {
        // connect WS
        ws = WS.Connect(config.wsUrl + "?app" + (config.appId != null ? "&id=" + config.appId : ""));
        ws.RecvCallback = RecvId;  // set to RunCommand after receiving id
        ws.ClosedCallback = WSClosed;
    }

    /// <summary>
    /// The status interval is cancelled so nothing is sent on a closed socket. Utils.Delay fires on
    /// a worker thread, so WSConnect is queued for the main thread. If that connection also fails,
    /// this runs again, giving a retry every RECONNECT_DELAY ms.
    /// </summary>
    private void WSClosed() {
        if (statusInterval != null) {
            statusInterval.Cancel();
            statusInterval = null;
        }
        // Wait a bit before trying to reconnect
        Utils.Delay(RemoteControl.RECONNECT_DELAY, () => UpdateSyncer.AddSingleUpdate(WSConnect));

        // stop because of support for pause
        SceneController.active.Stop();
        // disable loop
        SceneController.loopEnabled = false;
        MsgPanel.active.SetMsg("Connecting to server");
    }

    /// <summary>
    /// For WS_CS the close ends in ClosedCallback, which is WSClosed, so a reconnect is still
    /// scheduled afterwards.
    /// </summary>
    public void Close() {
        ws.Close();
    }

    // called in ws.RecvCallback after ws connected
    private void RecvId(byte[] msg) {
        // Switched before the id is checked, so every later message goes to RunCommand even when
        // this one is rejected.
        ws.RecvCallback = RunCommand;  // RunCommand on next messages
        string id = Encoding.UTF8.GetString(msg);
        // With no stored id the app is registering, and the server's reply is handed to
        // updateIdCallback.
        if (config.appId == null) {  // registering app
            updateIdCallback(id);
        } else {  // reconnecting app
            // A reconnect with a known id expects the exact text "OK"; any other reply closes the
            // socket, and WSClosed then retries after the delay.
            if (id != "OK") {  // wrong app id
                Close();
                return;
            }
        }

        // Reads config.appId after updateIdCallback has run on the registration path.
        MsgPanel.active.SetMsg("App: #" + config.appId);

        if (config.streamEnabled) {  // create stream websockets
            // Deferred to the main thread's next update rather than opened inside the receive
            // callback. The stream socket of an earlier connection is closed first.
            UpdateSyncer.AddSingleUpdate(() => {
                if (wsStream != null) {
                    wsStream.Close();
                }
                // The stream socket reuses the id and adds "&stream"; received data on it is never
                // handled here.
                wsStream = WS.Connect(config.wsUrl + "?id=" + config.appId + "&stream");
            });
        }
    }

    /// <summary>
    /// Frames are dropped without notice when there is no stream socket or it is not open.
    /// </summary>
    public void SendStreamFrame(byte[] img) {
        if (wsStream != null && wsStream.IsConnected()) {
            wsStream.Send(img);
        }
    }

    /// <summary>
    /// A one-byte message holding the enum value: 0 STATUS, 1 FINISHED, 2 PAUSED.
    /// </summary>
    public void SendMessage(AppMessage msg) {
        ws.Send(new byte[] { (byte)msg });
    }

    /// <summary>
    /// Sends 5 bytes: byte 0 is 0 (STATUS) and bytes 1 to 4 are the float from BitConverter, in
    /// machine byte order, passed to MsgParser.fixEndianness over that range.
    /// </summary>
    public void SendStatus(float percent) {
        // First byte is AppMessage.STATUS
        byte[] msg = new byte[1 + 4];
        msg[0] = (byte)AppMessage.STATUS;
        BitConverter.GetBytes(percent).CopyTo(msg, 1);
        MsgParser.fixEndianness(msg, 1, 4);
        ws.Send(msg);
    }

    private void ControlConnected() {
        // Each CONTROL_CONNECTED starts a new interval and cancels the one before, so only one runs
        // for WSClosed to cancel. The timer runs on a worker thread, so the status read and send
        // are moved to the main thread.
        if (statusInterval != null) {
            statusInterval.Cancel();
        }
        statusInterval = Utils.Interval(config.statusUpdateMS, () => {
            UpdateSyncer.AddSingleUpdate(() => SendStatus(SceneController.active.GetStatus()));
        });
        MsgPanel.active.SetColor(Color.black);
    }

    /// <summary>
    /// An empty message throws IndexOutOfRangeException, and a first byte above 9 has no table
    /// entry, so the lookup throws KeyNotFoundException.
    /// </summary>
    private void RunCommand(byte[] msg) {
        Command command = (Command)msg[0];
        Debug.Log(command);
        commandActions[command](msg);
    }

    /// <summary>
    /// Layout is byte 0 the command, byte 1 the scene id, then the serialized config from byte 2. A
    /// new scene id loads that scene asynchronously and keeps the message, because
    /// SceneController.active only becomes the new scene's controller after loading. The same id
    /// applies the config to the current scene right away.
    /// </summary>
    private void SetConfig(byte[] msg) {
        byte sceneId = msg[1];
        if (sceneId != activeSceneId) {
            activeSceneId = sceneId;
            pendingConfigMsg = msg;
            SceneManager.LoadSceneAsync(RemoteControl.sceneNames[sceneId]);
        } else {
            SetSceneConfig(msg);
        }
    }

    private void SetSceneConfig(byte[] msg) {
        SceneController sceneController = SceneController.active;
        // The bytes from offset 2 are read as whatever config type the active scene reports.
        sceneController.SetConfig(MsgParser.ByteArrayToObj(msg, 2, sceneController.GetConfigType()));
    }

    /// <summary>
    /// Called after a scene load completes. PAUSED is sent before the pending config is applied,
    /// and the message is cleared so later loads do not apply it again.
    /// </summary>
    public void LoadedScene() {
        if (pendingConfigMsg != null) {
            SendMessage(AppMessage.PAUSED);
            SetSceneConfig(pendingConfigMsg);
            pendingConfigMsg = null;
        }
        MsgPanel.active.SetColor(Color.black);
    }
}

/// <summary>
/// Subclasses enqueue received messages on any thread, and NotifyRecvCallback, which they register
/// with UpdateSyncer, drains the queue on the main thread. Callbacks default to empty actions, so
/// they can be called without null checks.
/// </summary>
public abstract class WS {
    protected ConcurrentQueue<byte[]> recvQueue;
    public Action<byte[]> RecvCallback { get; set; } = msg => { };
    public Action ConnectedCallback { get; set; } = () => { };
    public Action ClosedCallback { get; set; } = () => { };

    /// <summary>
    /// Always creates the ClientWebSocket-based implementation.
    /// </summary>
    public static WS Connect(string addr) {
        return new WS_CS(addr);
    }

    public WS() {
        recvQueue = new ConcurrentQueue<byte[]>();
    }

    /// <summary>
    /// Drains every queued message each frame, in arrival order. RecvCallback is read again for
    /// each message, so when RecvId swaps it, the later messages in the same drain already go to
    /// the new handler.
    /// </summary>
    protected void NotifyRecvCallback() {
        while (!recvQueue.IsEmpty) {
            byte[] msg;
            recvQueue.TryDequeue(out msg);
            RecvCallback(msg);
        }
    }

    public abstract bool IsConnected();

    public abstract void Send(byte[] msg);

    public abstract void Close();
}

public class WSBrowser : WS {
    public delegate void RecvCallbackType(IntPtr obj, IntPtr msgPtr, int size);

    private uint wsId;
    private GCHandle handleThis;
    private bool connected;

    /// <summary>
    /// The GCHandle pointer is passed to the browser side so the static callbacks below can find
    /// this instance again.
    /// </summary>
    public WSBrowser(string addr) {
        handleThis = GCHandle.Alloc(this);
        wsId = Utils.Browser.wsCreate(addr, GCHandle.ToIntPtr(handleThis), recvCallback, connectedCallback, closedCallback);
        UpdateSyncer.AddUpdate(NotifyRecvCallback);
    }

    ~WSBrowser() {
        handleThis.Free();  // unique GCHandle
    }

    [AOT.MonoPInvokeCallback(typeof(RecvCallbackType))]
    private static void recvCallback(IntPtr obj, IntPtr msgPtr, int size) {
        // The native buffer is copied into a managed array before queuing, and the message is
        // delivered on the next update.
        byte[] msg = new byte[size];
        Marshal.Copy(msgPtr, msg, 0, size);
        (GCHandle.FromIntPtr(obj).Target as WSBrowser).recvQueue.Enqueue(msg);
    }

    [AOT.MonoPInvokeCallback(typeof(Utils.BasicCallbackType))]
    private static void connectedCallback(IntPtr obj) {
        WSBrowser wsObj = GCHandle.FromIntPtr(obj).Target as WSBrowser;
        // ConnectedCallback is queued for the main thread, while the flag read by IsConnected is
        // set immediately.
        UpdateSyncer.AddSingleUpdate(wsObj.ConnectedCallback);
        wsObj.connected = true;
    }

    [AOT.MonoPInvokeCallback(typeof(Utils.BasicCallbackType))]
    private static void closedCallback(IntPtr obj) {
        WSBrowser wsObj = GCHandle.FromIntPtr(obj).Target as WSBrowser;
        // Unregistering the drain and calling ClosedCallback both happen on the main thread, where
        // UpdateSyncer iterates its callback list.
        UpdateSyncer.AddSingleUpdate(() => {
            UpdateSyncer.RemoveUpdate(wsObj.NotifyRecvCallback);
            wsObj.ClosedCallback();
        });
        wsObj.connected = false;
    }

    public override bool IsConnected() {
        return this.connected;
    }

    public override void Send(byte[] msg) {
        Utils.Browser.wsSend(wsId, msg, msg.Length);
    }

    public override void Close() {
        Utils.Browser.wsClose(wsId);
    }
}

public class WS_CS : WS {
    /// <summary>
    /// Each ReceiveAsync result is queued as its own message, so a message longer than 5120 bytes
    /// reaches RecvCallback in several pieces.
    /// </summary>
    private const uint RECV_BUFFER_SIZE = 5 * 1024;  // 5 KB

    /// <summary>
    /// Send only adds to this queue, and SendThread takes one message at a time, so SendAsync calls
    /// never overlap.
    /// </summary>
    private BlockingCollection<byte[]> sendQueue;
    private ClientWebSocket ws;
    private CancellationTokenSource cancelSendSource;
    /// <summary>
    /// Set under a lock on sendQueue in Close, so only the first Close call does the shutdown work.
    /// </summary>
    private bool closeStarted;

    public WS_CS(string addr) {
        this.sendQueue = new BlockingCollection<byte[]>();
        this.cancelSendSource = new CancellationTokenSource();

        // Registered before connecting, so the drain is already in place when the receive thread
        // starts queuing.
        UpdateSyncer.AddUpdate(NotifyRecvCallback);

        this.ws = new ClientWebSocket();
        // The continuation runs on a thread-pool thread, not the main thread.
        ws.ConnectAsync(new Uri(addr), CancellationToken.None).ContinueWith(Connected);
    }

    // called from another thread
    private void Connected(Task t) {
        // After a failed connect, Close skips CloseAsync for Closed, Aborted or Connecting states
        // but still queues ClosedCallback, which lets the owner retry.
        if (t.IsFaulted) {
            Debug.LogException(t.Exception);
            Close();
            return;
        }

        // connected
        new Thread(SendThread).Start();
        new Thread(RecvThread).Start();
        UpdateSyncer.AddSingleUpdate(ConnectedCallback);
    }

    /// <summary>
    /// Blocks in Take until a message arrives, and ends only when Close cancels the token.
    /// </summary>
    private async void SendThread() {
        try {
            while (true) {
                byte[] msg = sendQueue.Take(cancelSendSource.Token);
                await ws.SendAsync(msg, WebSocketMessageType.Binary, true, cancelSendSource.Token);
            }
        } catch (OperationCanceledException) {
            // terminate thread
        }
    }

    private async void RecvThread() {
        byte[] buffer = new byte[RECV_BUFFER_SIZE];
        try {
            // Stops when the socket leaves the Open state or Close has started.
            while (ws.State == WebSocketState.Open && !closeStarted) {
                WebSocketReceiveResult result = await ws.ReceiveAsync(buffer, CancellationToken.None);

                // A close frame from the server closes this side and ends the loop through
                // closeStarted.
                if (result.MessageType == WebSocketMessageType.Close) {
                    Close();
                } else {
                    // Only result.Count bytes are copied, because the buffer is reused by the next
                    // receive.
                    byte[] msg = new byte[result.Count];
                    Array.Copy(buffer, msg, result.Count);
                    recvQueue.Enqueue(msg);
                }
            }
            // else terminate thread because ws is closed
        } catch (WebSocketException) {
            // terminate thread
            Close();
        }
    }

    public override bool IsConnected() {
        return ws.State == WebSocketState.Open;
    }

    public override void Send(byte[] msg) {
        sendQueue.Add(msg);
    }

    /// <summary>
    /// The order is: mark closing under the lock, cancel the send thread, send a close frame if the
    /// socket state allows one, then on the main thread unregister the drain and call
    /// ClosedCallback. Later calls see wasStarted as true and do nothing.
    /// </summary>
    public override async void Close() {
        bool wasStarted;
        lock (sendQueue) {
            wasStarted = closeStarted;
            closeStarted = true;
        }
        if (!wasStarted) {

            cancelSendSource.Cancel();
            cancelSendSource.Dispose();

            if (ws.State != WebSocketState.Aborted && ws.State != WebSocketState.Closed &&
                ws.State != WebSocketState.Connecting) {
                await ws.CloseAsync(WebSocketCloseStatus.EndpointUnavailable, "", CancellationToken.None);
            }
            UpdateSyncer.AddSingleUpdate(() => {
                UpdateSyncer.RemoveUpdate(NotifyRecvCallback);
                ClosedCallback();
            });
        }
    }
}
