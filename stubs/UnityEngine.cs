// Stand-in for Unity's engine. Its renderer draws through a shader only on the platforms that the
// shader's asset was built for, and in magenta elsewhere, as Unity's error shader does.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum RuntimePlatform
    {
        OSXPlayer,
        WindowsPlayer,
        LinuxPlayer
    }

    public static class Application
    {
        public static RuntimePlatform platform { get; set; }
    }

    public class Object
    {
        internal static readonly List<Object> alive = new List<Object>();
        private static int lastId;
        private readonly int id = ++lastId;

        public Object()
        {
            alive.Add(this);
        }

        public string name { get; set; }

        public int GetInstanceID() => id;

        public static void Destroy(Object obj) => alive.Remove(obj);
    }

    public class MonoBehaviour : Object
    {
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.alive.OfType<T>().ToArray();
    }

    public class Shader : Object
    {
        private readonly RuntimePlatform[] platforms;

        public Shader(string name, params RuntimePlatform[] platforms)
        {
            this.name = name;
            this.platforms = platforms;
        }

        /// <summary>
        /// Fixed at true in this stub even where Draws is false, whereas Unity reports whether the
        /// graphics card can run the shader.
        /// </summary>
        public bool isSupported => true;
        public int passCount { get; set; } = 1;

        internal bool Draws => platforms.Contains(Application.platform);
    }

    public class Material : Object
    {
        private Shader current;

        public Material(Shader shader)
        {
            this.shader = shader;
        }

        // a new shader puts the queue back to the default, 2000
        public Shader shader
        {
            get { return current; }
            set
            {
                current = value;
                renderQueue = 2000;
            }
        }

        public int renderQueue { get; set; }
        public int passCount => current.passCount;
    }

    public struct Color
    {
        public float r, g, b;

        public Color(float r, float g, float b)
        {
            this.r = r;
            this.g = g;
            this.b = b;
        }

        /// <summary>
        /// This stub's Color has no alpha, so clear equals black, unlike Unity's clear with alpha
        /// zero.
        /// </summary>
        public static Color clear => new Color(0f, 0f, 0f);
        public static Color white => new Color(1f, 1f, 1f);
    }

    public struct Rect
    {
        public Rect(float x, float y, float width, float height)
        {
        }
    }

    public enum TextureFormat
    {
        RGBA32
    }

    public enum RenderTextureFormat
    {
        ARGB32
    }

    public class Texture : Object
    {
        internal readonly int width;
        internal readonly Color[] pixels;

        internal Texture(int width, int height)
        {
            this.width = width;
            pixels = new Color[width * height];
        }

        internal Texture Fill(Color color)
        {
            for (int i = 0; i < pixels.Length; i++)
            {
                pixels[i] = color;
            }
            return this;
        }
    }

    public class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) : base(width, height)
        {
        }

        public static RenderTexture active { get; set; }
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : base(width, height)
        {
        }

        public static Texture2D whiteTexture { get; } = (Texture2D)new Texture2D(4, 4, TextureFormat.RGBA32, false).Fill(Color.white);

        // copies all of the active render texture
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps) =>
            Array.Copy(RenderTexture.active.pixels, pixels, pixels.Length);

        public Color GetPixel(int x, int y) => pixels[y * width + x];
    }

    public static class GL
    {
        public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor)
        {
            if (clearColor)
            {
                RenderTexture.active.Fill(backgroundColor);
            }
        }
    }

    public static class Graphics
    {
        /// <summary>
        /// The pass argument is ignored here; Unity draws only that pass, or all passes for -1.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest, Material mat, int pass)
        {
            for (int i = 0; i < dest.pixels.Length; i++)
            {
                dest.pixels[i] = mat.shader.Draws ? source.pixels[i % source.pixels.Length] : new Color(1f, 0f, 1f);
            }
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public static class SceneManager
    {
        public static event Action sceneLoaded;

        /// <summary>
        /// Here sceneLoaded is raised at once and without arguments, whereas Unity finishes loading
        /// in the next frame.
        /// </summary>
        public static void LoadScene(string sceneName) => sceneLoaded?.Invoke();
    }
}
