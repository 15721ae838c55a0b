// Stand-in for UnityEngine.CoreModule (UnityEngine.Jobs.TransformAccess): a job's view of one Transform (the hierarchy slot holds a handle to the Transform).
using System.Runtime.InteropServices;

namespace UnityEngine.Jobs;

[StructLayout(LayoutKind.Explicit, Size = 16)]
public partial struct TransformAccess
{
    static TransformAccess() => NativeEngineClass.Register<TransformAccess>("UnityEngine.CoreModule.dll");

    [FieldOffset(0)]
    public IntPtr hierarchy;

    [FieldOffset(8)]
    public int index;

    private Transform? Target => hierarchy == IntPtr.Zero ? null : GCHandle.FromIntPtr(hierarchy).Target as Transform;

    public bool isValid => Target != null;

    public Vector3 position
    {
        get => Target?.position ?? Vector3.zero;
        set
        {
            if (Target is { } t) t.position = value;
        }
    }

    public Quaternion rotation
    {
        get => Target?.rotation ?? Quaternion.identity;
        set
        {
            if (Target is { } t) t.rotation = value;
        }
    }

    public Vector3 localPosition
    {
        get => Target?.localPosition ?? Vector3.zero;
        set
        {
            if (Target is { } t) t.localPosition = value;
        }
    }

    public Quaternion localRotation
    {
        get => Target?.localRotation ?? Quaternion.identity;
        set
        {
            if (Target is { } t) t.localRotation = value;
        }
    }

    public Vector3 localScale
    {
        get => Target?.localScale ?? Vector3.one;
        set
        {
            if (Target is { } t) t.localScale = value;
        }
    }
}
