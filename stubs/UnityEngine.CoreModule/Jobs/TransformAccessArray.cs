// Stand-in for UnityEngine.CoreModule (UnityEngine.Jobs.TransformAccessArray): a set of Transforms for jobs, with the sorted tables job workers read.
using System.Runtime.InteropServices;

namespace UnityEngine.Jobs;

public partial struct TransformAccessArray : IDisposable
{
    private IntPtr m_TransformArray;

    private sealed class Store
    {
        public readonly List<Transform> Transforms = new();
        public readonly List<GCHandle> Handles = new();
        public IntPtr Accesses;
        public IntPtr UserIndices;

        public void Rebuild()
        {
            Free();
            Accesses = Marshal.AllocHGlobal(Math.Max(1, Transforms.Count) * 16);
            UserIndices = Marshal.AllocHGlobal(Math.Max(1, Transforms.Count) * 4);
            for (var i = 0; i < Transforms.Count; i++)
            {
                var handle = GCHandle.Alloc(Transforms[i], GCHandleType.Weak);
                Handles.Add(handle);
                Marshal.StructureToPtr(new TransformAccess { hierarchy = GCHandle.ToIntPtr(handle), index = i }, Accesses + i * 16, false);
                Marshal.WriteInt32(UserIndices + i * 4, i);
            }
        }

        public void Free()
        {
            foreach (var handle in Handles) handle.Free();
            Handles.Clear();
            if (Accesses != IntPtr.Zero) Marshal.FreeHGlobal(Accesses);
            if (UserIndices != IntPtr.Zero) Marshal.FreeHGlobal(UserIndices);
            Accesses = UserIndices = IntPtr.Zero;
        }
    }

    public TransformAccessArray(int capacity, int desiredJobCount = -1)
    {
        // Capacity and desiredJobCount are ignored here; Unity reserves the capacity and uses the
        // job count.
        m_TransformArray = GCHandle.ToIntPtr(GCHandle.Alloc(new Store()));
    }

    public TransformAccessArray(Transform[] transforms, int desiredJobCount = -1) : this(transforms.Length, desiredJobCount)
    {
        SetTransforms(transforms);
    }

    private Store? Data => m_TransformArray == IntPtr.Zero ? null : GCHandle.FromIntPtr(m_TransformArray).Target as Store;

    public bool isCreated => m_TransformArray != IntPtr.Zero;

    public int length => Data?.Transforms.Count ?? 0;

    public int capacity => Data?.Transforms.Capacity ?? 0;

    /// <summary>The native pointer a job descriptor carries.</summary>
    public IntPtr Pointer => m_TransformArray;

    public Transform this[int index]
    {
        get => Data!.Transforms[index];
        set
        {
            Data!.Transforms[index] = value;
            Data.Rebuild();
        }
    }

    public void Add(Transform transform)
    {
        Data!.Transforms.Add(transform);
        Data.Rebuild();
    }

    public void RemoveAtSwapBack(int index)
    {
        var list = Data!.Transforms;
        list[index] = list[^1];
        list.RemoveAt(list.Count - 1);
        Data.Rebuild();
    }

    public void SetTransforms(Transform[] transforms)
    {
        Data!.Transforms.Clear();
        Data.Transforms.AddRange(transforms);
        Data.Rebuild();
    }

    public void Dispose()
    {
        if (m_TransformArray == IntPtr.Zero) return;
        var handle = GCHandle.FromIntPtr(m_TransformArray);
        (handle.Target as Store)?.Free();
        handle.Free();
        m_TransformArray = IntPtr.Zero;
    }

    /// <summary>The TransformAccess table of an array (by its native pointer).</summary>
    public static IntPtr GetSortedTransformAccess(IntPtr transformArrayIntPtr) =>
        transformArrayIntPtr == IntPtr.Zero ? IntPtr.Zero : (GCHandle.FromIntPtr(transformArrayIntPtr).Target as Store)?.Accesses ?? IntPtr.Zero;

    /// <summary>The user index of each sorted slot of an array (by its native pointer).</summary>
    public static IntPtr GetSortedToUserIndex(IntPtr transformArrayIntPtr) =>
        transformArrayIntPtr == IntPtr.Zero ? IntPtr.Zero : (GCHandle.FromIntPtr(transformArrayIntPtr).Target as Store)?.UserIndices ?? IntPtr.Zero;
}
