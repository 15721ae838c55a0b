// Stand-in for BepInEx.Preloader.Core (BepInEx.Preloader.Core.Patching.PatchDefinition): only the members Dortelio calls.
using System.Reflection;

namespace BepInEx.Preloader.Core.Patching;

/// <summary>One patch method of a patcher and the assembly or type it targets.</summary>
public partial class PatchDefinition
{
    public PatchDefinition(TargetAssemblyAttribute targetAssembly, BasePatcher instance, MethodInfo methodInfo)
    {
        TargetAssembly = targetAssembly;
        Instance = instance;
        MethodInfo = methodInfo;
        FullName = $"{MethodInfo.DeclaringType?.FullName}/{MethodInfo.Name} -> {TargetAssembly.TargetAssembly}";
    }

    public PatchDefinition(TargetTypeAttribute targetType, BasePatcher instance, MethodInfo methodInfo)
    {
        TargetType = targetType;
        Instance = instance;
        MethodInfo = methodInfo;
        FullName = $"{MethodInfo.DeclaringType?.FullName}/{MethodInfo.Name} -> {TargetType.TargetAssembly}/{TargetType.TargetType}";
    }

    public TargetAssemblyAttribute? TargetAssembly { get; }

    public TargetTypeAttribute? TargetType { get; }

    public BasePatcher Instance { get; }

    public MethodInfo MethodInfo { get; }

    public string FullName { get; }
}
