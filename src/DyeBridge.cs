/*
 * Links to the Dye Your Gear plugin when the BepInEx chainloader lists it, finding its methods by
 * reflection. Install patches that plugin's material Apply with a prefix that skips dyeing this
 * mod's ink materials. It also adds a postfix to the dye preview that refreshes cape surfaces
 * under the previewed object. ApplyPreview calls the same preview method with the item's stored
 * colour and parts, and ReleasePreviewMaterial unregisters then destroys a material. warned is
 * shared, so only the first failure of either guarded path is logged.
 */
using System;
using System.Globalization;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace MarkYourGear;

internal static class DyeBridge
{
  private static MethodInfo apply;

  private static MethodInfo forget;

  /// <summary>
  /// Set by Install, or lazily by ApplyPreview, so the preview method lookup happens at most once.
  /// </summary>
  private static bool resolved;

  private static bool warned;

  internal static void Install(Harmony harmony)
  {
    resolved = true;
    if (!Chainloader.PluginInfos.TryGetValue("valheim.dyeyourgear", out var value)) return;
    forget = AccessTools.Method(value.Instance.GetType().Assembly.GetType("DyeYourGear.AttachmentDyeMaterials"), "Forget", [typeof(Material)]);
    var methodInfo = AccessTools.Method(value.Instance.GetType().Assembly.GetType("DyeYourGear.AttachmentDyeMaterials"), "Apply");
    // A Harmony prefix returning false skips the original, so AllowDye keeps ink materials undyed.
    if (methodInfo != null) harmony.Patch(methodInfo, new HarmonyMethod(typeof(DyeBridge), "AllowDye"));
    apply = DyePreviewCall.Resolve(value.Instance.GetType().Assembly.GetType("DyeYourGear.DyeVisuals"), typeof(GameObject));
    if (apply != null)
    {
      harmony.Patch(apply, null, new HarmonyMethod(typeof(DyeBridge), "AfterApply"));
      return;
    }

    Plugin.Warn("Dye preview integration unavailable for this Dye Your Gear version; applied dyes still refresh normally.");
  }

  private static bool AllowDye(Material __0)
  {
    return !ChestStampSurface.InkMaterials.Contains(__0);
  }

  private static void AfterApply(GameObject __0)
  {
    if (!__0) return;
    try
    {
      // Only capes whose renderer sits under the previewed root are refreshed.
      foreach (var capeSurface in CapeSurface.Active)
        if (capeSurface.Renderer && capeSurface.Renderer.transform.IsChildOf(__0.transform))
          capeSurface.RefreshDye();
    }
    catch (Exception ex)
    {
      if (!warned)
      {
        warned = true;
        Plugin.Warn("Dye preview emblem refresh: " + ex);
      }
    }
  }

  internal static void ReleasePreviewMaterial(Material material)
  {
    try
    {
      // forget stays null when the other plugin lacks that method; the finally block still
      // destroys the material.
      forget?.Invoke(null, [material]);
    }
    catch (Exception ex)
    {
      if (!warned)
      {
        warned = true;
        Plugin.Warn("Dye preview material cleanup: " + ex.Message);
      }
    }
    finally
    {
      UnityEngine.Object.Destroy(material);
    }
  }

  internal static void ApplyPreview(GameObject root, ItemDrop.ItemData item)
  {
    if (!resolved)
    {
      resolved = true;
      if (Chainloader.PluginInfos.TryGetValue("valheim.dyeyourgear", out var value)) apply = DyePreviewCall.Resolve(value.Instance.GetType().Assembly.GetType("DyeYourGear.DyeVisuals"), typeof(GameObject));
    }

    if (apply == null) return;
    var gpuColor = 0;
    // Only a six-digit hex value counts; ORing in 2^24 makes even "000000" nonzero, while a
    // missing or invalid colour leaves 0.
    if (item.m_customData.TryGetValue("DyeYourGear.Color", out var s) && s.Length == 6 && int.TryParse(s, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var num)) gpuColor = 16777216 | num;
    item.m_customData.TryGetValue("DyeYourGear.Parts", out var parts);
    DyePreviewCall.Invoke(apply, root, gpuColor, parts);
  }
}
