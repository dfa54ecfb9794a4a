// Stand-in for the Unity engine (UnityEngine): meshes, renderers and skinning, materials, textures that hold pixels, cameras and lights.
using System;
using System.Collections.Generic;
using StbImageSharp;

namespace UnityEngine
{
public enum MeshTopology { Triangles = 0 }
public enum SkinQuality { Auto = 0, Bone4 = 4 }
public enum TextureFormat { RGBA32 = 4 }
public enum RenderTextureFormat { ARGB32 = 0 }
public enum TextureWrapMode { Repeat, Clamp }
public enum FilterMode { Point, Bilinear, Trilinear }
public enum CameraClearFlags { SolidColor = 2 }
public enum LightType { Point = 2 }
public enum LightShadows { None }
public enum ShadowQuality { Disable = 0, All = 2 }

public struct BoneWeight
{
    public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
    public float weight0, weight1, weight2, weight3;
}

public sealed class Mesh : Object
{
    internal Vector3[] v = new Vector3[0], n = new Vector3[0];
    internal Vector2[] uvs = new Vector2[0];
    internal Matrix4x4[] poses = new Matrix4x4[0];
    internal BoneWeight[] weights = new BoneWeight[0];
    internal List<int[]> sub = new() { new int[0] };
    public bool isReadable { get; private set; } = true;
    public Bounds bounds { get; set; }
    T[] Read<T>(T[] a) => isReadable ? (T[])a.Clone() : new T[0];
    public Vector3[] vertices { get => Read(v); set => v = (Vector3[])value.Clone(); }
    public Vector3[] normals { get => Read(n); set => n = (Vector3[])value.Clone(); }
    public Vector2[] uv { get => Read(uvs); set => uvs = (Vector2[])value.Clone(); }
    public Matrix4x4[] bindposes { get => (Matrix4x4[])poses.Clone(); set => poses = (Matrix4x4[])value.Clone(); }
    public BoneWeight[] boneWeights { get => (BoneWeight[])weights.Clone(); set => weights = (BoneWeight[])value.Clone(); }
    public int vertexCount => v.Length;
    public int subMeshCount
    {
        get => sub.Count;
        set { while (sub.Count < value) sub.Add(new int[0]); if (sub.Count > value) sub.RemoveRange(value, sub.Count - value); }
    }
    public int[] triangles
    {
        get { var all = new List<int>(); if (isReadable) foreach (var s in sub) all.AddRange(s); return all.ToArray(); }
        set { sub = new() { (int[])value.Clone() }; RecalculateBounds(); }
    }
    /// <summary>
    /// No index is checked against the vertex count here. Unity rejects triangles that point past
    /// the vertex array.
    /// </summary>
    public void SetTriangles(int[] triangles, int submesh)
    {
        if (submesh >= sub.Count) subMeshCount = submesh + 1;
        sub[submesh] = (int[])triangles.Clone();
        RecalculateBounds();
    }
    public int[] GetTriangles(int submesh) => Read(sub[submesh]);
    /// <summary>
    /// This always returns Triangles, whatever the submesh, because this stub stores no topology.
    /// Unity returns the topology each submesh was set with.
    /// </summary>
    public MeshTopology GetTopology(int submesh) => MeshTopology.Triangles;
    public void RecalculateBounds()
    {
        var b = new Bounds(v.Length > 0 ? v[0] : Vector3.zero, Vector3.zero);
        foreach (var p in v) b.Encapsulate(p);
        bounds = b;
    }
    // The data stays here for rendering and BakeMesh; scripts just cannot read it any more.
    public void UploadMeshData(bool markNoLongerReadable) { if (markNoLongerReadable) isReadable = false; }
}

public sealed class MeshFilter : Component
{
    public Mesh sharedMesh { get; set; }
    public Mesh mesh { get => sharedMesh; set => sharedMesh = value; }
}

public class Renderer : Component
{
    Material[] mats = new Material[0];
    [NonSerialized] readonly Dictionary<int, MaterialPropertyBlock> blocks = new();
    public bool enabled { get; set; } = true;
    public bool forceRenderingOff { get; set; }
    public Material sharedMaterial { get => mats.Length > 0 ? mats[0] : null; set => mats = new[] { value }; }
    public Material[] sharedMaterials { get => (Material[])mats.Clone(); set => mats = (Material[])value.Clone(); }
    public void GetSharedMaterials(List<Material> result) { result.Clear(); result.AddRange(mats); }
    public void GetPropertyBlock(MaterialPropertyBlock block, int materialIndex) => block.CopyFrom(blocks.GetValueOrDefault(materialIndex));
    public void SetPropertyBlock(MaterialPropertyBlock block, int materialIndex)
    {
        var copy = new MaterialPropertyBlock();
        copy.CopyFrom(block);
        blocks[materialIndex] = copy;
    }
    internal virtual Mesh Shape => null;
    public Bounds bounds
    {
        get
        {
            var m = transform.localToWorldMatrix;
            var mesh = Shape;
            if (mesh is null) return new Bounds(m.MultiplyPoint3x4(Vector3.zero), Vector3.zero);
            Vector3 lo = mesh.bounds.min, hi = mesh.bounds.max;
            var b = new Bounds(m.MultiplyPoint3x4(lo), Vector3.zero);
            for (int i = 1; i < 8; i++) b.Encapsulate(m.MultiplyPoint3x4(new Vector3((i & 1) > 0 ? hi.x : lo.x, (i & 2) > 0 ? hi.y : lo.y, (i & 4) > 0 ? hi.z : lo.z)));
            return b;
        }
    }
}

public class MeshRenderer : Renderer
{
    internal override Mesh Shape => GetComponent<MeshFilter>()?.sharedMesh;
}

public class SkinnedMeshRenderer : Renderer
{
    Transform[] boneList = new Transform[0];
    public Mesh sharedMesh { get; set; }
    public Transform rootBone { get; set; }
    public SkinQuality quality { get; set; }
    public Transform[] bones { get => (Transform[])boneList.Clone(); set => boneList = (Transform[])value.Clone(); }
    internal override Mesh Shape => sharedMesh;
    // Linear blend skinning into this renderer's local space.
    public void BakeMesh(Mesh mesh)
    {
        var s = sharedMesh;
        var toLocal = transform.worldToLocalMatrix;
        var skin = new Matrix4x4[boneList.Length];
        for (int i = 0; i < skin.Length; i++) skin[i] = toLocal * boneList[i].localToWorldMatrix * s.poses[i];
        var v = new Vector3[s.v.Length];
        var n = new Vector3[s.n.Length];
        for (int j = 0; j < v.Length; j++)
        {
            Vector3 p0 = s.v[j], n0 = j < n.Length ? s.n[j] : Vector3.zero, p = Vector3.zero, q = Vector3.zero;
            if (j >= s.weights.Length) { v[j] = p0; if (j < n.Length) n[j] = n0; continue; }
            var w = s.weights[j];
            void Add(int bone, float weight)
            {
                if (weight == 0) return;
                p += skin[bone].MultiplyPoint3x4(p0) * weight;
                q += skin[bone].MultiplyVector(n0) * weight;
            }
            Add(w.boneIndex0, w.weight0); Add(w.boneIndex1, w.weight1); Add(w.boneIndex2, w.weight2); Add(w.boneIndex3, w.weight3);
            v[j] = p;
            if (j < n.Length) n[j] = q.normalized;
        }
        mesh.v = v;
        mesh.n = n;
        mesh.uvs = (Vector2[])s.uvs.Clone();
        mesh.sub = s.sub.ConvertAll(t => (int[])t.Clone());
        mesh.RecalculateBounds();
    }
}

public sealed class Shader : Object
{
    static readonly Dictionary<string, Shader> shaders = new();
    /// <summary>
    /// A shader of any name is made on demand, so this never returns null. Unity returns null when
    /// no shader of that name is found.
    /// </summary>
    public static Shader Find(string name)
    {
        if (!shaders.TryGetValue(name, out var s) || !s) shaders[name] = s = new Shader { name = name };
        return s;
    }
}

public class Material : Object
{
    Dictionary<string, object> values = new();
    /// <summary>
    /// The shader argument is dropped and no properties are predefined, so HasProperty stays false
    /// until a value is set. In Unity it also reports the properties the shader declares.
    /// </summary>
    public Material(Shader shader) { }
    public Material(Material source)
    {
        name = source.name;
        values = new(source.values);
    }
    public bool HasProperty(string name) => values.ContainsKey(name);
    public void SetTexture(string name, Texture value) => values[name] = value;
    public Texture GetTexture(string name) => values.GetValueOrDefault(name) as Texture;
    public void SetColor(string name, Color value) => values[name] = value;
    public Color GetColor(string name) => values.GetValueOrDefault(name) is Color c ? c : default;
    /// <summary>
    /// This stub returns fixed values here, scale (1, 1) and offset (0, 0). Unity returns the
    /// material's stored tiling and offset.
    /// </summary>
    public Vector2 GetTextureScale(string name) => new(1, 1);
    public Vector2 GetTextureOffset(string name) => new(0, 0);
}

public sealed class MaterialPropertyBlock
{
    readonly Dictionary<string, object> values = new();
    public void Clear() => values.Clear();
    public void SetTexture(string name, Texture value) => values[name] = value;
    public Texture GetTexture(string name) => values.GetValueOrDefault(name) as Texture;
    public void SetColor(string name, Color value) => values[name] = value;
    public Color GetColor(string name) => values.GetValueOrDefault(name) is Color c ? c : default;
    public bool HasColor(string name) => values.GetValueOrDefault(name) is Color;
    internal void CopyFrom(MaterialPropertyBlock other)
    {
        values.Clear();
        if (other != null) foreach (var pair in other.values) values[pair.Key] = pair.Value;
    }
}

// Pixels are stored bottom row first: index = y * width + x.
public class Texture : Object
{
    internal int w, h;
    internal Color32[] px = new Color32[0];
    public TextureWrapMode wrapMode;
    public FilterMode filterMode;
    public int anisoLevel;
    public int width => w;
    public int height => h;
    public uint updateCount { get; internal set; }
    internal void Resize(int width, int height) { w = width; h = height; px = new Color32[width * height]; }
}

public class Texture2D : Texture
{
    static Texture2D white;
    internal bool readable = true;
    public Texture2D(int width, int height) => Resize(width, height);
    /// <summary>
    /// The format and mipChain arguments are ignored; pixels are always kept as Color32.
    /// </summary>
    public Texture2D(int width, int height, TextureFormat format, bool mipChain) => Resize(width, height);
    public static Texture2D whiteTexture
    {
        get
        {
            if (!white) { white = new Texture2D(4, 4) { name = "UnityWhite" }; Array.Fill(white.px, new Color32(255, 255, 255, 255)); }
            return white;
        }
    }
    Color32[] Pixels => readable ? px : throw new InvalidOperationException("Texture '" + name + "' is not readable.");
    /// <summary>
    /// Coordinates are not wrapped or clamped here, so an out-of-range x spills into another row or
    /// throws. Unity clamps or repeats them according to wrapMode.
    /// </summary>
    public void SetPixel(int x, int y, Color color) => Pixels[y * w + x] = color;
    public void SetPixels32(Color32[] colors) => Array.Copy(colors, Pixels, px.Length);
    public Color32[] GetPixels32() => (Color32[])Pixels.Clone();
    public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
    {
        updateCount++;
        if (makeNoLongerReadable) readable = false;
    }
    public void ReadPixels(Rect source, int destX, int destY)
    {
        var rt = RenderTexture.active;
        int sx = (int)source.x, sy = (int)source.y, cw = Math.Min((int)source.width, Math.Min(rt.w - sx, w - destX)), ch = Math.Min((int)source.height, Math.Min(rt.h - sy, h - destY));
        for (int y = 0; y < ch; y++) Array.Copy(rt.px, (sy + y) * rt.w + sx, Pixels, (destY + y) * w + destX, cw);
    }
}

public class RenderTexture : Texture
{
    public static RenderTexture active;
    public RenderTexture(int width, int height, int depth, RenderTextureFormat format) => Resize(width, height);
    /// <summary>
    /// Create and Release do nothing in this stub. In Unity they allocate and free the texture on
    /// the graphics device.
    /// </summary>
    public bool Create() => true;
    public void Release() { }
    /// <summary>
    /// Each call builds a new texture here. Unity reuses matching temporaries from a pool.
    /// </summary>
    public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format) => new(width, height, depthBuffer, format);
    public static void ReleaseTemporary(RenderTexture temp) => Destroy(temp);
}

public static class Graphics
{
    // Bilinear resampling at pixel centres (8-bit fixed-point weights); equal sizes copy exactly.
    public static void Blit(Texture source, RenderTexture dest)
    {
        int sw = source.w, sh = source.h, dw = dest.w, dh = dest.h;
        bool repeat = source.wrapMode == TextureWrapMode.Repeat;
        int Wrap(int i, int n) => repeat ? (i % n + n) % n : Math.Clamp(i, 0, n - 1);
        (int, int, int) Axis(int d, int s, int n)
        {
            float f = (d + .5f) * s / n - .5f;
            int i = (int)MathF.Floor(f);
            return (Wrap(i, s), Wrap(i + 1, s), (int)MathF.Round((f - i) * 256));
        }
        var xs = new (int, int, int)[dw];
        for (int x = 0; x < dw; x++) xs[x] = Axis(x, sw, dw);
        Color32[] src = source.px, dst = dest.px;
        for (int y = 0, i = 0; y < dh; y++)
        {
            var (y0, y1, ty) = Axis(y, sh, dh);
            int r0 = y0 * sw, r1 = y1 * sw, uy = 256 - ty;
            for (int x = 0; x < dw; x++, i++)
            {
                var (x0, x1, tx) = xs[x];
                int ux = 256 - tx, wa = ux * uy, wb = tx * uy, wc = ux * ty, wd = tx * ty;
                Color32 a = src[r0 + x0], b = src[r0 + x1], c = src[r1 + x0], d = src[r1 + x1];
                dst[i] = new Color32((byte)((a.r * wa + b.r * wb + c.r * wc + d.r * wd + 32768) >> 16), (byte)((a.g * wa + b.g * wb + c.g * wc + d.g * wd + 32768) >> 16),
                    (byte)((a.b * wa + b.b * wb + c.b * wc + d.b * wd + 32768) >> 16), (byte)((a.a * wa + b.a * wb + c.a * wc + d.a * wd + 32768) >> 16));
            }
        }
        dest.updateCount++;
    }
}

public static class ImageConversion
{
    public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable = false)
    {
        ImageResult image;
        try { image = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha); }
        catch (Exception) { return false; }
        int w = image.Width, h = image.Height;
        tex.Resize(w, h);
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                int s = ((h - 1 - y) * w + x) * 4;
                tex.px[y * w + x] = new Color32(image.Data[s], image.Data[s + 1], image.Data[s + 2], image.Data[s + 3]);
            }
        tex.readable = true;
        tex.Apply(true, markNonReadable);
        return true;
    }
}

public sealed class Sprite : Object
{
    public Texture2D texture { get; private set; }
    public Rect rect { get; private set; }
    /// <summary>
    /// The pivot and pixelsPerUnit arguments are dropped here. Unity keeps both on the sprite.
    /// </summary>
    public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => new() { texture = texture, rect = rect };
}

public sealed class Camera : Behaviour
{
    public CameraClearFlags clearFlags;
    public Color backgroundColor;
    public bool orthographic, allowHDR, allowMSAA, useOcclusionCulling;
    public float aspect, orthographicSize, nearClipPlane, farClipPlane;
    public int cullingMask;
    public RenderTexture targetTexture;
    // No scene is rasterised: the target is only cleared.
    public void Render()
    {
        if (!targetTexture) return;
        Array.Fill(targetTexture.px, (Color32)backgroundColor);
        targetTexture.updateCount++;
    }
}

public sealed class Light : Behaviour
{
    public LightType type;
    public LightShadows shadows;
    public float range, intensity;
    public int cullingMask;
}

public struct LayerMask
{
    /// <summary>
    /// Only Unity's built-in layer names are known here; any other layer gives an empty string.
    /// Unity returns whatever name the project gave that layer.
    /// </summary>
    public static string LayerToName(int layer) => layer switch { 0 => "Default", 1 => "TransparentFX", 2 => "Ignore Raycast", 4 => "Water", 5 => "UI", _ => "" };
}

public static class RenderSettings { public static bool fog; }
public static class QualitySettings { public static ShadowQuality shadows = ShadowQuality.All; }
}
