// Stand-in for Assembly-CSharp (Endnight.Types.SingletonBoltBehaviour): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Endnight.Types
{
    public partial class SingletonBoltBehaviour<T0> : global::UnityEngine.MonoBehaviour
    {
        public SingletonBoltBehaviour(nint pointer) : base(pointer) { }
        public SingletonBoltBehaviour() : base() { }
        public static T0 _instance;
        public static bool TryGetInstance(out T0 instance) { instance = _instance; return instance != null; }
        /// <summary>The engine's Awake: the first instance the game creates becomes the singleton.</summary>
        public void Awake() { if (_instance == null) _instance = (T0)(object)this; }
    }
}
