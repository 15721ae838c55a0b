// Stand-in for Assembly-CSharp (DedicatedServerAutosave): only the members Dortelio calls; a queued or immediate save goes to the save manager; no game logic.
#nullable disable
public partial class DedicatedServerAutosave : global::Endnight.Types.SingletonBehaviour<global::DedicatedServerAutosave>
{
    public DedicatedServerAutosave(nint pointer) : base(pointer) { }
    public DedicatedServerAutosave() : base() { }
    public bool _autosaveQueued;
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public static void QueueAutosave() { if (TryGetInstance(out var autosave)) autosave._autosaveQueued = true; }
    /// <summary>A queued autosave runs on the next frame.</summary>
    public void Update() { if (!_autosaveQueued) return; _autosaveQueued = false; SaveImmediate(); }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public static void SaveImmediate() { if (global::Sons.Save.SaveGameManager.TryGetInstance(out var saves)) saves.Save(saves._saveDirectory, "SonsMain", false); }
    public global::Il2CppSystem.Object _timer;
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public bool IsReadyToSave() { return global::Sons.Save.SaveGameManager.TryGetInstance(out var saves) && !saves._loadingInProgress && saves._saveDirectory != null; }
}
