// Stand-in for SonsSdk (SonsSdk.RedloaderModSerializer): only the members Dortelio calls.
namespace SonsSdk;

/// <summary>
/// The "Mod" serializer injected into the game's save system: it hands the game the mods' save
/// data and takes it back, through the save driver.
/// </summary>
public partial class RedloaderModSerializer : Il2CppSystem.Object
{
    /// <summary>The one serializer the save driver owns.</summary>
    public static RedloaderModSerializer? Instance { get; set; }

    public RedloaderModSerializer(IntPtr pointer) : base(pointer)
    {
    }

    public RedloaderModSerializer() : base(IntPtr.Zero)
    {
    }

    public string Name => "Mod";

    public ModSaveData Serialize() => SonsSaveTools.Driver.Serialize();

    public void Deserialize(string data) => SonsSaveTools.Driver.Deserialize(ref data);
}
