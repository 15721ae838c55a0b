// Stand-in for AsmResolver.DotNet (Signatures.SignatureComparer): only the members Dortelio's Preloader calls, over Mono.Cecil.
using AsmResolver.PE.DotNet.Metadata.Tables;

namespace AsmResolver.DotNet.Signatures;

/// <summary>
/// Compares types, members and signatures by what they name (namespace, name, declaring type, defining
/// assembly by name; corlib names count as one), not by object identity. A definition equals a reference to it.
/// </summary>
public partial class SignatureComparer :
    IEqualityComparer<ITypeDescriptor>, IEqualityComparer<TypeSignature>, IEqualityComparer<ITypeDefOrRef>,
    IEqualityComparer<IMethodDescriptor>, IEqualityComparer<IFieldDescriptor>, IEqualityComparer<MethodSignature>,
    IEqualityComparer<FieldSignature>, IEqualityComparer<AssemblyDescriptor>
{
    public static SignatureComparer Default { get; } = new();

    public bool Equals(ITypeDescriptor? x, ITypeDescriptor? y) => TypeEquals(x, y);

    public bool Equals(ITypeDefOrRef? x, ITypeDefOrRef? y) => TypeEquals(x, y);

    public bool Equals(TypeSignature? x, TypeSignature? y) => TypeEquals(x, y);

    public bool Equals(TypeDefinition? x, TypeDefinition? y) => TypeEquals(x, y);

    public bool Equals(IMethodDescriptor? x, IMethodDescriptor? y)
    {
        if (ReferenceEquals(x, y)) return true;
        if (x is null || y is null) return false;
        if (x is MethodSpecification || y is MethodSpecification)
        {
            if (x is not MethodSpecification sx || y is not MethodSpecification sy) return false;
            return Equals(sx.Method, sy.Method) && TypeListEquals(sx.Signature?.TypeArguments, sy.Signature?.TypeArguments);
        }

        return x.Name == y.Name && TypeEquals(x.DeclaringType, y.DeclaringType) && Equals(x.Signature, y.Signature);
    }

    public bool Equals(MethodDefinition? x, MethodDefinition? y) => Equals((IMethodDescriptor?)x, y);

    public bool Equals(IFieldDescriptor? x, IFieldDescriptor? y)
    {
        if (ReferenceEquals(x, y)) return true;
        if (x is null || y is null) return false;
        return x.Name == y.Name && TypeEquals(x.DeclaringType, y.DeclaringType) && Equals(x.Signature, y.Signature);
    }

    public bool Equals(FieldDefinition? x, FieldDefinition? y) => Equals((IFieldDescriptor?)x, y);

    /// <summary>A member reference is a field or a method, compared as what it is.</summary>
    public bool Equals(MemberReference? x, MemberReference? y) => x?.IsField == true || y?.IsField == true
        ? Equals((IFieldDescriptor?)x, y)
        : Equals((IMethodDescriptor?)x, y);

    public bool Equals(MethodSignature? x, MethodSignature? y)
    {
        if (ReferenceEquals(x, y)) return true;
        if (x is null || y is null) return false;
        return x.Attributes == y.Attributes && x.GenericParameterCount == y.GenericParameterCount
            && TypeEquals(x.ReturnType, y.ReturnType) && TypeListEquals(x.ParameterTypes, y.ParameterTypes)
            && TypeListEquals(x.SentinelParameterTypes, y.SentinelParameterTypes);
    }

    public bool Equals(PropertySignature? x, PropertySignature? y)
    {
        if (ReferenceEquals(x, y)) return true;
        if (x is null || y is null) return false;
        return x.Attributes == y.Attributes && TypeEquals(x.ReturnType, y.ReturnType) && TypeListEquals(x.ParameterTypes, y.ParameterTypes);
    }

    public bool Equals(FieldSignature? x, FieldSignature? y)
    {
        if (ReferenceEquals(x, y)) return true;
        if (x is null || y is null) return false;
        return TypeEquals(x.FieldType, y.FieldType);
    }

    public bool Equals(AssemblyDescriptor? x, AssemblyDescriptor? y)
    {
        if (ReferenceEquals(x, y)) return true;
        if (x is null || y is null) return false;
        // Only the names count here, ignoring case; AsmResolver also weighs version, culture and
        // public key token.
        return AssemblyNameEquals(x.Name, y.Name);
    }

    public bool Equals(IList<TypeSignature>? x, IList<TypeSignature>? y) => TypeListEquals(x, y);

    public int GetHashCode(ITypeDescriptor obj) => TypeHash(obj);

    public int GetHashCode(ITypeDefOrRef obj) => TypeHash(obj);

    public int GetHashCode(TypeSignature obj) => TypeHash(obj);

    public int GetHashCode(IMethodDescriptor obj) => obj is MethodSpecification specification
        ? HashCode.Combine(specification.Method is null ? 0 : GetHashCode(specification.Method), specification.Signature?.TypeArguments.Count ?? 0)
        : HashCode.Combine(obj.Name, obj.DeclaringType is null ? 0 : TypeHash(obj.DeclaringType), obj.Signature is null ? 0 : GetHashCode(obj.Signature));

    public int GetHashCode(IFieldDescriptor obj) => HashCode.Combine(obj.Name, obj.DeclaringType is null ? 0 : TypeHash(obj.DeclaringType));

    public int GetHashCode(MethodSignature obj)
    {
        var hash = new HashCode();
        hash.Add(obj.Attributes);
        hash.Add(obj.GenericParameterCount);
        hash.Add(TypeHash(obj.ReturnType));
        foreach (var type in obj.ParameterTypes) hash.Add(TypeHash(type));
        return hash.ToHashCode();
    }

    public int GetHashCode(FieldSignature obj) => TypeHash(obj.FieldType);

    public int GetHashCode(AssemblyDescriptor obj) => KnownCorLibs.IsCorLibName(obj.Name) ? 1 : (obj.Name?.Value ?? string.Empty).GetHashCode();

    private bool TypeListEquals(IList<TypeSignature>? x, IList<TypeSignature>? y)
    {
        if (x is null || y is null) return (x?.Count ?? 0) == (y?.Count ?? 0);
        if (x.Count != y.Count) return false;
        for (var i = 0; i < x.Count; i++)
            if (!TypeEquals(x[i], y[i])) return false;
        return true;
    }

    /// <summary>A named type stands for itself; a signature that only wraps a name is unwrapped first.</summary>
    private static ITypeDescriptor Normalize(ITypeDescriptor type)
    {
        while (true)
        {
            switch (type)
            {
                case TypeSpecification { Signature: { } signature }:
                    type = signature;
                    continue;
                case CorLibTypeSignature corLib:
                    return corLib.Type;
                case TypeDefOrRefSignature named:
                    type = named.Type;
                    continue;
                default:
                    return type;
            }
        }
    }

    private bool TypeEquals(ITypeDescriptor? x, ITypeDescriptor? y)
    {
        if (ReferenceEquals(x, y)) return true;
        if (x is null || y is null) return false;
        x = Normalize(x);
        y = Normalize(y);
        if (ReferenceEquals(x, y)) return true;
        switch (x)
        {
            case TypeSignature sx when y is TypeSignature sy:
                return SignatureEquals(sx, sy);
            case TypeSignature:
                return false;
            default:
                return y is not TypeSignature && NamedEquals(x, y);
        }
    }

    private bool NamedEquals(ITypeDescriptor x, ITypeDescriptor y)
    {
        if (x.Name != y.Name || (x.Namespace ?? string.Empty) != (y.Namespace ?? string.Empty)) return false;
        var dx = x.DeclaringType;
        var dy = y.DeclaringType;
        if (dx is not null || dy is not null) return dx is not null && dy is not null && TypeEquals(dx, dy);
        var ax = TypeNameBuilder.GetScopeAssembly(x);
        var ay = TypeNameBuilder.GetScopeAssembly(y);
        return ax is null || ay is null || AssemblyNameEquals(ax.Name, ay.Name);
    }

    private static bool AssemblyNameEquals(string? x, string? y) =>
        string.Equals(x, y, StringComparison.OrdinalIgnoreCase) || (KnownCorLibs.IsCorLibName(x) && KnownCorLibs.IsCorLibName(y));

    private bool SignatureEquals(TypeSignature x, TypeSignature y)
    {
        if (x.ElementType != y.ElementType) return false;
        switch (x)
        {
            case GenericInstanceTypeSignature gx:
                var gy = (GenericInstanceTypeSignature)y;
                return TypeEquals(gx.GenericType, gy.GenericType) && TypeListEquals(gx.TypeArguments, gy.TypeArguments);
            case GenericParameterSignature px:
                var py = (GenericParameterSignature)y;
                return px.ParameterType == py.ParameterType && px.Index == py.Index;
            case ArrayTypeSignature ax:
                var ay = (ArrayTypeSignature)y;
                return ax.Rank == ay.Rank && TypeEquals(ax.BaseType, ay.BaseType);
            case CustomModifierTypeSignature mx:
                var my = (CustomModifierTypeSignature)y;
                return mx.IsRequired == my.IsRequired && TypeEquals(mx.ModifierType, my.ModifierType) && TypeEquals(mx.BaseType, my.BaseType);
            case TypeSpecificationSignature tx:
                return TypeEquals(tx.BaseType, ((TypeSpecificationSignature)y).BaseType);
            case FunctionPointerTypeSignature fx:
                return Equals(fx.Signature, ((FunctionPointerTypeSignature)y).Signature);
            default:
                return x.ElementType == ElementType.Sentinel;
        }
    }

    private int TypeHash(ITypeDescriptor type)
    {
        type = Normalize(type);
        return type switch
        {
            GenericInstanceTypeSignature instance => instance.TypeArguments.Aggregate(TypeHash(instance.GenericType) * 31 + (int)ElementType.GenericInst,
                (hash, argument) => hash * 31 + TypeHash(argument)),
            GenericParameterSignature parameter => HashCode.Combine(parameter.ParameterType, parameter.Index),
            TypeSpecificationSignature specification => TypeHash(specification.BaseType) * 31 + (int)specification.ElementType,
            FunctionPointerTypeSignature pointer => GetHashCode(pointer.Signature),
            TypeSignature signature => (int)signature.ElementType,
            _ => HashCode.Combine(type.Name ?? string.Empty, type.Namespace ?? string.Empty),
        };
    }
}
