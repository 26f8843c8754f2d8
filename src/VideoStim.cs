/*
 * Plays a video through a VideoPlayer on the stimulus mesh. Loading passes the URL through the
 * player config's MapUrl, keeps the playing or paused state, and asks for one frame-ready event.
 * On that event a render texture of the video's size is created and shown. Reaching the loop point
 * calls Finished, and skips move the time by 5 s.
 */
using System;
using UnityEngine;
using UnityEngine.Video;

public class VideoStim : BaseMediaStim<VideoConfig>
{
    private VideoPlayer videoPlayer;

    protected override void Init()
    {
        videoPlayer = GetComponent<VideoPlayer>();
        videoPlayer.loopPointReached += (VideoPlayer video) => Finished();
        videoPlayer.frameReady += FrameReadyEvent;
        videoPlayer.started += (VideoPlayer vp) => UpdateAudioEnabled();
    }

    protected override void LoadMedia(string url)
    {
        BaseConfigPlayer.config.MapUrl(url, (string mappedUrl) => {
            bool isPlaying = videoPlayer.isPlaying;
            
            // Frame events stay on only until the first frame of the new clip arrives, where
            // FrameReadyEvent turns them off.
            videoPlayer.sendFrameReadyEvents = true;
            videoPlayer.url = mappedUrl;

            if (isPlaying)
                videoPlayer.Play();
            else
                videoPlayer.Prepare();
        });
    }

    private void FrameReadyEvent(VideoPlayer vp, long frame)
    {
        videoPlayer.sendFrameReadyEvents = false;

        // The texture of the previous load is replaced, so it is destroyed.
        if (videoPlayer.targetTexture != null)
            Destroy(videoPlayer.targetTexture);
        RenderTexture tex = new RenderTexture((int)videoPlayer.width, (int)videoPlayer.height, 24, RenderTextureFormat.ARGB32);
        videoPlayer.targetTexture = tex;

        ShowTexture(tex);
    }

    private void UpdateAudioEnabled()
    {
        // Muting is applied again on config changes and whenever playback starts.
        for (ushort i = 0; i < videoPlayer.audioTrackCount; ++i)
            videoPlayer.SetDirectAudioMute(i, !config.audioEnabled);
    }

    protected override void UpdateConfig()
    {
        base.UpdateConfig();

        videoPlayer.playbackSpeed = config.playbackSpeed;
        UpdateAudioEnabled();
    }

    protected override void RunEstim()
    {
        videoPlayer.Play();
    }

    protected override void StopEstim()
    {
        videoPlayer.Pause();
    }

    protected override void ResetEstim()
    {
        // Stop rewinds to the start, and Prepare loads the clip again so playback can begin.
        videoPlayer.Stop();
        videoPlayer.Prepare();
    }

    protected override void SkipNextStim()
    {
        if (videoPlayer.time + 5 < videoPlayer.length)
            videoPlayer.time += 5;
        else
            Finished();
    }

    protected override void SkipPrevStim() {
        videoPlayer.time = Math.Max(videoPlayer.time - 5, 0);
    }

    public override float GetStatus()
    {
        // Length is 0 before a clip is prepared, and that case returns 0 instead of dividing.
        return videoPlayer.length == 0 ? 0 : (float)(videoPlayer.time / videoPlayer.length);
    }
}
