/*
 * Per-character component that paints the mark text of the worn shoulder item onto the cape mesh,
 * checking four times a second. When the character is owned locally, or has no valid network view,
 * the text comes from the equipped item through Gear.Read. Otherwise it comes from the "MYG.Cape"
 * ZDO string, but only when "MYG.CapeItem" names a shoulder item that matches the shown visual.
 * The CapeSurface is kept while the visual hash, attachment signature and list stay the same, and
 * rebuilt otherwise. Any exception clears the surface and logs only a message that differs from
 * the last one.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MarkYourGear
{
    internal sealed class CapeMonitor : MonoBehaviour
    {
        private VisEquipment equipment;
        private Player player;
        private ZNetView view;
        private CapeSurface surface;
        private List<GameObject> lastObjects;
        private int lastHash;
        private int lastAttachments;
        private float next;
        private string failed = "";

        /// <summary>
        /// True only when the hash names an ObjectDB item prefab of Shoulder type, and false for
        /// zero or when ObjectDB is not yet loaded.
        /// </summary>
        private static bool SupportedHash(int hash)
        {
            if (hash == 0 || !ObjectDB.instance) return false;
            GameObject prefab = ObjectDB.instance.GetItemPrefab(hash);
            ItemDrop item = prefab ? prefab.GetComponent<ItemDrop>() : null;
            return item && item.m_itemData?.m_shared != null && item.m_itemData.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shoulder;
        }

        private void Awake()
        {
            this.equipment = this.GetComponent<VisEquipment>();
            this.player = this.GetComponent<Player>();
            this.view = this.GetComponent<ZNetView>();
        }

        private void LateUpdate()
        {
            // Throttles work to every 0.25 s of unscaled time, so it keeps running while the game
            // is paused.
            if (Time.unscaledTime < this.next) return;
            this.next = Time.unscaledTime + 0.25f;
            try
            {
                if (!this.equipment) return;
                if (this.player == Player.m_localPlayer) Gear.Sync(this.player);
                string text = "";
                if ((!this.view || !this.view.IsValid() || this.view.IsOwner()) && this.player)
                {
                    var cape = Gear.Equipped(this.player, false);
                    // Text is used only if the equipped cape's prefab hash equals the hash the
                    // visuals show, so a mark is never painted onto a different model.
                    if (cape?.m_dropPrefab && cape.m_dropPrefab.name.GetStableHashCode() == (int)Gear.Hash.GetValue(this.equipment))
                        text = Gear.Read(cape, false);
                }
                else if (this.view && this.view.IsValid() && SupportedHash(this.view.GetZDO().GetInt("MYG.CapeItem", 0)) &&
                    (int)Gear.Hash.GetValue(this.equipment) == this.view.GetZDO().GetInt("MYG.CapeItem", 0))
                    text = this.view.GetZDO().GetString("MYG.Cape", "");
                var nextObjects = Gear.Attachments(this.equipment);
                // Empty or unparsable text removes any emblem and resets the failure message, so
                // the next error is logged again.
                if (!MarkData.TryParse(text, out var data))
                {
                    this.Clear();
                    this.failed = "";
                    return;
                }
                int hash = (int)Gear.Hash.GetValue(this.equipment), attachments = Gear.AttachmentSignature(nextObjects);
                // A change in any of these, or a lost or invalid surface, forces a fresh search.
                if (hash != this.lastHash || attachments != this.lastAttachments || !ReferenceEquals(nextObjects, this.lastObjects) ||
                    this.surface == null || !this.surface.Valid)
                {
                    this.Clear();
                    this.lastHash = hash;
                    this.lastAttachments = attachments;
                    this.lastObjects = nextObjects;
                    this.surface = CapeSurface.Find(nextObjects, null, data, null, false, null,
                        ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(hash) : null);
                }
                // Both checks throw so that the catch block handles cleanup, logging and backoff
                // in one place.
                if (this.surface == null) throw new System.Exception("No printable surface found on the equipped cape.");
                if (!this.surface.Apply(data, null, null, false)) throw new System.Exception("Cape material has no supported albedo texture");
            }
            catch (System.Exception ex)
            {
                this.Clear();
                if (this.failed != ex.Message)
                {
                    this.failed = ex.Message;
                    Plugin.Warn("Cape emblem: " + ex.Message);
                }
                // Overrides the 0.25 s interval set above, so retries after a failure wait 3 s.
                this.next = Time.unscaledTime + 3f;
            }
        }

        /// <summary>
        /// Disposes the surface; a null surface makes the next pass rebuild it.
        /// </summary>
        private void Clear()
        {
            this.surface?.Dispose();
            this.surface = null;
            this.lastObjects = null;
        }

        /// <summary>
        /// Both hooks release the surface whenever the component stops running.
        /// </summary>
        private void OnDestroy() => this.Clear();
        private void OnDisable() => this.Clear();
    }
}
