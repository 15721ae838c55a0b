// Stand-in for AsmResolver.DotNet (CorLibTypeFactory): only the members Dortelio's Preloader calls, over Mono.Cecil.
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Metadata.Tables;

namespace AsmResolver.DotNet;

/// <summary>The corlib type signatures of one module, all in the module's corlib scope.</summary>
public partial class CorLibTypeFactory
{
    private static readonly (ElementType Type, string Name)[] Known =
    {
        (ElementType.Void, "Void"), (ElementType.Boolean, "Boolean"), (ElementType.Char, "Char"), (ElementType.I1, "SByte"),
        (ElementType.U1, "Byte"), (ElementType.I2, "Int16"), (ElementType.U2, "UInt16"), (ElementType.I4, "Int32"),
        (ElementType.U4, "UInt32"), (ElementType.I8, "Int64"), (ElementType.U8, "UInt64"), (ElementType.R4, "Single"),
        (ElementType.R8, "Double"), (ElementType.String, "String"), (ElementType.TypedByRef, "TypedReference"),
        (ElementType.I, "IntPtr"), (ElementType.U, "UIntPtr"), (ElementType.Object, "Object"),
    };

    private readonly Dictionary<ElementType, CorLibTypeSignature> _signatures = new();

    public CorLibTypeFactory(IResolutionScope corLibScope) => CorLibScope = corLibScope;

    /// <summary>The assembly reference (or, for a corlib itself, the module) corlib types live in.</summary>
    public IResolutionScope CorLibScope { get; }

    internal ModuleDefinition? Module { get; set; }

    public CorLibTypeSignature Void => Get(ElementType.Void);

    public CorLibTypeSignature Boolean => Get(ElementType.Boolean);

    public CorLibTypeSignature Char => Get(ElementType.Char);

    public CorLibTypeSignature SByte => Get(ElementType.I1);

    public CorLibTypeSignature Byte => Get(ElementType.U1);

    public CorLibTypeSignature Int16 => Get(ElementType.I2);

    public CorLibTypeSignature UInt16 => Get(ElementType.U2);

    public CorLibTypeSignature Int32 => Get(ElementType.I4);

    public CorLibTypeSignature UInt32 => Get(ElementType.U4);

    public CorLibTypeSignature Int64 => Get(ElementType.I8);

    public CorLibTypeSignature UInt64 => Get(ElementType.U8);

    public CorLibTypeSignature Single => Get(ElementType.R4);

    public CorLibTypeSignature Double => Get(ElementType.R8);

    public CorLibTypeSignature String => Get(ElementType.String);

    public CorLibTypeSignature IntPtr => Get(ElementType.I);

    public CorLibTypeSignature UIntPtr => Get(ElementType.U);

    public CorLibTypeSignature TypedReference => Get(ElementType.TypedByRef);

    public CorLibTypeSignature Object => Get(ElementType.Object);

    public CorLibTypeSignature? FromElementType(ElementType elementType) =>
        Known.Any(known => known.Type == elementType) ? Get(elementType) : null;

    public CorLibTypeSignature? FromName(string? ns, string? name)
    {
        if (ns != "System") return null;
        foreach (var known in Known)
            if (known.Name == name) return Get(known.Type);
        return null;
    }

    /// <summary>The corlib signature of the type, when it is one of the corlib's element types.</summary>
    public CorLibTypeSignature? FromType(ITypeDescriptor type)
    {
        if (type is CorLibTypeSignature signature) return signature;
        if (type is TypeSignature || type.DeclaringType is not null || type.Namespace != "System") return null;
        var scope = TypeNameBuilder.GetScopeAssembly(type);
        var isCorLibScope = scope is not null ? KnownCorLibs.IsCorLibName(scope.Name) : type.Scope is ModuleDefinition module && module == CorLibScope;
        return isCorLibScope ? FromName(type.Namespace, type.Name) : null;
    }

    private CorLibTypeSignature Get(ElementType type)
    {
        lock (_signatures)
        {
            if (!_signatures.TryGetValue(type, out var signature))
            {
                var name = Known.First(known => known.Type == type).Name;
                signature = new CorLibTypeSignature(CorLibScope, type, name);
                _signatures[type] = signature;
            }

            return signature;
        }
    }
}
