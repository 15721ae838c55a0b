// Stand-in for RedLoader (RedLoader.Utils.PathObject): only the members Dortelio calls.
namespace RedLoader.Utils;

/// <summary>A file system path; "/" joins a part onto it.</summary>
public partial class PathObject(string path)
{
    public string Path { get; } = path;

    public static PathObject operator /(PathObject left, string right) => new(System.IO.Path.Combine(left.Path, right));

    public bool FileExists() => File.Exists(Path);

    public bool DirectoryExists() => Directory.Exists(Path);

    public IEnumerable<string> GetFiles(string pattern) => Directory.EnumerateFiles(Path, pattern);

    public override string ToString() => Path;
}
