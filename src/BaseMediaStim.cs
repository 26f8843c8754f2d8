/*
 * Shows an image or video texture on a plane or cylinder mesh and animates its offset, rotation
 * and scale. Start gets the components, lets the subclass build its state in Init, then resets and
 * applies the config. UpdateConfig loads media only for a non-empty URL that differs from the last
 * one loaded; otherwise it reapplies the mesh and shader parameters to the current texture.
 * Subclasses call ShowTexture once media is ready, and when freq is positive Update blends between
 * the base and oscillation values every frame.
 */
using System;
using UnityEngine;

public enum ProjectionShape { PLANE, CYLINDER }

public enum WaveShape { SQUARE, TRIANGLE, SINE, INVERSE_SINE }

public class BaseMediaStimConfig
{
    public string url;
    public ProjectionShape projectShape;
    public float cylinderRad;
    public TextureWrapMode wrapMode;
    public Vector2 offsetPos;
    public Vector2 scale;
    public float rot;
    public WaveShape waveShape;
    public float freq;
    public Vector2 oscilPos;
    public Vector2 oscilScale;
    public float oscilRot;
}

public abstract class BaseMediaStim<T> : AbstractScene<T> where T : BaseMediaStimConfig
{
    /// <summary>
    /// Map a triangle position in [0,1] to a blend factor, indexed by the WaveShape value: SQUARE
    /// steps at 0.5, TRIANGLE is linear, SINE runs from 1 at 0 to 0 at 1, and INVERSE_SINE flips a
    /// half sine in its first half.
    /// </summary>
    private static Func<float, float>[] waveMappers = new Func<float, float>[] {
        (float v) => v > 0.5 ? 1 : 0,
        (float v) => v,
        (float v) => (float)Math.Cos(v * Math.PI) / 2.0f + 0.5f,
        (float v) => { float tmp = (float)Math.Sin(v * Math.PI) / 2.0f; return v < 0.5f ? 1 - tmp : tmp; },
    };

    public Mesh[] projectionShapes;

    private MeshFilter mesh;
    private Material mat;
    private string lastLoadedUrl;
    private Vector2 correctedScale;

    protected abstract void Init();

    protected abstract void LoadMedia(string url);

    private void Start()
    {
        mesh = GetComponent<MeshFilter>();
        mat = GetComponent<Renderer>().material;

        Init();
        ResetEstim();
        UpdateConfig();
    }

    protected override void UpdateConfig()
    {
        if (config.url.Length > 0 && !config.url.Equals(lastLoadedUrl))
        {
            lastLoadedUrl = config.url;
            LoadMedia(ConfigUrlToAbsolute(config.url));
        }
        else
            SetTextureParams(mat.GetTexture("_MainTex"));
    }

    private string ConfigUrlToAbsolute(string url)
    {
        if (url[0] == '/')
        {
            bool https = ConfigApp.config.wsUrl.Substring(0, 4) == "wss:";
            url = (https ? "https://" : "http://") + ConfigApp.config.wsUrl.Substring(https ? 6 : 5) + url;
        }

        return url;
    }

    protected void ShowTexture(Texture tex)
    {
        float aspect = (float)tex.width / tex.height;

        if (tex.height > tex.width)
            correctedScale = new Vector2(aspect, 1);
        else
            correctedScale = new Vector2(1, 1 / aspect);

        correctedScale *= BaseConfigPlayer.config.TextureScaling;

        // Example: a 1920x1080 texture has aspect 1.78 and starts as (1, 0.5625) times the
        // scaling. With a camera aspect of 2 it is multiplied by 1.78, and with a camera aspect of
        // 1.5 it is multiplied by 1.5.
        correctedScale *= aspect > Camera.main.aspect ?
            Camera.main.aspect / Math.Min(aspect, 1) : Math.Max(aspect, 1);

        SetTextureParams(tex);
        mat.SetTexture("_MainTex", tex);
    }

    private void SetTextureParams(Texture tex)
    {
        if (tex != null)
            tex.wrapMode = config.wrapMode;

        mesh.mesh = projectionShapes[(int)config.projectShape];

        if (config.projectShape == ProjectionShape.CYLINDER)
        {
            float cylWidth = config.cylinderRad * 4;
            transform.localPosition = new Vector3(0, 0, 4 - cylWidth);
            transform.localScale = new Vector3(cylWidth / 10, 1, cylWidth / 10);
            mat.SetVector("_ScaleAbsolute", new Vector2(10 / cylWidth, 1));
        }
        else
        {
            transform.localPosition = new Vector3(0, 0, 4);
            transform.localScale = new Vector3(1, 1, 1);
            mat.SetVector("_ScaleAbsolute", new Vector2(1, 1));
        }

        mat.SetInteger("_EnableClip", config.wrapMode == TextureWrapMode.Clamp ? 1 : 0);

        SetTextureTransform(0);
    }

    private void SetTextureTransform(float oscilOffset)
    {
        // At oscilOffset 0 the position is offsetPos minus oscilPos, and at 1 it is offsetPos plus
        // oscilPos; rotation goes from rot to rot plus oscilRot degrees.
        Vector2 pos = config.offsetPos + config.oscilPos * (oscilOffset * 2 - 1);
        mat.SetVector("_Offset", pos * BaseConfigPlayer.config.TextureScaling);
        mat.SetFloat("_Rot", (config.rot + config.oscilRot * oscilOffset) * Mathf.PI / 180);

        Vector2 scale = config.scale * correctedScale;
        mat.SetVector("_Scale", scale * (1 - oscilOffset) + scale * config.oscilScale * oscilOffset);
    }

    private void Update()
    {
        if (config.freq > 0)
        {
            float period = 1f / config.freq;
            // Phase within the current period, folded into a triangle: with freq 2 at time 1.1 the
            // phase is 0.2 and the triangle value is 0.4.
            float oscilOffset = Time.time % period * config.freq;
            oscilOffset = (oscilOffset > 0.5 ? 1 - oscilOffset : oscilOffset) * 2;
            oscilOffset = waveMappers[(int)config.waveShape](oscilOffset);

            SetTextureTransform(oscilOffset);
        }
    }
}
