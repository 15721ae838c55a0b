// Stand-in for Assembly-CSharp (SuperStructureManager): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
public partial class SuperStructureManager : global::UnityEngine.MonoBehaviour
{
    public SuperStructureManager(nint pointer) : base(pointer) { }
    public SuperStructureManager() : base(global::System.IntPtr.Zero) { }
    public static object _instance;
    public static bool _skipRoomCalculations;
    public object _allSuperStructures;
}
