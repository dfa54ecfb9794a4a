/*
 * Adds a stamp item that opens the marking window instead of being used or equipped, and renders a
 * preview of the local player wearing the selected gear with a draft mark. Harmony patches block
 * player input, hotbar and menu updates while Plugin.Blocks is set, and close the window when the
 * local player takes damage. CapePreview builds its camera, render texture and light on an unused
 * layer, rebuilds them when the selection changes, and restores every object it touches after each
 * render. Stamp clones the hammer into the stamp, registers it, and swaps in the hammer prefab
 * around saving and dropping.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace MarkYourGear;

[HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UseItem))]
internal static class UseStamp
{
  /// <summary>
  /// Runs before the original use logic; returning false skips it, so for the local player a stamp
  /// opens the marking window instead of being used. Other characters and other items fall through
  /// to the original by returning true.
  /// </summary>
  private static bool Prefix(Humanoid __instance, ItemDrop.ItemData __1)
  {
    if (!ReferenceEquals(__instance, Player.m_localPlayer) || !Stamp.IsStamp(__1)) return true;
    Plugin.Instance.Open(__1);
    return false;
  }
}

[HarmonyPatch(typeof(Humanoid), nameof(Humanoid.ToggleEquipped))]
internal static class EquipStamp
{
  /// <summary>
  /// For the local player's stamp the original toggle is skipped and __result is forced to false,
  /// so callers see the toggle as not performed and the stamp is never equipped.
  /// </summary>
  private static bool Prefix(Humanoid __instance, ItemDrop.ItemData __0, ref bool __result)
  {
    if (!ReferenceEquals(__instance, Player.m_localPlayer) || !Stamp.IsStamp(__0)) return true;
    Plugin.Instance.Open(__0);
    __result = false;
    return false;
  }
}

[HarmonyPatch(typeof(Player), nameof(Player.TakeInput))]
internal static class PlayerInput
{
  /// <summary>
  /// While Plugin.Blocks is set, the player reports that it takes no input, whatever the original
  /// computed.
  /// </summary>
  private static void Postfix(ref bool __result)
  {
    if (Plugin.Blocks) __result = false;
  }
}

[HarmonyPatch(typeof(PlayerController), nameof(PlayerController.TakeInput))]
internal static class PadInput
{
  /// <summary>
  /// Same rule for the controller's input check, so movement and look input stop while the window
  /// blocks.
  /// </summary>
  private static void Postfix(ref bool __result)
  {
    if (Plugin.Blocks) __result = false;
  }
}

/// <summary>
/// Returning false skips the hotbar update, so hotbar keys do nothing while blocked.
/// </summary>
[HarmonyPatch(typeof(HotkeyBar), nameof(HotkeyBar.Update))]
internal static class HotbarInput { private static bool Prefix() => !Plugin.Blocks; }

/// <summary>
/// Skipping the menu update while blocked keeps the menu from reacting under the marking window.
/// </summary>
[HarmonyPatch(typeof(Menu), nameof(Menu.Update))]
internal static class MenuInput { private static bool Prefix() => !Plugin.Blocks; }

[HarmonyPatch(typeof(GameCamera), nameof(GameCamera.UpdateMouseCapture))]
internal static class CursorInput
{
  /// <summary>
  /// Runs after the camera has set mouse capture each update, letting the open window reassert its
  /// cursor; Plugin.Instance is checked first because it may be null or destroyed.
  /// </summary>
  private static void Postfix()
  {
    if (Plugin.Instance) Plugin.Instance.KeepCursor();
  }
}

[HarmonyPatch(typeof(Character), nameof(Character.Damage))]
internal static class DamageClose
{
  /// <summary>
  /// Prefix only, so the damage still applies; a hit on the local player closes the window.
  /// </summary>
  private static void Prefix(Character __instance)
  {
    if (ReferenceEquals(__instance, Player.m_localPlayer) && Plugin.Instance) Plugin.Instance.Close();
  }
}

/// <summary>
/// Renders the player into a render texture drawn inside an IMGUI rectangle. Resources are built
/// lazily by Ensure from Draw and torn down by Dispose whenever the inputs change or rendering
/// fails.
/// </summary>
internal sealed class CapePreview : IDisposable
{
  private Camera camera;
  private RenderTexture target;
  private Light light;
  private GameObject holder;
  /// <summary>
  /// Frame of the last render attempt; -1 means none, so the first Repaint always renders.
  /// </summary>
  private int lastRenderedFrame = -1;
  /// <summary>
  /// Original layer of each object moved onto the preview layer during one render, put back in
  /// Render's finally block.
  /// </summary>
  private readonly Dictionary<GameObject, int> layers = new Dictionary<GameObject, int>();
  /// <summary>
  /// Renderers disabled for the current render; only ones that were enabled are added, so restoring
  /// re-enables exactly those.
  /// </summary>
  private readonly List<Renderer> hidden = new List<Renderer>();
  /// <summary>
  /// Player renderer list, refreshed at most every half second through nextCharacters, so the
  /// hierarchy is not walked on every render.
  /// </summary>
  private readonly List<Renderer> characters = new List<Renderer>();
  /// <summary>
  /// For chest previews, renderers of the player's equipped attachments, hidden during each render.
  /// </summary>
  private readonly List<Renderer> coveredCape = new List<Renderer>();
  private readonly List<Renderer> attachmentRenderers = new List<Renderer>();
  /// <summary>
  /// Materials created by DyeBridge.ApplyPreview on spawned copies, found by diffing
  /// sharedMaterials before and after; Dispose releases them.
  /// </summary>
  private readonly HashSet<Material> previewMaterials = new HashSet<Material>();
  /// <summary>
  /// Holds the cape surface's state between Capture and Restore around a render.
  /// </summary>
  private readonly MaterialPropertyBlock savedBlock = new MaterialPropertyBlock();
  private List<GameObject> attachments;
  /// <summary>
  /// borrowed is true when the selected item is the one currently equipped, so its live attachments
  /// are rendered instead of spawned copies.
  /// </summary>
  private bool borrowed, chest;
  private ItemDrop.ItemData item;
  private Player player;
  private CapeSurface surface;
  private ChestMarks chestMarks;
  private bool frontSide;
  /// <summary>
  /// Mark already stored on the opposite side of the item, shown with the draft in chest previews.
  /// </summary>
  private MarkData otherSide;
  private LimbMarks limbMarks, pairedMarks;
  private Placement placement;
  private bool limb, paired;
  private int previewLayer;
  private float nextCharacters;
  /// <summary>
  /// Attachment signature at build time; a change makes Ensure rebuild.
  /// </summary>
  private int attachmentSignature;
  private string lastError = "";
  internal bool Ready { get; private set; }
  internal string Error { get; private set; } = "";
  /// <summary>
  /// Earliest unscaled time for the next render attempt; set two seconds ahead after a failure.
  /// </summary>
  private float next;
  private float yaw;
  private float lastX;
  private bool dragging;
  /// <summary>
  /// Wraps yaw into [0, 360): from 350 a delta of 20 gives 10.
  /// </summary>
  internal void Rotate(float delta) { yaw = Mathf.Repeat(yaw + delta, 360f); }
  /// <summary>
  /// Ready stays false until the next Render sets it again.
  /// </summary>
  internal void Invalidate() { Ready = false; }
  /// <summary>
  /// Yaw 0 places the camera along the player's backward direction, showing the back; 180 faces the
  /// front.
  /// </summary>
  internal void ResetView(bool front = false) { yaw = front ? 180f : 0f; }

  /// <summary>
  /// Builds the preview rig or keeps the current one. Chest and leg armor must be equipped in the
  /// chosen slot; other gear uses the equipped attachments when the selected item is the equipped
  /// one, otherwise a spawned copy.
  /// </summary>
  private void Ensure(Player p, ItemDrop.ItemData selected, MarkData draft, bool front, Placement part, bool both)
  {
    var visual = p.GetComponent<VisEquipment>();
    var wardrobe = Gear.IsChest(selected) || Gear.IsLegs(selected);
    var borrow = wardrobe ? Gear.EquippedPart(p, part) : Gear.Equipped(p, false);
    var borrowed = ReferenceEquals(borrow, selected);
    if (wardrobe && !borrowed) throw new Exception("Equip this armor first to preview and apply marks.");
    var attachments = borrowed
      ? wardrobe ? Gear.PartAttachments(visual, part) : Gear.Attachments(visual) : null;
    // Keeps the rig when the marks object for the current kind is still valid and player, item,
    // side, placement, pairing, borrowed state and attachment set are unchanged; any difference
    // rebuilds from scratch.
    if (camera && (wardrobe
        ? Placements.Limb(part) ? limbMarks != null && limbMarks.Valid && (!both || pairedMarks != null && pairedMarks.Valid) : chestMarks != null && chestMarks.Valid
        : surface != null && surface.Valid)
      && paired == both
      && placement == part && frontSide == front && ReferenceEquals(item, selected)
      && ReferenceEquals(player, p) && this.borrowed == borrowed
      && (!borrowed || (ReferenceEquals(this.attachments, attachments) && attachmentSignature == Gear.AttachmentSignature(attachments)))) return;
    // Clears every previous resource first, destroying spawned copies as well.
    Dispose();
    player = p;
    item = selected;
    this.borrowed = borrowed;
    chest = wardrobe;
    frontSide = front;
    placement = part;
    paired = both;
    limb = Placements.Limb(part);
    MarkData.TryParse(Gear.Read(selected, !front), out otherSide);
    // Chosen per rebuild; the camera and light cull everything but this layer.
    previewLayer = ChooseLayer();
    holder = new GameObject("MarkYourGear_Preview");
    UnityEngine.Object.DontDestroyOnLoad(holder);
    holder.hideFlags = HideFlags.HideAndDontSave;
    camera = holder.AddComponent<Camera>();
    // Disabled so it draws only when Render calls camera.Render.
    camera.enabled = false;
    camera.clearFlags = CameraClearFlags.SolidColor;
    camera.backgroundColor = new Color(0.16f, 0.20f, 0.24f);
    camera.orthographic = true;
    // Matches the 512 by 594 target, 512 / 594 ≈ 0.862, so the image is not stretched.
    camera.aspect = .86195284f;
    camera.cullingMask = 1 << previewLayer;
    camera.allowHDR = false;
    camera.allowMSAA = false;
    camera.useOcclusionCulling = false;
    camera.nearClipPlane = .05f;
    target = new RenderTexture(512, 594, 24, RenderTextureFormat.ARGB32);
    target.Create();
    camera.targetTexture = target;
    var lightObject = new GameObject("PreviewLight");
    lightObject.transform.SetParent(holder.transform, false);
    light = lightObject.AddComponent<Light>();
    light.type = LightType.Point;
    light.range = 12f;
    light.intensity = 1.2f;
    light.shadows = LightShadows.None;
    light.cullingMask = 1 << previewLayer;
    // Enabled only for the duration of a render.
    light.enabled = false;
    // Without a borrowed item, the private AttachArmor is invoked by reflection with the prefab
    // name's stable hash, the item variant and 0 to spawn a fresh copy of the item's visual.
    this.attachments = borrowed ? attachments
      : AccessTools.Method(typeof(VisEquipment), "AttachArmor")
        .Invoke(visual, new object[] { selected.m_dropPrefab.name.GetStableHashCode(), selected.m_variant, 0 }) as List<GameObject>;
    attachmentSignature = Gear.AttachmentSignature(this.attachments);
    // Chest previews accept an empty list; other gear needs at least one attachment for the
    // surface search.
    if (!chest && (this.attachments == null || this.attachments.Count == 0)) throw new Exception("The cape visual could not be loaded.");
    // For each spawned copy the materials present before dyeing are recorded; any new material
    // found afterwards, even if ApplyPreview throws, is tracked for release.
    if (!borrowed) foreach (var attachment in this.attachments)
      if (attachment) {
        var owned = new HashSet<Material>();
        var ownedRenderers = attachment.GetComponentsInChildren<Renderer>(true);
        foreach (var item in ownedRenderers)
          foreach (var material in item.sharedMaterials) if (material) owned.Add(material);
        try { DyeBridge.ApplyPreview(attachment, selected); }
        finally {
          foreach (var item in ownedRenderers) if (item)
            foreach (var material in item.sharedMaterials) if (material && !owned.Contains(material)) previewMaterials.Add(material);
        }
      }
    if (limb) {
      limbMarks = new LimbMarks(visual, part, true);
      // With both set, a second marks object targets the right limb of the same kind, leg or arm,
      // so the draft shows on both.
      if (both) pairedMarks = new LimbMarks(visual, Placements.Leg(part) ? Placement.RightLeg : Placement.RightArm, true);
    }
    else if (chest) {
      ChestData(draft, true, out var back, out var front2);
      chestMarks = ChestMarks.Create(visual, back, front2, true);
    } else {
      surface = CapeSurface.Find(this.attachments, null, draft, null, false, null, selected.m_dropPrefab);
      if (surface == null) throw new Exception("No printable gear surface was found.");
      CapeSurface.Active.Remove(surface);
    }

    // The real borrowed pieces are never hidden.
    if (!borrowed) foreach (var attachment in this.attachments) if (attachment) attachment.SetActive(false);
  }

  /// <summary>
  /// Called for every IMGUI event: handles drag rotation for this event and renders on Repaint. A
  /// failure disposes the rig, sets Error and delays the next attempt by two seconds.
  /// </summary>
  internal void Draw(Rect rect, Player p, ItemDrop.ItemData selected, MarkData draft, bool showMark, bool front = false,
    Placement part = Placement.Back, bool both = false)
  {
    var e = Event.current;
    // A left press inside the rect starts a drag; later drag and release events are taken even
    // outside the rect while dragging.
    if (e.type == EventType.MouseDown && e.button == 0 && rect.Contains(e.mousePosition))
    {
      dragging = true;
      lastX = e.mousePosition.x;
      e.Use();
    }
    else if (e.type == EventType.MouseDrag && dragging)
    {
      // 0.65 degrees per pixel: a 100 pixel drag turns the view 65 degrees.
      Rotate((e.mousePosition.x - lastX) * .65f);
      lastX = e.mousePosition.x;
      e.Use();
    }
    else if (e.type == EventType.MouseUp && dragging)
    {
      dragging = false;
      e.Use();
    }
    // Rasterize at most once per frame.
    if (e.type == EventType.Repaint && Time.frameCount != lastRenderedFrame && Time.unscaledTime >= next)
    {
      try
      {
        Ensure(p, selected, draft, front, part, both);
        // Set before Render so a throwing render still counts for this frame.
        lastRenderedFrame = Time.frameCount;
        Render(p, draft, showMark);
        Error = Ready ? "" : "No printable area at this size and position. Try a smaller mark or another placement.";
      }
      catch (Exception ex) { Dispose(); lastRenderedFrame = Time.frameCount; Ready = false; Error = ex.Message; if (lastError != Error) { lastError = Error; Plugin.Warn("Gear preview: " + ex); } next = Time.unscaledTime + 2f; }
    }
    // Draws whatever the target holds; after Dispose the target is null and nothing is drawn.
    if (target) GUI.DrawTexture(rect, target, ScaleMode.ScaleToFit, false);
  }

  /// <summary>
  /// Maps the draft and the stored other side onto back and front. Editing the front: back gets
  /// otherSide, front gets the draft, or null when showMark is false; editing the back swaps them.
  /// </summary>
  private void ChestData(MarkData draft, bool showMark, out MarkData backData, out MarkData frontData)
  {
    var other = otherSide;
    backData = frontSide ? other : showMark ? draft : null;
    frontData = frontSide ? showMark ? draft : null : other;
  }
  /// <summary>
  /// Captures mark state, applies the preview, renders one frame and restores everything in
  /// finally, so the scene is left as found even if a step throws.
  /// </summary>
  private void Render(Player p, MarkData draft, bool showMark)
  {
    layers.Clear();
    hidden.Clear();
    if (limb) { limbMarks.Capture(); pairedMarks?.Capture(); }
    else if (chest) chestMarks.Capture();
    else surface.Capture(savedBlock);
    var fog = RenderSettings.fog;
    var shadows = QualitySettings.shadows;
    if (Time.unscaledTime >= nextCharacters)
    {
      p.GetComponentsInChildren(true, characters);
      coveredCape.Clear();
      if (chest)
      {
        var equipment = Gear.Attachments(p.GetComponent<VisEquipment>());
        if (equipment != null) foreach (var attachment in equipment) if (attachment)
          {
            attachment.GetComponentsInChildren(true, attachmentRenderers);
            coveredCape.AddRange(attachmentRenderers);
          }
      }
      nextCharacters = Time.unscaledTime + .5f;
    }
    try
    {
      // Only enabled renderers are disabled and recorded, so restoring leaves already-off ones
      // off.
      if (chest) foreach (var renderer in coveredCape)
          if (renderer && renderer.enabled) { hidden.Add(renderer); renderer.enabled = false; }
      // Spawned copies are shown only for this render, and the player's equipped attachments are
      // hidden meanwhile.
      if (!borrowed)
      {
        foreach (var attachment in attachments) if (attachment) attachment.SetActive(true);
        var equipment = Gear.Attachments(p.GetComponent<VisEquipment>());
        if (equipment != null) foreach (var attachment in equipment) if (attachment)
              foreach (var renderer in attachment.GetComponentsInChildren<Renderer>(true))
                if (renderer.enabled) { hidden.Add(renderer); renderer.enabled = false; }
      }
      if (limb)
      {
        Ready = limbMarks.Apply(showMark ? draft : null);
        // Both limbs must succeed for Ready; pairedMarks.Apply sits left of && so it runs even
        // when the first limb failed.
        if (pairedMarks != null) Ready = pairedMarks.Apply(showMark ? draft : null) && Ready;
      }
      else if (chest)
      {
        ChestData(draft, showMark, out var backData, out var frontData);
        Ready = chestMarks.Apply(backData, frontData);
      }
      else if (showMark) Ready = surface.Apply(draft);
      else { surface.ClearPreviewMark(); Ready = true; }
      var bounds = new Bounds();
      var any = false;
      foreach (var renderer in characters)
      {
        // Disabled, forced-off or inactive renderers are skipped, so hidden pieces neither appear
        // nor widen the framing bounds.
        if (!renderer || !renderer.enabled || renderer.forceRenderingOff || !renderer.gameObject.activeInHierarchy) continue;
        if (renderer is MeshRenderer || renderer is SkinnedMeshRenderer)
        {
          // Only the first original layer per object is kept when it has several renderers.
          if (!layers.ContainsKey(renderer.gameObject)) layers.Add(renderer.gameObject, renderer.gameObject.layer);
          renderer.gameObject.layer = previewLayer;
        }
        else continue;
        if (!any) { bounds = renderer.bounds; any = true; }
        else bounds.Encapsulate(renderer.bounds);
      }
      if (!any) throw new Exception("No character renderers available.");
      var center = bounds.center;
      var axis = Quaternion.Euler(0, yaw, 0) * -p.transform.forward;
      // Half-height is 58% of the bounds height with a floor of 0.7: a bounds height of 1.8 gives
      // 1.044.
      camera.orthographicSize = Mathf.Max(.7f, bounds.size.y * .58f);
      // Distance is the bounds' half-diagonal plus 4; a far plane of 2 × distance + 4 reaches past
      // the far side of the bounds.
      var distance = bounds.extents.magnitude + 4f;
      camera.farClipPlane = distance * 2f + 4f;
      camera.transform.position = center + axis * distance;
      camera.transform.LookAt(center);
      // Two units toward the camera and 1.5 up from the center.
      light.transform.position = center + axis * 2f + Vector3.up * 1.5f;
      light.enabled = true;

      // Prevent overlapping fog from changing the miniature's apparent color.
      RenderSettings.fog = false;
      // Both globals were saved above and are put back in finally.
      QualitySettings.shadows = ShadowQuality.Disable;
      camera.Render();
    }
    finally
    {
      RenderSettings.fog = fog;
      QualitySettings.shadows = shadows;
      if (light) light.enabled = false;
      foreach (var pair in layers) if (pair.Key) pair.Key.layer = pair.Value;
      foreach (var renderer in hidden) if (renderer) renderer.enabled = true;
      if (!borrowed && attachments != null)
        foreach (var attachment in attachments) if (attachment) attachment.SetActive(false);
      if (limb) { limbMarks.Restore(); pairedMarks?.Restore(); }
      else if (chest) chestMarks.Restore();
      else surface.Restore(savedBlock);
    }
  }
  /// <summary>
  /// Picks the highest layer from 31 down to 3 that no renderer in the scene uses, inactive ones
  /// included, and that has no name; layers 0 to 2 are never chosen.
  /// </summary>
  private static int ChooseLayer()
  {
    var used = new bool[32];
    foreach (var renderer in UnityEngine.Object.FindObjectsByType<Renderer>(FindObjectsInactive.Include, FindObjectsSortMode.None))
      if (renderer) used[renderer.gameObject.layer] = true;
    for (var i = 31; i >= 3; i--)
      if (!used[i] && string.IsNullOrEmpty(LayerMask.LayerToName(i))) return i;
    throw new Exception("No unused preview render layer is available.");
  }
  /// <summary>
  /// Every release is guarded by a null check, so a second call or a partly built rig adds nothing.
  /// Resetting next and lastRenderedFrame lets the next Repaint rebuild at once.
  /// </summary>
  public void Dispose()
  {
    Ready = false;
    pairedMarks?.Dispose(); pairedMarks = null;
    limbMarks?.Dispose(); limbMarks = null;
    chestMarks?.ReleasePreview(); chestMarks = null;
    surface?.ReleasePreview(); surface = null;
    // Only spawned copies are destroyed; borrowed attachments belong to the equipped item and
    // stay.
    if (!borrowed && attachments != null) foreach (var attachment in attachments)
        if (attachment) { attachment.SetActive(false); UnityEngine.Object.Destroy(attachment); }
    foreach (var material in previewMaterials) if (material) DyeBridge.ReleasePreviewMaterial(material);
    previewMaterials.Clear();
    attachments = null;
    borrowed = false;
    // Destroying holder also removes the camera and the light child.
    if (holder) UnityEngine.Object.Destroy(holder);
    // The render texture is not part of holder, so it is released and destroyed separately.
    if (target) { target.Release(); UnityEngine.Object.Destroy(target); }
    characters.Clear(); coveredCape.Clear(); attachmentRenderers.Clear();
    layers.Clear(); hidden.Clear(); nextCharacters = 0;
    holder = null; camera = null; target = null; light = null; item = null; player = null;
    dragging = false; next = 0; lastRenderedFrame = -1;
  }
}

/// <summary>
/// Tracks per index whether every observed (u, v) stays near the first. The first observation is
/// stored; a later one more than 0.02 away, a squared distance above 0.0004, marks the index
/// conflicted for good, as no method lowers state.
/// </summary>
internal sealed class ProjectionOwnership
{
  // 0 empty, 1 one source, 2 more than one source.
  private readonly float[] x;
  private readonly float[] y;
  private readonly byte[] state;

  internal ProjectionOwnership(int length)
  {
    x = new float[length];
    y = new float[length];
    state = new byte[length];
  }

  internal void Observe(int index, float u, float v)
  {
    if (state[index] == 0)
    {
      x[index] = u;
      y[index] = v;
      state[index] = 1;
      return;
    }

    float dx = u - x[index], dy = v - y[index];
    // From (0.5, 0.5), (0.51, 0.5) gives 0.0001 and stays 1; (0.53, 0.5) gives 0.0009 and becomes
    // 2.
    if (dx * dx + dy * dy > .0004f) state[index] = 2;
  }

  internal bool Conflicted(int index) { return state[index] == 2; }
}

/// <summary>
/// Creates and keeps registered the stamp item, a hammer clone with its own shared data, plus a
/// free workbench recipe, and maps saved or dropped stamps back to it.
/// </summary>
internal static class Stamp
{
  internal const string PrefabName = "RunicStamp", Marker = "MarkYourGear.Stamp";
  internal static GameObject Prefab, Carrier;
  private static GameObject root;
  private static Recipe recipe;

  internal static bool IsStamp(ItemDrop.ItemData item)
  {
    // The local marker survives a miss of the prefab-name query.
    return item != null && (item.m_customData.ContainsKey(Marker) || item.m_dropPrefab && item.m_dropPrefab.name == PrefabName);
  }

  /// <summary>
  /// Can run repeatedly: the prefab and recipe are built once, and later calls re-add them to this
  /// database's lists and lookups.
  /// </summary>
  internal static void Register(ObjectDB db)
  {
    if (!db) return;
    var hammer = db.GetItemPrefab("Hammer");
    if (!hammer) return; // World load patches retry once item prefabs are available.
    Carrier = hammer; // Valid prefab identity for engine serializers
    if (!Prefab)
    {
      root = new GameObject("RunicStamp_PrefabRoot");
      root.SetActive(false);
      UnityEngine.Object.DontDestroyOnLoad(root);
      // Cloned under an inactive root, so the copy is inactive in the hierarchy though its own
      // active flag is set.
      Prefab = UnityEngine.Object.Instantiate(hammer, root.transform, false);
      Prefab.name = PrefabName;
      Prefab.SetActive(true);
      var item = Prefab.GetComponent<ItemDrop>().m_itemData;
      // SharedData is a serializable class shared with every copy of the
      // donor hammer. Replacing this complete object keeps the hammer unchanged.
      var original = item.m_shared;
      var replacement = new ItemDrop.ItemData.SharedData();
      // Every serialized hammer field is copied, including gameplay fields.
      foreach (var field in typeof(ItemDrop.ItemData.SharedData).GetFields(
        System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance))
        field.SetValue(replacement, field.GetValue(original));
      item.m_shared = replacement;
      item.m_dropPrefab = Prefab;
      // The marker lets Restore and IsStamp recognize stamps whose prefab is the hammer carrier.
      item.m_customData = new Dictionary<string, string> { { Marker, "1" } };
      var shared = replacement;
      shared.m_name = "Runic Stamp";
      shared.m_description = "A reusable stamp for marking capes and the front and back of chest armor with one of 60 designs. Choose a category, then a stamp. Use from inventory or hotbar. Applying and removing emblems is free.";
      shared.m_itemType = ItemDrop.ItemData.ItemType.Tool; // toolbelt/hotbar
      shared.m_buildPieces = null; // No hammer piece menu
      shared.m_useDurability = false;
      shared.m_maxStackSize = 1;
      shared.m_weight = .5f;
      shared.m_questItem = false;
      shared.m_equipStatusEffect = null;
      shared.m_setStatusEffect = null;
      shared.m_consumeStatusEffect = null;
      shared.m_icons = new[] { Assets.StampSprite };
    }
    // Private lookups are written directly so lookup by name hash and by shared data both resolve
    // to the stamp.
    var byHash = (Dictionary<int, GameObject>)AccessTools.Field(typeof(ObjectDB), "m_itemByHash").GetValue(db);
    var byData = (Dictionary<ItemDrop.ItemData.SharedData, GameObject>)AccessTools.Field(typeof(ObjectDB), "m_itemByData").GetValue(db);
    var hash = PrefabName.GetStableHashCode();
    if (byHash.TryGetValue(hash, out var existing) && existing && !ReferenceEquals(existing, Prefab))
      throw new InvalidOperationException("RunicStamp prefab collision with " + existing.name);
    if (!db.m_items.Contains(Prefab)) db.m_items.Add(Prefab);
    byHash[hash] = Prefab;
    byData[Prefab.GetComponent<ItemDrop>().m_itemData.m_shared] = Prefab;
    if (!recipe)
    {
      recipe = ScriptableObject.CreateInstance<Recipe>();
      recipe.name = "Recipe_RunicStamp";
      recipe.m_item = Prefab.GetComponent<ItemDrop>();
      recipe.m_amount = 1;
      recipe.m_minStationLevel = 1;
      recipe.m_noCraftOnlyUpgrade = false;
      recipe.m_requireOnlyOneIngredient = false;
      UnityEngine.Object.DontDestroyOnLoad(recipe);
    }
    // Keep the recipe uncraftable until a valid workbench is found.
    recipe.m_enabled = false;
    // Uses the crafting station of the first recipe made at the workbench; with none found the
    // recipe stays disabled.
    foreach (var candidate in db.m_recipes)
      if (candidate && !ReferenceEquals(candidate, recipe) && candidate.m_craftingStation &&
          candidate.m_craftingStation.m_name == "$piece_workbench")
      {
        recipe.m_craftingStation = candidate.m_craftingStation;
        break;
      }
    // No requirements, so crafting costs nothing.
    recipe.m_resources = Array.Empty<Piece.Requirement>();
    recipe.m_enabled = recipe.m_craftingStation;
    if (!db.m_recipes.Contains(recipe)) db.m_recipes.Add(recipe);
  }

  private static float next;
  private static bool warned;
  /// <summary>
  /// Work runs at most once per second of unscaled time, however often this is called.
  /// </summary>
  internal static void Maintain()
  {
    if (Time.unscaledTime < next) return;
    next = Time.unscaledTime + 1f;
    try
    {
      var db = ObjectDB.instance;
      if (!db) return;
      // Re-registers when the database no longer resolves the name to the prefab, or the recipe is
      // missing or disabled.
      if (Prefab == null || db.GetItemPrefab(PrefabName) != Prefab || !recipe || !db.m_recipes.Contains(recipe) || !recipe.m_enabled)
        Register(db);
      var player = Player.m_localPlayer;
      if (!player) return;
      foreach (var item in player.GetInventory().GetAllItems()) Restore(item);
      // Teaches the recipe through the private AddKnownRecipe once the player meets its
      // requirements.
      if (recipe && recipe.m_enabled && !player.IsRecipeKnown("Runic Stamp")
        && player.HaveRequirements(recipe, true, 1, 1))
        AccessTools.Method(typeof(Player), "AddKnownRecipe", new[] { typeof(Recipe) })
          .Invoke(player, new object[] { recipe });
    }
    catch (Exception ex)
    {
      if (!warned) // Logs must be readable; do not spam every retry.
      {
        Plugin.Warn("Stamp registration: " + ex);
        warned = true;
      }
    }
  }

  /// <summary>
  /// Points a marked item back at the stamp's shared data and prefab; does nothing while Prefab is
  /// missing, leaving later calls to restore it.
  /// </summary>
  internal static void Restore(ItemDrop.ItemData item)
  {
    if (item == null || !Prefab || !item.m_customData.ContainsKey(Marker)) return;
    item.m_shared = Prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
    item.m_dropPrefab = Prefab;
  }

  /// <summary>
  /// Sets the marker and swaps the drop prefab to the hammer, returning the previous prefab for the
  /// caller to put back; returns null and changes nothing when the item is not a stamp or the
  /// hammer is unknown.
  /// </summary>
  internal static GameObject UseCarrier(ItemDrop.ItemData item)
  {
    if (!IsStamp(item) || !Carrier) return null;
    item.m_customData[Marker] = "1";
    var old = item.m_dropPrefab;
    item.m_dropPrefab = Carrier;
    return old;
  }

  /// <summary>
  /// Destroying the root also destroys the clone beneath it.
  /// </summary>
  internal static void Dispose() { if (root) UnityEngine.Object.Destroy(root); if (recipe) UnityEngine.Object.Destroy(recipe); }
}

[HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.Awake))]
internal static class DbAwake
{
  /// <summary>
  /// Registers as soon as a database wakes and again after it copies another, so each instance
  /// lists the stamp.
  /// </summary>
  private static void Postfix(ObjectDB __instance) { Stamp.Register(__instance); }
}

[HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.CopyOtherDB))]
internal static class DbCopy
{
  private static void Postfix(ObjectDB __instance) { Stamp.Register(__instance); }
}

[HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.Save))]
internal static class StampSave
{
  /// <summary>
  /// The finalizer runs even when Save throws, so a swapped prefab is put back.
  /// </summary>
  private static void Prefix(ItemDrop.ItemData __instance, out GameObject __state) { __state = Stamp.UseCarrier(__instance); }
  private static void Finalizer(ItemDrop.ItemData __instance, GameObject __state) { if (__state) __instance.m_dropPrefab = __state; }
}

[HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.Load),
  new[] { typeof(ZPackage), typeof(ItemDrop.ItemData), typeof(Version.Item) })]
internal static class StampLoad
{
  // __1 is the item being loaded into; stamps saved as the carrier get their identity back.
  private static void Postfix(ItemDrop.ItemData __1) { Stamp.Restore(__1); }
}

[HarmonyPatch(typeof(Inventory), nameof(Inventory.Load), new[] { typeof(ZPackage), typeof(bool) })]
internal static class InvLoad
{
  // Registering first gives Restore a Prefab to point loaded stamps at.
  private static void Prefix() { Stamp.Register(ObjectDB.instance); }
  private static void Postfix(Inventory __instance) { foreach (var item in __instance.GetAllItems()) Stamp.Restore(item); }
}

[HarmonyPatch(typeof(Inventory), nameof(Inventory.Load), new[] { typeof(ZPackage) })]
internal static class InvLoadDefault
{
  // Same handling for the overload without the flag.
  private static void Prefix() { Stamp.Register(ObjectDB.instance); }
  private static void Postfix(Inventory __instance) { foreach (var item in __instance.GetAllItems()) Stamp.Restore(item); }
}

[HarmonyPatch(typeof(ItemDrop), nameof(ItemDrop.DropItem))]
internal static class StampDrop
{
  /// <summary>
  /// The dropped object is built from the carrier; the postfix restores the new ItemDrop's item
  /// data, and the finalizer restores the original item's prefab.
  /// </summary>
  private static void Prefix(ItemDrop.ItemData __0, out GameObject __state) { __state = Stamp.UseCarrier(__0); }
  private static void Postfix(ItemDrop __result) { if (__result) Stamp.Restore(__result.m_itemData); }
  private static void Finalizer(ItemDrop.ItemData __0, GameObject __state) { if (__state) __0.m_dropPrefab = __state; }
}

internal sealed class StampCoverageException : Exception
{
  internal StampCoverageException(string message) : base(message) { }
}
