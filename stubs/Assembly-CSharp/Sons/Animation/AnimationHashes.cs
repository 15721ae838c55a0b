// Stand-in for Assembly-CSharp (Sons.Animation.AnimationHashes): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Animation
{
    public partial class AnimationHashes : global::Il2CppSystem.Object
    {
        public AnimationHashes(nint pointer) : base(pointer) { }
        public AnimationHashes() : base(global::System.IntPtr.Zero) { }
        public static string deathBoolHash;
        public static string knockBackTriggerHash;
        public static int getupHash;
        public static string jumpTypeHash;
        public static string stickBlockHash;
        public static string TwoArmBlockHash { get; set; }
        public static string singleArmBlockHash;
        public static string injuredBoolHash;
        public static string firstDeathHash;
        public static string EmptyWeaponHash { get; set; }
        public static string attackHash;
        public static string drawBowBoolHash;
        public static int LeftHandWidePoseBlendHash { get; set; }
        public static int RightHandHeldItemIdHash { get; set; }
        public static int RightHandHeldItemIdFloatHash { get; set; }
        public static int shellRideHash;
        public static int shellRideToIdleHash;
    }
}
