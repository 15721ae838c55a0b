// Stand-in for UnityEngine.CoreModule (UnityEngine.SceneManagement.Scene): a handle to a scene SceneManager keeps.
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine.SceneManagement;

public partial struct Scene : IEquatable<Scene>
{
    private readonly int _handle;

    internal Scene(int handle)
    {
        _handle = handle;
    }

    public int handle => _handle;

    public string name => SceneManager.Data(_handle)?.Name ?? string.Empty;

    public string path => SceneManager.Data(_handle)?.Path ?? string.Empty;

    public int buildIndex => SceneManager.Data(_handle)?.BuildIndex ?? -1;

    public bool isLoaded => SceneManager.Data(_handle)?.Loaded ?? false;

    public bool isDirty => false;

    public int rootCount => SceneManager.Roots(_handle).Count;

    public bool IsValid() => SceneManager.Data(_handle) != null;

    public Il2CppReferenceArray<GameObject> GetRootGameObjects() => new(SceneManager.Roots(_handle).ToArray());

    public static bool operator ==(Scene a, Scene b) => a._handle == b._handle;

    public static bool operator !=(Scene a, Scene b) => a._handle != b._handle;

    public bool Equals(Scene other) => _handle == other._handle;

    public override bool Equals(object? obj) => obj is Scene other && Equals(other);

    public override int GetHashCode() => _handle;

    public override string ToString() => name;
}
