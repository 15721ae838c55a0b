using AsmResolver.DotNet;

namespace Dortelio.Preloader;

/// <summary>
/// One generated interop method and the original method it calls natively.
/// </summary>
internal sealed class InteropMethodContext
{
    private HashSet<int>? inPlaceNativeValueReferences;

    internal InteropMethodContext(InteropTypeContext declaringType, MethodDefinition? originalMethod, MethodDefinition newMethod)
    {
        DeclaringType = declaringType;
        OriginalMethod = originalMethod;
        NewMethod = newMethod;
    }

    internal InteropTypeContext DeclaringType { get; }

    internal MethodDefinition? OriginalMethod { get; }

    internal MethodDefinition NewMethod { get; }

    /// <summary>Static field holding the native MethodInfo pointer of a non-generic method.</summary>
    internal FieldDefinition? NonGenericMethodInfoPointerField { get; set; }

    /// <summary>Nested type caching the MethodInfo pointer per generic instantiation.</summary>
    internal TypeDefinition? GenericInstantiationsStore { get; set; }

    internal ITypeDefOrRef? GenericInstantiationsStoreSelfSubstRef { get; set; }

    internal ITypeDefOrRef? GenericInstantiationsStoreSelfSubstMethodRef { get; set; }

    internal long Rva { get; set; }

    internal long FileOffset { get; set; }

    internal MethodDefinition? DirectCallAdapter { get; set; }

    internal Dictionary<string, MethodDefinition>? ScopedNativeCallAdapters { get; set; }

    internal MemberReference? ValueCallValidationField { get; set; }

    internal MethodDefinition? ValueConstructorInitializer { get; set; }

    internal void RecordInPlaceNativeValueReference(int index) => (inPlaceNativeValueReferences ??= new()).Add(index);

    internal bool PreservesNativeValueReference(int index) => inPlaceNativeValueReferences?.Contains(index) == true;
}
