/*
 * Finds and prepares the surfaces a chest stamp is printed on, and projects mesh geometry into a
 * normalised torso frame. FindAll collects cape surfaces first, then probes each body material
 * slot that exposes _ChestTex, and records every rejection reason for the error message.
 * TryNeutral computes a bind-pose transform from a renderer's mesh into the equipment root, plus
 * each body bone's bind position. Build uses those anchors to set up the hips–neck–shoulder frame
 * and project vertices into it. It keeps only triangles that face the requested side and overlap
 * the placement rectangle.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MarkYourGear
{
    internal static class ChestGeometry
    {
        internal static List<CapeSurface> FindAll(VisEquipment equipment, MarkData data, bool front = false)
        {
            var skips = new List<string>();
            var all = new List<CapeSurface>();
            try
            {
                // Cape surfaces are collected first. If the body or the prefab's original armor
                // texture is missing, those capes are returned alone, or an exception is thrown
                // listing the skip reasons.
                CapeSurface.Find(Gear.ChestAttachments(equipment), equipment, data, skips, front, all);
                var onBody = Gear.Body.GetValue(equipment) as SkinnedMeshRenderer;
                var itemHash = (int)Gear.ChestHash.GetValue(equipment);
                var prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(itemHash) : null;
                var drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
                var original = drop?.m_itemData?.m_shared?.m_armorMaterial;
                // Requires both the live body renderer and the item prefab's armor material to
                // carry a _ChestTex texture.
                if (!onBody || !original || !original.HasProperty("_ChestTex") || !original.GetTexture("_ChestTex"))
                {
                    if (all.Count > 0) return all;
                    throw new Exception("No printable chest texture. " + string.Join("; ", skips.ToArray()));
                }

                var materials = onBody.sharedMaterials;
                for (int m = 0; m < materials.Length; m++)
                {
                    if (!materials[m] || !materials[m].HasProperty("_ChestTex")) continue;
                    CapeSurface face = null;
                    try
                    {
                        // Each body slot with _ChestTex is probed with envelope set to true. A
                        // failed slot is disposed and logged into skips as name[index]: message.
                        face = new CapeSurface(onBody, m, equipment, "_ChestTex", front);
                        if (face.Probe(data, envelope: true)) all.Add(face);
                        else throw new Exception("No usable chest texture");
                    }
                    catch (Exception exception) { face?.Dispose(); skips.Add(onBody.name + "[" + m + "]: " + exception.Message); }
                }
                if (all.Count > 0) return all;
                throw new Exception("No visible chest stamp surface. " + string.Join("; ", skips.ToArray()));
            }
            catch { foreach (var face in all) face.Dispose(); throw; }
        }

        /// <summary>
        /// Returns false instead of throwing, leaving identity and nulls. toPlayer carries the
        /// renderer's mesh-local vertices into equipment-root space at bind pose, and anchors holds
        /// each body bone's bind position in that same space.
        /// </summary>
        internal static bool TryNeutral(Renderer renderer, VisEquipment equipment, out Matrix4x4 toPlayer, out Transform[] bones, out Vector3[] anchors)
        {
            toPlayer = Matrix4x4.identity; bones = null; anchors = null;
            var skinned = renderer as SkinnedMeshRenderer;
            var body = Gear.Body.GetValue(equipment) as SkinnedMeshRenderer;
            if (!body || !body.sharedMesh || (skinned && !skinned.sharedMesh)) return false;

            var sourcePoses = skinned ? skinned.sharedMesh.bindposes : new Matrix4x4[0];
            var sourceBones = skinned ? skinned.bones : new Transform[0];
            var targetPoses = body.sharedMesh.bindposes;
            bones = body.bones;
            // Each skinned mesh must have one bind pose per bone.
            if (targetPoses.Length != bones.Length || sourcePoses.Length != sourceBones.Length) return false;

            var names = new string[bones.Length];
            for (int i = 0; i < bones.Length; i++) names[i] = bones[i] ? bones[i].name : "";
            if (!ChestSkeleton.Resolve(names, out _, out _, out _, out _)) return false;

            var map = Matrix4x4.identity;
            // The body renderer itself keeps an identity map. Otherwise the first bone shared with
            // the body gives inverse(target bindpose) * source bindpose, which takes source mesh
            // space through that bone into body mesh space.
            bool found = skinned == body;
            for (int s = 0; s < sourceBones.Length && !found; s++)
                for (int t = 0; t < bones.Length; t++)
                    if (sourceBones[s] && sourceBones[s] == bones[t]) { map = targetPoses[t].inverse * sourcePoses[s]; found = true; break; }
            // For a rigid renderer, ancestors are walked until one is a body bone. The map then
            // combines the renderer's current placement under that bone with the bone's inverse
            // bind pose.
            if (!skinned)
                for (var t = renderer.transform; t && !found; t = t.parent)
                    for (int b = 0; b < bones.Length; b++)
                        if (t == bones[b]) { map = targetPoses[b].inverse * t.worldToLocalMatrix * renderer.transform.localToWorldMatrix; found = true; break; }
            if (!found) return false;

            // Root-local placement, composed with the renderer's bind path.
            var world2Root = equipment.transform.worldToLocalMatrix * body.transform.localToWorldMatrix;
            toPlayer = world2Root * map;
            anchors = new Vector3[bones.Length];
            // The inverse bind pose applied to the origin gives the bone's position in body mesh
            // space at bind time, which is then moved into root space.
            for (int b = 0; b < bones.Length; b++) anchors[b] = world2Root.MultiplyPoint3x4(targetPoses[b].inverse.MultiplyPoint3x4(Vector3.zero));
            return true;
        }

        /// <summary>
        /// triangles is replaced by the retained subset. Baked meshes are refused.
        /// </summary>
        internal static void Build(Renderer renderer, Mesh mesh, Vector3[] vertices, ref int[] triangles, VisEquipment equipment, bool baked, out Vector2[] projected, out float width, out float height, bool front = false)
        {
            if (!(Gear.Body.GetValue(equipment) is SkinnedMeshRenderer)) throw new Exception("Chest stamp needs a humanoid body model.");
            Transform[] bones = null; Vector3[] anchors = null;
            var map = Matrix4x4.identity;
            if (baked || !TryNeutral(renderer, equipment, out map, out bones, out anchors))
                throw new Exception("Chest mesh has no compatible neutral bind pose; refusing animation-dependent stamp placement.");
            var names = new string[bones.Length];
            for (int i = 0; i < bones.Length; i++) names[i] = bones[i] ? bones[i].name : "";
            int hips, neck, left, right;
            if (!ChestSkeleton.Resolve(names, out hips, out neck, out left, out right)) throw new Exception("Chest stamp could not identify the character torso bones.");

            // The frame is centred on the hips, with up pointing to the neck. For hips at (0,1,0)
            // and neck at (0,1.5,0), height is 0.5 and up is (0,1,0).
            var center = anchors[hips];
            var up = (anchors[neck] - center).normalized;
            height = (anchors[neck] - center).magnitude;
            if (height < 0.001f) throw new Exception("Chest stamp torso anchors overlap.");
            var shoulders = left >= 0 && right >= 0 ? anchors[right] - anchors[left] : Vector3.right;
            // Removes the up component from the shoulder vector. If what remains is near zero, the
            // normalised result fails the 0.5 check and up × forward is used instead.
            var across = (shoulders - up * Vector3.Dot(shoulders, up)).normalized;
            if (across.sqrMagnitude < 0.5f) across = Vector3.Cross(up, Vector3.forward).normalized;
            var outward = Vector3.Cross(across, up).normalized;
            // Keep the torso frame facing +Z so the facing test does not
            // silently invert on a mirrored shoulder vector.
            if (Vector3.Dot(outward, Vector3.forward) < 0)
            {
                across = -across;
                outward = -outward;
            }
            // Width is the shoulder span along across, or 0.85 × height when an arm bone is
            // missing, then clamped to 0.45–1.3 × height. With height 0.5 and span 0.8, width
            // becomes 0.65.
            width = left >= 0 && right >= 0 ? Mathf.Abs(Vector3.Dot(anchors[right] - anchors[left], across)) : height * 0.85f;
            width = Mathf.Clamp(width, height * 0.45f, height * 1.3f);
            projected = new Vector2[vertices.Length];
            var neutral = new Vector3[vertices.Length];
            for (int i = 0; i < vertices.Length; i++)
            {
                neutral[i] = map.MultiplyPoint3x4(vertices[i]);
                var rel = neutral[i] - center;
                // The front side mirrors the horizontal coordinate.
                var u = Vector3.Dot(rel, across) / width + 0.5f;
                // x is centred at 0.5 and y runs from 0 at the hips to 1 at the neck. A 0.1 offset
                // along across with width 0.5 gives x 0.7, or 0.3 on the front side.
                projected[i] = new Vector2(front ? 1f - u : u, Vector3.Dot(rel, up) / height);
            }

            var kept = new List<int>();
            float area = 0;
            var normals = mesh.normals;
            var localTtn = map.inverse.transpose;
            for (int t = 0; t + 2 < triangles.Length; t += 3)
            {
                int index0 = triangles[t], index1 = triangles[t + 1], index2 = triangles[t + 2];
                var normal = Vector3.Cross(neutral[index1] - neutral[index0], neutral[index2] - neutral[index0]);
                // Per-vertex mesh normals are used when present, summed over the three corners and
                // moved with the inverse transpose so they stay perpendicular under non-uniform
                // scale. Otherwise the winding-dependent cross product is used.
                if (normals.Length == vertices.Length) normal = localTtn.MultiplyVector(normals[index0] + normals[index1] + normals[index2]);
                if (!ChestRegion.Facing(Vector3.Dot(normal.normalized, outward), front)) continue;
                float triangleArea = ChestRegion.ClippedArea(projected[index0].x, projected[index0].y, projected[index1].x, projected[index1].y, projected[index2].x, projected[index2].y);
                // Triangles that lie outside the rectangle, or are degenerate after clipping, fall
                // below this threshold and are dropped.
                if (triangleArea < 0.000001f) continue;
                kept.Add(index0); kept.Add(index1); kept.Add(index2);
                // Area in the unit rectangle is scaled by width × height to give torso units.
                area += triangleArea * width * height;
            }
            // Require a minimum retained area relative to the torso rectangle.
            if (kept.Count < 3 || area < width * height * 0.001f)
                throw new Exception("No usable torso surface on this mesh (scale=" + renderer.transform.lossyScale + ", vertices=" + vertices.Length + ", retained=" + (kept.Count / 3) + ", clippedArea=" + area + ").");
            // Kept triangles stay in their original order.
            triangles = kept.ToArray();
        }
    }
}
