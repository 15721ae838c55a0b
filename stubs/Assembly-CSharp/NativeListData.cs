// Stand-in for Assembly-CSharp (NativeListData): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class NativeListData : global::Il2CppSystem.Object
{
    public NativeListData(nint pointer) : base(pointer) { }
    public NativeListData() : base(global::System.IntPtr.Zero) { }
    public static object system;
    public static int length;
    public static object capacity;
}
