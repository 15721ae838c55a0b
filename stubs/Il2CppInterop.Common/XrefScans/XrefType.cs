// Stand-in for Il2CppInterop.Common (Il2CppInterop.Common.XrefScans.XrefType): only the members Dortelio calls.
namespace Il2CppInterop.Common.XrefScans;

public enum XrefType
{
    Global,
    Method
}
