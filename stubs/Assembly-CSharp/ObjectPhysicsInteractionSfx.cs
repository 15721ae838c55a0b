// Stand-in for Assembly-CSharp (ObjectPhysicsInteractionSfx): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class ObjectPhysicsInteractionSfx : global::UnityEngine.MonoBehaviour
{
    public ObjectPhysicsInteractionSfx(nint pointer) : base(pointer) { }
    public ObjectPhysicsInteractionSfx() : base(global::System.IntPtr.Zero) { }
    public global::UnityEngine.Rigidbody _rigidBody;
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void ValidateRigidBody() {  }
    public int _contactPointCount;
    public int _inWaterCount;
    public float _requiredVelocityToTriggerSfx;
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void RefreshVelocityCache() {  }
    public float _velocitySqrMagnitudeCache;
    public global::PhysicsSfxData _physicsSfxData;
    public bool _isAnItem;
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public global::Sons.Items.Core.ItemData GetItemData() {  return default!; }
    public static string MouseoverEventPath { get; set; }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void PlayEvent(string arg0, global::UnityEngine.Vector3 arg1) {  }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void OnCollisionEnter(global::UnityEngine.Collision arg0) {  }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void TryTriggerHardSurfaceImpact(global::UnityEngine.Collider arg0) {  }
}
