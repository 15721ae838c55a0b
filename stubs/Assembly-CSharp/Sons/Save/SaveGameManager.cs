// Stand-in for Assembly-CSharp (Sons.Save.SaveGameManager): only the members Dortelio calls; plain fields, no game logic.
#nullable disable
namespace Sons.Save
{
    public partial class SaveGameManager : global::UnityEngine.MonoBehaviour
    {
        public SaveGameManager(nint pointer) : base(pointer) { }
        public SaveGameManager() : base(global::System.IntPtr.Zero) { }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public static bool TryGetInstance(out global::Sons.Save.SaveGameManager arg0) { arg0 = default!; return default!; }
        public static global::Il2CppSystem.Collections.Generic.List<global::Sons.Save.IRegisteredSerializer> _serializerQueue;
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public static void RegisterSerializer(object arg0) {  }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public static TM0 GetData<TM0>(object arg0, object arg1) {  return default!; }
        public static bool _setupSavePaths;
        public static object _activeSaveGameType;
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public static void RegisterSerializer(object arg0, bool arg1) {  }
        public bool _loadingInProgress;
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public static TM0 Deserialize<TM0>(string arg0) {  return default!; }
        public global::Il2CppSystem.Collections.Generic.List<global::Sons.Save.IRegisteredSerializer> _serializers;
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void Load(string arg0, global::Sons.Save.SaveGameType arg1) {  }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void Save(string arg0, string arg1, bool arg2) {  }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void ReadJsonZip(string arg0, global::Sons.Save.SaveGameManager arg1, global::Sons.Save.SaveGameType arg2) {  }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void ReadJsonFromFiles(string arg0, global::Sons.Save.SaveGameManager arg1, global::Sons.Save.SaveGameType arg2) {  }
    }
}
