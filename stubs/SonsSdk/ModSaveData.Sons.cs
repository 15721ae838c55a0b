// Stand-in for SonsSdk (SonsSdk.ModSaveData): only the members Dortelio calls.
using Il2CppInterop.Runtime.InteropTypes.Fields;

namespace SonsSdk;

/// <summary>The injected save container a mod's serializer hands to the game: one JSON string.</summary>
public partial class ModSaveData : Il2CppSystem.Object
{
    public Il2CppStringField ModData = new();

    public ModSaveData(nint pointer) : base(pointer) { }

    public ModSaveData(string modData) : base(IntPtr.Zero) => ModData.Set(modData);
}
