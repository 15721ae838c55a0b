/*
 * Adds a bodiless `MovieTexture` type to the game's audio module, cloned from a reference Unity
 * audio module, but only when every expected input is present. `Prepare` first checks that the
 * modules exist, that the reference module's MVID matches and that four files match their SHA-256
 * hashes. It also requires the runtime registration contract to be found by reflection. If any
 * check fails, it returns without doing anything. Otherwise it validates the source declaration
 * member by member, clones it, rebases it onto the game's `Texture`, removes its members and
 * records the clone in a weak table that `IsPrepared` reads. The constructor checks and
 * `RequireRuntimeMethod` are exposed so callers can apply the same contract.
 */
namespace Dortelio.Preloader;

using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Cloning;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Cil;
using AsmResolver.PE.DotNet.Metadata.Tables;
using BepInEx.Logging;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using MethodAttributes = AsmResolver.PE.DotNet.Metadata.Tables.MethodAttributes;
using MethodImplAttributes = AsmResolver.PE.DotNet.Metadata.Tables.MethodImplAttributes;
using TypeAttributes = AsmResolver.PE.DotNet.Metadata.Tables.TypeAttributes;
using ParameterAttributes = System.Reflection.ParameterAttributes;
using GenericParameterAttributes = System.Reflection.GenericParameterAttributes;

internal static class InteropNativeMovieTextureType
{
    internal const string AssemblyName = "UnityEngine.AudioModule";
    internal const string TypeName = "UnityEngine.MovieTexture";
    /// <summary>
    /// Method-definition metadata tokens. `ValidateSource` expects the eleven source methods at
    /// consecutive tokens starting here, so method i must have token `FirstMethodToken + i`.
    /// </summary>
    internal const int FirstMethodToken = 0x06000146;
    internal const int ConstructorToken = 0x06000147;
    internal const int MethodCount = 11;
    private static readonly Guid SourceMvid = new("7eea753e-2c77-4819-ad69-c9242cbac7a4");
    /// <summary>
    /// A weak table keyed by the cloned definition, so an entry never keeps a type alive. The empty
    /// object value is only a presence marker.
    /// </summary>
    private static readonly ConditionalWeakTable<TypeDefinition, object> Prepared = [];

    internal static void Prepare(
        InteropGenerationOptions options,
        InteropAssemblyMetadata game,
        InteropAssemblyMetadata unity
    )
    {
        // `SingleOrDefault` throws if an assembly name appears twice, and it yields null when the
        // name is absent. A null result then ends `Prepare` quietly in the check below.
        var audio = unity.Assemblies
            .SingleOrDefault(assembly => assembly.Name == AssemblyName)
            ?.ManifestModule;
        var gameAudio = game.Assemblies
            .SingleOrDefault(assembly => assembly.Name == AssemblyName)
            ?.ManifestModule;
        var gameCore = game.Assemblies
            .SingleOrDefault(assembly => assembly.Name == "UnityEngine.CoreModule")
            ?.ManifestModule;
        // Any mismatch here returns silently rather than throwing, so an unexpected environment
        // simply leaves the game module unchanged. A null directory name for the game assembly
        // falls back to "", which makes the player file path relative.
        if (
            audio is null
            || gameAudio is null
            || gameCore is null
            || audio.Mvid != SourceMvid
            || string.IsNullOrEmpty(options.UnityBaseLibsDir)
            || string.IsNullOrEmpty(options.GameAssemblyPath)
            || !TryGetRuntimeContract(
                out var resolver,
                out var initializer,
                out var binder
            )
            || !MatchesHash(
                Path.Combine(options.UnityBaseLibsDir, "UnityEngine.AudioModule.dll"),
                "08D16C0CE6701F770C3050DF90183B843C9D61AC25506FB8ED69E2C50B72B7E8"
            )
            || !MatchesHash(
                Path.Combine(options.UnityBaseLibsDir, "UnityEngine.CoreModule.dll"),
                "6B465079537366D7F7933C77E3D6453BF8098CBD020A86EB66642532A9D5279A"
            )
            || !MatchesHash(options.GameAssemblyPath, "9BEED2673A205A07F9CB00A6911CA7B3372F74F98F8AA05D90A021423980AA9B")
            || !MatchesHash(
                Path.Combine(Path.GetDirectoryName(options.GameAssemblyPath) ?? "", "UnityPlayer.dll"),
                "DD22770D205DF6125A8BE8F391DC8B55B2E7AE0B7BAABCFCCDDC3945A923EEB6"
            )
        )
        {
            return;
        }

        // The presence check runs on the game module itself, so repeated calls do not add a second
        // copy.
        var existing = gameAudio.GetAllTypes()
            .Where(type => type.FullName == TypeName)
            .ToArray();
        if (existing.Length != 0)
        {
            // A single existing declaration is left alone and is not recorded in `Prepared`, so
            // `IsPrepared` returns false for it.
            if (existing.Length == 1)
            {
                return;
            }
            throw Invalid("the target has duplicate MovieTexture declarations");
        }

        var source = RequireType(audio, TypeName);
        var baseType = RequireType(gameCore, "UnityEngine.Texture");
        var clipType = RequireType(gameAudio, "UnityEngine.AudioClip");
        // These checks require a top-level, non-generic, non-sealed `Texture` reference class
        // deriving directly from `UnityEngine.Object`, and a top-level, non-generic `AudioClip`
        // reference class, in modules with the expected file names.
        if (
            gameAudio.Name != "UnityEngine.AudioModule.dll"
            || gameCore.Name != "UnityEngine.CoreModule.dll"
            || baseType.IsValueType
            || baseType.IsInterface
            || baseType.IsSealed
            || baseType.GenericParameters.Count != 0
            || baseType.DeclaringType is not null
            || baseType.BaseType?.FullName != "UnityEngine.Object"
            || clipType.IsValueType
            || clipType.IsInterface
            || clipType.GenericParameters.Count != 0
            || clipType.DeclaringType is not null
        )
        {
            throw Invalid(
                "the original Texture base or AudioClip return identity is unavailable"
            );
        }

        // Validation runs before cloning, so a mismatched source throws before the game module is
        // touched.
        ValidateSource(source);
        var cloner = new MemberCloner(gameAudio);
        cloner.Include(source, true);
        // `MemberCloner` creates the copy but does not insert it into any type list, which is why
        // it is added to `TopLevelTypes` explicitly below.
        var clone = cloner.Clone().GetClonedMember(source);
        // The base type is replaced with the game's own `Texture` definition, because the cloned
        // base would otherwise point to the reference module's `Texture`.
        clone.BaseType = baseType;
        // `ValidateSource` already required zero fields, events, interfaces, nested types and
        // method implementations. After these two clears, the clone carries only its name,
        // attributes and base.
        clone.Properties.Clear();
        clone.Methods.Clear();
        gameAudio.TopLevelTypes.Add(clone);
        // The clone is registered only after it has been added to the module. A failure earlier in
        // the method leaves no entry.
        Prepared.Add(clone, new());
        InteropGenerationDiagnostics.Log(
            LogLevel.Info,
            "Supplied the prepared native MovieTexture declaration; all eleven methods remain on the managed restoration path."
        );
    }

    internal static bool IsPrepared(TypeDefinition? type) =>
        type is not null && Prepared.TryGetValue(type, out _);

    /// <summary>
    /// A null method, or one without a declaring type, fails the first comparison and returns
    /// false. After that, every identity, attribute, signature and body check must pass.
    /// </summary>
    internal static bool IsSourceConstructor(MethodDefinition? method)
    {
        if (
            method?.DeclaringType?.FullName != TypeName
            || method.DeclaringModule!.Assembly!.Name != AssemblyName
            || method.DeclaringModule.Mvid != SourceMvid
            || method.MetadataToken.ToInt32() != ConstructorToken
            || method.Attributes != (
                MethodAttributes.Private
                | MethodAttributes.HideBySig
                | MethodAttributes.SpecialName
                | MethodAttributes.RuntimeSpecialName
            )
            || method.ImplAttributes != MethodImplAttributes.IL
            || method.GenericParameters.Count != 0
            || !SignatureComparer.Default.Equals(
                method.Signature,
                MethodSignature.CreateInstance(
                    method.DeclaringModule.CorLibTypeFactory.Void
                )
            )
            || method.CilMethodBody is not { } body
            || body.LocalVariables.Count != 0
            || body.ExceptionHandlers.Count != 0
            || body.Instructions.Count != 5
            || !body.Instructions.Select(instruction => instruction.OpCode.Code)
                .SequenceEqual([
                    CilCode.Ldarg_0,
                    CilCode.Call,
                    CilCode.Nop,
                    CilCode.Nop,
                    CilCode.Ret,
                ])
            || body.Instructions[1].Operand is not IMethodDescriptor call
        )
        {
            return false;
        }
        return IsTextureBaseConstructor(call, method);
    }

    /// <summary>
    /// Accepts only a non-generic parameterless `.ctor` on `UnityEngine.Texture` whose declaring
    /// type matches the constructor's base type. It must resolve to one definition in `CoreModule`
    /// with a fixed MVID, token and attributes, a CIL body and no custom attributes.
    /// </summary>
    internal static bool IsTextureBaseConstructor(
        IMethodDescriptor call,
        MethodDefinition constructor
    )
    {
        if (
            call is MethodSpecification
            || call.Name != ".ctor"
            || call.DeclaringType?.FullName != "UnityEngine.Texture"
            || !SignatureComparer.Default.Equals(
                call.DeclaringType,
                constructor.DeclaringType!.BaseType
            )
            || !SignatureComparer.Default.Equals(
                call.Signature,
                MethodSignature.CreateInstance(
                    constructor.DeclaringModule!.CorLibTypeFactory.Void
                )
            )
            || call.Resolve() is not { } resolved
            || resolved.DeclaringModule!.Assembly!.Name != "UnityEngine.CoreModule"
            || resolved.DeclaringModule.Mvid != new Guid(
                "9b3c2d40-4437-435a-8a05-e8ae563b270c"
            )
            || resolved.MetadataToken.ToInt32() != 0x06001205
            || resolved.Attributes != (
                MethodAttributes.Family
                | MethodAttributes.HideBySig
                | MethodAttributes.SpecialName
                | MethodAttributes.RuntimeSpecialName
            )
            || resolved.GenericParameters.Count != 0
            || resolved.ImplAttributes != MethodImplAttributes.IL
            || resolved.CilMethodBody is null
            || resolved.CustomAttributes.Count != 0
        )
        {
            return false;
        }
        // The final check compares the resolved definition's signature with the call site's
        // signature, so the reference and the target must agree.
        return SignatureComparer.Default.Equals(resolved.Signature, call.Signature);
    }

    /// <summary>
    /// The runtime contract is looked up and checked again on every call rather than cached. An
    /// incompatible contract throws `NotSupportedException`, and an unknown name throws
    /// `ArgumentOutOfRangeException`.
    /// </summary>
    internal static MethodInfo RequireRuntimeMethod(string name)
    {
        if (
            !TryGetRuntimeContract(
                out var resolver,
                out var initializer,
                out var binder
            )
        )
        {
            throw new NotSupportedException(
                "The runtime native MovieTexture contract is incompatible."
            );
        }
        return name switch
        {
            "RequirePublishedClass" => resolver,
            "InitializeTextureBase" => initializer,
            "BindBodies" => binder,
            _ => throw new ArgumentOutOfRangeException(nameof(name)),
        };
    }

    /// <summary>
    /// Throws `InvalidDataException` on the first mismatch. Methods and properties are checked by
    /// position, so their order in the source type is part of the contract.
    /// </summary>
    private static void ValidateSource(TypeDefinition source)
    {
        if (
            source.MetadataToken.ToInt32() != 0x0200001E
            || source.Attributes != (
                TypeAttributes.Public
                | TypeAttributes.Sealed
                | TypeAttributes.BeforeFieldInit
            )
            || source.BaseType?.FullName != "UnityEngine.Texture"
            || source.BaseType.Resolve()?.DeclaringModule!.Assembly!.Name
                != "UnityEngine.CoreModule"
            || source.DeclaringType is not null
            || source.GenericParameters.Count != 0
            || source.ClassLayout is not null
            || source.Fields.Count != 0
            || source.Interfaces.Count != 0
            || source.Events.Count != 0
            || source.NestedTypes.Count != 0
            || source.MethodImplementations.Count != 0
            || source.Methods.Count != MethodCount
            || source.Properties.Count != 5
        )
        {
            throw Invalid(
                "the source MovieTexture declaration differs from its inspected contract"
            );
        }
        string[] names =
        [
            "FeatureRemoved",
            ".ctor",
            "Play",
            "Stop",
            "Pause",
            "get_audioClip",
            "get_loop",
            "set_loop",
            "get_isPlaying",
            "get_isReadyToPlay",
            "get_duration",
        ];
        string[] returns =
        [
            "System.Void",
            "System.Void",
            "System.Void",
            "System.Void",
            "System.Void",
            "UnityEngine.AudioClip",
            "System.Boolean",
            "System.Void",
            "System.Boolean",
            "System.Boolean",
            "System.Single",
        ];
        for (var i = 0; i < names.Length; i++)
        {
            var method = source.Methods[i];
            // Worked example for i = 7 (`set_loop`): `HideBySig | Public | SpecialName`, instance,
            // one `Boolean` parameter, `Void` return. For i = 0 (`FeatureRemoved`), the flags are
            // `HideBySig | Private | Static`, and it is the only method without `this`.
            var attributes = MethodAttributes.HideBySig
                | (i < 2 ? MethodAttributes.Private : MethodAttributes.Public);
            if (i == 0)
                attributes |= MethodAttributes.Static;
            if (i == 1)
                attributes |= MethodAttributes.SpecialName | MethodAttributes.RuntimeSpecialName;
            if (i >= 5)
                attributes |= MethodAttributes.SpecialName;
            // A method with no CIL body also fails. The null-conditional handler count is null,
            // and null compares unequal to 0.
            if (
                method.MetadataToken.ToInt32() != FirstMethodToken + i
                || method.Name != names[i]
                || method.Attributes != attributes
                || method.ImplAttributes != MethodImplAttributes.IL
                || method.ImplementationMap is not null
                || method.GenericParameters.Count != 0
                || !InteropDelegateContracts.HasStandardConvention(method.Signature)
                || method.Signature!.GenericParameterCount != 0
                || method.Signature.HasThis != (i != 0)
                || method.Signature.ReturnType.FullName != returns[i]
                || method.Signature.ParameterTypes.Count != (i == 7 ? 1 : 0)
                || (
                    i == 7
                    && method.Signature.ParameterTypes[0] is not CorLibTypeSignature
                    {
                        ElementType: ElementType.Boolean,
                    }
                )
                || method.CilMethodBody?.ExceptionHandlers.Count != 0
            )
            {
                throw Invalid(
                    "a source MovieTexture method differs from its inspected declaration"
                );
            }
        }
        // The constructor at index 1 is checked again in depth, including the `Texture` base
        // constructor it calls.
        if (!IsSourceConstructor(source.Methods[1]))
        {
            throw Invalid(
                "the source Texture constructor call differs from its inspected contract"
            );
        }
        string[] propertyNames =
        [
            "audioClip",
            "loop",
            "isPlaying",
            "isReadyToPlay",
            "duration",
        ];
        // Each entry is the method index of the property getter with the same position. Only
        // `loop` (i = 1) has a setter, `set_loop` at index 7. Each property signature must equal
        // an instance property typed by its getter's return type.
        int[] getters = [5, 6, 8, 9, 10];
        for (var i = 0; i < propertyNames.Length; i++)
        {
            var property = source.Properties[i];
            if (
                property.MetadataToken.ToInt32() != 0x1700006B + i
                || property.Name != propertyNames[i]
                || property.Attributes != 0
                || property.GetMethod != source.Methods[getters[i]]
                || property.SetMethod != (i == 1 ? source.Methods[7] : null)
                || !SignatureComparer.Default.Equals(
                    property.Signature,
                    PropertySignature.CreateInstance(
                        source.Methods[getters[i]].Signature!.ReturnType
                    )
                )
            )
            {
                throw Invalid(
                    "a source MovieTexture property differs from its inspected declaration"
                );
            }
        }
    }

    /// <summary>
    /// Finds `NativeMovieTextureRegistration` in the Il2CppInterop runtime assembly by reflection
    /// and accepts it only if its `PublishedGraphVersion` constant is the int literal 1. It must
    /// also declare exactly one public static method of each expected name, with the exact shapes
    /// below.
    /// </summary>
    private static bool TryGetRuntimeContract(
        out MethodInfo resolver,
        out MethodInfo initializer,
        out MethodInfo binder
    )
    {
        // The outs are set to null first so every early `return false` compiles. After the methods
        // are found, a later failure can still return false with the outs filled, so callers must
        // rely on the return value alone.
        resolver = null!;
        initializer = null!;
        binder = null!;
        var type = typeof(IL2CPP).Assembly.GetType(
            "Il2CppInterop.Runtime.Injection.NativeMovieTextureRegistration"
        );
        var version = type?.GetField(
            "PublishedGraphVersion",
            BindingFlags.Public | BindingFlags.Static | BindingFlags.DeclaredOnly
        );
        if (
            version is null
            || !version.IsLiteral
            || version.FieldType != typeof(int)
            || version.GetRawConstantValue() is not int raw
            || raw != 1
        )
        {
            return false;
        }

        var methods = type!.GetMethods(
            BindingFlags.Public | BindingFlags.Static | BindingFlags.DeclaredOnly
        );
        // Counting matches by name rejects overloads. Any name with zero or several methods fails
        // the contract.
        var resolvers = methods.Where(
            method => method.Name == "RequirePublishedClass"
        ).ToArray();
        var initializers = methods.Where(
            method => method.Name == "InitializeTextureBase"
        ).ToArray();
        var binders = methods.Where(method => method.Name == "BindBodies").ToArray();
        if (resolvers.Length != 1 || initializers.Length != 1 || binders.Length != 1)
        {
            return false;
        }
        resolver = resolvers[0];
        initializer = initializers[0];
        binder = binders[0];
        if (
            resolver.IsGenericMethod
            || resolver.ReturnType != typeof(nint)
            || resolver.GetParameters().Length != 0
            || initializer.IsGenericMethod
            || initializer.ReturnType != typeof(void)
            || !initializer.GetParameters().Select(parameter => parameter.ParameterType)
                .SequenceEqual([typeof(Il2CppObjectBase)])
            || !binder.IsGenericMethodDefinition
            || binder.ReturnType != typeof(void)
            || binder.GetGenericArguments().Length != 1
        )
        {
            return false;
        }
        var generic = binder.GetGenericArguments()[0];
        var action = typeof(Action<>).MakeGenericType(generic);
        var predicate = typeof(Func<,>).MakeGenericType(generic, typeof(bool));
        // After the `nint`, the eleven delegate types follow the order and shape of the eleven
        // source methods in `ValidateSource`. `Action` fits the static method. The four
        // `Action<T>` fit the constructor, `Play`, `Stop` and `Pause`. The `Func` delegates
        // returning `Il2CppObjectBase`, bool and float fit the getters, and `Action<T, bool>` fits
        // `set_loop`.
        Type[] parameters =
        [
            typeof(nint),
            typeof(Action),
            action,
            action,
            action,
            action,
            typeof(Func<,>).MakeGenericType(generic, typeof(Il2CppObjectBase)),
            predicate,
            typeof(Action<,>).MakeGenericType(generic, typeof(bool)),
            predicate,
            predicate,
            typeof(Func<,>).MakeGenericType(generic, typeof(float)),
        ];
        // The binder's single generic parameter must have no variance or special constraints and
        // exactly one type constraint, `Il2CppObjectBase`.
        if (
            generic.GenericParameterAttributes != GenericParameterAttributes.None
            || !generic.GetGenericParameterConstraints()
                .SequenceEqual([typeof(Il2CppObjectBase)])
            || !binder.GetParameters().Select(parameter => parameter.ParameterType)
                .SequenceEqual(parameters)
        )
        {
            return false;
        }
        MethodInfo[] methodsToCheck = [resolver, initializer, binder];
        // All three methods must use the standard calling convention. None of their parameters,
        // including the return parameter, may carry attributes or required or optional custom
        // modifiers.
        return methodsToCheck.All(method =>
            method.CallingConvention == CallingConventions.Standard
            && method.GetParameters()
                .Append(method.ReturnParameter)
                .All(parameter =>
                    parameter.Attributes == ParameterAttributes.None
                    && parameter.GetRequiredCustomModifiers().Length == 0
                    && parameter.GetOptionalCustomModifiers().Length == 0
                )
        );
    }

    /// <summary>
    /// Throws when a name has zero declarations or more than one. Nested types count too, because
    /// `GetAllTypes` includes them.
    /// </summary>
    private static TypeDefinition RequireType(
        ModuleDefinition module,
        string name
    )
    {
        TypeDefinition[] types =
        [.. module.GetAllTypes().Where(type => type.FullName == name)];
        if (types.Length != 1)
        {
            throw Invalid("expected one declaration for " + name);
        }
        return types[0];
    }

    /// <summary>
    /// A missing file returns false instead of throwing. `Convert.ToHexString` produces uppercase
    /// hex, so the expected digests must be written in uppercase to match.
    /// </summary>
    private static bool MatchesHash(string path, string expected)
    {
        if (!File.Exists(path))
        {
            return false;
        }
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(
            System.Security.Cryptography.SHA256.HashData(stream)
        ) == expected;
    }

    /// <summary>
    /// For example, `RequireType` with `UnityEngine.Texture` produces "Native MovieTexture
    /// preparation failed: expected one declaration for UnityEngine.Texture."
    /// </summary>
    private static InvalidDataException Invalid(string message) =>
        new("Native MovieTexture preparation failed: " + message + ".");
}
