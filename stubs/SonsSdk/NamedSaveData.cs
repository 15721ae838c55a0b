// Stand-in for SonsSdk (SonsSdk.NamedSaveData): only the members Dortelio calls.
namespace SonsSdk;

/// <summary>One saveable's payload in the mod save.</summary>
public partial class NamedSaveData
{
    public string Name { get; set; } = null!;

    public string Data { get; set; } = null!;
}
