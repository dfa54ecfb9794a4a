/*
 * Builds an ink overlay for one armour material slot: the slot's mesh is copied with the same
 * vertices but UVs projected onto a square, and it is drawn with a copy of the slot's material
 * whose albedo is a generated RGBA texture. FindAll makes one surface per usable slot, first
 * across the part's attachments and then across the body. Slots that fail are dropped, and their
 * messages are kept for the final error. Apply fills the texture from the mark data and shows the
 * overlay only when some texel got ink, and Dispose destroys every object a surface created. The
 * static InkMaterials set is shared by all surfaces, so overlays already built are never taken as
 * sources again.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MarkYourGear
{
    /// <summary>One chest, sleeve or thigh source slot printed as an ink overlay drawn over the armour.</summary>
    internal sealed class ChestStampSurface : IDisposable
    {
        /// <summary>Every live ink material; the dye add-on must leave these undyed.</summary>
        internal static readonly HashSet<Material> InkMaterials = new HashSet<Material>();

        private readonly Renderer source;
        private readonly Mesh sourceMesh;
        private readonly Placement part;
        /// <summary>
        /// Per-vertex coordinates in the projected square from the geometry builder: they become
        /// the overlay mesh's UVs and, paired with the armour UVs, feed the coverage map.
        /// </summary>
        private readonly Vector2[] projected;
        private readonly float width, height;
        /// <summary>
        /// Coverage bytes sampled at each texel centre; each value scales the ink alpha by
        /// value/255, so 0 leaves the texel bare.
        /// </summary>
        private readonly byte[] coverage;
        private GameObject overlay;
        private Renderer overlayRenderer;
        private Mesh mesh;
        private Texture2D ink;
        private Material material;
        /// <summary>
        /// Encoded mark last drawn; Apply redraws only when the encoding changes and otherwise
        /// reuses the painted result it kept.
        /// </summary>
        private string applied;
        private bool painted;

        internal bool Visible
        {
            get { return overlayRenderer && overlayRenderer.enabled; }
            set { if (overlayRenderer) overlayRenderer.enabled = value; }
        }

        internal bool Valid
        {
            // Turns false once the source or overlay is destroyed, or once the source reports a
            // different mesh than the one this overlay was built from, so the caller knows to
            // rebuild.
            get { return source && overlay && overlayRenderer && CapeReference.MeshOf(source) == sourceMesh; }
        }

        private static string AlbedoProperty(Material m)
        {
            // A material with neither texture gives null: FindAll skips that slot, and the
            // constructor falls back to _MainTex.
            if (m.HasProperty("_MainTex") && m.GetTexture("_MainTex")) return "_MainTex";
            if (m.HasProperty("_BaseMap") && m.GetTexture("_BaseMap")) return "_BaseMap";
            return null;
        }

        private ChestStampSurface(Renderer renderer, int slot, Texture armor, VisEquipment equipment, bool front, Placement part)
        {
            source = renderer;
            this.part = part;
            sourceMesh = CapeReference.MeshOf(renderer);
            SkinnedMeshRenderer skinned = renderer as SkinnedMeshRenderer;
            Mesh m = sourceMesh, transient = null;
            // This exception, like every other one thrown here, is caught by Add and recorded as a
            // skip.
            if (m == null) throw new Exception("Gear has no mesh");
            try
            {
                // An unreadable skinned mesh is baked into a temporary readable copy; the finally
                // block destroys that copy whether or not construction succeeds.
                if (skinned && !m.isReadable) { transient = NeutralMesh.Bake(skinned); m = transient; }
                Vector3[] vertices = m.vertices;
                Vector2[] uv = m.uv;
                // The slot is clamped to the last submesh, so a renderer with 3 materials but 2
                // submeshes reads submesh 1 for slot 2.
                int[] triangles = m.GetTriangles(Mathf.Min(slot, m.subMeshCount - 1));
                // The UVs must pair one-to-one with the vertices, because coverage matches each
                // vertex's armour UV with its projected position.
                if (vertices.Length == 0 || triangles.Length < 3 || uv.Length != vertices.Length)
                    throw new Exception("Gear mesh lacks usable UVs");
                // Triangles are passed by ref, and the overlay uses whatever list the builder
                // hands back.
                if (Placements.Limb(part))
                    LimbGeometry.Build(renderer, m, vertices, ref triangles, equipment, part, out projected, out width, out height);
                else
                    ChestGeometry.Build(renderer, m, vertices, ref triangles, equipment, false, out projected, out width, out height, front);
                coverage = ArmorCoverage.Build(armor, uv, projected, triangles);

                // Vertices and normals are kept, but uv is the projection, so the ink texture lies
                // in square space and not in the armour's own UV layout.
                mesh = new Mesh { name = "MYG_Ink_" + sourceMesh.name, vertices = vertices, normals = m.normals, uv = projected };
                mesh.SetTriangles(triangles, 0);
                ink = new Texture2D(ArmorCoverage.Size, ArmorCoverage.Size, TextureFormat.RGBA32, false)
                    { name = "MYG_Ink", wrapMode = TextureWrapMode.Clamp };
                Material original = renderer.sharedMaterials[slot];
                material = new Material(original) { name = "MYG_Ink_" + original.name };
                // The material copy keeps the original shader and settings; only the albedo is
                // swapped for the ink texture.
                material.SetTexture(AlbedoProperty(original) ?? "_MainTex", ink);
                overlay = new GameObject("MYG_Ink");
                // Parenting with worldPositionStays false and copying the layer make the overlay
                // follow the armour and be drawn by the same cameras.
                overlay.transform.SetParent(renderer.transform, false);
                overlay.layer = renderer.gameObject.layer;
                if (skinned)
                {
                    // The source's bone weights, bindposes and bones are reused so the overlay
                    // deforms with the armour it covers.
                    mesh.boneWeights = sourceMesh.boneWeights;
                    mesh.bindposes = sourceMesh.bindposes;
                    SkinnedMeshRenderer skin = overlay.AddComponent<SkinnedMeshRenderer>();
                    skin.bones = skinned.bones;
                    skin.rootBone = skinned.rootBone;
                    skin.sharedMesh = mesh;
                    overlayRenderer = skin;
                }
                else
                {
                    overlay.AddComponent<MeshFilter>().sharedMesh = mesh;
                    overlayRenderer = overlay.AddComponent<MeshRenderer>();
                }
                overlayRenderer.sharedMaterials = new[] { material };
                // The overlay stays hidden until Apply inks something.
                overlayRenderer.enabled = false;
                InkMaterials.Add(material);
            }
            catch { Dispose(); throw; }
            finally { if (transient) UnityEngine.Object.Destroy(transient); }
        }

        /// <summary>
        /// Collects the part's attachment slots with an albedo texture, then the body slots when the
        /// worn item carries a chest or legs texture. Failing sources are skipped; none left throws.
        /// </summary>
        internal static List<ChestStampSurface> FindAll(VisEquipment equipment, bool front, Placement part = Placement.Back)
        {
            List<string> skips = new List<string>();
            List<ChestStampSurface> all = new List<ChestStampSurface>();
            // If anything throws, the surfaces built so far are disposed before rethrowing, so
            // none is left behind.
            try
            {
                // A renderer reached through more than one attachment is handled once.
                HashSet<Renderer> seen = new HashSet<Renderer>();
                List<GameObject> attachments = Gear.PartAttachments(equipment, part);
                if (attachments != null) foreach (GameObject item in attachments)
                {
                    if (!item) continue;
                    foreach (Renderer renderer in item.GetComponentsInChildren<Renderer>(true))
                    {
                        // Non-mesh renderers are skipped, as are the overlays themselves, which
                        // sit under the attachments and are found through their first material
                        // being in InkMaterials.
                        if (!(renderer is SkinnedMeshRenderer) && !(renderer is MeshRenderer) || !seen.Add(renderer)
                            || InkMaterials.Contains(renderer.sharedMaterial)) continue;
                        Material[] materials = renderer.sharedMaterials;
                        for (int slot = 0; slot < materials.Length; slot++)
                        {
                            string albedo = materials[slot] ? AlbedoProperty(materials[slot]) : null;
                            if (albedo != null) Add(all, skips, renderer, slot, materials[slot].GetTexture(albedo), equipment, front, part);
                        }
                    }
                }
                SkinnedMeshRenderer body = Gear.Body.GetValue(equipment) as SkinnedMeshRenderer;
                GameObject prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(Gear.PartHash(equipment, part)) : null;
                ItemDrop drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
                Material armor = drop ? drop.m_itemData?.m_shared?.m_armorMaterial : null;
                string property = Placements.Leg(part) ? "_LegsTex" : "_ChestTex";
                // Body slots are used only when the worn item's armour material has a chest or
                // legs texture; every body slot with that property then gets a surface, with the
                // armour texture as its coverage source.
                if (body && armor && armor.HasProperty(property) && armor.GetTexture(property))
                {
                    Material[] materials = body.sharedMaterials;
                    for (int slot = 0; slot < materials.Length; slot++)
                        if (materials[slot] && materials[slot].HasProperty(property))
                            Add(all, skips, body, slot, armor.GetTexture(property), equipment, front, part);
                }
                if (all.Count > 0) return all;
                // The message lists each skip, as in "Body[0]: Gear mesh lacks usable UVs".
                throw new Exception("No visible chest stamp surface. " + string.Join("; ", skips.ToArray()));
            }
            catch { foreach (ChestStampSurface face in all) face.Dispose(); throw; }
        }

        private static void Add(List<ChestStampSurface> all, List<string> skips, Renderer renderer, int slot, Texture armor,
            VisEquipment equipment, bool front, Placement part)
        {
            // Any constructor failure is swallowed here and kept as "renderer[slot]: message".
            try { all.Add(new ChestStampSurface(renderer, slot, armor, equipment, front, part)); }
            catch (Exception exception) { skips.Add(renderer.name + "[" + slot + "]: " + exception.Message); }
        }

        /// <summary>
        /// Inks each texel of the projected square where the stamp lies on covered armour. Shows the
        /// overlay and returns true when any texel is inked; else hides it and returns false.
        /// </summary>
        internal bool Apply(MarkData data)
        {
            string id = data.Encode();
            if (id != applied)
            {
                Assets.PatternAsset pattern = Assets.Pattern(data.Pattern);
                ColorUtility.TryParseHtmlString("#" + data.ColorHex, out Color colour);
                // A fresh array is all zero, so every texel left untouched stays fully
                // transparent.
                Color32[] pixels = new Color32[ArmorCoverage.Size * ArmorCoverage.Size];
                painted = false;
                for (int y = 0; y < ArmorCoverage.Size; y++)
                for (int x = 0; x < ArmorCoverage.Size; x++)
                {
                    // Texel centres are used: were Size 4, x = 1 would sample at px = 0.375.
                    float px = (x + .5f) / ArmorCoverage.Size, py = (y + .5f) / ArmorCoverage.Size;
                    // Chest and back marks are confined to ChestRegion, while limb marks may use
                    // the whole square.
                    if (!Placements.Limb(part) && !ChestRegion.Contains(px, py)) continue;
                    if (!ProjectionMath.EmblemUV(px, py, width, height, data, out float u, out float v)) continue;
                    // Alpha is the product of pattern alpha, coverage and InkAlpha: for example
                    // 255, 128 and 0.5 give 1 × 0.502 × 0.5 ≈ 0.25.
                    colour.a = StampSampling.Bilinear(pattern.Alpha, pattern.Width, pattern.Height, u, v) / 255f
                        * ArmorCoverage.Sample(coverage, px, py) / 255f * data.InkAlpha;
                    if (colour.a <= 0) continue;
                    // Rows are stored in y order, which matches the row-major layout SetPixels32
                    // expects.
                    pixels[y * ArmorCoverage.Size + x] = colour;
                    painted = true;
                }
                ink.SetPixels32(pixels);
                ink.Apply();
                applied = id;
            }
            // Visibility is set on every call, even on a cached mark, so a hidden overlay is shown
            // again.
            Visible = painted;
            return painted;
        }

        public void Dispose()
        {
            if (overlay) UnityEngine.Object.Destroy(overlay);
            if (mesh) UnityEngine.Object.Destroy(mesh);
            if (ink) UnityEngine.Object.Destroy(ink);
            if (material) UnityEngine.Object.Destroy(material);
            InkMaterials.Remove(material);
            // Nulling the fields makes a second Dispose a no-op and makes Visible read false.
            overlay = null; overlayRenderer = null; mesh = null; ink = null; material = null;
        }
    }
}
