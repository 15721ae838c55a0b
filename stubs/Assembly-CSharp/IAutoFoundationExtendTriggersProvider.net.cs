// Stand-in for Assembly-CSharp (IAutoFoundationExtendTriggersProvider): the trigger list Dortelio reads.
#nullable disable
public partial class IAutoFoundationExtendTriggersProvider
{
    public global::Il2CppSystem.Collections.Generic.List<global::UnityEngine.BoxCollider> _extendTriggers;

    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public global::Il2CppSystem.Collections.Generic.List<global::UnityEngine.BoxCollider> GetExtendTriggers() => _extendTriggers;
}
