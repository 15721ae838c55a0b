// Stand-in for AsmResolver.DotNet (KnownCorLibs): only the members Dortelio's Preloader calls, over Mono.Cecil.
namespace AsmResolver.DotNet;

/// <summary>Finds the core library reference of a module.</summary>
public static partial class KnownCorLibs
{
    private static readonly string[] Names = { "System.Private.CoreLib", "System.Runtime", "mscorlib", "netstandard" };

    internal static bool IsCorLibName(string? name) => name is not null && Names.Contains(name);

    /// <summary>The reference the running runtime would bind for its corlib facade.</summary>
    internal static AssemblyReference FromRuntime()
    {
        var name = typeof(object).Assembly.GetName();
        return new AssemblyReference("System.Runtime", new Version(name.Version!.Major, name.Version.Minor, 0, 0), false,
            new byte[] { 0xb0, 0x3f, 0x5f, 0x7f, 0x11, 0xd5, 0x0a, 0x3a });
    }

    internal static AssemblyReference FindIn(ModuleDefinition module)
    {
        foreach (var candidate in Names)
        {
            var found = module.AssemblyReferences.FirstOrDefault(reference => reference.Name == candidate);
            if (found is not null) return found;
        }

        return FromRuntime();
    }
}
