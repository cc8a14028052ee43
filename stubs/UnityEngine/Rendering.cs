// Stand-in for Unity's rendering (textures, materials, GL, Graphics). Nothing is rasterised:
// GL and Graphics.Blit record into RenderTexture.active what would be drawn there, the clear
// colour, the blitted source and each line segment with its colour, for the host to read.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum FilterMode { Point, Bilinear, Trilinear }

    public class Texture : Object
    {
        public int width, height;
        public FilterMode filterMode = FilterMode.Bilinear;
        public int anisoLevel = 1;
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height) { this.width = width; this.height = height; }
    }

    public class RenderTexture : Texture
    {
        public struct Segment
        {
            public Vector2 a, b;
            public Color color;
        }

        public static RenderTexture active;

        /// <summary>Stand-in only: what was drawn since the last clear.</summary>
        public Color clearColor = Color.black;
        public Texture blitSource;
        public readonly List<Segment> segments = new List<Segment>();

        public RenderTexture(int width, int height, int depth) { this.width = width; this.height = height; }
    }

    public class Shader : Object
    {
        public static Shader Find(string name) { return new Shader { name = name }; }
    }

    public class Material : Object
    {
        public readonly Shader shader;
        private readonly Dictionary<string, int> ints = new Dictionary<string, int>();
        public Material(Shader shader) { this.shader = shader; }
        public bool HasProperty(string property) { return shader != null; }
        public void SetInt(string property, int value) { ints[property] = value; }
        public bool SetPass(int pass) { return true; }
    }

    public static class GL
    {
        public const int LINES = 1;
        private static Color color = UnityEngine.Color.white;
        private static bool drawingLines;
        private static bool haveStart;
        private static Vector2 start;

        public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor)
        {
            RenderTexture rt = RenderTexture.active;
            if (rt == null || !clearColor) return;
            rt.clearColor = backgroundColor;
            rt.blitSource = null;
            rt.segments.Clear();
        }

        public static void PushMatrix() { }
        public static void PopMatrix() { }
        // Only the pixel matrix (y down from the top, as the plug-in loads it) is used, so
        // vertices are kept in pixels as given.
        public static void LoadPixelMatrix(float left, float right, float bottom, float top) { }

        public static void Begin(int mode) { drawingLines = mode == LINES; haveStart = false; }
        public static void End() { drawingLines = false; }
        public static void Color(Color c) { color = c; }

        public static void Vertex3(float x, float y, float z)
        {
            if (!drawingLines) return;
            if (!haveStart) { start = new Vector2(x, y); haveStart = true; return; }
            haveStart = false;
            RenderTexture rt = RenderTexture.active;
            if (rt != null) rt.segments.Add(new RenderTexture.Segment { a = start, b = new Vector2(x, y), color = color });
        }
    }

    public static class Graphics
    {
        public static void Blit(Texture source, RenderTexture dest)
        {
            dest.clearColor = UnityEngine.Color.black;
            dest.segments.Clear();
            dest.blitSource = source;
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum BlendMode { Zero = 0, One = 1, SrcAlpha = 5, OneMinusSrcAlpha = 10 }
    public enum CullMode { Off = 0, Front = 1, Back = 2 }
    public enum CompareFunction { Never = 1, Always = 8 }
}
