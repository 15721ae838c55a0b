// Stand-in for Assembly-CSharp (PrefabComponentEnabler): the behaviours a scene template enables later; plain fields, no game logic.
#nullable disable
public partial class PrefabComponentEnabler
{
    public partial class ComponentList : global::Il2CppSystem.Object
    {
        public ComponentList(nint pointer) : base(pointer) { }
        public ComponentList() : base(global::System.IntPtr.Zero) { }
        public global::Il2CppSystem.Collections.Generic.List<global::UnityEngine.MonoBehaviour> _items;

        public global::Il2CppSystem.Collections.Generic.List<global::UnityEngine.MonoBehaviour> Get() => _items;
    }
}
