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

    /// <summary>An injected class's constructor: the object gets its own pointer, as the game's objects have.</summary>
    public RedloaderModSerializer() : base(Il2CppInterop.Runtime.Injection.ClassInjector.DerivedConstructorPointer<RedloaderModSerializer>()) =>
        Il2CppInterop.Runtime.Injection.ClassInjector.DerivedConstructorBody(this);

    public string Name => "Mod";

    public ModSaveData Serialize() => SonsSaveTools.Driver.Serialize();

    public void Deserialize(string data) => SonsSaveTools.Driver.Deserialize(ref data);
}
