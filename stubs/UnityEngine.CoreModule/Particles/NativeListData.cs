// Stand-in for UnityEngine.ParticleSystemModule (UnityEngine.ParticleSystemJobs.NativeListData): a native list's header (system pointer, length, capacity: 16 bytes).
using System.Runtime.InteropServices;

namespace UnityEngine.ParticleSystemJobs;

[StructLayout(LayoutKind.Sequential)]
public partial struct NativeListData
{
    public IntPtr system;
    public int length;
    public int capacity;
}
