/*
 * Shows a fetched image for config.duration seconds, tracked by a timer that keeps its time across
 * pauses. SVG data goes through the SVG renderer and other data is decoded into a reused mipmapped
 * texture; both paths end in ShowTexture. A coroutine waits for the remaining duration and then
 * calls Finished. Skips move the timer by 5 s and restart the wait.
 */
using System.Collections;
using UnityEngine;

public class ImageStim : BaseMediaStim<ImageConfig>
{
    public SVGRenderer svgRenderer;

    private CustomTimer timer;
    private Texture2D tex;

    private Coroutine imageCoroutine;

    protected override void Init()
    {
        timer = new CustomTimer();
        tex = new Texture2D(1, 1, TextureFormat.ARGB32, true);
        tex.anisoLevel = 7;
    }

    protected override void LoadMedia(string url)
    {
        Utils.Fetch(
            url,
            RecvedImg,
            (msg) => Debug.Log("Connection failed: " + msg)
        );
    }

    private void RecvedImg(string url, uint status, string contentType, byte[] data)
    {
        Resources.UnloadUnusedAssets();

        // A status above 250 is logged and the image is dropped.
        if (status > 250)
        {
            Debug.Log("Error (" + status + ") while fetching " + url);
            return;
        }

        if (contentType.Contains("svg"))
        {
            svgRenderer.RenderSVG(System.Text.Encoding.UTF8.GetString(data), 3000, tex, () =>
            {
                tex.anisoLevel = 7;
                tex.Apply(true);
                ShowTexture(tex);
            });

            return;
        }

        // LoadImage resizes the texture to the image, and Apply(true) rebuilds its mipmaps.
        tex.LoadImage(data);
        tex.Apply(true);
        ShowTexture(tex);
    }

    protected override void UpdateConfig()
    {
        base.UpdateConfig();
        config.duration = System.Math.Max(config.duration, 0.001f);

        RestartCoroutine();
    }

    private void RestartCoroutine()
    {
        // Only a running image is restarted, so the new wait uses the changed remaining time.
        if (imageCoroutine != null)
        {
            StopEstim();
            RunEstim();
        }
    }

    protected override void RunEstim()
    {
        imageCoroutine = StartCoroutine(RunImage());
        timer.Start();
    }

    protected override void StopEstim()
    {
        StopCoroutine(imageCoroutine);
        imageCoroutine = null;
        timer.Stop();
    }

    protected override void ResetEstim()
    {
        timer.Reset();
    }

    protected override void SkipNextStim()
    {
        timer.AddTime(5);

        // Example: with a duration of 12 and 9 s elapsed, the skip reaches 14 and finishes.
        if (timer.ActiveTime < config.duration)
            RestartCoroutine();
        else
            Finished();
    }

    protected override void SkipPrevStim() {
        timer.AddTime(-5);
        RestartCoroutine();
    }

    public override float GetStatus()
    {
        return timer.ActiveTime / config.duration;
    }

    private IEnumerator RunImage()
    {
        yield return new WaitForSeconds(config.duration - timer.ActiveTime);
        Finished();
    }
}
