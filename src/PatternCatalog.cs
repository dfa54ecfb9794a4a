/*
 * Holds the fixed list of emblem patterns and the category names that group them, and resolves
 * patterns by id or by position within a category. A pattern's Category is an index into
 * Categories. At and Index count positions by walking Patterns in declaration order, so for an id
 * in Patterns, At(category, Index(id)) returns that pattern again. Reordering or inserting entries
 * shifts those positions. Find also recognises one legacy id that is kept outside the list.
 */
using System;

namespace MarkYourGear {
  /// <summary>
  /// Immutable description of one pattern: every field is readonly and is set once in the
  /// constructor.
  /// </summary>
  public sealed class PatternInfo {
    public readonly string Id, Name, Resource;
    public readonly int Category;
    public PatternInfo(string id, string name, int category, string resource = null) {
      // Without an explicit resource the name is derived from the id, so "stag" becomes
      // "Patterns.stag"; raven_crest passes "Patterns.raven" instead.
      Id = id; Name = name; Category = category; Resource = resource ?? ("Patterns." + id);
    }
  }
  public static class PatternCatalog {
    /// <summary>
    /// Position in this array is the Category value a PatternInfo stores, so 0 is Beasts and 7 is
    /// Thigh designs.
    /// </summary>
    public static readonly string[] Categories = {
      "Beasts", "Viking symbols", "Nature", "Nordic patterns", "Dark designs",
      "Clan marks", "Sleeve designs", "Thigh designs"
    };
    /// <summary>
    /// Entries of one category are not contiguous; for example, lynx (category 0) follows the
    /// category 5 entries. Positions within a category still follow this declaration order, so
    /// appending an entry keeps existing indices and inserting one shifts them.
    /// </summary>
    public static readonly PatternInfo[] Patterns = {
      new PatternInfo("raven_crest", "Raven", 0, "Patterns.raven"), new PatternInfo("stag", "Stag", 0), new PatternInfo("wolf", "Wolf", 0), new PatternInfo("bear", "Bear", 0),
      new PatternInfo("boar", "Boar", 0), new PatternInfo("serpent", "Serpent", 0), new PatternInfo("dragon", "Dragon", 0), new PatternInfo("eagle", "Eagle", 0), new PatternInfo("fox", "Fox", 0), new PatternInfo("owl", "Owl", 0), new PatternInfo("longship", "Longship", 1), new PatternInfo("crossed_axes", "Crossed Axes", 1), new PatternInfo("round_shield", "Round Shield", 1), new PatternInfo("hammer", "Hammer", 1), new PatternInfo("horn", "Horn", 1), new PatternInfo("flaming_sword", "Flaming Sword", 1), new PatternInfo("spear", "Spear", 1), new PatternInfo("anchor", "Anchor", 1), new PatternInfo("helmet", "Helmet", 1), new PatternInfo("oath_ring", "Oath Ring", 1), new PatternInfo("world_tree", "World Tree", 2), new PatternInfo("oak_leaf", "Oak Leaf", 2), new PatternInfo("mountain", "Mountain", 2), new PatternInfo("sun", "Sun", 2), new PatternInfo("crescent_moon", "Crescent Moon", 2), new PatternInfo("snowflake", "Snowflake", 2), new PatternInfo("pine", "Pine", 2), new PatternInfo("ocean_wave", "Ocean Wave", 2), new PatternInfo("thistle", "Thistle", 2), new PatternInfo("lightning", "Lightning", 2), new PatternInfo("knotwork_circle", "Knotwork Circle", 3), new PatternInfo("interwoven_beasts", "Interwoven Beasts", 3), new PatternInfo("winged_crest", "Winged Crest", 3), new PatternInfo("angular_border", "Angular Border", 3), new PatternInfo("braided_diamond", "Braided Diamond", 3), new PatternInfo("serpent_knot", "Serpent Knot", 3), new PatternInfo("woven_cross", "Woven Cross", 3), new PatternInfo("triple_spiral", "Triple Spiral", 3), new PatternInfo("endless_knot", "Endless Knot", 3), new PatternInfo("woven_star", "Woven Star", 3), new PatternInfo("skull", "Skull", 4), new PatternInfo("skeletal_raven", "Skeletal Raven", 4), new PatternInfo("serpent_ring", "Serpent Ring", 4), new PatternInfo("claw_marks", "Claw Marks", 4), new PatternInfo("bat", "Bat", 4), new PatternInfo("spider", "Spider", 4), new PatternInfo("broken_antlers", "Broken Antlers", 4), new PatternInfo("hooded_wraith", "Hooded Wraith", 4), new PatternInfo("bone_blades", "Bone Blades", 4), new PatternInfo("thorn_heart", "Thorn Heart", 4), new PatternInfo("crown", "Crown", 5), new PatternInfo("broken_shield", "Broken Shield", 5), new PatternInfo("wolf_pack", "Wolf Pack", 5), new PatternInfo("antwerp_mongols", "Antwerp Mongols", 5),
      new PatternInfo("raven_banner", "Raven Banner", 5), new PatternInfo("stag_guard", "Stag Guard", 5), new PatternInfo("mountain_fort", "Mountain Fort", 5), new PatternInfo("twin_bears", "Twin Bears", 5), new PatternInfo("sea_raiders", "Sea Raiders", 5), new PatternInfo("flame_watch", "Flame Watch", 5), new PatternInfo("lynx", "Lynx", 0), new PatternInfo("runic_anvil", "Runic Anvil", 1), new PatternInfo("aurora_peak", "Aurora Peak", 2), new PatternInfo("triquetra", "Triquetra", 3), new PatternInfo("draugr_mask", "Draugr Mask", 4), new PatternInfo("guardian_crest", "Guardian Crest", 5), new PatternInfo("sleeve_serpent", "Sleeve Serpent", 6), new PatternInfo("sleeve_feather", "Raven Feather", 6), new PatternInfo("sleeve_knot", "Diamond Braid", 6), new PatternInfo("thigh_stag", "Stag Sentinel", 7), new PatternInfo("thigh_blade", "Winged Blade", 7), new PatternInfo("thigh_guard", "Wolf Guard", 7), new PatternInfo("sleeve_wolf_fang", "Wolf Fang", 6), new PatternInfo("sleeve_raven_flight", "Raven Flight", 6), new PatternInfo("sleeve_spear_braid", "Spear Braid", 6), new PatternInfo("sleeve_oak_sprig", "Oak Sprig", 6), new PatternInfo("sleeve_pine_branch", "Pine Branch", 6), new PatternInfo("sleeve_storm_bolt", "Storm Bolt", 6), new PatternInfo("sleeve_wave_chain", "Wave Chain", 6), new PatternInfo("sleeve_moon_phases", "Moon Phases", 6), new PatternInfo("sleeve_ember_spire", "Ember Spire", 6), new PatternInfo("sleeve_antler_tine", "Antler Tine", 6), new PatternInfo("sleeve_fish_hook", "Fish Hook", 6), new PatternInfo("sleeve_bear_claws", "Bear Claws", 6), new PatternInfo("sleeve_dragon_scale", "Dragon Scale", 6), new PatternInfo("sleeve_arrow_fletch", "Arrow Fletch", 6), new PatternInfo("sleeve_oath_chain", "Oath Chain", 6), new PatternInfo("sleeve_frost_shard", "Frost Shard", 6), new PatternInfo("sleeve_thorn_vine", "Thorn Vine", 6), new PatternInfo("thigh_boar_crest", "Boar Crest", 7), new PatternInfo("thigh_bear_totem", "Bear Totem", 7), new PatternInfo("thigh_raven_spear", "Raven Spear", 7), new PatternInfo("thigh_dragon_guard", "Dragon Guard", 7), new PatternInfo("thigh_elk_banner", "Elk Banner", 7), new PatternInfo("thigh_longship_prow", "Longship Prow", 7), new PatternInfo("thigh_axe_oath", "Axe Oath", 7), new PatternInfo("thigh_mountain_watch", "Mountain Watch", 7), new PatternInfo("thigh_world_tree_root", "World Tree Root", 7), new PatternInfo("thigh_sun_sentinel", "Sun Sentinel", 7), new PatternInfo("thigh_moon_guardian", "Moon Guardian", 7), new PatternInfo("thigh_frost_crown", "Frost Crown", 7), new PatternInfo("thigh_sea_serpent", "Sea Serpent", 7), new PatternInfo("thigh_forge_heart", "Forge Heart", 7), new PatternInfo("thigh_eagle_watch", "Eagle Watch", 7), new PatternInfo("thigh_knot_pillar", "Knot Pillar", 7), new PatternInfo("thigh_valkyrie_wing", "Valkyrie Wing", 7)
    };
    /// <summary>
    /// Answers the old id "raven" without appearing in Patterns, so it never counts in Count or At.
    /// It gets the default resource "Patterns.raven", the same one raven_crest names.
    /// </summary>
    private static readonly PatternInfo LegacyRaven = new PatternInfo("raven", "Raven (classic)", 0);
    /// <summary>
    /// Linear search by exact id; returns null when nothing matches.
    /// </summary>
    public static PatternInfo Find(string id) { if (id == "raven") return LegacyRaven; foreach (var p in Patterns) if (p.Id == id) return p; return null; }
    public static int Count(int category) { int n = 0; foreach (var p in Patterns) if (p.Category == category) n++; return n; }
    public static PatternInfo At(int category, int index) {
      // Wraps index into 0..count-1 in both directions: with the 11 Beasts entries, -1 becomes 10
      // (Lynx) and 11 becomes 0 (Raven). A category with no entries makes count zero, and the
      // modulo then throws DivideByZeroException.
      int count = Count(category); index = ((index % count) + count) % count;
      // Counts down through matching entries only and returns the one at which the wrapped index
      // reaches zero.
      foreach (var p in Patterns) if (p.Category == category && index-- == 0) return p;
      throw new ArgumentOutOfRangeException("category");
    }
    public static int Index(string id) {
      // Goes through Find, so an unknown id returns -1 early.
      var pattern = Find(id); if (pattern == null) return -1;
      // Counts only entries that share the pattern's category, so wolf returns 2. The legacy
      // "raven" resolves to category 0 but matches no entry here, so it falls through to -1.
      int n = 0; foreach (var p in Patterns) if (p.Category == pattern.Category) { if (p.Id == id) return n; n++; }
      return -1;
    }
  }
}
