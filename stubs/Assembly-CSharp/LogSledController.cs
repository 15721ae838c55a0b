// Stand-in for Assembly-CSharp (LogSledController): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class LogSledController : global::UnityEngine.MonoBehaviour
{
    public LogSledController(nint pointer) : base(pointer) { }
    public LogSledController() : base(global::System.IntPtr.Zero) { }
    public global::Sons.Crafting.Structures.ScrewStructureWithStorageMobile _screwStructure;
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public global::BoltEntity GetBoltEntity() {  return default!; }
    public global::UnityEngine.Rigidbody _rigidbody;
    public bool _isLocalPlayerConnected;
    public bool _isDisconnectingPlayer;
    public global::Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase _localPlayerController;
    public global::Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase _disconnectedCallback;
    public global::Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase _currentIkTargetsController;
    public global::Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase _currentBoltPlayerSetup;
    public global::Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase _playerCollidersInstance;
    public int Length { get; set; }
    public object this[int index] { get => default!; set { } }
}
