// Stand-in for Assembly-CSharp (Sons.Ai.Vail.VailActorManager): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Ai.Vail
{
    public partial class VailActorManager : global::UnityEngine.MonoBehaviour
    {
        public VailActorManager(nint pointer) : base(pointer) { }
        public VailActorManager() : base() { }
        public static global::Sons.Ai.Vail.VailActorManager _instance;
        public global::Il2CppSystem.Collections.Generic.List<global::Sons.Ai.Vail.VailActor> _activeActors;
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void RemoveActorInternal(global::Sons.Ai.Vail.VailActor arg0) {  }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void DestroyActor(global::Sons.Ai.Vail.VailActor arg0) {  }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void ClearActorManagedStimuli(global::Sons.Ai.Vail.VailActor arg0) {  }
    }
}
