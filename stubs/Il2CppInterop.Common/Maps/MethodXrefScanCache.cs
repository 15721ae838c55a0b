// Stand-in for Il2CppInterop.Common (Il2CppInterop.Common.Maps.MethodXrefScanCache): only the members Dortelio calls.
using System.Runtime.InteropServices;
using Il2CppInterop.Common.XrefScans;

namespace Il2CppInterop.Common.Maps;

/// <summary>
/// The xref scan database: one header, then one record per cross-reference; a method's
/// CachedScanResults attribute names the ranges of its records.
/// </summary>
public partial class MethodXrefScanCache
{
    [StructLayout(LayoutKind.Sequential)]
    public struct FileHeader
    {
        public int Magic;
        public int Version;
        public long InitMethodMetadataRva;
    }

    /// <summary>What a cross-reference points to and where it was found, both as RVAs.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct MethodData
    {
        public XrefType Type;
        public long Address;
        public long FoundAt;
    }
}
