// Stand-in for Assembly-CSharp (Sons.Ai.Vail.Priority): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Ai.Vail
{
    public partial class Priority : global::Il2CppSystem.Object
    {
        public Priority(nint pointer) : base(pointer) { }
        public Priority() : base(global::System.IntPtr.Zero) { }
        public static global::Sons.Ai.Vail.Priority Ignored { get; set; }
    }
}
