// Stand-in for Assembly-CSharp (Endnight.Types.SingletonBehaviour): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Endnight.Types
{
    public partial class SingletonBehaviour<T0> : global::Il2CppSystem.Object
    {
        public SingletonBehaviour(nint pointer) : base(pointer) { }
        public SingletonBehaviour() : base(global::System.IntPtr.Zero) { }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public static bool TryGetInstance(out global::Sons.Inventory.WorldItemManager arg0) { arg0 = default!; return default!; }
        public static global::Construction.RuntimeStructureDatabase _instance;
        public static bool HasInstance { get; set; }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public static bool TryGetInstance(out global::StructureCraftingSystem arg0) { arg0 = default!; return default!; }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public static bool TryGetInstance(out global::DedicatedServerAutosave arg0) { arg0 = default!; return default!; }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public static bool TryGetInstance(out global::Sons.Gameplay.SleepingManager arg0) { arg0 = default!; return default!; }
    }
}
