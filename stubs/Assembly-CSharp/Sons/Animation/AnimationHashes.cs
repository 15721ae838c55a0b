// Stand-in for Assembly-CSharp (Sons.Animation.AnimationHashes): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Animation
{
    public partial class AnimationHashes : global::Il2CppSystem.Object
    {
        public AnimationHashes(nint pointer) : base(pointer) { }
        public AnimationHashes() : base(global::System.IntPtr.Zero) { }
        public static object deathBoolHash;
        public static object knockBackTriggerHash;
        public static int getupHash;
        public static object jumpTypeHash;
        public static object stickBlockHash;
        public static object TwoArmBlockHash { get; set; }
        public static object singleArmBlockHash;
        public static object injuredBoolHash;
        public static object firstDeathHash;
        public static object EmptyWeaponHash { get; set; }
        public static object attackHash;
        public static object drawBowBoolHash;
        public static int LeftHandWidePoseBlendHash { get; set; }
        public static int RightHandHeldItemIdHash { get; set; }
        public static int RightHandHeldItemIdFloatHash { get; set; }
        public static int shellRideHash;
        public static int shellRideToIdleHash;
    }
}
