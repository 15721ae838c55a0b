// Stand-in for Assembly-CSharp (ProjectileImpactObject): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class ProjectileImpactObject : global::UnityEngine.MonoBehaviour
{
    public ProjectileImpactObject(nint pointer) : base(pointer) { }
    public ProjectileImpactObject() : base(global::System.IntPtr.Zero) { }
    public bool _alignToVelocity;
    public object _impactReplicationType;
    public string _impactAudioEvent;
}
