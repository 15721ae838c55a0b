// Stand-in for Assembly-CSharp (Sons.Ai.Vail.State): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Ai.Vail
{
    public partial class State : global::Il2CppSystem.Object
    {
        public State(nint pointer) : base(pointer) { }
        public State() : base(global::System.IntPtr.Zero) { }
        public int _id;
        public string _name;
        public static global::Sons.Ai.Vail.State World { get; set; }
    }
}
