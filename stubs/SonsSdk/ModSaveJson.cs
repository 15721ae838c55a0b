// Stand-in for SonsSdk (SonsSdk.ModSaveJson): only the members Dortelio calls.
using System.Text.Json;

namespace SonsSdk;

/// <summary>The mod save's list of named payloads as JSON.</summary>
public static partial class ModSaveJson
{
    public static string Serialize(List<NamedSaveData> saveData) => JsonSerializer.Serialize(saveData);

    public static List<NamedSaveData>? Deserialize(string json) => JsonSerializer.Deserialize<List<NamedSaveData>>(json);
}
