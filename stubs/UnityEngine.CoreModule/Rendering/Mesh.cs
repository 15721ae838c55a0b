// Stand-in for UnityEngine.CoreModule (UnityEngine.Mesh): vertex and triangle data.
namespace UnityEngine;

public sealed partial class Mesh : Object
{
    public Mesh(IntPtr pointer) : base(pointer)
    {
    }

    public Mesh()
    {
    }

    public Vector3[] vertices { get; set; } = System.Array.Empty<Vector3>();

    public Vector3[] normals { get; set; } = System.Array.Empty<Vector3>();

    public Vector2[] uv { get; set; } = System.Array.Empty<Vector2>();

    public int[] triangles { get; set; } = System.Array.Empty<int>();

    public Bounds bounds { get; set; }

    public int vertexCount => vertices.Length;

    public int subMeshCount { get; set; } = 1;

    public bool isReadable { get; set; } = true;

    public Matrix4x4[] bindposes { get; set; } = System.Array.Empty<Matrix4x4>();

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

    public void RecalculateNormals()
    {
    }

    public void Clear()
    {
        vertices = System.Array.Empty<Vector3>();
        normals = System.Array.Empty<Vector3>();
        uv = System.Array.Empty<Vector2>();
        triangles = System.Array.Empty<int>();
    }
}
