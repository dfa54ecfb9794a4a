// The start: a console host that does the loader's and the game's part for the plugin, driven by
// actions read one a line from standard input (see README.md).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using UnityEngine;

Chainloader.ConfigPath = Path.Combine(Path.GetTempPath(), "markyourgear-example");
if (args.Contains("--dye")) Chainloader.Load(typeof(DyeYourGear.DyePlugin));
var plugin = Chainloader.Load(typeof(MarkYourGear.Plugin));
var player = World.Start();
var players = new List<Player> { player };
Driver.Frame(30);
ItemDrop.ItemData Carried(string name) => player.GetInventory().GetAllItems().First(i => i.m_shared.m_name == name);
float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);

for (string line; (line = Console.ReadLine()) != null;)
{
    var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0) continue;
    var rest = string.Join(" ", words.Skip(1));
    try
    {
        switch (words[0])
        {
            case "click": Driver.Click(Number(words[1]), Number(words[2])); break;
            case "drag": Driver.Drag(Number(words[1]), Number(words[2]), Number(words[3]), Number(words[4])); break;
            case "use": player.UseItem(player.GetInventory(), Carried(rest), false); break;
            case "equip": player.ToggleEquipped(Carried(rest)); break;
            case "hit": player.Damage(new HitData { m_damage = 1 }); break;
            // The dye add-on's part when a player dyes a carried item: the colour goes into the item's data.
            case "dye": Carried(string.Join(" ", words[1..^1])).m_customData["DyeYourGear.Color"] = words[^1]; break;
            case "craft": Craft(rest, null); break;
            case "upgrade": Craft(rest, Carried(rest)); break;
            case "save":
                // Leaving and rejoining: the inventory is saved, loaded back in its place and the worn items put on again.
                var worn = player.GetInventory().GetAllItems().Where(i => i.m_equipped).Select(i => i.m_gridPos).ToList();
                var package = new ZPackage();
                player.GetInventory().Save(package);
                player.GetInventory().Load(new ZPackage(package.GetArray()));
                foreach (var at in worn) player.EquipItem(player.GetInventory().GetItemAt(at.x, at.y));
                break;
            case "drop":
                var dropped = Carried(rest);
                player.UnequipItem(dropped);
                player.GetInventory().RemoveItem(dropped);
                Console.WriteLine("dropped " + rest + ": " + ItemDrop.DropItem(dropped, dropped.m_stack, player.transform.position + Vector3.forward, Quaternion.identity).m_itemData.m_shared.m_name);
                break;
            case "join": players.Add(World.SpawnRemote()); break;
            case "unload": UnityEngine.Object.Destroy(plugin.gameObject); break;
            case "show":
                foreach (var drawn in Driver.Drawn.Where(d => d.Kind != "texture"))
                    Console.WriteLine(drawn.Kind + " (" + drawn.Rect.x + "," + drawn.Rect.y + " " + drawn.Rect.width + "x" + drawn.Rect.height + ") " + drawn.Text);
                continue;
            case "hold":
                Key(words[1], true);
                Driver.Frame(int.Parse(words[2]));
                Key(words[1], false);
                break;
            default: Key(words[0], null); break;
        }
    }
    catch (Exception e) when (e is InvalidOperationException || e is IndexOutOfRangeException || e is FormatException || e is ArgumentException)
    {
        Console.WriteLine("? " + line + ": " + e.Message);
        continue;
    }
    Driver.Frame(30);
}

foreach (var item in player.GetInventory().GetAllItems())
    Console.WriteLine("item " + item.m_shared.m_name + (item.m_equipped ? " (equipped)" : "") + (item.m_quality > 1 ? " quality " + item.m_quality : "") + string.Concat(item.m_customData.Select(p => "  " + p.Key + "=" + p.Value)));
foreach (var someone in players)
foreach (var renderer in someone.GetComponentsInChildren<Renderer>(true))
    for (var slot = 0; slot < renderer.sharedMaterials.Length; slot++)
    {
        var material = renderer.sharedMaterials[slot];
        var block = new MaterialPropertyBlock();
        renderer.GetPropertyBlock(block, slot);
        var shown = block.GetTexture("_MainTex") ?? material.GetTexture("_MainTex");
        var texels = shown is Texture2D picture && (shown.name.StartsWith("MYG_") || shown != material.GetTexture("_MainTex"))
            ? Stamped(picture, material.GetTexture("_MainTex") as Texture2D) : "";
        Console.WriteLine("renderer " + someone.name + " " + renderer.name + "[" + slot + "]" + (renderer.enabled ? "" : " (hidden)") + ": " + (shown ? shown.name + " " + shown.width + "x" + shown.height : "none") + texels
            + (material.HasProperty("_Color") ? ", tint " + ColorUtility.ToHtmlStringRGB(material.GetColor("_Color")) : ""));
    }

// Crafts the named item at the workbench: a new one from a known recipe, or an upgrade of the given carried one.
void Craft(string name, ItemDrop.ItemData upgrade)
{
    InventoryGui.instance.m_craftRecipe = ObjectDB.instance.m_recipes.First(r => r.m_item.m_itemData.m_shared.m_name == name && (upgrade != null || player.IsRecipeKnown(name)));
    InventoryGui.instance.m_craftUpgradeItem = upgrade;
    InventoryGui.instance.DoCrafting(player);
}

// Texels of a stamped cape texture that differ from the plain texture it was made from, or the inked
// texels of an ink overlay.
static string Stamped(Texture2D texture, Texture2D plain)
{
    var pixels = texture.GetPixels32();
    var basePixels = plain && plain != texture && plain.width == texture.width && plain.height == texture.height ? plain.GetPixels32() : null;
    var count = 0;
    for (var i = 0; i < pixels.Length; i++)
        if (basePixels == null ? pixels[i].a > 0 : !pixels[i].Equals(basePixels[i])) count++;
    return ", " + count + " of " + pixels.Length + " texels stamped";
}

// A key name (a KeyCode, or Up/Down/Left/Right for the arrows) or a pad button name (JoyButtonA,
// JoyDPadDown, ...); held when down is set.
static void Key(string name, bool? down)
{
    if (Enum.TryParse(name, out KeyCode key) || Enum.TryParse(name + "Arrow", out key))
    {
        if (down == null) Driver.Press(key);
        else Driver.Hold(key, down.Value);
    }
    else if (down == null) ZInput.Press(name);
    else ZInput.Hold(name, down.Value);
}
