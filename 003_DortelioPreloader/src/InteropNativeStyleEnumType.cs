/*
 * Supplies a missing nested enum-values declaration to a game's interop assembly by cloning it
 * from a reference Unity assembly, but only when the module MVID, three file hashes and a runtime
 * registration contract all match. Prepare returns quietly when these do not match. It throws
 * InvalidDataException when the matched inputs have an unexpected shape. Otherwise it clones the
 * type, rebases it on the target's own generic base, strips its methods, nests it under the target
 * owner and records it in a weak table. IsPrepared reports membership in that table, and
 * RequireRuntimeMethod hands out reflection handles on the runtime registration type.
 */
using System.Runtime.CompilerServices;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Builder;
using AsmResolver.DotNet.Cloning;
using AsmResolver.DotNet.Serialized;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Cil;
using AsmResolver.PE.DotNet.Metadata.Tables;
using BepInEx.Logging;
using Il2CppInterop.Runtime;

namespace Dortelio.Preloader;

internal static class InteropNativeStyleEnumType
{
    internal const string AssemblyName = "UnityEngine.UIElementsModule";
    internal const string OwnerName = "UnityEngine.UIElements.StylePropertyAnimationSystem";
    internal const string TypeName = OwnerName + "+ValuesEnum";
    internal const string BaseTypeName = OwnerName + "+ValuesDiscrete`1";
    internal const int ConstructorToken = 0x06001B63;
    internal const int UpdateAllToken = 0x06001B61;
    internal const int UpdateOneToken = 0x06001B62;
    /// <summary>
    /// A weak table is used because only membership matters, not the value: entries do not keep
    /// cloned definitions alive, and each value is a placeholder object.
    /// </summary>
    private static readonly ConditionalWeakTable<TypeDefinition, object> Prepared = [];

    internal static void Prepare(InteropGenerationOptions options, InteropAssemblyMetadata game,
        InteropAssemblyMetadata unity)
    {
        // SingleOrDefault throws if more than one assembly carries this name, so duplicates fail
        // loudly rather than being skipped.
        var sourceModule = unity.Assemblies.SingleOrDefault(assembly => assembly.Name == AssemblyName)?.ManifestModule;
        var targetModule = game.Assemblies.SingleOrDefault(assembly => assembly.Name == AssemblyName)?.ManifestModule;
        // Any mismatch exits without logging, so preparation applies only to one exact set of
        // files. The runtime contract is checked here only for availability, and its methods are
        // discarded.
        if (sourceModule is null || targetModule is null
            || sourceModule.Mvid != new Guid("b6e504b1-20f0-43e3-9923-7045b32ad8bb")
            || string.IsNullOrEmpty(options.UnityBaseLibsDir) || string.IsNullOrEmpty(options.GameAssemblyPath)
            || !TryGetRuntimeContract(out _, out _, out _)
            || !MatchesHash(Path.Combine(options.UnityBaseLibsDir!, AssemblyName + ".dll"),
                "EE6E54289BF2F8FCBAD2C494053FA6661AE4B29C0B712B80FEED0A2C159ABE67")
            || !MatchesHash(options.GameAssemblyPath!,
                "9BEED2673A205A07F9CB00A6911CA7B3372F74F98F8AA05D90A021423980AA9B")
            || !MatchesHash(Path.Combine(Path.GetDirectoryName(options.GameAssemblyPath!) ?? "", "UnityPlayer.dll"),
                "DD22770D205DF6125A8BE8F391DC8B55B2E7AE0B7BAABCFCCDDC3945A923EEB6"))
        {
            return;
        }

        // An existing single declaration means there is nothing to supply, which also makes a
        // second call on the same module a no-op.
        var existing = targetModule.GetAllTypes().Where(type => type.FullName == TypeName).ToArray();
        if (existing.Length == 1)
        {
            return;
        }

        if (existing.Length != 0)
        {
            throw Invalid("the target has duplicate ValuesEnum declarations");
        }

        // Despite their names, sourceOwner and sourceBase are read from the target module. Only
        // assemblySourceOwner and source come from the reference module.
        var sourceOwner = RequireType(targetModule, OwnerName);
        var sourceBase = RequireType(targetModule, BaseTypeName);
        var assemblySourceOwner = RequireType(sourceModule, OwnerName);
        var source = RequireType(sourceModule, TypeName);
        // The owner must be a top-level, non-generic type. The base must sit directly inside it
        // and be an abstract class with exactly one generic parameter.
        if (sourceOwner.DeclaringType is not null || sourceOwner.GenericParameters.Count != 0
            || sourceBase.DeclaringType != sourceOwner || sourceBase.GenericParameters.Count != 1
            || sourceBase.IsValueType || sourceBase.IsInterface || !sourceBase.IsAbstract)
        {
            throw Invalid("the target ValuesDiscrete<T> base contract does not match");
        }

        // The reference declaration must match exactly: a fixed token, nested private with
        // BeforeFieldInit, and a base of ValuesDiscrete<System.Int32>. It may have no fields or
        // other members beyond exactly three methods.
        if (source.MetadataToken.ToInt32() != 0x0200032F || source.DeclaringType != assemblySourceOwner
            || source.Attributes != (TypeAttributes.NestedPrivate | TypeAttributes.BeforeFieldInit)
            || source.BaseType?.ToTypeSignature() is not GenericInstanceTypeSignature baseSignature
            || baseSignature.GenericType.FullName != BaseTypeName || baseSignature.TypeArguments.Count != 1
            || baseSignature.TypeArguments[0].FullName != "System.Int32"
            || source.GenericParameters.Count != 0 || source.ClassLayout is not null || source.Fields.Count != 0
            || source.Methods.Count != 3 || source.NestedTypes.Count != 0 || source.Interfaces.Count != 0
            || source.Properties.Count != 0 || source.Events.Count != 0 || source.MethodImplementations.Count != 0)
        {
            throw Invalid("the source ValuesEnum declaration contract does not match");
        }

        ValidateNativeAttributes(source, source.FullName);
        const MethodAttributes expected = MethodAttributes.Family | MethodAttributes.Final
            | MethodAttributes.HideBySig | MethodAttributes.Virtual | MethodAttributes.ReuseSlot;
        // Methods are checked by index, so their declaration order is part of the contract: the
        // parameterless override first, then the int overload, then the constructor.
        ValidateMethod(source.Methods[0], UpdateAllToken, "UpdateComputedStyle", expected);
        ValidateMethod(source.Methods[1], UpdateOneToken, "UpdateComputedStyle", expected, "System.Int32");
        ValidateMethod(source.Methods[2], ConstructorToken, ".ctor", MethodAttributes.Public
            | MethodAttributes.HideBySig | MethodAttributes.SpecialName | MethodAttributes.RuntimeSpecialName);

        // The cloner is bound to the target module, so references in the cloned type are imported
        // into it rather than pointing back at the reference module.
        var cloner = new MemberCloner(targetModule);
        cloner.Include(source);
        var result = cloner.Clone();
        var cloned = result.GetClonedMember(source);
        // The imported base is replaced with an instantiation of the target's own ValuesDiscrete
        // definition over Int32; false marks the generic type as a reference type.
        cloned.BaseType = new GenericInstanceTypeSignature(sourceBase, false, targetModule.CorLibTypeFactory.Int32)
            .ToTypeDefOrRef();
        // Only the declaration is supplied. The method bodies are dropped, so the overrides stay
        // on the managed path named in the log message.
        cloned.Methods.Clear();
        sourceOwner.NestedTypes.Add(cloned);
        // Add throws on a key already present, but each Clone call yields a fresh definition, and
        // the early return above prevents a second pass from reaching here.
        Prepared.Add(cloned, new object());
        InteropGenerationDiagnostics.Log(LogLevel.Info,
            "Supplied the prepared native ValuesEnum declaration; both overrides remain on the managed restoration path.");
    }

    /// <summary>
    /// The null check runs first because ConditionalWeakTable rejects a null key with an exception.
    /// </summary>
    internal static bool IsPrepared(TypeDefinition type) => type is not null
        && Prepared.TryGetValue(type, out _);

    internal static System.Reflection.MethodInfo RequireRuntimeMethod(string name)
    {
        if (!TryGetRuntimeContract(out var resolver, out var initializer, out var binder))
        {
            throw new NotSupportedException("The runtime native ValuesEnum contract is incompatible.");
        }

        // Each accepted name maps to one resolved method. Any other name throws
        // ArgumentOutOfRangeException, and an incompatible contract throws NotSupportedException
        // before the switch.
        return name switch
        {
            "RequirePublishedClass" => resolver!,
            "Initialize" => initializer!,
            "BindOverrides" => binder!,
            _ => throw new ArgumentOutOfRangeException(nameof(name)),
        };
    }

    private static bool TryGetRuntimeContract(out System.Reflection.MethodInfo? resolver,
        out System.Reflection.MethodInfo? initializer, out System.Reflection.MethodInfo? binder)
    {
        resolver = initializer = binder = null;
        // The registration type is looked up by name in the same assembly as IL2CPP. Its absence
        // leaves versionField null and the check fails.
        var registration = typeof(IL2CPP).Assembly.GetType(
            "Il2CppInterop.Runtime.Injection.NativeStyleEnumRegistration");
        var versionField = registration?.GetField("PublishedGraphVersion",
            System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static
            | System.Reflection.BindingFlags.DeclaredOnly);
        // The field must be a compile-time int constant. GetRawConstantValue returns it boxed, and
        // the pattern 'is not 1' accepts only the value 1.
        if (versionField is null || !versionField.IsLiteral || versionField.FieldType != typeof(int)
            || versionField.GetRawConstantValue() is not 1)
        {
            return false;
        }

        var methods = registration!.GetMethods(System.Reflection.BindingFlags.Public
            | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.DeclaredOnly);
        var requireMethods = methods.Where(method => method.Name == "RequirePublishedClass").ToArray();
        var initializeMethods = methods.Where(method => method.Name == "Initialize").ToArray();
        var bindMethods = methods.Where(method => method.Name == "BindOverrides").ToArray();
        // Overloads are rejected: each name must resolve to exactly one public static method
        // declared on the type itself.
        if (requireMethods.Length != 1 || initializeMethods.Length != 1 || bindMethods.Length != 1)
        {
            return false;
        }

        resolver = requireMethods[0];
        initializer = initializeMethods[0];
        binder = bindMethods[0];
        var genericArguments = binder.GetGenericArguments();
        // Required shapes: RequirePublishedClass() returns nint; Initialize(Il2CppObjectBase)
        // returns void; and BindOverrides<T> has one parameter T with no variance or special
        // flags, constrained only to Il2CppObjectBase.
        if (!HasRuntimeSignature(resolver, typeof(nint)) || resolver.ContainsGenericParameters
            || !HasRuntimeSignature(initializer, typeof(void),
                typeof(Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase)) || initializer.ContainsGenericParameters
            || !binder.IsGenericMethodDefinition || genericArguments.Length != 1
            || genericArguments[0].GenericParameterAttributes
                != System.Reflection.GenericParameterAttributes.None
            || !genericArguments[0].GetGenericParameterConstraints().SequenceEqual(
                [typeof(Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase)]))
        {
            return false;
        }

        // The Action types are built from the open generic parameter, so they compare equal to the
        // parameter types of the generic method definition.
        return HasRuntimeSignature(binder, typeof(void), typeof(nint),
            typeof(Action<>).MakeGenericType(genericArguments[0]),
            typeof(Action<,>).MakeGenericType(genericArguments[0], typeof(int)));
    }

    private static bool HasRuntimeSignature(System.Reflection.MethodInfo method, Type result,
        params Type[] parameters)
    {
        const System.Reflection.CallingConventions expected = System.Reflection.CallingConventions.Standard;
        // Parameter types must match in order. The parameters and the return value must carry no
        // in/out/optional flags or custom modifiers. Requiring Standard rejects instance methods,
        // which would also report HasThis.
        return method.ReturnType == result && method.CallingConvention == expected
            && method.GetParameters().Select(parameter => parameter.ParameterType).SequenceEqual(parameters)
            && method.GetParameters().Append(method.ReturnParameter).All(parameter =>
                parameter.Attributes == System.Reflection.ParameterAttributes.None
                && parameter.GetRequiredCustomModifiers().Length == 0
                && parameter.GetOptionalCustomModifiers().Length == 0);
    }

    private static void ValidateMethod(MethodDefinition method, int token, string name,
        MethodAttributes attributes, params string[] parameters)
    {
        // The method must be an instance method with an IL body, not generic, not P/Invoke, and
        // returning void. Its parameter type names must equal the given list in order; for
        // example, the int overload passes a single "System.Int32".
        if (method.MetadataToken.ToInt32() != token || method.Name != name || method.Attributes != attributes
            || method.ImplAttributes != MethodImplAttributes.IL
            || method.CilMethodBody is null || method.GenericParameters.Count != 0
            || method.ImplementationMap is not null
            || !InteropDelegateContracts.HasStandardConvention(method.Signature) || !method.Signature!.HasThis
            || method.Signature.GenericParameterCount != 0
            || method.Signature.ReturnType.FullName != "System.Void"
            || !method.Signature.ParameterTypes.Select(parameter => parameter.FullName).SequenceEqual(parameters))
        {
            throw Invalid($"the source method contract does not match for {method.FullName}");
        }

        ValidateNativeAttributes(method, method.FullName);
        // Attributes are checked on each parameter definition as well as on the method itself.
        foreach (var parameter in method.ParameterDefinitions)
        {
            ValidateNativeAttributes(parameter, method.FullName);
        }
    }

    private static void ValidateNativeAttributes(IHasCustomAttribute member, string name)
    {
        // The member fails if any extracted token, offset or RVA is nonzero. It also fails on any
        // attribute whose type is named TokenAttribute or AddressAttribute, matched by simple name
        // in any namespace.
        if (InteropAttributeValues.ExtractToken(member) != 0 || InteropAttributeValues.ExtractOffset(member) != 0
            || InteropAttributeValues.ExtractRva(member) != 0
            || member.CustomAttributes.Any(attribute => attribute.Constructor?.DeclaringType?.Name == "TokenAttribute"
                || attribute.Constructor?.DeclaringType?.Name == "AddressAttribute"))
        {
            throw Invalid($"unexpected native token or address attributes on {name}");
        }
    }

    private static TypeDefinition RequireType(ModuleDefinition module, string name)
    {
        // GetAllTypes includes nested types, and the names use '+' for nesting. Zero or several
        // matches both throw.
        var types = module.GetAllTypes().Where(type => type.FullName == name).ToArray();
        if (types.Length != 1)
        {
            throw Invalid($"expected exactly one declaration for {name}");
        }

        return types[0];
    }

    private static bool MatchesHash(string path, string expected)
    {
        // A missing file counts as a mismatch rather than an exception, so Prepare simply returns.
        if (!File.Exists(path))
        {
            return false;
        }

        using var stream = File.OpenRead(path);
        // Convert.ToHexString yields uppercase hex, so the expected strings must be uppercase for
        // the comparison to succeed.
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream)) == expected;
    }

    private static InvalidDataException Invalid(string reason) =>
        new($"Cannot prepare the matched native ValuesEnum declaration: {reason}.");
}
