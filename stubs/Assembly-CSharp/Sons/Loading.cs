// Stand-in for Assembly-CSharp (Sons.Loading): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons
{
    public partial class Loading : global::Il2CppSystem.Object
    {
        public Loading(nint pointer) : base(pointer) { }
        public Loading() : base(global::System.IntPtr.Zero) { }
        public static object SonsSceneManager { get; set; }
    }
}
