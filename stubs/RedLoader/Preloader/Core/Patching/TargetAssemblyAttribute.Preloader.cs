// Stand-in for RedLoader (RedLoader.Preloader.Core.Patching.TargetAssemblyAttribute): marks a patch of a whole assembly.
namespace RedLoader.Preloader.Core.Patching;

[AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
public partial class TargetAssemblyAttribute(string targetAssembly) : Attribute
{
    public string TargetAssembly { get; } = targetAssembly;
}
