// Stand-in for AsmResolver.DotNet (IHasCustomAttribute): only the members Dortelio's Preloader calls, over Mono.Cecil.
namespace AsmResolver.DotNet;

public partial interface IHasCustomAttribute : IMetadataMember
{
    IList<CustomAttribute> CustomAttributes { get; }

    bool HasCustomAttributes => CustomAttributes.Count > 0;
}
