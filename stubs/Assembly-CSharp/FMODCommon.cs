// Stand-in for Assembly-CSharp (FMODCommon): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class FMODCommon : global::Il2CppSystem.Object
{
    public FMODCommon(nint pointer) : base(pointer) { }
    public FMODCommon() : base(global::System.IntPtr.Zero) { }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public static void PlayOneshot(string arg0, object arg1, object arg2, global::Il2CppSystem.Object[] arg3) {  }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public static void PlayOneshotNetworked(string arg0, global::UnityEngine.Transform arg1, object arg2) {  }
    public partial class NetworkRole : global::Il2CppSystem.Object
    {
        public NetworkRole(nint pointer) : base(pointer) { }
        public NetworkRole() : base(global::System.IntPtr.Zero) { }
        public static object Server { get; set; }
        public static object Auto { get; set; }
    }
}
