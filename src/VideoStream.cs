/*
 * Streams a camera's view. The camera renders into a texture, each frame is read back from the GPU
 * asynchronously, and the newest frame is JPEG-encoded and sent through the remote control's
 * stream socket, at most once per timer tick. IFrameSender wrappers separate the framerate limit,
 * or a background sending thread, from the encoding.
 */
using System.Collections;
using System.Threading;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Experimental.Rendering;

public class VideoStream : MonoBehaviour {
    public int width = 400;
    public int Framerate { get; set; }

    private RenderTexture renderTexture;
    private Coroutine loopCoroutine;
    private IFrameSender frameSender;

    private void Awake() {
        // Uses a 16:9 size with integer division, so a width of 400 gives 400x225.
        renderTexture = new RenderTexture(width, width * 9 / 16, 24, RenderTextureFormat.ARGB32);
        GetComponent<Camera>().targetTexture = renderTexture;
    }

    private void OnEnable() {
        // Each enable builds a new sender and interval, and OnDisable cancels that interval.
        loopCoroutine = StartCoroutine(CaptureLoop());
    }

    private void OnDisable() {
        StopCoroutine(loopCoroutine);
        frameSender.Destroy();
    }

    // https://forum.unity.com/threads/asyncgpureadback-in-coroutine-of-dxr-mrtk-scene.916582/
    private IEnumerator CaptureLoop() {
        // Framerate must be set before the component is enabled, because the sender reads it once
        // here.
        frameSender = new LimitFramerateSender(new FrameSender(renderTexture), Framerate);
        while (true) {
            yield return new WaitForEndOfFrame();
            // The readback completes on a later frame; its callback only stores the bytes.
            AsyncGPUReadback.Request(renderTexture, 0, TextureFormat.ARGB32,
                req => { frameSender.SendFrame(req.GetData<byte>().ToArray()); });
        }
    }

    private interface IFrameSender {
        void SendFrame(byte[] frame);
        void Destroy();
    }

    // Main thread
    private class FrameSender : IFrameSender {
        private uint textureWidth;
        private uint textureHeight;
        private GraphicsFormat graphicsFormat;

        public FrameSender(RenderTexture renderTexture) {
            textureWidth = (uint)renderTexture.width;
            textureHeight = (uint)renderTexture.height;
            // ARGB32 with the sRGB flag set, matching the read-back pixel layout passed to the
            // encoder.
            this.graphicsFormat = GraphicsFormatUtility.GetGraphicsFormat(TextureFormat.ARGB32, true);
        }

        public void Destroy() { }

        // Send frame directly
        public void SendFrame(byte[] frame) {
            // Encodes at JPEG quality 75 with no extra flags.
            ConfigApp.remoteControl.SendStreamFrame(ImageConversion.EncodeArrayToJPG(frame,
                this.graphicsFormat, textureWidth, textureHeight, 0, 75));
        }
    }

    // Main thread
    // Last frame overwrites buffered frame
    private class LimitFramerateSender : IFrameSender {
        private IFrameSender sender;  // Cannot encapsulate sender because this needs to be generic
        private byte[] lastFrame, lastFrameSent;
        private Utils.IInterval interval;

        public LimitFramerateSender(IFrameSender sender, int framerate) {
            this.sender = sender;
            // A framerate of 10 gives a 100 ms interval. SendCallback runs on the interval's
            // worker thread.
            interval = Utils.Interval((uint)(1000.0 / framerate), this.SendCallback);
        }

        public void Destroy() {
            interval.Cancel();
        }

        // Send frame only when framerate limiter allows
        public void SendFrame(byte[] frame) {
            lastFrame = frame;
        }

        private void SendCallback() {
            // Compares by reference, so a frame is sent only if a new array arrived since the last
            // send. With 60 captures and 10 ticks a second, about one frame in six is sent.
            if (lastFrame != this.lastFrameSent) {
                this.lastFrameSent = this.lastFrame;
                this.sender.SendFrame(this.lastFrameSent);
            }
        }
    }

    // FrameSender for saving image to array on main thread, then send on a different thread
    // Last frame overwrites buffered frame
    private class AsyncFrameSender : IFrameSender {
        private IFrameSender sender;  // Cannot encapsulate sender because this needs to be generic
        private EventWaitHandle waithandle;
        private byte[] lastFrame, lastFrameSent;
        private bool threadEnabled = true;

        public AsyncFrameSender(IFrameSender sender) {
            this.sender = sender;
            waithandle = new EventWaitHandle(false, EventResetMode.AutoReset);
            new Thread(SendFramesThread).Start();
        }

        public void Destroy() {
            this.threadEnabled = false;
            this.waithandle.Set();
        }

        public void SendFrame(byte[] frame) {
            if (this.threadEnabled) {
                this.lastFrame = frame;
                this.waithandle.Set();
            }
        }

        private void SendFramesThread() {
            this.waithandle.WaitOne();
            while (this.threadEnabled) {
                // Repeats when a newer frame arrived during the send, so the thread catches up
                // before it waits again.
                while (this.lastFrame != this.lastFrameSent) {
                    this.lastFrameSent = this.lastFrame;
                    this.sender.SendFrame(this.lastFrameSent);
                }
                this.waithandle.WaitOne();
            }
            this.waithandle.Dispose();
        }
    }
}
