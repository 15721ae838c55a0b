// Stand-in for BepInEx.Preloader.Core (BepInEx.Preloader.Core.Patching.TargetTypeAttribute): only the members Dortelio calls.
namespace BepInEx.Preloader.Core.Patching;

/// <summary>Marks a patcher method that takes one type (full name) of an assembly (file name).</summary>
[AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
public partial class TargetTypeAttribute : Attribute
{
    public TargetTypeAttribute(string targetAssembly, string targetType)
    {
        TargetAssembly = targetAssembly;
        TargetType = targetType;
    }

    public string TargetAssembly { get; }

    public string TargetType { get; }
}
