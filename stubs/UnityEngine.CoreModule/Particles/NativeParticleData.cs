// Stand-in for UnityEngine.ParticleSystemModule (UnityEngine.ParticleSystemJobs.NativeParticleData): the column pointers of a particle system's data (the engine's 256-byte layout).
using System.Runtime.InteropServices;

namespace UnityEngine.ParticleSystemJobs;

[StructLayout(LayoutKind.Explicit, Size = 256)]
public partial struct NativeParticleData
{
    static NativeParticleData() => NativeEngineClass.Register<NativeParticleData>("UnityEngine.ParticleSystemModule.dll");

    [StructLayout(LayoutKind.Explicit, Size = 24)]
    public partial struct Array3
    {
        static Array3() => NativeEngineClass.Register<Array3>("UnityEngine.ParticleSystemModule.dll");

        [FieldOffset(0)]
        public IntPtr x;

        [FieldOffset(8)]
        public IntPtr y;

        [FieldOffset(16)]
        public IntPtr z;
    }

    [StructLayout(LayoutKind.Explicit, Size = 32)]
    public partial struct Array4
    {
        static Array4() => NativeEngineClass.Register<Array4>("UnityEngine.ParticleSystemModule.dll");

        [FieldOffset(0)]
        public IntPtr x;

        [FieldOffset(8)]
        public IntPtr y;

        [FieldOffset(16)]
        public IntPtr z;

        [FieldOffset(24)]
        public IntPtr w;
    }

    [FieldOffset(0)]
    public int count;

    [FieldOffset(8)]
    public Array3 positions;

    [FieldOffset(32)]
    public Array3 velocities;

    [FieldOffset(56)]
    public Array3 axisOfRotations;

    [FieldOffset(80)]
    public Array3 rotations;

    [FieldOffset(104)]
    public Array3 rotationalSpeeds;

    [FieldOffset(128)]
    public Array3 sizes;

    [FieldOffset(152)]
    public IntPtr startColors;

    [FieldOffset(160)]
    public IntPtr aliveTimePercent;

    [FieldOffset(168)]
    public IntPtr inverseStartLifetimes;

    [FieldOffset(176)]
    public IntPtr randomSeeds;

    [FieldOffset(184)]
    public Array4 customData1;

    [FieldOffset(216)]
    public Array4 customData2;

    [FieldOffset(248)]
    public IntPtr meshIndices;
}
