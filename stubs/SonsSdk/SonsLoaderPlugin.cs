// Stand-in for SonsSdk (SonsSdk.SonsLoaderPlugin.ManifestReader): only the members Dortelio calls.
using System.Text.Json;
using System.Text.Json.Serialization;
using RedLoader;

namespace SonsSdk;

public partial class SonsLoaderPlugin
{
    public static partial class ManifestReader
    {
        private static readonly JsonSerializerOptions Options = new()
        {
            PropertyNameCaseInsensitive = true,
            ReadCommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true,
            Converters = { new JsonStringEnumConverter() },
        };

        /// <summary>Null when the file does not exist; a file that is not a manifest throws.</summary>
        public static ManifestData? TryReadManifest(string path)
        {
            if (!File.Exists(path)) return null;
            return JsonSerializer.Deserialize<ManifestData>(File.ReadAllText(path), Options)
                ?? throw new InvalidDataException(path + " holds no manifest.");
        }
    }
}
