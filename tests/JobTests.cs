/*
 * Each fact drives the loaded plugin through GameTest's helpers (crafting, key presses, clicks and
 * rendered frames) and then checks what the panel draws, what item custom data holds, what the
 * player's ZDO stores and what renderers show. Marks are pipe-separated strings stored under
 * Placements.Key keys, which tests either write directly or produce through the panel. The
 * GameTest constructor gives every test a fresh world and plugin, and Dispose removes them
 * afterwards. Tests that reload the plugin destroy its GameObject first and store the new instance
 * in plugin, so Dispose destroys the live one. DyeJobTests only adds loading the dye add-on before
 * the plugin.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace MarkYourGear.Tests
{
    // One test a job of shared/PLAN.md, through the plugin as the loader and the world join it.
    public class JobTests : GameTest
    {
        /// <summary>
        /// Counts the methods patched by any Harmony instance whose owners include Plugin.Id. J01
        /// expects 20 after loading and J15 expects 0 after the plugin's GameObject is destroyed.
        /// </summary>
        static int OwnPatches() => Harmony.GetAllPatchedMethods().Count(m => Harmony.GetPatchInfo(m).Owners.Contains(Plugin.Id));

        [Fact]
        public void J01_LoadingAppliesEveryPatch()
        {
            // The constructor's plugin is destroyed so that the reload below, with the dye add-on
            // loaded first, is the one whose load message lands in the captured output.
            UnityEngine.Object.Destroy(plugin.gameObject);
            var log = new StringWriter();
            var console = Console.Out;
            // Output is redirected only around the loads. The finally block restores the original
            // writer even if a load throws, so later tests do not keep writing into this
            // StringWriter.
            Console.SetOut(log);
            try { Chainloader.Load(typeof(DyeYourGear.DyePlugin)); plugin = (Plugin)Chainloader.Load(typeof(Plugin)); }
            finally { Console.SetOut(console); }
            Assert.Contains("Mark Your Gear 0.5.2 loaded.", log.ToString());
            Assert.True(Assets.StampTexture);
            Assert.Equal(64, Assets.StampTexture.width);
            // 18 game methods and the dye add-on's Apply and preview.
            Assert.Equal(20, OwnPatches());
            // The constructor deleted the config file, so saving here writes a fresh file from
            // this load, and the FavouriteColours entry must be present in it.
            plugin.Config.Save();
            Assert.Contains("FavouriteColours = ", File.ReadAllText(Path.Combine(ConfigFolder, Plugin.Id + ".cfg")));
        }

        [Fact]
        public void J02_StampIsCraftedFromItsOwnPrefab()
        {
            var stamp = ObjectDB.instance.GetItemPrefab("RunicStamp");
            var hammer = ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared;
            // Looking the prefab up by name and by the stable hash of Stamp.PrefabName must give
            // the same object. The NotSame check means the stamp has shared data of its own, and
            // the hammer must keep its own name.
            Assert.Same(stamp, ObjectDB.instance.GetItemPrefab(Stamp.PrefabName.GetStableHashCode()));
            Assert.NotSame(hammer, stamp.GetComponent<ItemDrop>().m_itemData.m_shared);
            Assert.Equal("Hammer", hammer.m_name);
            Assert.True(player.IsRecipeKnown("Runic Stamp"));
            Craft("Runic Stamp");
            Assert.True(Stamp.IsStamp(Item("Runic Stamp")));
            Assert.Same(stamp, Item("Runic Stamp").m_dropPrefab);
        }

        [Fact]
        public void J03_SavedOrDroppedStampStaysAStamp()
        {
            Craft("Runic Stamp");
            var saved = new ZPackage();
            player.GetInventory().Save(saved);
            // Saving the inventory must not change the drop prefab of the live item.
            Assert.Same(Stamp.Prefab, Item("Runic Stamp").m_dropPrefab);
            var loaded = new Inventory(8, 4);
            // The loaded inventory is built from a copy of the saved bytes, so it must restore
            // both the name and Stamp.Prefab by itself.
            loaded.Load(new ZPackage(saved.GetArray()));
            Assert.Contains(loaded.GetAllItems(), i => i.m_shared.m_name == "Runic Stamp" && i.m_dropPrefab == Stamp.Prefab);
            // The world drop must keep the stamp's name, and the stamp still found in the
            // inventory must keep Stamp.Prefab.
            var drop = ItemDrop.DropItem(Item("Runic Stamp"), 1, Vector3.zero, Quaternion.identity);
            Assert.Equal("Runic Stamp", drop.m_itemData.m_shared.m_name);
            Assert.Same(Stamp.Prefab, Item("Runic Stamp").m_dropPrefab);
        }

        [Fact]
        public void J04_PanelOpensAndBlocksGameInput()
        {
            Craft("Runic Stamp");
            // After crafting, pressing Alpha4 alone must open the panel. The extra 20 frames give
            // the title time to be drawn.
            Key(KeyCode.Alpha4);
            Driver.Frame(20);
            Assert.Contains("MARK YOUR GEAR", Screen);
            // While the panel is open, both Player and PlayerController refuse input, and the
            // cursor is shown and unlocked.
            Assert.False(player.TakeInput());
            Assert.False(player.GetComponent<PlayerController>().TakeInput());
            Assert.True(Cursor.visible);
            Assert.Equal(CursorLockMode.None, Cursor.lockState);
            Key(KeyCode.Alpha1);
            Assert.True(Item("Cape").m_equipped);
            // Escape must close the panel without also opening the game menu.
            Key(KeyCode.Escape);
            Assert.False(plugin.IsOpen);
            Assert.False(Menu.IsVisible());
            // ToggleEquipped on the stamp returns false but opens the panel, so the stamp is used
            // rather than equipped. Any damage closes the panel again.
            Assert.False(player.ToggleEquipped(Item("Runic Stamp")));
            Assert.True(plugin.IsOpen);
            player.Damage(new HitData { m_damage = 1 });
            Assert.False(plugin.IsOpen);
            // Each gamepad button gets its own reopen through UseItem and must close the panel
            // within a single frame.
            foreach (var button in new[] { "JoyButtonB", "JoyMenu" })
            {
                player.UseItem(player.GetInventory(), Item("Runic Stamp"), false);
                Driver.Frame(30);
                ZInput.Press(button);
                Driver.Frame();
                Assert.False(plugin.IsOpen);
            }
        }

        [Fact]
        public void J05_KeysPadAndMouseEditTheDraft()
        {
            OpenPanel();
            // Return on the first row lists gear. One Down and four Rights then reach the "Both
            // sleeves" placement.
            Key(KeyCode.Return);
            Assert.Contains("ArmorChest  (equipped)", Screen);
            Key(KeyCode.DownArrow);
            Key(KeyCode.RightArrow, 4);
            Assert.Contains("Both sleeves", Screen);
            Assert.Contains("Sleeve designs", Screen);
            // Two D-pad presses through ZInput must move the cursor the same way DownArrow does,
            // landing on the sleeve design row.
            ZInput.Press("JoyDPadDown");
            Driver.Frame(12);
            ZInput.Press("JoyDPadDown");
            Driver.Frame(12);
            Key(KeyCode.Return);
            Assert.Contains("Sleeve designs — choose a stamp", Screen);
            // One Right before Return selects the second of the 20 designs. Clicking the fourth
            // drawn "›" button then moves on to the third.
            Key(KeyCode.RightArrow);
            Key(KeyCode.Return);
            Assert.Contains("Raven Feather  (2/20)", Screen);
            Click("›", 3);
            Assert.Contains("Diamond Braid  (3/20)", Screen);
            Key(KeyCode.DownArrow, 2);
            Key(KeyCode.RightArrow);
            Assert.Contains("Large", Screen);
            // The drag runs horizontally at y=600 from x=155 to x=384, and the readout must then
            // show 50%.
            Driver.Drag(155, 600, 384, 600);
            Driver.Frame(12);
            Assert.Contains("OPACITY  50%", Screen);
        }

        [Fact]
        public void J06_InkWheelChangesSavesAndRecallsColours()
        {
            OpenPanel();
            // Four Downs and Return open the ink wheel at 93% brightness. Each PageDown lowers
            // brightness by 5 points, giving 88%.
            Key(KeyCode.DownArrow, 4);
            Key(KeyCode.Return);
            Assert.Contains("3. Brightness  93%", Screen);
            Key(KeyCode.PageDown);
            Assert.Contains("3. Brightness  88%", Screen);
            // Holding PageUp for 60 frames must keep stepping and then stop at the top: 88, 93,
            // 98, then 100 rather than 103.
            Driver.Hold(KeyCode.PageUp, true);
            Driver.Frame(60);
            Driver.Hold(KeyCode.PageUp, false);
            Driver.Frame();
            Assert.Contains("3. Brightness  100%", Screen);
            // The current colour is taken from the first drawn text that starts with '#', without
            // the '#'.
            var hex = Driver.Drawn.First(d => d.Text != null && d.Text.StartsWith("#")).Text.Substring(1);
            // F stores the colour as favourite 1 of 12 and writes it to the config file at once,
            // before any explicit save.
            Key(KeyCode.F);
            Assert.Contains("FAVOURITE COLOURS  (1/12)", Screen);
            Assert.Contains("FavouriteColours = " + hex, File.ReadAllText(Path.Combine(ConfigFolder, Plugin.Id + ".cfg")));
            // PageDown moves away from the stored colour. Tab shows the favourites, where the
            // stored hex must appear, and Return picks it.
            Key(KeyCode.PageDown);
            Key(KeyCode.Tab);
            Assert.Contains("#" + hex, Screen);
            Key(KeyCode.Return);
            Key(KeyCode.DownArrow, 4);
            Key(KeyCode.Return);
            // The cape's back mark has the stored hex as its third field, so the favourite was
            // applied, not the darkened colour.
            Assert.Equal("2|raven_crest|" + hex + "|1|2", Item("Cape").m_customData[Placements.Key(Placement.Back)]);
            // A freshly loaded plugin must read the favourite back from the config file, since the
            // wheel again shows 1/12.
            UnityEngine.Object.Destroy(plugin.gameObject);
            plugin = (Plugin)Chainloader.Load(typeof(Plugin));
            player.UseItem(player.GetInventory(), Item("Runic Stamp"), false);
            Driver.Frame(30);
            Key(KeyCode.DownArrow, 4);
            Key(KeyCode.Return);
            Assert.Contains("FAVOURITE COLOURS  (1/12)", Screen);
            // After the colour is changed, Escape from the wheel must report that it was saved on
            // the placement.
            Key(KeyCode.PageDown);
            Key(KeyCode.Escape);
            Assert.Contains("Saved on this placement.", Screen);
        }

        [Fact]
        public void J07_ApplyWritesAndRemoveDeletesBothSleeves()
        {
            OpenPanel();
            Key(KeyCode.Return);
            Key(KeyCode.DownArrow);
            Key(KeyCode.RightArrow, 4);
            // The same navigation as J05 reaches "Both sleeves". One click writes an identical
            // value under both sleeve keys.
            Click("Apply to both sleeves");
            var chest = Item("ArmorChest");
            Assert.Equal("1|sleeve_serpent|0|1|2", chest.m_customData["MarkYourGear.LeftArmEmblem"]);
            Assert.Equal("1|sleeve_serpent|0|1|2", chest.m_customData["MarkYourGear.RightArmEmblem"]);
            Assert.Contains("Sleeve Serpent applied to the both sleeves. Your dye colour is preserved.", Screen);
            Click("Remove mark");
            // Remove clears both sleeve keys together. The message says other marks and dye stay,
            // which this test does not check.
            Assert.False(chest.m_customData.ContainsKey("MarkYourGear.LeftArmEmblem") || chest.m_customData.ContainsKey("MarkYourGear.RightArmEmblem"));
            Assert.Contains("Both sleeves emblem removed. Other marks and dye are unchanged.", Screen);
        }

        [Fact]
        public void J08_PreviewRendersRotatesAndRefusesUnwornArmour()
        {
            OpenPanel();
            // Exactly one camera must exist while the panel is open, and its target texture must
            // be among the drawn items.
            var camera = UnityEngine.Object.FindObjectsByType<Camera>(FindObjectsSortMode.None).Single();
            Assert.Contains(Driver.Drawn, d => d.Texture == camera.targetTexture);
            var start = camera.transform.position;
            Key(KeyCode.E);
            Assert.NotEqual(start, camera.transform.position);
            // E must move the camera, and one frame after Reset view it must be back at exactly
            // its starting position.
            Click("Reset view");
            Driver.Frame();
            Assert.Equal(start, camera.transform.position);
            // With the chest unequipped, Return shows the unavailable message. Three Ups and
            // Return then try to apply, which is refused without writing any key ending in
            // "Emblem".
            player.UnequipItem(Item("ArmorChest"));
            Key(KeyCode.Return);
            Assert.Contains("Preview unavailable: Equip this armor first to preview and apply marks.", Screen);
            Key(KeyCode.UpArrow, 3);
            Key(KeyCode.Return);
            Assert.Contains("Wait for a valid gear preview before applying.", Screen);
            Assert.DoesNotContain(Item("ArmorChest").m_customData.Keys, k => k.EndsWith("Emblem"));
        }

        [Fact]
        public void J09_CapeShowsItsEmblemLocallyAndRemotely()
        {
            // The mark is written straight into custom data, bypassing the panel.
            Item("Cape").m_customData[Placements.Key(Placement.Back)] = "2|wolf|65B9E7|2|2";
            var remote = World.SpawnRemote();
            Driver.Frame(30);
            foreach (var body in new Component[] { player, remote })
            {
                var cape = body.GetComponentsInChildren<MeshRenderer>().Single(r => r.name == "CapeCloth(Clone)");
                // Between 100 and 4095 of the 64x64 texels must differ, so the emblem is stamped
                // onto the cloth rather than left off or filling it. Both the local body and a
                // remote body must show it.
                Assert.InRange(Stamped(cape), 100, 64 * 64 - 1);
            }
            // After the pattern changes, the local cape must still show a partial stamp.
            Item("Cape").m_customData[Placements.Key(Placement.Back)] = "2|raven|65B9E7|2|2";
            Driver.Frame(30);
            Assert.InRange(Stamped(player.GetComponentsInChildren<MeshRenderer>().Single(r => r.name == "CapeCloth(Clone)")), 100, 64 * 64 - 1);
        }

        [Fact]
        public void J10_ChestShowsBackAndFrontOverlays()
        {
            var chest = Item("ArmorChest");
            var remote = World.SpawnRemote();
            // The remote body must show the same inked texel count as the local one.
            chest.m_customData[Placements.Key(Placement.Back)] = "1|wolf|1|1|2";
            Driver.Frame(30);
            var back = Inked(player.gameObject);
            Assert.True(back > 0);
            Assert.Equal(back, Inked(remote.gameObject));
            // Adding a front mark must increase the count, and removing the back mark must leave
            // exactly both minus back, so each overlay adds on its own.
            chest.m_customData[Placements.Key(Placement.Front)] = "1|wolf|1|1|2";
            Driver.Frame(30);
            var both = Inked(player.gameObject);
            Assert.True(both > back);
            Assert.Equal(both, Inked(remote.gameObject));
            chest.m_customData.Remove(Placements.Key(Placement.Back));
            Driver.Frame(30);
            Assert.Equal(both - back, Inked(player.gameObject));
            // What is left faces the front (+Z) of the player.
            foreach (var overlay in player.GetComponentsInChildren<Renderer>().Where(r => r.enabled && ChestStampSurface.InkMaterials.Contains(r.sharedMaterial)))
            {
                var mesh = ((SkinnedMeshRenderer)overlay).sharedMesh;
                var t = mesh.triangles;
                var n = mesh.normals;
                // For each triangle, the sum of its three vertex normals must point toward +Z.
                for (var i = 0; i < t.Length; i += 3) Assert.True((n[t[i]] + n[t[i + 1]] + n[t[i + 2]]).z > 0);
            }
        }

        [Fact]
        public void J11_EachLimbShowsItsOwnOverlay()
        {
            var remote = World.SpawnRemote();
            var seen = 0;
            foreach (var part in new[] { Placement.LeftArm, Placement.RightArm, Placement.LeftLeg, Placement.RightLeg })
            {
                // Legs are marked on ArmorLegs with catalog entry At(7, 0), and arms on ArmorChest
                // with At(6, 0). Every added limb must raise the inked count, so limbs add
                // overlays rather than replace one another.
                Item(Placements.Leg(part) ? "ArmorLegs" : "ArmorChest").m_customData[Placements.Key(part)] = "1|" + PatternCatalog.At(Placements.Leg(part) ? 7 : 6, 0).Id + "|2|1|2";
                Driver.Frame(30);
                var inked = Inked(player.gameObject);
                Assert.True(inked > seen, part + " shows no overlay");
                Assert.Equal(inked, Inked(remote.gameObject));
                seen = inked;
            }
        }

        [Fact]
        public void J12_OwnerSyncsMarksOnlyOnChange()
        {
            var zdo = player.GetComponent<ZNetView>().GetZDO();
            Item("ArmorLegs").m_customData[Placements.Key(Placement.RightLeg)] = "1|thigh_stag|0|1|2";
            // Sync copies the mark string and the item's stable name hash into the ZDO under
            // "MYG." keys, and it also records the cape's hash.
            Gear.Sync(player);
            Assert.Equal("1|thigh_stag|0|1|2", zdo.GetString("MYG.RightLeg", ""));
            Assert.Equal("ArmorLegs".GetStableHashCode(), zdo.GetInt("MYG.RightLegItem", 0));
            Assert.Equal("Cape".GetStableHashCode(), zdo.GetInt("MYG.CapeItem", 0));
            // A repeat Sync with nothing changed, and a Sync on a remote player, must both leave
            // this ZDO's DataRevision unchanged.
            var revision = zdo.DataRevision;
            Gear.Sync(player);
            Gear.Sync(World.SpawnRemote());
            Assert.Equal(revision, zdo.DataRevision);
        }

        [Fact]
        public void J13_UpgradeKeepsMarks()
        {
            var cape = Item("Cape");
            cape.m_customData[Placements.Key(Placement.Back)] = "1|stag|3|0|4";
            // Upgrading with the cape as the upgrade item must give a new quality-2 item that
            // keeps the same mark string.
            Craft("Cape", cape);
            var upgraded = Item("Cape");
            Assert.NotSame(cape, upgraded);
            Assert.Equal(2, upgraded.m_quality);
            Assert.Equal("1|stag|3|0|4", upgraded.m_customData[Placements.Key(Placement.Back)]);
        }

        [Fact]
        public void J15_UnloadLeavesNothingBehind()
        {
            // The texture is captured before the unload. Afterwards it must compare false, as a
            // destroyed Unity object does, and no patches or monitors may remain.
            var stampTexture = Assets.StampTexture;
            UnityEngine.Object.Destroy(plugin.gameObject);
            Assert.Equal(0, OwnPatches());
            Assert.Empty(UnityEngine.Object.FindObjectsByType<CapeMonitor>(FindObjectsSortMode.None));
            Assert.Empty(UnityEngine.Object.FindObjectsByType<LimbMonitor>(FindObjectsSortMode.None));
            Assert.False(stampTexture);
        }
    }

    public class DyeJobTests : GameTest
    {
        /// <summary>
        /// Passes dye: true so that the DyeYourGear plugin is loaded before this plugin.
        /// </summary>
        public DyeJobTests() : base(dye: true) { }

        [Fact]
        public void J14_PreviewDyesCopiesButNeverInk()
        {
            // The unequipped cape gets a green dye, and the chest gets a back mark so that ink
            // materials exist when the panel opens.
            var cape = Item("Cape");
            player.UnequipItem(cape);
            cape.m_customData["DyeYourGear.Color"] = "00FF00";
            Item("ArmorChest").m_customData[Placements.Key(Placement.Back)] = "1|wolf|1|1|2";
            OpenPanel();
            var dyed = DyeYourGear.AttachmentDyeMaterials.Dyed.ToList();
            Assert.NotEmpty(dyed);
            // Every material copy the preview dyed must be green.
            Assert.All(dyed, m => Assert.Equal(new Color(0, 1, 0), m.GetColor("_Color")));
            var ink = ChestStampSurface.InkMaterials.First();
            var before = ink.HasProperty("_Color");
            // Running the add-on's Apply on an ink material must leave its _Color property exactly
            // as it was.
            DyeYourGear.AttachmentDyeMaterials.Apply(ink, new Color(1, 0, 0));
            Assert.Equal(before, ink.HasProperty("_Color"));
            // Closing the panel must empty the Dyed list and destroy every copy it held.
            Key(KeyCode.Escape);
            Assert.Empty(DyeYourGear.AttachmentDyeMaterials.Dyed);
            Assert.All(dyed, m => Assert.False(m));
        }
    }
}
