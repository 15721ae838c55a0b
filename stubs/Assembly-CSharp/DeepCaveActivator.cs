// Stand-in for Assembly-CSharp (DeepCaveActivator): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class DeepCaveActivator : global::Il2CppSystem.Object
{
    public DeepCaveActivator(nint pointer) : base(pointer) { }
    public DeepCaveActivator() : base(global::System.IntPtr.Zero) { }
    public global::Il2CppSystem.Collections.Generic.List<global::UnityEngine.GameObject> _objectsToActivateEnterDeepCaves;
    public global::Il2CppSystem.Collections.Generic.List<global::UnityEngine.GameObject> _objectsToDeactivateEnterDeepCaves;
    public global::Il2CppSystem.Collections.Generic.List<global::UnityEngine.GameObject> _objectsToActivateExitDeepCaves;
    public global::Il2CppSystem.Collections.Generic.List<global::UnityEngine.GameObject> _objectsToDeactivateExitDeepCaves;
}
