// Stand-in for the Unity engine (UnityEngine): textures, sprites, Graphics.Blit, shaders, materials, LineRenderer, ParticleSystem, Light.
using System;

namespace UnityEngine;

public enum TextureFormat { RGBA32 = 4 }
public enum RenderTextureFormat { ARGB32 = 0 }
public enum RenderTextureReadWrite { sRGB = 2 }

// Pixels row by row from the bottom-left corner, as in Unity
public class Texture : Object
{
    internal Color[] m_pixels;
    public int width { get; }
    public int height { get; }

    internal Texture(int width, int height)
    {
        this.width = width;
        this.height = height;
        m_pixels = new Color[width * height];
    }
}

public sealed class Texture2D : Texture
{
    public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : base(width, height) { }

    public Color[] GetPixels() => (Color[])m_pixels.Clone();

    public void SetPixels(Color[] colors)
    {
        for (var i = 0; i < colors.Length; i++)
        {
            var c = colors[i];
            // Clamped to 0..1 but kept as floats, whereas Unity's RGBA32 stores each channel in 8
            // bits.
            m_pixels[i] = new Color(Mathf.Clamp01(c.r), Mathf.Clamp01(c.g), Mathf.Clamp01(c.b), Mathf.Clamp01(c.a));
        }
    }

    /// <summary>
    /// Does nothing here; in Unity it uploads the pixels to the GPU.
    /// </summary>
    public void Apply() { }

    public void ReadPixels(Rect source, int destX, int destY)
    {
        var src = RenderTexture.active;
        for (var y = 0; y < (int)source.height; y++)
            for (var x = 0; x < (int)source.width; x++)
                m_pixels[(destY + y) * width + destX + x] = src.m_pixels[((int)source.y + y) * src.width + (int)source.x + x];
    }
}

public sealed class RenderTexture : Texture
{
    public static RenderTexture active { get; set; }

    RenderTexture(int width, int height) : base(width, height) { }

    public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format,
        RenderTextureReadWrite readWrite) => new(width, height);

    public static void ReleaseTemporary(RenderTexture temp) { }
}

public static class Graphics
{
    // Scaled to the destination's size (nearest pixel)
    public static void Blit(Texture source, RenderTexture dest)
    {
        for (var y = 0; y < dest.height; y++)
            for (var x = 0; x < dest.width; x++)
                dest.m_pixels[y * dest.width + x] =
                    source.m_pixels[y * source.height / dest.height * source.width + x * source.width / dest.width];
    }
}

public sealed class Sprite : Object
{
    public Texture2D texture { get; private set; }
    public Rect textureRect { get; private set; }
    public float pixelsPerUnit { get; private set; }

    Sprite() { }

    public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f) => new()
    {
        texture = texture, textureRect = rect, pixelsPerUnit = pixelsPerUnit,
    };
}

public sealed class Shader : Object
{
    /// <summary>
    /// Always returns a new shader, even for an unknown name, whereas Unity returns null when no
    /// shader has that name.
    /// </summary>
    public static Shader Find(string name) => new() { name = name };
}

public sealed class Material : Object
{
    /// <summary>
    /// The shader argument is dropped, whereas Unity's Material keeps it as its shader.
    /// </summary>
    public Material(Shader shader) { }
}

public sealed class LineRenderer : Component
{
    public Material material;
    Vector3[] m_positions = { Vector3.zero, Vector3.forward };
    public bool useWorldSpace = true;
    public Color startColor = Color.white, endColor = Color.white;
    public float startWidth = 1f, endWidth = 1f;

    public int positionCount
    {
        get => m_positions.Length;
        set => Array.Resize(ref m_positions, Math.Max(0, value));
    }
    public void SetPositions(Vector3[] positions) =>
        Array.Copy(positions, m_positions, Math.Min(positions.Length, m_positions.Length));
}

public enum ParticleSystemScalingMode { Hierarchy, Local }

public sealed class ParticleSystem : Component
{
    ParticleSystemScalingMode m_scalingMode = ParticleSystemScalingMode.Local;

    public MainModule main => new(this);

    public struct MainModule
    {
        readonly ParticleSystem m_system;
        internal MainModule(ParticleSystem system) => m_system = system;
        public ParticleSystemScalingMode scalingMode
        {
            get => m_system.m_scalingMode;
            set => m_system.m_scalingMode = value;
        }
    }
}

public sealed class Light : Behaviour
{
    public Color color = Color.white;
    public float range = 10f;
}
