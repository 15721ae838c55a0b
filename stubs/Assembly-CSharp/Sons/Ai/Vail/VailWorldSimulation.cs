// Stand-in for Assembly-CSharp (Sons.Ai.Vail.VailWorldSimulation): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Ai.Vail
{
    public partial class VailWorldSimulation : global::UnityEngine.MonoBehaviour
    {
        public VailWorldSimulation(nint pointer) : base(pointer) { }
        public VailWorldSimulation() : base() { }
        public static global::Sons.Ai.Vail.VailWorldSimulation _instance;
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void AddActor(global::WorldSimActor actor, bool onLoad) {  }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void RemoveActor(global::WorldSimActor removeActor) {  }
        public float TimeInHours { get; set; }
    }
}
