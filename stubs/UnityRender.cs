// Stand-in for the host (Unity): plain replacement so the plug-in runs; not the real API.
// Screen, camera, physics, textures and PNG decoding, sprites, materials, meshes and renderers.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine;

public static class Screen
{
    /// <summary>
    /// Fixed at 1920 by 1080 in this stub; Unity reports the current screen or window size.
    /// </summary>
    public static int width => 1920;
    public static int height => 1080;
}

/// <summary>A top-down view: 20 screen pixels per world unit, the screen centre over the world origin, the eye 100 units up.</summary>
public sealed class Camera : Behaviour
{
    const float PixelsPerUnit = 20, Altitude = 100;
    internal static readonly List<Camera> cameras = new();
    public delegate void CameraCallback(Camera cam);
    public static CameraCallback onPreCull;
    readonly Dictionary<CameraEvent, List<CommandBuffer>> buffers = new();
    public Camera() { cameras.RemoveAll(c => !c); cameras.Add(this); }
    /// <summary>
    /// Any active, enabled camera not on an asset qualifies here, and tags play no part; Unity's
    /// Camera.main returns only an enabled camera tagged MainCamera.
    /// </summary>
    public static Camera main => cameras.FirstOrDefault(c => c && c.isActiveAndEnabled && !c.go.IsAsset);
    public Ray ScreenPointToRay(Vector3 p) => new(new Vector3((p.x - Screen.width / 2f) / PixelsPerUnit, Altitude, (p.y - Screen.height / 2f) / PixelsPerUnit), Vector3.down);
    public Vector3 WorldToScreenPoint(Vector3 p) => new(p.x * PixelsPerUnit + Screen.width / 2f, p.z * PixelsPerUnit + Screen.height / 2f, Altitude - p.y);
    public void AddCommandBuffer(CameraEvent evt, CommandBuffer buffer)
    {
        if (!buffers.TryGetValue(evt, out var list)) buffers[evt] = list = new();
        list.Add(buffer);
    }
    public void RemoveCommandBuffer(CameraEvent evt, CommandBuffer buffer) { if (buffers.TryGetValue(evt, out var list)) list.Remove(buffer); }
}

public static class Physics
{
    // Every collider on an active scene object whose world box the ray enters within maxDistance; unsorted.
    public static RaycastHit[] RaycastAll(Ray ray, float maxDistance)
    {
        var hits = new List<RaycastHit>();
        // Each collider is tested by its axis-aligned world box rather than its true shape, and a
        // ray starting inside a box hits it at distance 0 because Enter starts near at 0; Unity
        // tests the real shape and does not report colliders that contain the ray's origin.
        foreach (var c in StandIn.live.OfType<Collider>().ToArray())
            if (!c.destroyed && c.gameObject.activeInHierarchy && !c.gameObject.IsAsset && Enter(c.bounds, ray, out var d) && d <= maxDistance)
                hits.Add(new RaycastHit { collider = c, distance = d });
        return hits.ToArray();
    }
    // Slab test against an axis-aligned box.
    static bool Enter(Bounds b, Ray r, out float near)
    {
        near = 0; float far = float.PositiveInfinity;
        for (int i = 0; i < 3; i++)
        {
            float o = Axis(r.origin, i), d = Axis(r.direction, i), lo = Axis(b.min, i), hi = Axis(b.max, i);
            if (Math.Abs(d) < 1e-8f) { if (o < lo || o > hi) return false; continue; }
            float t0 = (lo - o) / d, t1 = (hi - o) / d;
            near = Math.Max(near, Math.Min(t0, t1)); far = Math.Min(far, Math.Max(t0, t1));
        }
        return near <= far;
    }
    static float Axis(Vector3 v, int i) => i == 0 ? v.x : i == 1 ? v.y : v.z;
}

public abstract class Collider : Component
{
    public abstract Bounds bounds { get; }
    protected Bounds World(Vector3 center, Vector3 size)
    {
        var s = transform.lossyScale;
        return new Bounds(transform.TransformPoint(center), new Vector3(Math.Abs(size.x * s.x), Math.Abs(size.y * s.y), Math.Abs(size.z * s.z)));
    }
}
// Upright along Y, the engine's default two units tall.
public sealed class CapsuleCollider : Collider
{
    public Vector3 center { get; set; }
    public float radius { get; set; } = .5f;
    public override Bounds bounds => World(center, new Vector3(2 * radius, Math.Max(2, 2 * radius), 2 * radius));
}

public enum TextureWrapMode { Repeat, Clamp }
public enum FilterMode { Bilinear }
public enum TextureFormat { RGBA32 }
public enum SpriteMeshType { FullRect }

public class Texture : Object
{
    public int width { get; protected set; }
    public int height { get; protected set; }
    public TextureWrapMode wrapMode { get; set; }
    public FilterMode filterMode { get; set; }
}

public sealed class Texture2D : Texture
{
    Color32[] pixels; // null once made unreadable
    public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) { this.width = width; this.height = height; pixels = new Color32[width * height]; }
    // Rows run bottom to top.
    public Color32[] GetPixels32() => (Color32[])Readable().Clone();
    public void SetPixels32(Color32[] colors)
    {
        if (colors.Length != Readable().Length) throw new ArgumentException("Array size must be width*height.");
        pixels = (Color32[])colors.Clone();
    }
    /// <summary>
    /// Unity throws UnityException for an unreadable texture; this stub throws
    /// InvalidOperationException.
    /// </summary>
    Color32[] Readable() => pixels ?? throw new InvalidOperationException("Texture '" + name + "' is not readable.");
    // Uploading with makeNoLongerReadable drops the CPU copy.
    public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { if (makeNoLongerReadable) pixels = null; }
    internal void Load(int w, int h, Color32[] px) { width = w; height = h; pixels = px; }
}

public sealed class Sprite : Object
{
    Sprite() { }
    public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType)
    {
        if (texture == null || rect.x < 0 || rect.y < 0 || rect.xMax > texture.width || rect.yMax > texture.height || rect.width <= 0 || rect.height <= 0)
        { Debug.LogError("Could not create sprite: rect " + rect + " is outside the texture."); return null; }
        // The new sprite keeps none of texture, rect, pivot or pixelsPerUnit in this stub; Unity's
        // sprite exposes them through its properties.
        return new Sprite();
    }
}

public static class ImageConversion
{
    // Decodes a non-interlaced PNG (gray, RGB, palette, gray-alpha or RGBA; 1-16 bits) into the texture; false for other data.
    public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
    {
        // JPEG and other non-PNG data return false here, where Unity's LoadImage also decodes
        // JPEG.
        try { Png(data, out var w, out var h, out var px); tex.Load(w, h, px); }
        catch (Exception e) when (e is InvalidDataException || e is IndexOutOfRangeException || e is ArgumentException || e is NullReferenceException) { return false; }
        if (markNonReadable) tex.Apply(false, true);
        return true;
    }
    static int Int(byte[] d, int at) => d[at] << 24 | d[at + 1] << 16 | d[at + 2] << 8 | d[at + 3];
    static void Png(byte[] d, out int w, out int h, out Color32[] px)
    {
        if (!d.Take(8).SequenceEqual(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 })) throw new InvalidDataException("Not a PNG.");
        w = h = 0; int depth = 0, color = 0; byte[] palette = null, alpha = null; var idat = new MemoryStream();
        for (int at = 8; at + 8 <= d.Length;)
        {
            int len = Int(d, at), body = at + 8; var type = System.Text.Encoding.ASCII.GetString(d, at + 4, 4);
            if (type == "IHDR") { w = Int(d, body); h = Int(d, body + 4); depth = d[body + 8]; color = d[body + 9]; if (d[body + 12] != 0) throw new InvalidDataException("Interlaced PNG."); }
            else if (type == "PLTE") palette = d.Skip(body).Take(len).ToArray();
            else if (type == "tRNS") alpha = d.Skip(body).Take(len).ToArray();
            else if (type == "IDAT") idat.Write(d, body, len);
            else if (type == "IEND") break;
            at = body + len + 4;
        }
        int channels = color switch { 0 => 1, 2 => 3, 3 => 1, 4 => 2, 6 => 4, _ => throw new InvalidDataException("PNG colour type " + color) };
        if (w <= 0 || h <= 0 || depth == 0) throw new InvalidDataException("PNG without header.");
        int bits = channels * depth, stride = (w * bits + 7) / 8, bpp = Math.Max(1, bits / 8), max = (1 << depth) - 1;
        var raw = new MemoryStream();
        idat.Position = 2; // skips the zlib header; the deflate body follows
        using (var z = new DeflateStream(idat, CompressionMode.Decompress)) z.CopyTo(raw);
        var buf = raw.ToArray(); var prev = new byte[stride]; var row = new byte[stride];
        px = new Color32[w * h];
        for (int y = 0; y < h; y++)
        {
            int filter = buf[y * (stride + 1)];
            Array.Copy(buf, y * (stride + 1) + 1, row, 0, stride);
            for (int i = 0; i < stride; i++)
            {
                int a = i >= bpp ? row[i - bpp] : 0, b = prev[i], c = i >= bpp ? prev[i - bpp] : 0, p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
                row[i] += (byte)(filter switch { 0 => 0, 1 => a, 2 => b, 3 => (a + b) / 2, 4 => pa <= pb && pa <= pc ? a : pb <= pc ? b : c, _ => throw new InvalidDataException("PNG filter " + filter) });
            }
            for (int x = 0; x < w; x++)
            {
                // Samples scaled to 8 bits (16-bit ones keep their high byte); palette indices stay as they are.
                int S(int k) { int n = x * channels + k; if (depth >= 8) return row[n * (depth / 8)]; int v = row[n * depth / 8] >> 8 - depth - n * depth % 8 & max; return color == 3 ? v : v * 255 / max; }
                if (color == 3) { int i = S(0); px[(h - 1 - y) * w + x] = new Color32(palette[i * 3], palette[i * 3 + 1], palette[i * 3 + 2], alpha != null && i < alpha.Length ? alpha[i] : (byte)255); continue; }
                byte g = (byte)S(0), o = (byte)(channels == 2 || channels == 4 ? S(channels - 1) : 255);
                px[(h - 1 - y) * w + x] = channels <= 2 ? new Color32(g, g, g, o) : new Color32(g, (byte)S(1), (byte)S(2), o); // PNG rows run top down
            }
            (prev, row) = (row, prev);
        }
    }
}

public sealed class Shader : Object
{
    Shader() { }
    /// <summary>
    /// Find sets this to true for every shader it makes in this stub; Unity reports whether the
    /// shader can run on the current hardware.
    /// </summary>
    public bool isSupported { get; private set; }
    // Every named shader exists in the stand-in and is supported.
    public static Shader Find(string name) => StandIn.live.OfType<Shader>().FirstOrDefault(s => !s.destroyed && s.name == name) ?? new Shader { name = name, isSupported = true };
}

public class Material : Object
{
    readonly Dictionary<string, object> values = new();
    public Shader shader { get; set; }
    public Material(Shader shader) { this.shader = shader; }
    public Material(Material source) { shader = source.shader; name = source.name; values = new(source.values); }
    public void SetColor(string property, Color value) => values[property] = value;
    public void SetFloat(string property, float value) => values[property] = value;
}

public sealed class Mesh : Object
{
    Vector3[] verts = new Vector3[0], norms = new Vector3[0];
    readonly Vector3[][] uvs = new Vector3[8][];
    List<int[]> subs = new() { new int[0] };
    // Nothing here uploads a mesh as no longer readable.
    public bool isReadable => true;
    static T[] Read<T>(T[] a) => (T[])a.Clone();
    public int vertexCount => verts.Length;
    public Vector3[] vertices { get => Read(verts); set => verts = (Vector3[])value.Clone(); }
    public Vector3[] normals { get => Read(norms); set => norms = (Vector3[])value.Clone(); }
    public Vector2[] uv4 { get => Read((uvs[3] ?? new Vector3[0]).Select(v => (Vector2)v).ToArray()); set => uvs[3] = value.Select(v => (Vector3)v).ToArray(); }
    public void SetUVs(int channel, List<Vector3> uvs) => this.uvs[channel] = uvs.ToArray();
    /// <summary>
    /// The setter here accepts any indices without checks; Unity rejects a count that is not a
    /// multiple of three or an index at or above vertexCount with an error.
    /// </summary>
    public int[] triangles { get => Read(subs.SelectMany(s => s).ToArray()); set => subs = new() { (int[])value.Clone() }; }
    public int subMeshCount
    {
        get => subs.Count;
        set { while (subs.Count < value) subs.Add(new int[0]); if (subs.Count > value) subs.RemoveRange(value, subs.Count - value); }
    }
    public void SetTriangles(int[] triangles, int submesh)
    {
        if (submesh < 0 || submesh >= subs.Count) throw new IndexOutOfRangeException("Invalid submesh index " + submesh + ".");
        subs[submesh] = (int[])triangles.Clone();
    }
    internal Bounds bounds { get { var b = new Bounds(verts.FirstOrDefault(), Vector3.zero); foreach (var v in verts) b.Encapsulate(v); return b; } }
}

public class Renderer : Component
{
    Material[] materials = new Material[0];
    public bool enabled { get; set; } = true;
    public Material[] sharedMaterials { get => (Material[])materials.Clone(); set => materials = (Material[])value.Clone(); }
    internal virtual Mesh Source => GetComponent<MeshFilter>()?.sharedMesh;
    // The world box around the mesh's local box.
    public Bounds bounds
    {
        get
        {
            var m = Source; var t = transform;
            if (m == null) return new Bounds(t.position, Vector3.zero);
            var lo = m.bounds.min; var hi = m.bounds.max; var b = new Bounds(t.TransformPoint(lo), Vector3.zero);
            for (int i = 1; i < 8; i++) b.Encapsulate(t.TransformPoint(new Vector3((i & 1) == 0 ? lo.x : hi.x, (i & 2) == 0 ? lo.y : hi.y, (i & 4) == 0 ? lo.z : hi.z)));
            return b;
        }
    }
}
public class MeshRenderer : Renderer { }
public class SkinnedMeshRenderer : Renderer
{
    public Mesh sharedMesh { get; set; }
    internal override Mesh Source => sharedMesh;
}
public sealed class MeshFilter : Component { public Mesh sharedMesh { get; set; } }
