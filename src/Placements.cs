
/*
 * Maps gear to the body placements an emblem can go on, and maps each placement to its storage key
 * and on-screen label. Limb and Leg compare the enum's numeric value, so they depend on the order
 * in which Placement declares its members.
 */
namespace MarkYourGear {
  internal static class Placements {
    internal static readonly Placement[] Cape = { Placement.Back };
    internal static readonly Placement[] Chest = { Placement.Back, Placement.Front, Placement.LeftArm, Placement.RightArm };
    internal static readonly Placement[] Legs = { Placement.LeftLeg, Placement.RightLeg };
    internal static bool Limb(Placement p) { return (int)p >= 2; }
    internal static bool Leg(Placement p) { return (int)p >= 4; }
    internal static string Key(Placement p) {
      if (p == Placement.Back) return "MarkYourGear.Emblem";
      if (p == Placement.Front) return "MarkYourGear.FrontEmblem";
      // Other placements use their enum name, so LeftArm gives "MarkYourGear.LeftArmEmblem".
      return "MarkYourGear." + p + "Emblem";
    }
    internal static string Label(Placement p) {
      if (p == Placement.LeftLeg) return "Left thigh";
      if (p == Placement.RightArm) return "Right sleeve";
      if (p == Placement.LeftArm) return "Left sleeve";
      if (p == Placement.Front) return "Front";
      if (p == Placement.Back) return "Back";
      return "Right thigh";
    }
    internal static Placement[] Targets(Placement p, bool both) {
      // With both set, a sleeve or thigh expands to the matching pair; a non-limb placement stays
      // single.
      if (!both || !Limb(p)) return new[] { p };
      return Leg(p) ? Legs : new[] { Placement.LeftArm, Placement.RightArm };
    }
    internal static string SelectionLabel(Placement p, bool both) {
      if (!both || !Limb(p)) return Label(p);
      return Leg(p) ? "Both thighs" : "Both sleeves";
    }
    internal static Placement[] For(ItemDrop.ItemData item) {
      return Gear.IsChest(item) ? Chest : Gear.IsLegs(item) ? Legs : Cape;
    }
  }
}
