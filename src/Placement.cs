/*
 * Declares six mark positions: back, front and each limb.
 */
namespace MarkYourGear
{
    internal enum Placement { Back, Front, LeftArm, RightArm, LeftLeg, RightLeg }
}
