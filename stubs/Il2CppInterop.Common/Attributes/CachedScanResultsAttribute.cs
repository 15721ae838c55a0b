// Stand-in for Il2CppInterop.Common (Il2CppInterop.Common.Attributes.CachedScanResultsAttribute): only the members Dortelio calls.
namespace Il2CppInterop.Common.Attributes;

/// <summary>Where a generated method's cached xref ranges sit in the scan database.</summary>
[AttributeUsage(AttributeTargets.Method | AttributeTargets.Constructor, Inherited = false)]
public partial class CachedScanResultsAttribute : Attribute
{
    public int RefRangeStart;
    public int RefRangeEnd;
    public int XrefRangeStart;
    public int XrefRangeEnd;
    public long MetadataInitTokenRva;
    public long MetadataInitFlagRva;
}
