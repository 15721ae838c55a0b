// Stand-in for RedLoader (RedLoader.Preloader.Core.Patching.PatchDefinition): one patch method and its target.
using System.Reflection;

namespace RedLoader.Preloader.Core.Patching;

public partial class PatchDefinition
{
    public PatchDefinition(TargetAssemblyAttribute targetAssembly, BasePatcher instance, MethodInfo methodInfo)
        : this(instance, methodInfo, targetAssembly.TargetAssembly) => TargetAssembly = targetAssembly;

    public PatchDefinition(TargetTypeAttribute targetType, BasePatcher instance, MethodInfo methodInfo)
        : this(instance, methodInfo, targetType.TargetAssembly + "/" + targetType.TargetType) => TargetType = targetType;

    private PatchDefinition(BasePatcher instance, MethodInfo methodInfo, string target)
    {
        Instance = instance;
        MethodInfo = methodInfo;
        FullName = $"{methodInfo.DeclaringType?.FullName}/{methodInfo.Name} -> {target}";
    }

    public TargetAssemblyAttribute? TargetAssembly { get; }
    public TargetTypeAttribute? TargetType { get; }
    public BasePatcher Instance { get; }
    public MethodInfo MethodInfo { get; }
    public string FullName { get; }
}
