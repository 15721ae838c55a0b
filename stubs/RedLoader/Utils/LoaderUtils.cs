// Stand-in for RedLoader (RedLoader.Utils.LoaderUtils): only the members Dortelio calls.
using System.Text.Json;

namespace RedLoader.Utils;

public static partial class LoaderUtils
{
    private static readonly JsonSerializerOptions Options = new() { IncludeFields = true };

    public static string JsonSerialize<T>(T value) => JsonSerializer.Serialize(value, Options);

    public static T JsonDeserialize<T>(string json) => JsonSerializer.Deserialize<T>(json, Options)!;
}
