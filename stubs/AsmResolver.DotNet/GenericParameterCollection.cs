// Stand-in for AsmResolver.DotNet (GenericParameterCollection): only the members Dortelio's Preloader calls, over Mono.Cecil.
using AsmResolver.Collections;

namespace AsmResolver.DotNet;

/// <summary>The generic parameters of a type or method; adding one makes the type or method its owner.</summary>
public partial class GenericParameterCollection : OwnedCollection<IHasGenericParameters, GenericParameter>
{
    public GenericParameterCollection(IHasGenericParameters owner) : base(owner)
    {
    }
}
