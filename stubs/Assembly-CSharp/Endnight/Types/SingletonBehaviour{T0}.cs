// Stand-in for Assembly-CSharp (Endnight.Types.SingletonBehaviour): only the members Dortelio calls; the instance the game creates, no game logic.
#nullable disable
namespace Endnight.Types
{
    public partial class SingletonBehaviour<T0> : global::UnityEngine.MonoBehaviour
    {
        public SingletonBehaviour(nint pointer) : base(pointer) { }
        public SingletonBehaviour() : base() { }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public static bool TryGetInstance(out T0 arg0) { arg0 = _instance; return arg0 != null; }
        /// <summary>The engine's Awake: the first instance the game creates becomes the singleton.</summary>
        public void Awake() { if (_instance != null) return; _instance = (T0)(object)this; HasInstance = true; }
        public static T0 _instance;
        public static bool HasInstance { get; set; }
    }
}
