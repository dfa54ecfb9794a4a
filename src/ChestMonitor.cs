/*
 * LateUpdate runs at most every 0.25 s of unscaled time and waits 3 s after a failure. Each tick
 * it reads back and front payloads for the displayed chest hash, parses them, and rebuilds the
 * ChestMarks when any cached reference or signature differs. It then applies the data. Errors
 * clear the surfaces and log each distinct message once.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MarkYourGear
{
    // Keeps a player's printed chest marks in sync with the equipped chest
    // item. The owner reads the marks from the item; other peers read them
    // from the synced object data. A changed item, attachment set or body
    // rebuilds the surfaces; a failure restores the plain look.
    internal sealed class ChestMonitor : MonoBehaviour
    {
        private VisEquipment equipment;
        private Player player;
        private ZNetView view;
        private ChestMarks surface;
        /// <summary>
        /// Which sides the current surfaces were built for. Create only fills a side whose data is
        /// non-null, so a side that appears later forces a rebuild.
        /// </summary>
        private bool hadBack;
        private bool hadFront;

        // Cheap references compared at 4 Hz to decide whether the surfaces
        // must be rebuilt.
        private List<GameObject> lastObjects;
        private SkinnedMeshRenderer lastBody;
        private Mesh lastMesh;
        private int lastHash;
        private int lastAttachments;
        private float next;

        private void Awake()
        {
            equipment = GetComponent<VisEquipment>();
            player = GetComponent<Player>();
            view = GetComponent<ZNetView>();
        }

        /// <summary>
        /// A zero hash or a missing ObjectDB is rejected. Otherwise the prefab's item must pass
        /// Gear.IsChest.
        /// </summary>
        private static bool SupportedHash(int hash)
        {
            if (hash == 0 || !ObjectDB.instance) return false;
            var prefab = ObjectDB.instance.GetItemPrefab(hash);
            var drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
            return drop && Gear.IsChest(drop.m_itemData);
        }

        private void LateUpdate()
        {
            if (Time.unscaledTime < next) return;
            next = Time.unscaledTime + 0.25f;
            try
            {
                if (!equipment) return;
                if (player == Player.m_localPlayer) Gear.Sync(player);

                int actualHash = (int)Gear.ChestHash.GetValue(equipment);
                string payload = "", frontPayload = "";
                // This branch is taken when the object has no valid network view or is owned here,
                // and a player is present.
                if ((!view || !view.IsValid() || view.IsOwner()) && player)
                {
                    var item = Gear.Equipped(player, true);
                    // The equipped item's drop prefab must hash to the displayed chest, so marks
                    // are read only from the item actually shown.
                    if (item?.m_dropPrefab && StringExtensionMethods.GetStableHashCode(item.m_dropPrefab.name) == actualHash)
                    {
                        payload = Gear.Read(item);
                        frontPayload = Gear.Read(item, true);
                    }
                }
                else if (view && view.IsValid())
                {
                    var zdo = view.GetZDO();
                    int hash = zdo.GetInt("MYG.ChestItem", 0);
                    // Synced payloads are used only when the stored item hash matches the
                    // displayed chest and that item is a chest.
                    if (hash == actualHash && SupportedHash(hash))
                    {
                        payload = zdo.GetString("MYG.Chest", "");
                        frontPayload = zdo.GetString("MYG.ChestFront", "");
                    }
                }

                MarkData data, frontData;
                bool hasBack = MarkData.TryParse(payload, out data);
                bool hasFront = MarkData.TryParse(frontPayload, out frontData);
                // Resetting failed lets a later failure with the same message be logged again.
                if (!hasBack && !hasFront) { Clear(); failed = ""; return; }

                var attachments = Gear.ChestAttachments(equipment);
                var body = Gear.Body.GetValue(equipment) as SkinnedMeshRenderer;
                var mesh = body ? body.sharedMesh : null;
                int signature = Gear.AttachmentSignature(attachments);
                // Attachments are compared both by list reference and by signature, so a changed
                // list or changed contents each trigger a rebuild.
                if (surface == null || !surface.Valid || hadBack != hasBack || hadFront != hasFront || actualHash != lastHash
                    || signature != lastAttachments
                    || attachments != lastObjects || body != lastBody || mesh != lastMesh)
                {
                    Clear(); lastHash = actualHash; lastAttachments = signature;
                    lastObjects = attachments; lastBody = body; lastMesh = mesh;
                    surface = ChestMarks.Create(equipment, data, frontData);
                    hadBack = hasBack; hadFront = hasFront;
                }
                // A failed Apply is routed into the catch, which clears the surfaces and backs
                // off.
                if (surface == null || !surface.Apply(data, frontData)) throw new System.Exception("No printable chest armor surface found.");
            }
            catch (System.Exception exception)
            {
                Clear();
                if (failed != exception.Message)
                {
                    failed = exception.Message;
                    Plugin.Warn("Chest emblem: " + exception.Message);
                }
                // Overrides the 0.25 s throttle set at the top of the tick.
                next = Time.unscaledTime + 3f;
            }
        }

        private void Clear()
        {
            surface?.Dispose();
            // Nulling the cached references, together with the null surface, makes the next tick
            // rebuild.
            surface = null; lastObjects = null;
            lastBody = null; lastMesh = null; lastHash = 0;
        }

        /// <summary>
        /// Disabling or destroying the component disposes its surfaces.
        /// </summary>
        private void OnDestroy() { Clear(); }
        private void OnDisable() { Clear(); }

        /// <summary>
        /// Last message logged, used to suppress repeats.
        /// </summary>
        private string failed = "";
    }
}
