// Stand-in for the Unity packages that src/ uses (UI, Input System, spatial tracking, video,
// Cardboard XR), with only the members that src/ calls. There is no display or device here: UI
// text goes to the console, input reads zero, and videos are probed with ffprobe for their size
// and length and then timed, not decoded.
using System;
using System.Diagnostics;
using System.Globalization;
using System.Text.Json;
using System.Threading.Tasks;

namespace UnityEngine.UI
{
    public class Text : Behaviour
    {
        private string current = "";

        /// <summary>A change to a non-empty text is written to the console, the only display here.</summary>
        public string text
        {
            get => current;
            set
            {
                if (value != current && !string.IsNullOrEmpty(value))
                    Debug.Log(value);
                current = value;
            }
        }
    }

    public class Image : Behaviour
    {
        public Color color;
    }
}

namespace UnityEngine.InputSystem
{
    public class InputAction
    {
        /// <summary>No device is attached, so every control reads its default.</summary>
        public TValue ReadValue<TValue>() where TValue : struct => default;

        public struct CallbackContext
        {
            /// <summary>
            /// This property can be set here, whereas Unity's performed is read-only and follows
            /// the action's phase.
            /// </summary>
            public bool performed { get; set; }
        }
    }

    /// <summary>
    /// Any name gives an action here, unlike Unity, which throws KeyNotFoundException for a name
    /// the asset lacks.
    /// </summary>
    public class InputActionAsset
    {
        /// <summary>Every action reads the same with no device, so each lookup can give a new one.</summary>
        public InputAction this[string actionNameOrId] => new InputAction();
    }

    public class PlayerInput : Behaviour
    {
        public InputActionAsset actions { get; } = new InputActionAsset();
    }
}

namespace UnityEngine.SpatialTracking
{
    public class TrackedPoseDriver : Behaviour
    {
        public enum TrackingType { RotationAndPosition, RotationOnly, PositionOnly }

        public TrackingType trackingType;
    }
}

namespace UnityEngine.Video
{
    public class VideoPlayer : Behaviour
    {
        public delegate void EventHandler(VideoPlayer source);
        public delegate void FrameReadyEventHandler(VideoPlayer source, long frameIdx);

        public event EventHandler loopPointReached;
        public event EventHandler started;
        public event FrameReadyEventHandler frameReady;

        public bool sendFrameReadyEvents;
        public float playbackSpeed = 1;
        public RenderTexture targetTexture;
        /// <summary>Seconds; setting it seeks.</summary>
        public double time;

        private string source = "";
        private Task<string> probe;
        private bool prepared, playRequested;

        public bool isPlaying { get; private set; }
        public uint width { get; private set; }
        public uint height { get; private set; }
        public ushort audioTrackCount { get; private set; }
        /// <summary>Seconds; 0 until prepared.</summary>
        public double length { get; private set; }

        public string url
        {
            get => source;
            set
            {
                source = value;
                probe = null;
                prepared = isPlaying = false;
                length = time = width = height = audioTrackCount = 0;
            }
        }

        /// <summary>Probes the url with ffprobe on another thread; Update picks up the answer.</summary>
        public void Prepare()
        {
            string probed = url;
            if (probe == null && probed.Length > 0)
                probe = Task.Run(() => Probe(probed));
        }

        public void Play()
        {
            Prepare();
            playRequested = true;
        }

        public void Pause() => playRequested = isPlaying = false;

        public void Stop()
        {
            Pause();
            time = 0;
        }

        /// <summary>
        /// Only logs here, whereas Unity mutes the track.
        /// </summary>
        public void SetDirectAudioMute(ushort trackIndex, bool mute) =>
            Debug.Log($"Video: audio track {trackIndex} {(mute ? "muted" : "on")}");

        private static string Probe(string url)
        {
            using Process ffprobe = Process.Start(new ProcessStartInfo("ffprobe",
                "-v error -show_entries stream=codec_type,width,height:format=duration -of json \"" + url + "\"")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true
            });
            string output = ffprobe.StandardOutput.ReadToEnd();
            string error = ffprobe.StandardError.ReadToEnd();
            ffprobe.WaitForExit();
            if (ffprobe.ExitCode != 0)
                throw new InvalidOperationException("ffprobe " + url + ": " + error);
            return output;
        }

        private void Update()
        {
            if (!prepared && probe != null && probe.IsCompleted)
            {
                Task<string> done = probe;
                if (done.IsFaulted)
                {
                    probe = null;
                    Debug.LogException(done.Exception.InnerException);
                    return;
                }
                using JsonDocument info = JsonDocument.Parse(done.Result);
                foreach (JsonElement stream in info.RootElement.GetProperty("streams").EnumerateArray())
                {
                    if (stream.GetProperty("codec_type").GetString() == "audio")
                        ++audioTrackCount;
                    else if (stream.GetProperty("codec_type").GetString() == "video")
                    {
                        width = stream.GetProperty("width").GetUInt32();
                        height = stream.GetProperty("height").GetUInt32();
                    }
                }
                length = double.Parse(info.RootElement.GetProperty("format").GetProperty("duration").GetString(),
                    CultureInfo.InvariantCulture);
                prepared = true;
            }
            if (!prepared)
                return;

            // Once the video is prepared, frameReady fires on every Update with index 0 and no
            // decoded frame, whereas Unity passes the index of each new frame as it is decoded.
            if (sendFrameReadyEvents)
                frameReady?.Invoke(this, 0);
            if (playRequested && !isPlaying)
            {
                isPlaying = true;
                started?.Invoke(this);
            }
            if (isPlaying)
            {
                time += Time.unscaledDeltaTime * playbackSpeed;
                if (time >= length)
                {
                    time = length;
                    Pause();
                    loopPointReached?.Invoke(this);
                }
            }
        }
    }
}

namespace Google.XR.Cardboard
{
    using UnityEngine;

    public static class Api
    {
        /// <summary>
        /// Only logs here, whereas the Cardboard XR plugin resets the tracked head pose.
        /// </summary>
        public static void Recenter() => Debug.Log("Cardboard: head pose recentered");
    }
}
