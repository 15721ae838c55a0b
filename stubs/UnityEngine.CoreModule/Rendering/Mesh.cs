// Stand-in for UnityEngine.CoreModule (UnityEngine.Mesh): vertex and triangle data.
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine;

public sealed partial class Mesh : Object
{
    public Mesh(IntPtr pointer) : base(pointer)
    {
    }

    public Mesh()
    {
    }

    public Il2CppStructArray<Vector3> vertices { get; set; } = new(0);

    public Il2CppStructArray<Vector3> normals { get; set; } = new(0);

    public Il2CppStructArray<Vector2> uv { get; set; } = new(0);

    public Il2CppStructArray<int> triangles { get; set; } = new(0);

    public Bounds bounds { get; set; }

    public int vertexCount => vertices.Length;

    public int subMeshCount { get; set; } = 1;

    public bool isReadable { get; set; } = true;

    public Il2CppStructArray<Matrix4x4> bindposes { get; set; } = new(0);

    /// <summary>Blend shape names, in index order.</summary>
    public List<string> BlendShapes { get; } = new();

    public int blendShapeCount => BlendShapes.Count;

    public string GetBlendShapeName(int shapeIndex) => BlendShapes[shapeIndex];

    public int GetBlendShapeIndex(string blendShapeName) => BlendShapes.IndexOf(blendShapeName);

    public void RecalculateBounds()
    {
        if (vertices.Length == 0)
        {
            bounds = default;
            return;
        }

        var b = new Bounds(vertices[0], Vector3.zero);
        foreach (var v in vertices) b.Encapsulate(v);
        bounds = b;
    }

    /// <summary>
    /// This stub leaves the normals unchanged, unlike Unity, which computes them from the
    /// triangles.
    /// </summary>
    public void RecalculateNormals()
    {
    }

    public void Clear()
    {
        vertices = new(0);
        normals = new(0);
        uv = new(0);
        triangles = new(0);
    }
}
