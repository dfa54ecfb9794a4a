/*
 * Produces a copy of a skinned mesh posed in its bind pose, whatever pose the wearer is currently
 * animated in. Bake rebuilds a temporary bone hierarchy from the inverted bind poses, skins the
 * mesh onto it with a hidden renderer, and returns the baked result, which the caller then owns.
 */
using System;
using UnityEngine;

namespace MarkYourGear {
  internal static class NeutralMesh {
    internal static Mesh Bake(SkinnedMeshRenderer source) {
      Mesh sharedMesh = source.sharedMesh;
      Matrix4x4[] bindPoses = sharedMesh.bindposes;
      if (bindPoses.Length == 0) {
        throw new Exception("No bind poses for stable gear projection: " + sharedMesh.name);
      }

      GameObject root = null;
      Mesh baked = null;
      try {
        root = new GameObject("MYG_NeutralBake") { hideFlags = HideFlags.HideAndDontSave };
        Transform[] bones = new Transform[bindPoses.Length];
        for (int i = 0; i < bindPoses.Length; i++) {
          // Inverting a bind pose gives that bone's placement relative to the mesh at bind time,
          // so bone i sits exactly where skinning expects it.
          Matrix4x4 locator = bindPoses[i].inverse;
          Transform bone = new GameObject("bone").transform;
          bone.SetParent(root.transform, false);
          bone.localPosition = locator.GetColumn(3);
          bone.localRotation = locator.rotation;
          bone.localScale = locator.lossyScale;
          bones[i] = bone;
        }

        SkinnedMeshRenderer projected = root.AddComponent<SkinnedMeshRenderer>();
        projected.enabled = false;
        projected.sharedMesh = sharedMesh;
        projected.bones = bones;
        projected.rootBone = root.transform;
        projected.quality = SkinQuality.Bone4;

        baked = new Mesh();
        projected.BakeMesh(baked);
        if (baked.vertexCount != sharedMesh.vertexCount) {
          throw new Exception("Neutral gear bake returned incomplete geometry: " + sharedMesh.name);
        }
        return baked;
      } catch {
        if (baked) UnityEngine.Object.Destroy(baked);
        throw;
      } finally {
        // Deactivating first hides the hierarchy at once, because Destroy only takes effect later
        // in the frame.
        if (root) { root.SetActive(false); UnityEngine.Object.Destroy(root); }
      }
    }
  }
}
