// Stand-in for BepInEx.Preloader.Core (BepInEx.Preloader.Core.Patching.TargetAssemblyAttribute): only the members Dortelio calls.
namespace BepInEx.Preloader.Core.Patching;

/// <summary>Marks a patcher method that takes a whole assembly (file name, e.g. "Assembly-CSharp.dll").</summary>
[AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
public partial class TargetAssemblyAttribute : Attribute
{
    public const string AllAssemblies = "_all";

    public TargetAssemblyAttribute(string targetAssembly)
    {
        TargetAssembly = targetAssembly;
    }

    public string TargetAssembly { get; }
}
