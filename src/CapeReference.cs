/*
 * Resolve first finds which attachment contains the live renderer, then the single prefab child
 * with the same cleaned name. It then walks the live transform path down from that attachment,
 * choosing at each level the mirror child with the same name and the same position among
 * same-named siblings. Next it picks the renderer component of the same type at the same ordinal.
 * Finally it compares mesh vertex and submesh counts through MeshOf. Each failure throws an
 * exception with a message instead of returning null.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MarkYourGear
{
    // Maps an equipped cape renderer back to the matching renderer on the
    // original item prefab. No renderer state is changed in this class.
    internal static class CapeReference
    {
        /// <summary>
        /// Skinned renderers give their shared mesh. Any other renderer falls back to a MeshFilter
        /// on the same object. A null renderer or a missing filter yields null.
        /// </summary>
        internal static Mesh MeshOf(Renderer renderer)
        {
            if (!renderer) return null;
            var skinned = renderer as SkinnedMeshRenderer;
            if (skinned) return skinned.sharedMesh;
            var filter = renderer.GetComponent<MeshFilter>();
            return filter ? filter.sharedMesh : null;
        }

        // Instantiated objects carry the engine's "(Clone)" suffix; strip it
        // before comparing with prefab names.
        internal static string SourceName(string name)
        {
            // The comparison is ordinal, and null or unsuffixed names come back unchanged. For
            // example, "Cape(Clone)" becomes "Cape".
            const string suffix = "(Clone)";
            return name != null && name.EndsWith(suffix, StringComparison.Ordinal)
                ? name.Substring(0, name.Length - suffix.Length)
                : name;
        }

        // The renderer path from the equipped attachment to the live renderer,
        // matched by name + same-name ordinal among siblings -- never by index.
        internal static Renderer Resolve(Renderer live, List<GameObject> attachments, GameObject prefab)
        {
            if (!prefab) throw new Exception("Original cape item prefab is unavailable.");
            Transform attachment = null;
            // The first attachment that is the renderer's own transform, or one of its ancestors,
            // wins.
            if (attachments != null) foreach (var item in attachments)
                if (item && (live.transform == item.transform || live.transform.IsChildOf(item.transform))) { attachment = item.transform; break; }
            if (!attachment) throw new Exception("Cape renderer is outside its attachment hierarchy.");

            Transform mirror = null;
            var name = SourceName(attachment.name);
            // Only direct children of the prefab root are scanned. Two children with the same name
            // are rejected rather than guessed between.
            for (int i = 0; i < prefab.transform.childCount; i++)
            {
                var child = prefab.transform.GetChild(i);
                if (child.name == name) { if (mirror) throw new Exception("Ambiguous original cape attachment: " + name); mirror = child; }
            }
            if (!mirror) throw new Exception("Original cape attachment not found: " + name);

            var path = new List<Transform>();
            // The path runs from the renderer up to, but not including, the attachment. The loop
            // below walks it in reverse, from the top down. When the renderer sits on the
            // attachment itself the path is empty and mirror stays the prefab child.
            for (var cursor = live.transform; cursor != attachment; cursor = cursor.parent) path.Add(cursor);
            for (int n = path.Count - 1; n >= 0; n--)
            {
                var livePart = path[n];
                var childName = livePart.name;
                // Counts earlier siblings that share this name. Under children Bone, Bone, Bone,
                // the third has ordinal 2 and is matched to the third Bone under mirror.
                int ordinal = 0;
                for (int i = 0; i < livePart.parent.childCount; i++)
                {
                    var sibling = livePart.parent.GetChild(i);
                    if (sibling == livePart) break;
                    if (sibling.name == childName) ordinal++;
                }
                Transform next = null;
                for (int i = 0; i < mirror.childCount; i++)
                {
                    var child = mirror.GetChild(i);
                    if (child.name != childName) continue;
                    // The post-decrement matches when the count reaches zero, so the ordinal-th
                    // same-named child is taken.
                    if (ordinal-- == 0) { next = child; break; }
                }
                if (!next) throw new Exception("Original cape renderer path not found: " + childName);
                mirror = next;
            }

            // The same ordinal idea applies to components: it counts earlier renderers of exactly
            // the same runtime type on the object.
            int before = 0;
            foreach (var component in live.GetComponents<Renderer>())
            {
                if (component == live) break;
                if (component.GetType() == live.GetType()) before++;
            }
            Renderer original = null;
            foreach (var component in mirror.GetComponents<Renderer>())
            {
                if (component.GetType() != live.GetType()) continue;
                if (before-- == 0) { original = component; break; }
            }
            var reference = MeshOf(live);
            var originalMesh = MeshOf(original);
            // A null original also fails here, because MeshOf(null) returns null.
            if (!reference || !originalMesh || reference.vertexCount != originalMesh.vertexCount || reference.subMeshCount != originalMesh.subMeshCount)
                throw new Exception("Original cape geometry does not match the equipped renderer: " + live.name);
            return original;
        }
    }
}
