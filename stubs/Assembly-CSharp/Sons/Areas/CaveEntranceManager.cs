// Stand-in for Assembly-CSharp (Sons.Areas.CaveEntranceManager): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Areas
{
    public partial class CaveEntranceManager : global::Il2CppSystem.Object
    {
        public CaveEntranceManager(nint pointer) : base(pointer) { }
        public CaveEntranceManager() : base(global::System.IntPtr.Zero) { }
        public static bool IsInCaves { get; set; }
        public static bool IsInDeepCaves { get; set; }
        public static global::Il2CppSystem.Action<global::Sons.Areas.AreaMask, global::Sons.Areas.AreaMask, global::Sons.Areas.PlayerType> _onAreaMaskChanged;
        public static global::Il2CppSystem.Action<global::Sons.Areas.AreaMask, global::Sons.Areas.AreaMask, global::Sons.Areas.PlayerType> _onAreaMaskChangedPersistent;
        public static global::Il2CppSystem.Action<bool> _onDeepCavesChanged;
        public static object CurrentAreaMask { get; set; }
    }
}
