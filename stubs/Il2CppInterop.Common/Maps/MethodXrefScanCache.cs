// Stand-in for Il2CppInterop.Common (Il2CppInterop.Common.Maps.MethodXrefScanCache): only the members Dortelio calls.
using System.Runtime.InteropServices;

namespace Il2CppInterop.Common.Maps;

/// <summary>The xref scan database: one header, then one record per method.</summary>
public partial class MethodXrefScanCache
{
    [StructLayout(LayoutKind.Sequential)]
    public struct FileHeader
    {
        public int Magic;
        public int Version;
        public long InitMethodMetadataRva;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct MethodData
    {
        public long MethodRva;
        public int CallerCount;
        public int Flags;
    }
}
