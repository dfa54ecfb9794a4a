// Stand-in for the dye add-on that src/DyeBridge.cs talks to: a plugin under the id the bridge looks up,
// with the types and methods it reflects on, doing a plain dye (tinting _Color of copied materials).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx;
using UnityEngine;

namespace DyeYourGear
{
    [BepInPlugin("valheim.dyeyourgear", "Dye add-on stand-in", "1.0.0")]
    public sealed class DyePlugin : BaseUnityPlugin { }

    public static class AttachmentDyeMaterials
    {
        public static readonly HashSet<Material> Dyed = new HashSet<Material>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Apply(Material material, Color dye)
        {
            material.SetColor("_Color", dye);
            Dyed.Add(material);
        }

        public static void Forget(Material material) { Dyed.Remove(material); }
    }

    public static class DyeVisuals
    {
        // colour: bit 24 set with RGB below; 0 means no dye.
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void Preview(GameObject root, int colour, string parts)
        {
            if ((colour & 0x1000000) == 0) return;
            var dye = new Color((colour >> 16 & 255) / 255f, (colour >> 8 & 255) / 255f, (colour & 255) / 255f);
            foreach (var renderer in root.GetComponentsInChildren<Renderer>(true))
            {
                var materials = renderer.sharedMaterials;
                for (var i = 0; i < materials.Length; i++)
                    if (materials[i])
                    {
                        materials[i] = new Material(materials[i]);
                        AttachmentDyeMaterials.Apply(materials[i], dye);
                    }
                renderer.sharedMaterials = materials;
            }
        }
    }
}
