// Stand-in for Assembly-CSharp (Input): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class Input : global::Il2CppSystem.Object
{
    public Input(nint pointer) : base(pointer) { }
    public Input() : base(global::System.IntPtr.Zero) { }
    public static global::UnityEngine.Vector2 mousePosition;
    public static global::System.Func<global::UnityEngine.KeyCode, bool> GetKeyDown { get; set; }
    public static global::System.Func<global::UnityEngine.KeyCode, bool> GetKey { get; set; }
    public static global::System.Func<global::UnityEngine.KeyCode, bool> GetKeyUp { get; set; }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public static bool GetMouseButtonDown(int arg0) {  return default!; }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public static bool GetMouseButton(int arg0) {  return default!; }
    public static bool anyKeyDown;
    public static global::FMOD.VECTOR mouseScrollDelta;
}
