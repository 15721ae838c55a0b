// Stand-in for LibCpp2IL (LibCpp2IL.LibCpp2IlBinaryRegistry): only the members Dortelio calls.
namespace LibCpp2IL;

/// <summary>
/// Which binary formats can be read. The stand-in reads the stand-in game's managed assemblies
/// instead of a native binary, so registering only records that it happened.
/// </summary>
public static partial class LibCpp2IlBinaryRegistry
{
    public static bool BuiltInSupportRegistered { get; private set; }

    public static void RegisterBuiltInBinarySupport() => BuiltInSupportRegistered = true;
}
