// Stand-in for Assembly-CSharp (Sons.Save.SaveGameManager): only the members Dortelio calls; the save manager the game creates, writing its archive; no game logic.
#nullable disable
namespace Sons.Save
{
    public partial class SaveGameManager : global::Endnight.Types.SingletonBehaviour<global::Sons.Save.SaveGameManager>
    {
        public SaveGameManager(nint pointer) : base(pointer) { }
        public SaveGameManager() : base() { }
        public static global::Il2CppSystem.Collections.Generic.List<global::Sons.Save.IRegisteredSerializer> _serializerQueue;
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public static void RegisterSerializer(object arg0) {  }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public static TM0 GetData<TM0>(object arg0, object arg1) {  return default!; }
        public static bool _setupSavePaths;
        public static global::Sons.Save.SaveGameType _activeSaveGameType;
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public static void RegisterSerializer(object arg0, bool arg1) {  }
        public bool _loadingInProgress;
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public static TM0 Deserialize<TM0>(string arg0) {  return default!; }
        public global::Il2CppSystem.Collections.Generic.List<global::Sons.Save.IRegisteredSerializer> _serializers;
        /// <summary>Loads the save in dir: true when its archive is there.</summary>
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public bool Load(string dir, global::Sons.Save.SaveGameType saveGameType) { return global::System.IO.File.Exists(global::System.IO.Path.Combine(dir, ArchiveName)); }
        /// <summary>The world's save folder, as the game set it up.</summary>
        public string _saveDirectory;
        public const string ArchiveName = "SaveData.zip";
        /// <summary>Writes the save archive into dir (the game name and what was saved).</summary>
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void Save(string dir, string gameName, bool savePlayerOnly)
        {
            global::System.IO.Directory.CreateDirectory(dir);
            using var archive = new global::System.IO.Compression.ZipArchive(global::System.IO.File.Create(global::System.IO.Path.Combine(dir, ArchiveName)), global::System.IO.Compression.ZipArchiveMode.Create);
            using var writer = new global::System.IO.StreamWriter(archive.CreateEntry("SaveData.json").Open());
            writer.Write("{\"gameName\":\"" + gameName + "\",\"savePlayerOnly\":" + (savePlayerOnly ? "true" : "false") + "}");
        }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void ReadJsonZip(string arg0, global::Sons.Save.SaveGameManager arg1, global::Sons.Save.SaveGameType arg2) {  }
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void ReadJsonFromFiles(string arg0, global::Sons.Save.SaveGameManager arg1, global::Sons.Save.SaveGameType arg2) {  }
    }
}
