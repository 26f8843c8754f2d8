// Stand-in for Unity's rendering side, with only the members that src/ calls: textures hold their
// pixels, materials hold what is set on them, cameras render nothing. Images are decoded with
// StbImageSharp and JPEGs encoded with StbImageWriteSharp; SVGs are read for their size only.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml.Linq;
using StbImageSharp;
using StbImageWriteSharp;
using UnityEngine.Experimental.Rendering;

namespace UnityEngine
{
    public enum TextureFormat { ARGB32 = 5 }

    public enum RenderTextureFormat { ARGB32 = 0 }

    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }

    public class Texture : Object
    {
        /// <summary>Four bytes a pixel, rows from the bottom.</summary>
        internal byte[] pixels;

        public int width { get; private set; }
        public int height { get; private set; }
        public int anisoLevel;
        public TextureWrapMode wrapMode;

        protected void Resize(int width, int height)
        {
            this.width = width;
            this.height = height;
            pixels = new byte[width * height * 4];
        }
    }

    public class Texture2D : Texture
    {
        /// <summary>
        /// The format and mipChain arguments are ignored: every texture holds four bytes a pixel,
        /// whereas Unity stores the format asked for.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) => Resize(width, height);

        /// <summary>
        /// Does nothing, since the pixels are already read straight from the array, whereas Unity
        /// uploads the changes to the GPU here.
        /// </summary>
        public void Apply(bool updateMipmaps) { }

        public bool Reinitialize(int width, int height, TextureFormat format, bool hasMipMap)
        {
            Resize(width, height);
            return true;
        }

        public bool LoadImage(byte[] data)
        {
            try
            {
                ImageResult image = ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha);
                Resize(image.Width, image.Height);
                pixels = image.Data;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>Copies from RenderTexture.active.</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            RenderTexture from = RenderTexture.active;
            int w = Math.Min((int)source.width, width - destX), h = Math.Min((int)source.height, height - destY);
            for (int y = 0; y < h; ++y)
                Buffer.BlockCopy(from.pixels, (((int)source.y + y) * from.width + (int)source.x) * 4,
                    pixels, ((destY + y) * width + destX) * 4, w * 4);
        }
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active;

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) => Resize(width, height);
    }

    public class Material : Object
    {
        /// <summary>Every property set, by name.</summary>
        public readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public void SetColor(string name, Color value) => values[name] = value;
        public void SetTexture(string name, Texture value) => values[name] = value;
        public void SetVector(string name, Vector2 value) => values[name] = value;
        public void SetInteger(string name, int value) => values[name] = value;
        public void SetFloat(string name, float value) => values[name] = value;

        public Texture GetTexture(string name) => values.GetValueOrDefault(name) as Texture;
    }

    public class Mesh : Object { }

    public class MeshFilter : Component
    {
        public Mesh mesh;
    }

    public class Renderer : Component
    {
        private Material instance;

        public Material material => instance ??= new Material();
    }

    public class Sprite : Object
    {
        public Bounds bounds { get; internal set; }
    }

    public class SpriteRenderer : Renderer
    {
        public Sprite sprite;

        public Bounds bounds => sprite.bounds;
    }

    public class Camera : Behaviour
    {
        public RenderTexture targetTexture;
        public float orthographicSize = 5;

        public float aspect => (float)Screen.width / Screen.height;

        /// <summary>The first enabled camera on an active object tagged "MainCamera".</summary>
        public static Camera main => GameObject.all
            .Where(o => o.tag == "MainCamera" && o.activeInHierarchy)
            .Select(o => o.GetComponent<Camera>())
            .FirstOrDefault(c => c != null && c.enabled);
    }

    public static class ImageConversion
    {
        public static byte[] EncodeArrayToJPG(byte[] array, GraphicsFormat format, uint width, uint height,
            uint rowBytes = 0, int quality = 75)
        {
            using MemoryStream stream = new MemoryStream();
            // The format and rowBytes arguments are ignored, and the array is always read as
            // tightly packed RGBA, unlike Unity, which honours both.
            new ImageWriter().WriteJpg(array, (int)width, (int)height, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha,
                stream, quality);
            return stream.ToArray();
        }
    }
}

namespace UnityEngine.Experimental.Rendering
{
    public enum GraphicsFormat { R8G8B8A8_UNorm = 4, R8G8B8A8_SRGB = 8 }

    public static class GraphicsFormatUtility
    {
        public static GraphicsFormat GetGraphicsFormat(TextureFormat format, bool isSRGB) =>
            isSRGB ? GraphicsFormat.R8G8B8A8_SRGB : GraphicsFormat.R8G8B8A8_UNorm;
    }
}

namespace UnityEngine.Rendering
{
    using Unity.Collections;

    public struct AsyncGPUReadbackRequest
    {
        internal byte[] data;

        public NativeArray<T> GetData<T>() where T : struct =>
            new NativeArray<T>(MemoryMarshal.Cast<byte, T>(data).ToArray());
    }

    public static class AsyncGPUReadback
    {
        /// <summary>Calls back at the frame's end with the texture's pixel bytes.</summary>
        public static void Request(Texture src, int mipIndex, TextureFormat dstFormat,
            Action<AsyncGPUReadbackRequest> callback)
        {
            // The mipIndex and dstFormat arguments are ignored, and the stored bytes are copied as
            // they are, whereas Unity converts to the format asked for.
            byte[] data = (byte[])src.pixels.Clone();
            Engine.endOfFrame.Add(() => callback(new AsyncGPUReadbackRequest { data = data }));
        }
    }
}

namespace Unity.Collections
{
    public struct NativeArray<T> where T : struct
    {
        private readonly T[] items;

        public NativeArray(T[] items) => this.items = items;

        public T[] ToArray() => (T[])items.Clone();
    }
}

namespace Unity.VectorGraphics
{
    using UnityEngine;

    public class Scene
    {
        internal Vector2 size;
    }

    public static class SVGParser
    {
        public class SceneInfo
        {
            public Scene Scene { get; internal set; }
        }

        /// <summary>Reads the root element's width and height, or else its viewBox.</summary>
        public static SceneInfo ImportSVG(TextReader textReader)
        {
            XElement root = XDocument.Load(textReader).Root;
            string[] viewBox = ((string)root.Attribute("viewBox"))?.Split(new[] { ' ', ',' },
                StringSplitOptions.RemoveEmptyEntries);
            float Length(string attribute, int boxIndex)
            {
                string value = (string)root.Attribute(attribute) ?? viewBox[boxIndex];
                return float.Parse(new string(value.TakeWhile(c => char.IsDigit(c) || c == '.').ToArray()),
                    CultureInfo.InvariantCulture);
            }
            return new SceneInfo { Scene = new Scene { size = new Vector2(Length("width", 2), Length("height", 3)) } };
        }
    }

    public static class VectorUtils
    {
        public enum Alignment { Center }

        public struct TessellationOptions
        {
            public float MaxCordDeviation, MaxTanAngleDeviation, SamplingStepSize, StepDistance;
        }

        public class Geometry
        {
            internal Vector2 size;
        }

        public static List<Geometry> TessellateScene(Scene scene, TessellationOptions tessellationOptions) =>
            new List<Geometry> { new Geometry { size = scene.size } };

        /// <summary>The sprite's bounds are the SVG's size over the pixels per unit.</summary>
        public static Sprite BuildSprite(List<Geometry> geoms, float svgPixelsPerUnit, Alignment alignment,
            Vector2 customPivot, ushort gradientResolution, bool flipYAxis) =>
            new Sprite { bounds = new Bounds { size = new Vector3(geoms[0].size.x / svgPixelsPerUnit, geoms[0].size.y / svgPixelsPerUnit, 0) } };
    }
}
