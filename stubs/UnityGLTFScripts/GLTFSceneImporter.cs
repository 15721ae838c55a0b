// Stand-in for UnityGLTFScripts (UnityGLTF.GLTFSceneImporter): imports a .gltf/.glb file as a GameObject tree named after its nodes (no meshes or materials are built).
using System.Text;
using System.Text.Json;
using UnityEngine;

namespace UnityGLTF;

public partial class GLTFSceneImporter : IDisposable
{
    private readonly string _path;
    private readonly ImportOptions _options;

    public GLTFSceneImporter(string gltfFileName, ImportOptions options)
    {
        _path = gltfFileName;
        _options = options ?? new ImportOptions();
        ProcessMaterials = _options.ProcessMaterials;
    }

    public bool ProcessMaterials { get; set; }

    public GameObject? CreatedObject { get; private set; }

    public Transform? SceneParent
    {
        get => _options.SceneParent;
        set => _options.SceneParent = value;
    }

    public bool IsDisposed { get; private set; }

    /// <summary>Reads the file's node tree and builds the GameObjects (on the calling thread).</summary>
    public Task LoadSceneAsync(int sceneIndex = -1, bool showSceneObj = true, Action<GameObject, Exception?>? onLoadComplete = null,
        CancellationToken cancellationToken = default)
    {
        // sceneIndex and cancellationToken are ignored here and all nodes load synchronously,
        // while UnityGLTF picks the given scene and honours cancellation.
        try
        {
            ObjectDisposedException.ThrowIf(IsDisposed, this);
            var json = ReadJson(_path);
            using var document = JsonDocument.Parse(json);
            var root = new GameObject(Path.GetFileNameWithoutExtension(_path));
            if (SceneParent != null) root.transform.SetParent(SceneParent, false);
            if (document.RootElement.TryGetProperty("nodes", out var nodes) && nodes.ValueKind == JsonValueKind.Array)
            {
                var nodeList = nodes.EnumerateArray().ToList();
                var created = new GameObject[nodeList.Count];
                for (var i = 0; i < nodeList.Count; i++)
                {
                    created[i] = new GameObject(nodeList[i].TryGetProperty("name", out var n) ? n.GetString() ?? "Node" + i : "Node" + i);
                    if (nodeList[i].TryGetProperty("translation", out var t) && t.GetArrayLength() == 3)
                        created[i].transform.localPosition = new Vector3(t[0].GetSingle(), t[1].GetSingle(), t[2].GetSingle());
                    if (nodeList[i].TryGetProperty("rotation", out var r) && r.GetArrayLength() == 4)
                        created[i].transform.localRotation = new Quaternion(r[0].GetSingle(), r[1].GetSingle(), r[2].GetSingle(), r[3].GetSingle());
                    if (nodeList[i].TryGetProperty("scale", out var s) && s.GetArrayLength() == 3)
                        created[i].transform.localScale = new Vector3(s[0].GetSingle(), s[1].GetSingle(), s[2].GetSingle());
                }

                var parented = new bool[nodeList.Count];
                for (var i = 0; i < nodeList.Count; i++)
                {
                    if (!nodeList[i].TryGetProperty("children", out var children)) continue;
                    foreach (var child in children.EnumerateArray())
                    {
                        var c = child.GetInt32();
                        if (c < 0 || c >= created.Length) continue;
                        created[c].transform.SetParent(created[i].transform, false);
                        parented[c] = true;
                    }
                }

                for (var i = 0; i < nodeList.Count; i++)
                {
                    if (!parented[i]) created[i].transform.SetParent(root.transform, false);
                }
            }

            root.SetActive(showSceneObj);
            CreatedObject = root;
            onLoadComplete?.Invoke(root, null);
            return Task.CompletedTask;
        }
        catch (Exception exception)
        {
            onLoadComplete?.Invoke(null!, exception);
            return Task.FromException(exception);
        }
    }

    /// <summary>The JSON part of a .gltf file, or the JSON chunk of a .glb file.</summary>
    private static string ReadJson(string path)
    {
        var bytes = File.ReadAllBytes(path);
        if (bytes.Length >= 20 && bytes[0] == (byte)'g' && bytes[1] == (byte)'l' && bytes[2] == (byte)'T' && bytes[3] == (byte)'F')
        {
            var length = BitConverter.ToInt32(bytes, 12);
            return Encoding.UTF8.GetString(bytes, 20, Math.Min(length, bytes.Length - 20));
        }

        return Encoding.UTF8.GetString(bytes);
    }

    /// <summary>
    /// Dispose only sets the flag here; UnityGLTF also releases loaded data.
    /// </summary>
    public void Dispose() => IsDisposed = true;
}
