// Stand-in for Assembly-CSharp (Sons.Items.Core.EquipmentSlot): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Items.Core
{
    public enum EquipmentSlot
    {
        RightHand,
        Accessory,
        Left,
        Right,
        Primary,
        LeftHand,
        Chest,
        Feet,
        FullBody,
        EyesWorn,
        HeldLeftOrRight,
    }
}
