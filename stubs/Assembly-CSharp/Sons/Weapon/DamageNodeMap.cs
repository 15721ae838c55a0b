// Stand-in for Assembly-CSharp (Sons.Weapon.DamageNodeMap): the damage node id table a DamageNode reads; plain fields, no game logic.
#nullable disable
namespace Sons.Weapon
{
    public partial class DamageNodeMap : global::UnityEngine.ScriptableObject
    {
        public DamageNodeMap(nint pointer) : base(pointer) { }
        public DamageNodeMap() : base(global::System.IntPtr.Zero) { }
        public global::Il2CppSystem.Collections.Generic.List<global::Sons.Weapon.DamageNodeMap.NodeId> _ids;
        public partial class NodeId : global::Il2CppSystem.Object
        {
            public NodeId(nint pointer) : base(pointer) { }
            public NodeId() : base(global::System.IntPtr.Zero) { }
            public string _name;
            public int _id;
        }
    }
}
