/*
 * Stamps an emblem into a copy of one material slot's albedo texture and shows that copy through a
 * MaterialPropertyBlock, so the shared material is never edited. Construction records the slot's
 * original property block and builds the geometry: the vertex UVs, the triangles and a 0..1
 * projection of every vertex onto the item's flat body plane. Apply rasterises each triangle in
 * texture space and maps every covered pixel to body and emblem coordinates. It caches the
 * resulting coverage mask, blends the dye over the tinted base pixels and uploads the output
 * texture. Find ranks renderer and submesh pairs by textured area and probes them in that order.
 * Probe, Capture, Restore, ClearPreviewMark, RemoveOutput and Dispose put the renderer's block
 * back, and the static Active set holds each instance from construction until Dispose or
 * ReleasePreview.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace MarkYourGear
{
    /// <summary>The named chest-item texture carried through simulation, equip and wearable replacement.</summary>
    internal sealed class CapeSurface : IDisposable
    {
        /// <summary>
        /// Filled by the constructor only after geometry building succeeds, and emptied of this
        /// instance by Dispose and ReleasePreview.
        /// </summary>
        internal static readonly HashSet<CapeSurface> Active = new HashSet<CapeSurface>();
        /// <summary>
        /// Only non-chest surfaces use this cache. It is keyed by reference mesh instance id and
        /// slot, and an entry counts as a hit only if its stored Mesh is the same object as the
        /// current reference mesh.
        /// </summary>
        private static readonly Dictionary<string, Mapping> MappingCache =
            new Dictionary<string, Mapping>();

        /// <summary>
        /// Geometry snapshot shared by every surface that hits the same cache entry, so its arrays
        /// are read but never modified after they are stored.
        /// </summary>
        private sealed class Mapping
        {
            internal Mesh Mesh;
            internal Vector2[] UV;
            internal Vector2[] Projected;
            internal int[] Triangles;
            internal float Width;
            internal float Height;
        }

        /// <summary>
        /// Reused buffer for GetSharedMaterials, so the per-call material lookup does not allocate
        /// a new array.
        /// </summary>
        private readonly List<Material> currentMaterials = new List<Material>();
        /// <summary>
        /// Coverage masks keyed by pattern plus the geometry mask key; maskOrder keeps insertion
        /// order so the oldest mask is evicted once there are 12.
        /// </summary>
        private readonly Dictionary<string, StampCoverage> masks =
            new Dictionary<string, StampCoverage>();
        private readonly Queue<string> maskOrder = new Queue<string>();
        /// <summary>
        /// Pixel-to-emblem samples for the current samplingKey. Patterns that share one geometry
        /// key reuse them, so switching patterns only rebuilds the coverage mask.
        /// </summary>
        private readonly List<ProjectionSample> samples = new List<ProjectionSample>();
        private string samplingKey;
        /// <summary>
        /// basePixels multiplied by baseTint. When the tint is white this is the basePixels array
        /// itself, so neither array may be written in place.
        /// </summary>
        private Color32[] shadedBase;
        private Color baseTint;

        /// <summary>
        /// Recomposites with the last non-envelope stamp. Apply's fast path compares the material,
        /// tint and texture revision, so nothing is redrawn unless one of them changed. Exceptions
        /// from Apply propagate to the caller.
        /// </summary>
        internal void RefreshDye()
        {
            if (lastData != null) Apply(lastData);
        }

        internal readonly Renderer Renderer;
        private MarkData lastData;
        private int slot;
        private string textureProperty;
        /// <summary>
        /// original is captured once in the constructor and serves as the restore target; working
        /// is a scratch block reused for every read-modify-write of the renderer's block.
        /// </summary>
        private MaterialPropertyBlock original, working;
        private Texture2D output;
        private Texture source;
        /// <summary>
        /// cachedBase, baseRevision, baseWidth and baseHeight identify which texture, update count
        /// and size basePixels were read from.
        /// </summary>
        private Texture cachedBase;
        private Color32[] basePixels, pixelBuffer;
        private uint baseRevision;
        private int baseWidth, baseHeight;
        private Color tint;
        private string stamp;
        private uint revision;
        /// <summary>
        /// Mesh on the renderer at construction; uv, projected and triangles index this mesh's
        /// vertices.
        /// </summary>
        private Mesh originalMesh;
        private readonly Renderer referenceRenderer;

        /// <summary>
        /// lastScale, lastOffset, source, tint, material, revision, textureProperty and lastData
        /// describe what output was built from and form the fast-path comparison in Apply.
        /// </summary>
        private Vector2 lastScale, lastOffset;
        private Vector2[] uv, projected;
        private int[] triangles;
        private float bodyWidth, bodyHeight;
        private Material material;
        private readonly string overrideProperty;
        private readonly VisEquipment chestEquipment;
        private readonly bool frontSide;

        /// <summary>
        /// False once the renderer is destroyed or another mesh has been assigned to it, because
        /// the stored triangles and UVs would then index the wrong vertices.
        /// </summary>
        internal bool Valid
        {
            get
            {
                return Renderer && originalMesh && CurrentMesh() == originalMesh;
            }
        }
        /// <summary>
        /// Takes the SkinnedMeshRenderer's shared mesh, otherwise the mesh of a MeshFilter on the
        /// same object, otherwise null.
        /// </summary>
        private Mesh CurrentMesh()
        {
            SkinnedMeshRenderer s = Renderer as SkinnedMeshRenderer;
            MeshFilter f = Renderer ? Renderer.GetComponent<MeshFilter>() : null;
            return s != null ? s.sharedMesh : (f != null ? f.sharedMesh : null);
        }

        /// <summary>
        /// Prefers _MainTex over _BaseMap, and accepts a property only if a texture is actually
        /// assigned to it.
        /// </summary>
        private static string AlbedoProperty(Material m)
        {
            if (m.HasProperty("_MainTex") && m.GetTexture("_MainTex")) return "_MainTex";
            if (m.HasProperty("_BaseMap") && m.GetTexture("_BaseMap")) return "_BaseMap";
            return null;
        }

        internal Texture Output { get { return output; } }
        internal Color32[] OutputPixels { get { return pixelBuffer; } }
        /// <summary>
        /// Two surfaces match on renderer, slot and override property only; the chest side and the
        /// reference renderer are not compared.
        /// </summary>
        internal bool SameTarget(CapeSurface other)
        {
            return other != null && Renderer == other.Renderer && slot == other.slot
                && overrideProperty == other.overrideProperty;
        }

        /// <summary>
        /// The original block is read before any override is installed, so RemoveOutput can bring
        /// it back later. If BuildGeometry throws, the instance is never added to Active.
        /// </summary>
        internal CapeSurface(Renderer renderer, int index, VisEquipment chest = null,
            string property = null, bool front = false, Renderer reference = null)
        {
            referenceRenderer = reference;
            frontSide = front;
            Renderer = renderer;
            slot = index;
            chestEquipment = chest;
            overrideProperty = property;
            original = new MaterialPropertyBlock();
            working = new MaterialPropertyBlock();
            renderer.GetPropertyBlock(original, slot);
            BuildGeometry();
            Active.Add(this);
        }

        private void BuildGeometry()
        {
            originalMesh = CurrentMesh();
            // A chest surface uses its own renderer as the geometry source; any other surface
            // needs the separate reference renderer and throws without it.
            Renderer referenceOwner = chestEquipment != null ? Renderer : referenceRenderer;
            if (referenceOwner == null) throw new Exception("Cape placement requires the original item renderer.");
            SkinnedMeshRenderer skinned = referenceOwner as SkinnedMeshRenderer;
            // m comes from the reference, while originalMesh comes from the surface's own
            // renderer, and the two may be different meshes.
            Mesh m = CapeReference.MeshOf(referenceOwner), transient = null;
            if (m == null || originalMesh == null) throw new Exception("Gear has no mesh");
            Mesh wantedMesh = m;
            bool cacheable = chestEquipment == null;
            // For example, mesh id 4242 and slot 1 give "4242:1" for a cape, and
            // "4242:1:chest-front" for the front of a chest item, which is never cached.
            string key = m.GetInstanceID() + ":" + slot
                + (chestEquipment != null ? frontSide ? ":chest-front" : ":chest-back" : "");
            Mapping cached;
            // A cache hit hands out the shared arrays directly and skips all mesh reading.
            if (cacheable && MappingCache.TryGetValue(key, out cached) && cached.Mesh == m)
            {
                uv = cached.UV; projected = cached.Projected; triangles = cached.Triangles;
                bodyWidth = cached.Width; bodyHeight = cached.Height; return;
            }
            try
            {
                // A completed body-slot cloth replacement may have a different readable mesh than Valheim's
                // private neutral body mesh. Recover the latter for UV/orientation and transfer only the
                // cloth vertices back through the underlying body skin; presets stay on the replacement.
                if (skinned && !m.isReadable) { transient = NeutralMesh.Bake(skinned); m = transient; }
                // Mesh.vertices and Mesh.uv return copies, so these arrays stay valid after the
                // baked transient mesh is destroyed in the finally block.
                Vector3[] vertices = m.vertices;
                uv = m.uv;
                // The submesh index is clamped: slot 3 on a mesh with 2 submeshes reads submesh 1.
                triangles = m.GetTriangles(Mathf.Min(slot, m.subMeshCount - 1));
                if (vertices.Length == 0 || triangles.Length < 3 || uv.Length != vertices.Length)
                    throw new Exception("Gear mesh lacks usable UVs");
                // Chest geometry comes entirely from ChestGeometry.Build, which may replace the
                // triangles and supplies the projection and body size. The method then returns
                // before any caching.
                if (chestEquipment != null)
                {
                    ChestGeometry.Build(Renderer, m, vertices, ref triangles, chestEquipment,
                        false, out projected, out bodyWidth, out bodyHeight, frontSide);
                    return;
                }
                // The bounds cover only the vertices that this submesh's triangles reference.
                Bounds b = new Bounds(vertices[triangles[0]], Vector3.zero);
                foreach (int i in triangles) b.Encapsulate(vertices[i]);
                Vector3 size = b.size, area = Vector3.zero;
                // Summing the absolute cross-product components gives twice each triangle's area
                // projected onto each axis plane. The axis with the largest sum is the sheet's
                // facing direction.
                for (int t = 0; t < triangles.Length; t += 3)
                {
                    Vector3 cross = Vector3.Cross(vertices[triangles[t + 1]] - vertices[triangles[t]],
                        vertices[triangles[t + 2]] - vertices[triangles[t]]);
                    area += new Vector3(Mathf.Abs(cross.x), Mathf.Abs(cross.y), Mathf.Abs(cross.z));
                }
                // For a cape hanging in the XY plane facing along z, area.z wins, so thin is 2,
                // vertical is 1 (y) and horizontal is 0 (x). A sheet facing y uses z as its
                // vertical axis.
                int thin = area.x > area.y ? (area.x > area.z ? 0 : 2) : (area.y > area.z ? 1 : 2);
                int vertical = thin == 1 ? 2 : 1, horizontal = thin == 0 ? 2 : 0;
                // The 0.001 floor prevents division by zero for a sheet that is flat along the
                // chosen axis.
                bodyWidth = Mathf.Max(0.001f, size[horizontal]);
                bodyHeight = Mathf.Max(0.001f, size[vertical]);
                // Each vertex is normalised across the bounds: x = min + 0.3 with a width of 0.6
                // projects to 0.5.
                projected = new Vector2[vertices.Length];
                for (int i = 0; i < vertices.Length; i++)
                    projected[i] = new Vector2((vertices[i][horizontal] - b.min[horizontal]) / bodyWidth,
                        (vertices[i][vertical] - b.min[vertical]) / bodyHeight);
                if (cacheable)
                {
                    // The entry stores the reference mesh rather than the baked transient, so that
                    // the cache lookup's mesh comparison can match it on the next construction.
                    MappingCache[key] = new Mapping { Mesh = wantedMesh, UV = uv,
                        Projected = projected, Triangles = triangles,
                        Width = bodyWidth, Height = bodyHeight };
                    Plugin.LogInfo("[cape.reference] originalMesh=" + wantedMesh.name
                        + "; renderer=" + referenceRenderer.name
                        + "; slot=" + slot + "; width=" + bodyWidth
                        + "; height=" + bodyHeight + "; source=item prefab (cloth-independent)");
                }
            }
            finally { if (transient) UnityEngine.Object.Destroy(transient); }
        }

        /// <summary>Composite even-only stamp over the named cape/chest texture.</summary>
        internal bool Apply(MarkData data, Texture inputOverride = null,
            Color32[] inputPixels = null, bool envelope = false)
        {
            // Returning false means this slot cannot be stamped; a projection that misses the
            // visible pixels throws instead.
            if (!Valid) return false;
            Renderer.GetSharedMaterials(currentMaterials);
            if (slot >= currentMaterials.Count || !currentMaterials[slot]) return false;
            Material m = currentMaterials[slot];
            string prop = overrideProperty ?? AlbedoProperty(m);
            if (prop == null || !m.HasProperty(prop) || !m.GetTexture(prop)) return false;
            Texture input = inputOverride != null ? inputOverride : m.GetTexture(prop);
            // The material colour is baked into the pixels here, and SetOutput then sets the
            // colour to white with the original alpha so the tint is not applied twice. Override
            // inputs and _ChestTex targets use white.
            Color modelTint = inputOverride != null || overrideProperty == "_ChestTex" ? Color.white
                : m.HasProperty("_Color") ? m.GetColor("_Color")
                : m.HasProperty("_BaseColor") ? m.GetColor("_BaseColor") : Color.white;
            Vector2 materialScale = m.GetTextureScale(prop), materialOffset = m.GetTextureOffset(prop);
            // If nothing has changed, the existing output is reinstalled, since the renderer's
            // block may have been cleared since the last call, and no recomposite is done.
            // Envelope calls never take this path.
            if (!envelope && output != null && textureProperty == prop && lastScale == materialScale
                && lastOffset == materialOffset && source == input && lastData != null
                && lastData.Pattern == data.Pattern && lastData.ColorHex == data.ColorHex
                && lastData.Opacity == data.Opacity && lastData.Size == data.Size
                && lastData.Height == data.Height && tint == modelTint
                && material == m && revision == input.updateCount)
            { SetOutput(m, prop, modelTint, output); return true; }

            // The encoded id is only used to name the output texture.
            string id = data.Encode();
            int saveWidth, saveHeight;
            // The working resolution may differ from the input's own size; ReadPixels resamples to
            // it.
            StampSampling.Dimensions(chestEquipment != null, input.width, input.height,
                out saveWidth, out saveHeight);
            // The base pixels are reread when the input object, its update count or the working
            // size changes. Caller-supplied pixels are used only if their length matches the
            // working size; otherwise the texture is read back from the GPU.
            if (cachedBase != input || baseRevision != input.updateCount
                || baseWidth != saveWidth || baseHeight != saveHeight)
            {
                basePixels = inputPixels != null && inputPixels.Length == saveWidth * saveHeight
                    ? inputPixels : ReadPixels(input, saveWidth, saveHeight);
                if (pixelBuffer == null || pixelBuffer.Length != basePixels.Length)
                    pixelBuffer = new Color32[basePixels.Length];
                shadedBase = null;
                cachedBase = input;
                baseRevision = input.updateCount;
                baseWidth = saveWidth;
                baseHeight = saveHeight;
            }
            Color32[] pixels = pixelBuffer;
            // The key covers everything except the pattern that decides which pixels the
            // projection reaches. The "R" format round-trips floats, and the invariant culture
            // keeps a comma from ever appearing as the decimal separator.
            string maskKey = (envelope ? "envelope:" : "") + saveWidth + ":" + saveHeight + ":"
                + data.Size + ":" + data.Height + ":"
                + materialScale.x.ToString("R", CultureInfo.InvariantCulture) + ":"
                + materialScale.y.ToString("R", CultureInfo.InvariantCulture) + ":"
                + materialOffset.x.ToString("R", CultureInfo.InvariantCulture) + ":"
                + materialOffset.y.ToString("R", CultureInfo.InvariantCulture);
            string patternMask = data.Pattern + ":" + maskKey;
            if (!masks.TryGetValue(patternMask, out StampCoverage mask))
            {
                // Samples are rebuilt only when the geometry key changes.
                if (samplingKey != maskKey)
                {
                    samples.Clear();
                    // Only chest surfaces track pixel ownership, with one slot per output pixel.
                    ProjectionOwnership ownership = chestEquipment != null
                        ? new ProjectionOwnership(saveWidth * saveHeight) : null;
                    // Original chest UV selects the material; the UV-clipped body skin provides its surface.
                    float centerV = chestEquipment == null ? CenterAt(data.CenterY) : 0.5f;
                    for (int tri = 0; tri < triangles.Length; tri += 3)
                    {
                        int i0 = triangles[tri], i1 = triangles[tri + 1], i2 = triangles[tri + 2];
                        // UVs get the material's tiling scale and offset so pixel positions line
                        // up with how the shader samples the texture.
                        Vector2 a = Vector2.Scale(uv[i0], materialScale) + materialOffset;
                        Vector2 b = Vector2.Scale(uv[i1], materialScale) + materialOffset;
                        Vector2 c = Vector2.Scale(uv[i2], materialScale) + materialOffset;
                        // UVs on integer tiles 1..2 give a span of 1, and any triangle spanning
                        // more than 16 tiles on either axis is rejected.
                        int tileMinU = Mathf.FloorToInt(Mathf.Min(a.x, Mathf.Min(b.x, c.x)));
                        int tileMaxU = Mathf.FloorToInt(Mathf.Max(a.x, Mathf.Max(b.x, c.x)));
                        int tileMinV = Mathf.FloorToInt(Mathf.Min(a.y, Mathf.Min(b.y, c.y)));
                        int tileMaxV = Mathf.FloorToInt(Mathf.Max(a.y, Mathf.Max(b.y, c.y)));
                        if (tileMaxU - tileMinU > 16 || tileMaxV - tileMinV > 16)
                            throw new Exception("Cape UV tiling exceeds supported range");
                        Vector2 triangleUVa = a, triangleUVb = b, triangleUVc = c;
                        for (int tileV = tileMinV; tileV <= tileMaxV; tileV++)
                        for (int tileU = tileMinU; tileU <= tileMaxU; tileU++)
                        {
                        Vector2 tileOffset = new Vector2(tileU, tileV);
                        // Each tile's copy of the triangle is shifted into 0..1. For example, u
                        // from 1.2 to 1.4 on tile 1 becomes 0.2..0.4, which is pixels 204..410 of
                        // a 1024-wide texture after floor, ceil and clamping.
                        a = triangleUVa - tileOffset; b = triangleUVb - tileOffset; c = triangleUVc - tileOffset;
                        int minX = Mathf.Clamp(Mathf.FloorToInt(Mathf.Min(a.x, Mathf.Min(b.x, c.x)) * saveWidth), 0, saveWidth - 1);
                        int maxX = Mathf.Clamp(Mathf.CeilToInt(Mathf.Max(a.x, Mathf.Max(b.x, c.x)) * saveWidth), 0, saveWidth - 1);
                        int minY = Mathf.Clamp(Mathf.FloorToInt(Mathf.Min(a.y, Mathf.Min(b.y, c.y)) * saveHeight), 0, saveHeight - 1);
                        int maxY = Mathf.Clamp(Mathf.CeilToInt(Mathf.Max(a.y, Mathf.Max(b.y, c.y)) * saveHeight), 0, saveHeight - 1);
                        for (int y = minY; y <= maxY; y++)
                        for (int x = minX; x <= maxX; x++)
                        {
                            // Only pixel centres inside the triangle are kept, and their
                            // barycentric weights interpolate the projected body coordinates.
                            if (!ProjectionMath.Barycentric((x + .5f) / saveWidth, (y + .5f) / saveHeight,
                                a.x, a.y, b.x, b.y, c.x, c.y, out float weightA, out float weightB, out float weightC))
                                continue;
                            Vector2 bodyUV = projected[i0] * weightA + projected[i1] * weightB
                                + projected[i2] * weightC;
                            // Ownership is recorded before the chest-region test, so a pixel whose
                            // body positions disagree is caught even where one of those positions
                            // lies outside the region.
                            if (ownership != null) ownership.Observe(y * saveWidth + x, bodyUV.x, bodyUV.y);
                            if (chestEquipment != null && !ChestRegion.Contains(bodyUV.x, bodyUV.y)) continue;
                            float emblemU = 0f, emblemV = 0f;
                            // An envelope pass skips emblem mapping and records every projected
                            // pixel with emblem coordinates (0, 0).
                            if (!envelope && !ProjectionMath.EmblemUV(bodyUV.x - centerV + .5f, bodyUV.y,
                                bodyWidth, bodyHeight, data,
                                out emblemU, out emblemV)) continue;
                            // Indices are row-major from the bottom row. The same pixel can be
                            // added more than once where triangles or tiles overlap in UV space.
                            samples.Add(new ProjectionSample(y * saveWidth + x, emblemU, emblemV));
                        }
                        }
                    }
                    // A pixel corresponding to entirely different cape surfaces, as in the tightly wrapped hood,
                    // receives no gain from either stamp and therefore cannot appear twice.
                    if (ownership != null)
                        samples.RemoveAll(sample => ownership.Conflicted(sample.Index));
                    // The key is set only after the loop finishes, so a throw part-way leaves it
                    // mismatched and the next call rebuilds the samples.
                    samplingKey = maskKey;
                }
                if (envelope)
                    mask = StampCoverage.Build(samples, pixels.Length, new byte[] { 255 }, 1, 1);
                else
                {
                    Assets.PatternAsset asset = Assets.Pattern(data.Pattern);
                    mask = StampCoverage.Build(samples, pixels.Length, asset.Alpha,
                        asset.Width, asset.Height);
                }
                // Eviction is first-in, first-out, and this code is reached only when the key is
                // missing, so the queue never holds a key twice.
                if (masks.Count >= 12) masks.Remove(maskOrder.Dequeue());
                masks[patternMask] = mask;
                maskOrder.Enqueue(patternMask);
            }
            // ColorHex is stored without a leading '#', so the prefix is added before parsing.
            ColorUtility.TryParseHtmlString("#" + data.ColorHex, out Color colour);
            int overlap = 0, coveredRegion = 0, opaqueBase = 0;
            // The tinted base is recomputed only after new base pixels are read or when the model
            // tint changes.
            if (shadedBase == null || baseTint != modelTint)
            {
                // Dyeing recomputes this only when its tint or input changes.
                baseTint = modelTint;
                if (modelTint == Color.white) shadedBase = basePixels;
                else
                {
                    shadedBase = new Color32[basePixels.Length];
                    for (int i = 0; i < basePixels.Length; i++)
                    {
                        Color s = basePixels[i];
                        shadedBase[i] = new Color(s.r * modelTint.r, s.g * modelTint.g,
                            s.b * modelTint.b, s.a);
                    }
                }
            }
            // The whole buffer starts as the tinted base, and only masked pixels are overwritten
            // below.
            Array.Copy(shadedBase, pixels, pixels.Length);
            for (int n = 0; n < mask.Indices.Length; n++)
            {
                int index = mask.Indices[n];
                Color32 originalPixel = basePixels[index];
                float strength = mask.Alpha[n] / 255f;
                if (strength > .05f) coveredRegion++;
                // coveredRegion counts stamped pixels above 5% strength; overlap counts only those
                // whose base pixel is itself visible.
                if (strength > .05f && ((Color)originalPixel).a > .05f) overlap++;
                // Existing shading of the base texture remains visible under the dye.
                float relief = .8f + .2f * ((Color)originalPixel).grayscale;
                // Strength 0.5 with InkAlpha 0.8 lerps 40% of the way to the dye; an envelope pass
                // uses the full strength.
                Color tinted = Color.Lerp(shadedBase[index], colour * relief,
                    strength * (envelope ? 1f : data.InkAlpha));
                // Alpha always comes from the untinted base, so the texture's transparency is
                // unchanged by the stamp.
                tinted.a = ((Color)originalPixel).a;
                pixels[index] = tinted;
            }
            // Fewer than 20 visible stamped pixels throws before any texture is written.
            // opaqueBase is counted only for the message.
            if (overlap < 20)
            {
                foreach (Color32 pixel in basePixels)
                    if (pixel.a > 12) opaqueBase++;
                throw new StampCoverageException("Stamp projection did not cover visible gear pixels ("
                    + "texture=" + input.name + ", property=" + prop + ", projected=" + coveredRegion
                    + ", opaque=" + opaqueBase + ", overlap=" + overlap
                    + ", mesh=" + Renderer.name + ", slot=" + slot
                    + ", triangles=" + (triangles.Length / 3) + ", size="
                    + bodyWidth + "x" + bodyHeight + ")");
            }
            // The output texture is reused when its size matches; otherwise a new mipmapped RGBA32
            // texture is created. Apply(true, false) regenerates the mips and keeps the texture
            // readable.
            Texture2D tex = output && output.width == saveWidth && output.height == saveHeight
                ? output : new Texture2D(saveWidth, saveHeight, TextureFormat.RGBA32, true);
            tex.name = "MYG_Stamp_" + id;
            // The input's wrap mode is copied so that tiled UVs sample the copy the same way as
            // the original.
            tex.wrapMode = input.wrapMode;
            tex.filterMode = FilterMode.Trilinear;
            tex.anisoLevel = 4;
            tex.SetPixels32(pixels);
            tex.Apply(true, false);
            // The new texture is installed before the old one is destroyed, so the renderer never
            // refers to a destroyed texture.
            SetOutput(m, prop, modelTint, tex);
            if (output && output != tex) UnityEngine.Object.Destroy(output);
            output = tex;
            source = input;
            tint = modelTint;
            stamp = id;
            textureProperty = prop;
            material = m;
            revision = input.updateCount;
            lastScale = materialScale;
            lastOffset = materialOffset;
            // The data is stored as a copy, so changes the caller later makes to its own data
            // still fail the fast-path comparison. An envelope pass stores null, so the fast path
            // and RefreshDye ignore envelope output.
            lastData = envelope ? null : data.Copy();
            return true;
        }

        /// <summary>
        /// Cuts every projected triangle edge with the horizontal line at y and returns the
        /// midpoint of the leftmost and rightmost crossings. Horizontal edges are skipped to avoid
        /// dividing by zero. An edge from (0.1, 0) to (0.3, 1) crosses y = 0.5 at x = 0.2, and if
        /// no edge crosses, the result is 0.5.
        /// </summary>
        private float CenterAt(float y)
        {
            float minX = float.PositiveInfinity, maxX = float.NegativeInfinity;
            for (int t = 0; t < triangles.Length; t += 3)
                for (int e = 0; e < 3; e++)
                {
                    Vector2 a = projected[triangles[t + e]], b = projected[triangles[t + (e + 1) % 3]];
                    if (y < Mathf.Min(a.y, b.y) || y > Mathf.Max(a.y, b.y)
                        || Mathf.Abs(a.y - b.y) < 1e-6f) continue;
                    float x = Mathf.Lerp(a.x, b.x, (y - a.y) / (b.y - a.y));
                    minX = Mathf.Min(minX, x); maxX = Mathf.Max(maxX, x);
                }
            return float.IsInfinity(minX) ? .5f : (minX + maxX) * .5f;
        }

        private void SetOutput(Material m, string prop, Color colour, Texture texture)
        { // A cloned material may lack _Color; MaterialPropertyBlock does not create it.
            // The renderer's current block is read first so unrelated overrides survive; only the
            // texture and the colours are changed.
            Renderer.GetPropertyBlock(working, slot);
            working.SetTexture(prop, texture);
            // A chest replacement is texture-addressed; its diffuse colours are left untouched.
            if (overrideProperty != "_ChestTex" && m.HasProperty("_Color")) working.SetColor("_Color", new Color(1f, 1f, 1f, colour.a));
            if (overrideProperty != "_ChestTex" && m.HasProperty("_BaseColor")) working.SetColor("_BaseColor", new Color(1f, 1f, 1f, colour.a));
            Renderer.SetPropertyBlock(working, slot);
        }

        /// <summary>
        /// Runs a full Apply and then restores the block captured beforehand, so only the success
        /// result and the cached state remain. After an envelope probe, the samples, masks and
        /// sampling key are dropped, which forces the next normal Apply to rebuild them.
        /// </summary>
        internal bool Probe(MarkData data, bool envelope = false)
        {
            MaterialPropertyBlock captured = Capture();
            try
            {
                return Apply(data, envelope: envelope);
            }
            finally
            {
                Restore(captured);
                if (envelope)
                {
                    samples.Clear();
                    samples.TrimExcess();
                    samplingKey = null;
                    masks.Clear();
                    maskOrder.Clear();
                }
            }
        }

        internal MaterialPropertyBlock Capture()
        {
            MaterialPropertyBlock block = new MaterialPropertyBlock();
            Capture(block);
            return block;
        }

        internal void Capture(MaterialPropertyBlock block) { Renderer.GetPropertyBlock(block, slot); }

        /// <summary>
        /// Does nothing once the renderer has been destroyed.
        /// </summary>
        internal void Restore(MaterialPropertyBlock block)
        {
            if (Renderer) Renderer.SetPropertyBlock(block, slot);
        }

        /// <summary>Remove only this surface's temporary preview/capture override, leaving prefabs and simulation untouched.</summary>
        internal void ClearPreviewMark()
        {
            if (!Renderer) return;
            Renderer.GetSharedMaterials(currentMaterials);
            if (slot >= currentMaterials.Count || !currentMaterials[slot]) return;
            Material m = currentMaterials[slot];
            Renderer.GetPropertyBlock(working, slot);
            MaterialPropertyBlock block = working;
            string prop = overrideProperty ?? AlbedoProperty(m);
            if (prop == null) return;
            block.SetTexture(prop, m.GetTexture(prop));
            // Never restore diffuse colour for a texture-addressed replacement:
            // the original chest colours remain visible around the preview emblem.
            if (overrideProperty != "_ChestTex" && m.HasProperty("_Color")) block.SetColor("_Color", m.GetColor("_Color"));
            if (overrideProperty != "_ChestTex" && m.HasProperty("_BaseColor")) block.SetColor("_BaseColor", m.GetColor("_BaseColor"));
            Restore(block);
        }

        /// <summary>
        /// Frees the same state as Dispose but leaves the renderer's property block as it is.
        /// </summary>
        internal void ReleasePreview()
        {
            // Release the detached sample/mask payload too so it is not retained on the heap.
            basePixels = null;
            pixelBuffer = null;
            shadedBase = null;
            samples.Clear();
            samplingKey = null;
            maskOrder.Clear();
            cachedBase = null;
            Active.Remove(this);
            lastData = null;
            masks.Clear();
            if (output) UnityEngine.Object.Destroy(output);
            output = null;
        }

        /// <summary>
        /// Blit into a temporary ARGB32 render texture at the requested size resamples the input
        /// and works for unreadable textures. The previous active render texture is restored and
        /// the temporaries are released even if the read fails. Rows are returned bottom-up,
        /// matching Apply's y index.
        /// </summary>
        private static Color32[] ReadPixels(Texture input, int width, int height)
        {
            RenderTexture rt = RenderTexture.GetTemporary(width, height, 0, RenderTextureFormat.ARGB32);
            RenderTexture old = RenderTexture.active;
            Texture2D readable = null;
            try
            {
                Graphics.Blit(input, rt);
                RenderTexture.active = rt;
                readable = new Texture2D(width, height, TextureFormat.RGBA32, false);
                readable.ReadPixels(new Rect(0, 0, width, height), 0, 0);
                readable.Apply(false, false);
                return readable.GetPixels32();
            }
            finally
            {
                RenderTexture.active = old;
                RenderTexture.ReleaseTemporary(rt);
                if (readable) UnityEngine.Object.Destroy(readable);
            }
        }

        /// <summary>
        /// Does nothing unless the block still shows this surface's output, so an override
        /// installed by other code is left alone.
        /// </summary>
        private void RemoveOutput()
        {
            if (!Renderer || !output || string.IsNullOrEmpty(textureProperty)) return;
            Renderer.GetSharedMaterials(currentMaterials);
            if (slot >= currentMaterials.Count || !currentMaterials[slot]) return;
            Renderer.GetPropertyBlock(working, slot);
            if (working.GetTexture(textureProperty) != (Texture)output) return;
            Material owner = currentMaterials[slot];
            Texture currentInput = owner.GetTexture(textureProperty);
            // Only when the material and its texture are still the ones the output was built from
            // are the originally captured values restored. Otherwise the material's current
            // texture and colours are used, and a missing original texture also falls back to the
            // current one.
            bool matching = owner == material && currentInput == source;
            Texture restored = matching ? original.GetTexture(textureProperty) : null;
            working.SetTexture(textureProperty, restored ? restored : currentInput);
            if (overrideProperty != "_ChestTex")
                foreach (string prop in new[] { "_Color", "_BaseColor" })
                    if (owner.HasProperty(prop))
                        working.SetColor(prop, matching && original.HasColor(prop)
                            ? original.GetColor(prop) : owner.GetColor(prop));
            Renderer.SetPropertyBlock(working, slot);
        }

        public void Dispose()
        {
            // RemoveOutput runs first, while output still exists, so it can recognise its own
            // texture in the block.
            RemoveOutput();
            basePixels = null;
            pixelBuffer = null;
            shadedBase = null;
            samples.Clear();
            samplingKey = null;
            maskOrder.Clear();
            cachedBase = null;
            Active.Remove(this);
            lastData = null;
            masks.Clear();
            if (output) UnityEngine.Object.Destroy(output);
            output = null;
        }

        /// <summary>Collects textured surfaces of the given objects, tries them by largest area first and
        /// returns the first usable one, or adds every usable one to <paramref name="collect"/>.</summary>
        internal static CapeSurface Find(List<GameObject> objects, VisEquipment chest = null,
            MarkData probe = null, List<string> failures = null, bool front = false,
            List<CapeSurface> collect = null, GameObject capePrefab = null)
        {
            // Each renderer is examined once even if the given objects overlap or nest.
            if (objects == null) return null;
            List<Tuple<Renderer, int, float>> candidates = new List<Tuple<Renderer, int, float>>();
            HashSet<Renderer> seen = new HashSet<Renderer>();
            Dictionary<Renderer, Renderer> referenceFor =
                new Dictionary<Renderer, Renderer>();
            List<string> rejections = new List<string>();
            foreach (GameObject item in objects)
            {
                if (!item) continue;
                foreach (Renderer renderer in item.GetComponentsInChildren<Renderer>(true)) if (seen.Add(renderer))
                {
                    // Only skinned and plain mesh renderers are considered.
                    if (!(renderer is SkinnedMeshRenderer) && !(renderer is MeshRenderer)) continue;
                    Mesh transient = null;
                    bool releaseTransient = false;
                    try
                    { // An attached mesh is not always readable; Unity's sampleable skinned mesh carries UVs.
                        // A chest search reads its own renderer's mesh; a cape search resolves a
                        // separate reference renderer for its UVs and orientation.
                        Renderer reference = chest != null ? renderer
                            : CapeReference.Resolve(renderer, objects, capePrefab);
                        referenceFor[renderer] = reference;
                        SkinnedMeshRenderer referenceSkin = reference as SkinnedMeshRenderer;
                        Mesh m = CapeReference.MeshOf(reference);
                        if (!m) continue;
                        Material[] mats = renderer.sharedMaterials;
                        transient = m;
                        // An unreadable skinned reference mesh is baked into a readable transient,
                        // which is destroyed in the finally block; a shared mesh asset is never
                        // destroyed.
                        if (!m.isReadable && referenceSkin)
                        {
                            releaseTransient = true;
                            transient = NeutralMesh.Bake(referenceSkin);
                        }
                        if (!transient.isReadable) continue;
                        Vector3[] vertices = transient.vertices;
                        Vector2[] coordinates = transient.uv;
                        if (vertices.Length == 0 || coordinates.Length != vertices.Length) continue;
                        // Only submeshes that have a material, a textured albedo property and
                        // triangle topology are scored.
                        for (int s = 0; s < Mathf.Min(mats.Length, transient.subMeshCount); s++)
                        {
                            Material m2 = mats[s];
                            if (!m2) continue;
                            string prop = AlbedoProperty(m2);
                            if (prop == null || !m2.GetTexture(prop)
                                || transient.GetTopology(s) != MeshTopology.Triangles) continue;
                            int[] tris = transient.GetTriangles(s);
                            float area = 0;
                            for (int t = 0; t + 2 < tris.Length; t += 3)
                            {
                                int i0 = tris[t], i1 = tris[t + 1], i2 = tris[t + 2];
                                Vector2 du = coordinates[i1] - coordinates[i0];
                                Vector2 dv = coordinates[i2] - coordinates[i0];
                                // Twice the triangle's UV area; triangles with no UV area add
                                // nothing to the score.
                                float texture = du.x * dv.y - du.y * dv.x;
                                // Triangles without texture area do not count.
                                if (Mathf.Abs(texture) < 1e-8f) continue;
                                // The cross-product magnitude is twice the triangle's mesh-space
                                // area, so scores compare correctly across candidates.
                                area += Vector3.Cross(vertices[i1] - vertices[i0],
                                    vertices[i2] - vertices[i0]).magnitude;
                            }
                            if (area > 0 && !float.IsInfinity(area)) candidates.Add(Tuple.Create(renderer, s, area));
                        }
                        continue;
                    }
                    catch (Exception e)
                    {
                        rejections.Add(renderer.name + ": " + e.Message);
                        continue;
                    }
                    finally
                    {
                        if (releaseTransient) UnityEngine.Object.Destroy(transient);
                    }
                }
            }
            // Candidates are tried from the largest textured area down.
            candidates.Sort((a, b) => b.Item3.CompareTo(a.Item3));
            foreach (Tuple<Renderer, int, float> candidate in candidates)
            {
                CapeSurface surface = null;
                try
                {
                    surface = new CapeSurface(candidate.Item1, candidate.Item2, chest,
                        front: front, reference: referenceFor[candidate.Item1]);
                    // A probe uses the envelope only when searching a chest and collecting
                    // surfaces.
                    if (probe != null && !surface.Probe(probe, chest != null && collect != null))
                        throw new Exception("No usable material texture");
                    // Without a collect list, the first surface that constructs and probes
                    // successfully is returned.
                    if (collect == null) return surface;
                    collect.Add(surface);
                }
                catch (Exception e)
                {
                    // A surface that fails its probe is disposed, which also removes it from
                    // Active.
                    surface?.Dispose();
                    string rejected = candidate.Item1.name + "[" + candidate.Item2 + "]: " + e.Message;
                    failures?.Add(rejected);
                    rejections.Add(rejected);
                }
            }
            // A cape search that ends here with any rejection, including those from the scoring
            // pass, throws one combined message; otherwise the result is null, including every
            // collecting search.
            if (chest == null && rejections.Count > 0)
                throw new Exception("Cape reference mapping: " + string.Join("; ", rejections));
            return null;
        }
    }
}
