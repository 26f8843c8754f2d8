using System.IO;
using Unity.VectorGraphics;
using UnityEngine;

public class SVGRenderer : MonoBehaviour {
    private SpriteRenderer spriteRenderer;
    private RenderTexture renderTexture;
    private Camera svgCamera;

    private System.Action callback;
    private Texture2D texture;

    private void Awake() {
        spriteRenderer = GetComponent<SpriteRenderer>();
        svgCamera = transform.GetChild(0).GetComponent<Camera>();
        this.gameObject.SetActive(false);
    }

    /// <summary>
    /// The height keeps the SVG aspect ratio, e.g. width 400 on a sprite 4 by 3 units gives 300.
    /// </summary>
    public void RenderSVG(string svg, int width, Texture2D texture, System.Action callback) {
        this.callback = callback;
        this.texture = texture;

        this.spriteRenderer.sprite = this.LoadSvg(svg);
        Vector3 dim = this.spriteRenderer.bounds.size;
        if (renderTexture != null) {
            Destroy(renderTexture);  // the previous render's texture
        }
        renderTexture = new RenderTexture(width, (int)(dim.y * width / dim.x), 24, RenderTextureFormat.ARGB32);

        svgCamera.targetTexture = renderTexture;
        // Half the sprite height, so the orthographic camera frames the sprite's full height.
        svgCamera.orthographicSize = dim.y / 2;
        this.gameObject.SetActive(true);
        StartCoroutine(CaptureSVGRender());
    }

    private System.Collections.IEnumerator CaptureSVGRender() {
        // Necessary to have texture on side (doesn't work in script)
        yield return new WaitForEndOfFrame();

        // The pixels are read only after the frame has finished rendering into renderTexture.
        texture.Reinitialize(renderTexture.width, renderTexture.height, TextureFormat.ARGB32, true);
        RenderTexture oldActive = RenderTexture.active;
        // ReadPixels reads from RenderTexture.active, so the target is swapped in and the previous
        // one restored.
        RenderTexture.active = renderTexture;
        texture.ReadPixels(new Rect(0, 0, texture.width, texture.height), 0, 0);
        RenderTexture.active = oldActive;

        this.gameObject.SetActive(false);
        callback();
    }

    private Sprite LoadSvg(string svg) {
        VectorUtils.TessellationOptions tessOptions = new VectorUtils.TessellationOptions() {
            // Curves are converted into straight lines smartly, but depth of curve can be controlled by those options.
            MaxCordDeviation = 1f * 1f,
            MaxTanAngleDeviation = 0.05f,

            // Straight lines are handled smartly as well, but it's possible to cap the step length to avoid long straight lines.
            SamplingStepSize = 0.01f,
            StepDistance = 10
        };

        return VectorUtils.BuildSprite(VectorUtils.TessellateScene(SVGParser.ImportSVG(new StringReader(svg)).Scene, tessOptions),
            100f, VectorUtils.Alignment.Center, Vector2.zero, 64, false);
    }
}
