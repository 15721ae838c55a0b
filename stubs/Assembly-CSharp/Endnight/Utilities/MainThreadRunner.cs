// Stand-in for Assembly-CSharp (Endnight.Utilities.MainThreadRunner): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Endnight.Utilities
{
    public partial class MainThreadRunner : global::UnityEngine.MonoBehaviour
    {
        public MainThreadRunner(nint pointer) : base(pointer) { }
        public MainThreadRunner() : base(global::System.IntPtr.Zero) { }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public static void RemoveFromUpdate(ref int arg0) {  }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public static void RemoveFromFixedUpdate(ref int arg0) {  }
        public static global::Endnight.Utilities.MainThreadRunner _instance;
        public global::Il2CppSystem.Collections.Generic.List<global::Endnight.Utilities.MainThreadRunner.ActionLink> _fixedUpdateActions;
        public global::Il2CppSystem.Collections.Generic.List<int> _fixedUpdateActionKeys;
        public partial class ActionLink : global::Il2CppSystem.Object
        {
            public ActionLink(nint pointer) : base(pointer) { }
            public ActionLink() : base(global::System.IntPtr.Zero) { }
            public global::Il2CppSystem.Action TargetAction { get; set; }
            public object _actionLinkType;
            public global::Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase ComponentReference { get; set; }
        }
        public partial class ActionLinkType : global::Il2CppSystem.Object
        {
            public ActionLinkType(nint pointer) : base(pointer) { }
            public ActionLinkType() : base(global::System.IntPtr.Zero) { }
            public static object FixedAction { get; set; }
        }
    }
}
