using System;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MarkYourGear.Tests
{
    // Loads the plugin through the loader stand-in into a fresh stand-in world, as the example does,
    // and acts as a player would.
    public abstract class GameTest : IDisposable
    {
        protected static readonly string ConfigFolder = Path.Combine(Path.GetTempPath(), "markyourgear-tests");
        protected Plugin plugin;
        protected readonly Player player;

        protected GameTest(bool dye = false)
        {
            Driver.Reset();
            Chainloader.PluginInfos.Clear();
            // A fresh process: the plugin's statics start as the game would first load them.
            Traverse.Create(typeof(Stamp)).Field("next").SetValue(0f);
            foreach (var field in new[] { "apply", "forget", "resolved" }) Traverse.Create(typeof(DyeBridge)).Field(field).SetValue(null);
            Chainloader.ConfigPath = ConfigFolder;
            Directory.CreateDirectory(ConfigFolder);
            File.Delete(Path.Combine(ConfigFolder, Plugin.Id + ".cfg"));
            if (dye) Chainloader.Load(typeof(DyeYourGear.DyePlugin));
            plugin = (Plugin)Chainloader.Load(typeof(Plugin));
            player = World.Start();
            Driver.Frame(30);
        }

        public void Dispose()
        {
            if (plugin) UnityEngine.Object.Destroy(plugin.gameObject);
            Driver.Reset();
        }

        protected ItemDrop.ItemData Item(string name) => player.GetInventory().GetAllItems().First(i => i.m_shared.m_name == name);

        protected void Craft(string name, ItemDrop.ItemData upgrade = null)
        {
            InventoryGui.instance.m_craftRecipe = ObjectDB.instance.m_recipes.First(r => r.m_item.m_itemData.m_shared.m_name == name);
            InventoryGui.instance.m_craftUpgradeItem = upgrade;
            InventoryGui.instance.DoCrafting(player);
        }

        // Crafts a stamp, uses it from the inventory and waits until the panel takes input.
        protected void OpenPanel()
        {
            Craft("Runic Stamp");
            player.UseItem(player.GetInventory(), Item("Runic Stamp"), false);
            Driver.Frame(30);
        }

        protected static void Key(KeyCode key, int times = 1)
        {
            for (var i = 0; i < times; i++)
            {
                Driver.Press(key);
                Driver.Frame(12);
            }
        }

        protected static void Click(string text, int nth = 0)
        {
            var button = Driver.Drawn.Where(d => d.Kind == "button" && d.Text == text).ElementAt(nth);
            Driver.Click(button.Rect.center.x, button.Rect.center.y);
            Driver.Frame(12);
        }

        protected static string Screen => string.Join("\n", Driver.Drawn.Select(d => d.Text));

        // Texels of a renderer's shown texture that differ from its material's plain texture.
        protected static int Stamped(Renderer renderer)
        {
            var block = new MaterialPropertyBlock();
            renderer.GetPropertyBlock(block, 0);
            var shown = block.GetTexture("_MainTex") as Texture2D;
            var plain = (Texture2D)renderer.sharedMaterial.GetTexture("_MainTex");
            if (!shown || shown == plain) return 0;
            var a = shown.GetPixels32();
            var b = plain.GetPixels32();
            return a.Where((p, i) => !p.Equals(b[i])).Count();
        }

        // Inked texels of the visible ink overlays under a GameObject.
        protected static int Inked(GameObject root) => root.GetComponentsInChildren<Renderer>(true)
            .Where(r => r.enabled && ChestStampSurface.InkMaterials.Contains(r.sharedMaterial))
            .Sum(r => ((Texture2D)r.sharedMaterial.GetTexture("_MainTex")).GetPixels32().Count(p => p.a > 0));
    }
}
