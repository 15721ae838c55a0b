// Stand-in for RedLoader (RedLoader.Preloader.Core.Patching.TargetTypeAttribute): marks a patch of one type of an assembly.
namespace RedLoader.Preloader.Core.Patching;

[AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
public partial class TargetTypeAttribute(string targetAssembly, string targetType) : Attribute
{
    public string TargetAssembly { get; } = targetAssembly;

    public string TargetType { get; } = targetType;
}
