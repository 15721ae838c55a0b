/*
 * Adds a copy of the WWW type declaration from the Unity reference module to the game's interop
 * module, but only when every input matches an exact expected shape. Prepare finds four modules,
 * checks their identities and file digests, and validates the source type member by member through
 * ValidateSource. It then registers the source in Sources so that IsSourceConstructor will accept
 * its constructors. Finally it clones the type, re-bases the clone onto the game's
 * CustomYieldInstruction, removes its methods and properties, and records it in Prepared.
 * IsPrepared lets later phases recognize that clone, and RequireRuntimeMethod returns the runtime
 * registration methods whose shapes TryGetRuntimeContract checks.
 */
using System.Collections;
using System.Collections.Concurrent;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Cloning;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.DotNet.Serialized;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Cil;
using AsmResolver.PE.DotNet.Metadata.Tables;
using BepInEx.Logging;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using ElementType = AsmResolver.PE.DotNet.Metadata.Tables.ElementType;
using FieldAttributes = AsmResolver.PE.DotNet.Metadata.Tables.FieldAttributes;
using MethodAttributes = AsmResolver.PE.DotNet.Metadata.Tables.MethodAttributes;
using MethodImplAttributes = AsmResolver.PE.DotNet.Metadata.Tables.MethodImplAttributes;
using PropertyAttributes = AsmResolver.PE.DotNet.Metadata.Tables.PropertyAttributes;
using TypeAttributes = AsmResolver.PE.DotNet.Metadata.Tables.TypeAttributes;
using GenericParameterAttributes = System.Reflection.GenericParameterAttributes;
using ParameterAttributes = System.Reflection.ParameterAttributes;

namespace Dortelio.Preloader;

/// <summary>
/// Supplies the WWW declaration needed by later-phase source metadata.
/// </summary>
internal static class InteropNativeWwwType
{
    internal const string AssemblyName = "UnityEngine.UnityWebRequestWWWModule";
    internal const string TypeName = "UnityEngine.WWW";
    /// <summary>
    /// Token of the first source method; ValidateSource expects the method at position i to carry
    /// FirstMethodToken + i, so the 47 methods must be numbered contiguously in declaration order.
    /// </summary>
    internal const int FirstMethodToken = 0x06000001;
    /// <summary>
    /// Must equal the length of Methods; ValidateSource rejects a source whose method count
    /// differs, and then walks Methods index by index.
    /// </summary>
    internal const int MethodCount = 47;

    /// <summary>
    /// Module version id the reference WWW module must carry; both Prepare and IsSourceConstructor
    /// compare against it, so a rebuilt module is rejected even when its names match.
    /// </summary>
    private static readonly Guid SourceMvid = new("51A8B350-562C-460C-A41B-4D62F6375839");
    /// <summary>
    /// Marks clones created by Prepare. It is keyed by object identity, and the value is only a
    /// marker. Because the table holds keys weakly, a discarded module does not stay alive through
    /// it.
    /// </summary>
    private static readonly ConditionalWeakTable<TypeDefinition, object> Prepared = new();
    /// <summary>
    /// Marks source types that passed ValidateSource. IsSourceConstructor returns false for any
    /// constructor whose declaring type is absent here, so the entry must be added before that
    /// check runs.
    /// </summary>
    private static readonly ConditionalWeakTable<TypeDefinition, object> Sources = new();
    /// <summary>
    /// Expected methods in source declaration order. The second item is compared to the return
    /// type, the fourth to the parameter type names and the fifth to the parameter names. The first
    /// nine entries (indices 0 to 8) are static and the rest are instance methods, which
    /// ValidateSource checks through HasThis.
    /// </summary>
    private static readonly (string Name, string Owner, int Attributes, string[] Parameters, string[] ParameterNames)[] Methods =
    [
        ("EscapeURL", "System.String", 0x0096, ["System.String"], ["s"]),
        ("EscapeURL", "System.String", 0x0096, ["System.String", "System.Text.Encoding"], ["s", "e"]),
        ("UnEscapeURL", "System.String", 0x0096, ["System.String"], ["s"]),
        ("UnEscapeURL", "System.String", 0x0096, ["System.String", "System.Text.Encoding"], ["s", "e"]),
        ("LoadFromCacheOrDownload", "UnityEngine.WWW", 0x0096, ["System.String", "System.Int32"], ["url", "version"]),
        ("LoadFromCacheOrDownload", "UnityEngine.WWW", 0x0096, ["System.String", "System.Int32", "System.UInt32"], ["url", "version", "crc"]),
        ("LoadFromCacheOrDownload", "UnityEngine.WWW", 0x0096, ["System.String", "UnityEngine.Hash128"], ["url", "hash"]),
        ("LoadFromCacheOrDownload", "UnityEngine.WWW", 0x0096, ["System.String", "UnityEngine.Hash128", "System.UInt32"], ["url", "hash", "crc"]),
        ("LoadFromCacheOrDownload", "UnityEngine.WWW", 0x0096, ["System.String", "UnityEngine.CachedAssetBundle", "System.UInt32"], ["url", "cachedBundle", "crc"]),
        (".ctor", "System.Void", 0x1886, ["System.String"], ["url"]),
        (".ctor", "System.Void", 0x1886, ["System.String", "UnityEngine.WWWForm"], ["url", "form"]),
        (".ctor", "System.Void", 0x1886, ["System.String", "System.Byte[]"], ["url", "postData"]),
        (".ctor", "System.Void", 0x1886, ["System.String", "System.Byte[]", "System.Collections.Hashtable"], ["url", "postData", "headers"]),
        (".ctor", "System.Void", 0x1886, ["System.String", "System.Byte[]", "System.Collections.Generic.Dictionary`2<System.String,System.String>"], ["url", "postData", "headers"]),
        (".ctor", "System.Void", 0x1883, ["System.String", "System.String", "UnityEngine.Hash128", "System.UInt32"], ["url", "name", "hash", "crc"]),
        ("get_assetBundle", "UnityEngine.AssetBundle", 0x0886, [], []),
        ("get_audioClip", "UnityEngine.Object", 0x0886, [], []),
        ("get_bytes", "System.Byte[]", 0x0886, [], []),
        ("get_movie", "UnityEngine.Object", 0x0886, [], []),
        ("get_size", "System.Int32", 0x0886, [], []),
        ("get_bytesDownloaded", "System.Int32", 0x0886, [], []),
        ("get_error", "System.String", 0x0886, [], []),
        ("get_isDone", "System.Boolean", 0x0886, [], []),
        ("get_progress", "System.Single", 0x0886, [], []),
        ("get_responseHeaders", "System.Collections.Generic.Dictionary`2<System.String,System.String>", 0x0886, [], []),
        ("get_data", "System.String", 0x0886, [], []),
        ("get_text", "System.String", 0x0886, [], []),
        ("CreateTextureFromDownloadedData", "UnityEngine.Texture2D", 0x0081, ["System.Boolean"], ["markNonReadable"]),
        ("get_texture", "UnityEngine.Texture2D", 0x0886, [], []),
        ("get_textureNonReadable", "UnityEngine.Texture2D", 0x0886, [], []),
        ("LoadImageIntoTexture", "System.Void", 0x0086, ["UnityEngine.Texture2D"], ["texture"]),
        ("get_threadPriority", "UnityEngine.ThreadPriority", 0x0886, [], []),
        ("set_threadPriority", "System.Void", 0x0886, ["UnityEngine.ThreadPriority"], ["value"]),
        ("get_uploadProgress", "System.Single", 0x0886, [], []),
        ("get_url", "System.String", 0x0886, [], []),
        ("get_keepWaiting", "System.Boolean", 0x08c6, [], []),
        ("Dispose", "System.Void", 0x01e6, [], []),
        ("GetAudioClipInternal", "UnityEngine.Object", 0x0083, ["System.Boolean", "System.Boolean", "System.Boolean", "UnityEngine.AudioType"], ["threeD", "stream", "compressed", "audioType"]),
        ("GetAudioClip", "UnityEngine.AudioClip", 0x0086, [], []),
        ("GetAudioClip", "UnityEngine.AudioClip", 0x0086, ["System.Boolean"], ["threeD"]),
        ("GetAudioClip", "UnityEngine.AudioClip", 0x0086, ["System.Boolean", "System.Boolean"], ["threeD", "stream"]),
        ("GetAudioClip", "UnityEngine.AudioClip", 0x0086, ["System.Boolean", "System.Boolean", "UnityEngine.AudioType"], ["threeD", "stream", "audioType"]),
        ("GetAudioClipCompressed", "UnityEngine.AudioClip", 0x0086, [], []),
        ("GetAudioClipCompressed", "UnityEngine.AudioClip", 0x0086, ["System.Boolean"], ["threeD"]),
        ("GetAudioClipCompressed", "UnityEngine.AudioClip", 0x0086, ["System.Boolean", "UnityEngine.AudioType"], ["threeD", "audioType"]),
        ("GetMovieTexture", "UnityEngine.MovieTexture", 0x0086, [], []),
        ("WaitUntilDoneIfPossible", "System.Boolean", 0x0081, [], [])
    ];

    /// <summary>Supplies the reserved declaration for this snapshot.</summary>
    internal static void Prepare(
        InteropGenerationOptions options,
        InteropAssemblyMetadata game,
        InteropAssemblyMetadata unity)
    {
        // SingleOrDefault throws if an assembly list holds two assemblies with the same name; a
        // missing one yields null, which leads to the silent return below.
        var unityWww = unity.Assemblies
            .SingleOrDefault(assembly => assembly.Name == AssemblyName)?.ManifestModule;
        var gameWww = game.Assemblies
            .SingleOrDefault(assembly => assembly.Name == AssemblyName)?.ManifestModule;
        var core = game.Assemblies
            .SingleOrDefault(assembly => assembly.Name == "UnityEngine.CoreModule")?.ManifestModule;
        var audio = game.Assemblies
            .SingleOrDefault(assembly => assembly.Name == "UnityEngine.AudioModule")?.ManifestModule;
        // A missing module, a different source module id, or an unprepared game WWW assembly ends
        // the phase quietly without an error. Later code only works on a known input set.
        if (unityWww is null || gameWww is null || core is null || audio is null
            || unityWww.Mvid != SourceMvid || !InteropWwwAssembly.IsPrepared(gameWww, unityWww))
            return;
        // Both option paths must be set, the runtime registration contract must be present, and
        // the four files on disk must hash to the expected SHA-256 digests. UnityPlayer.dll is
        // looked up beside the game assembly. Any mismatch also returns quietly.
        if (string.IsNullOrEmpty(options.UnityBaseLibsDir)
            || string.IsNullOrEmpty(options.GameAssemblyPath)
            || !TryGetRuntimeContract(out _)
            || !MatchesHash(Path.Combine(options.UnityBaseLibsDir, AssemblyName + ".dll"), "B828F2A9F87C024616D1F82CAFC3F8AAB2AA960BD38E1A6D1FED5814C5D2CBB5")
            || !MatchesHash(Path.Combine(options.UnityBaseLibsDir, "UnityEngine.CoreModule.dll"), "6B465079537366D7F7933C77E3D6453BF8098CBD020A86EB66642532A9D5279A")
            || !MatchesHash(options.GameAssemblyPath, "9BEED2673A205A07F9CB00A6911CA7B3372F74F98F8AA05D90A021423980AA9B")
            || !MatchesHash(Path.Combine(Path.GetDirectoryName(options.GameAssemblyPath) ?? "", "UnityPlayer.dll"), "DD22770D205DF6125A8BE8F391DC8B55B2E7AE0B7BAABCFCCDDC3945A923EEB6"))
            return;

        // GetAllTypes also visits nested types, so a nested type with the same full name counts as
        // existing.
        var existing = gameWww.GetAllTypes().Where(type => type.FullName == TypeName).ToArray();
        // Running again after a successful pass finds the clone recorded in Prepared and does
        // nothing, so the method can be called repeatedly.
        if (existing.Length == 1 && IsPrepared(existing[0])) return;
        // Any other WWW declaration, or more than one, is an unexpected input and stops generation
        // rather than being overwritten.
        if (existing.Length != 0) throw Invalid("the seeded module already contains a WWW declaration");
        var source = RequireType(unityWww, TypeName);
        var custom = RequireType(core, "UnityEngine.CustomYieldInstruction");
        // The clone's new base must be a plain top-level, non-sealed, non-generic reference class
        // deriving directly from System.Object with no fields. MovieTexture must already have been
        // supplied by its own phase, so that phase has to run first.
        if (gameWww.Name != AssemblyName + ".dll" || core.Name != "UnityEngine.CoreModule.dll"
            || custom.IsValueType || custom.IsInterface || custom.IsSealed
            || custom.GenericParameters.Count != 0 || custom.DeclaringType is not null
            || custom.BaseType?.FullName != "System.Object" || custom.Fields.Count != 0
            || !InteropNativeMovieTextureType.IsPrepared(RequireType(audio, "UnityEngine.MovieTexture")))
            throw Invalid("the native base or prepared audio identities are unavailable");
        // Checks the AudioType enum in the core module, which the source methods name in their
        // signatures.
        InteropNativeAudioType.ValidateEnum(RequireType(core, "UnityEngine.AudioType"), false);
        // Runs before the source is added to Sources, so a source that fails validation never
        // reaches the constructor check.
        ValidateSource(source);
        Sources.Add(source, new object());
        // Every instance constructor of the source must pass the prologue check; with the token
        // range used there, that means exactly the six .ctor entries at indices 9 to 14.
        foreach (var constructor in source.Methods.Where(method => method.IsConstructor))
            if (!IsSourceConstructor(constructor))
                throw Invalid("a source constructor differs from its same-object base initialization contract");

        // The cloner writes into gameWww, so references in the clone are imported into that
        // module. Passing true includes the members of the source type along with it.
        var cloner = new MemberCloner(gameWww);
        cloner.Include(source, true);
        var clone = cloner.Clone().GetClonedMember(source);
        // Replaces the imported base with the CustomYieldInstruction definition from the game's
        // core module found above.
        clone.BaseType = custom;
        // Only the type shell, its fields and its interface list stay on the clone; the methods
        // and property declarations are dropped.
        clone.Properties.Clear();
        clone.Methods.Clear();
        // The clone becomes a top-level type of the game module, which the existing-type check
        // above will find on a later run.
        gameWww.TopLevelTypes.Add(clone);
        Prepared.Add(clone, new object());
        InteropGenerationDiagnostics.Log(
            LogLevel.Info,
            "Supplied the prepared native WWW declaration; all 47 methods remain on the managed restoration path.");
    }

    /// <summary>Whether a type is the declaration supplied by this phase.</summary>
    internal static bool IsPrepared(TypeDefinition? type)
    {
        // Null and any type not created by Prepare give false; equality is by instance, so a
        // separately loaded copy of the same type is not recognized.
        return type is not null && Prepared.TryGetValue(type, out _);
    }

    /// <summary>Whether a method has the base-construction prologue required by Unity's object model.</summary>
    internal static bool IsSourceConstructor(MethodDefinition method)
    {
        // A null method leaves declaringType null and returns false before method is dereferenced
        // below.
        var declaringType = method?.DeclaringType;
        if (declaringType is null || !Sources.TryGetValue(declaringType, out _)
            || declaringType.FullName != TypeName
            || declaringType.DeclaringModule.Assembly.Name != AssemblyName
            || declaringType.DeclaringModule.Mvid != SourceMvid)
            return false;
        // Method tokens 0x0600000A through 0x0600000F are FirstMethodToken plus 9 to 14, the six
        // constructor entries in Methods.
        int token = method.MetadataToken.ToInt32();
        if (token < 0x0600000A || token > 0x0600000F || method.Name != ".ctor"
            || method.IsStatic)
            return false;
        // The body must begin with ldarg.0, a call to the base constructor, and two nops. Bodies
        // shorter than five instructions are rejected before indexing.
        var body = method.CilMethodBody;
        if (body is null || body.Instructions.Count < 5
            || body.Instructions[0].OpCode.Code != CilCode.Ldarg_0
            || body.Instructions[1].OpCode.Code != CilCode.Call
            || body.Instructions[1].Operand is not IMethodDescriptor baseConstructor
            || body.Instructions[2].OpCode.Code != CilCode.Nop
            || body.Instructions[3].OpCode.Code != CilCode.Nop
            || !IsBaseConstructor(baseConstructor, method))
            return false;
        // Exactly one call to any .ctor may appear in the whole body, so the base call found above
        // is the only constructor call it makes.
        return body.Instructions.Count(instruction => instruction.OpCode.Code == CilCode.Call
            && instruction.Operand is IMethodDescriptor call && call.Name == ".ctor") == 1;
    }

    /// <summary>Whether a constructor call targets CustomYieldInstruction .ctor with its exact signature.</summary>
    internal static bool IsBaseConstructor(IMethodDescriptor call, MethodDefinition constructor)
    {
        // The call must be a plain reference to an instance .ctor with no parameters returning
        // void. It must be declared on the constructor's own base type and resolve to the core
        // module method with the expected module id, token, attributes and an empty-local body.
        // That body must be ldarg.0, a call to System.Object's parameterless .ctor, nop and ret.
        // Resolve can return null, which fails the pattern match.
        if (call is not MethodSpecification && call.Name == ".ctor"
            && call.DeclaringType?.FullName == "UnityEngine.CustomYieldInstruction"
            && SignatureComparer.Default.Equals(call.DeclaringType, constructor.DeclaringType.BaseType)
            && SignatureComparer.Default.Equals(
                call.Signature, MethodSignature.CreateInstance(constructor.DeclaringModule.CorLibTypeFactory.Void))
            && call.Resolve() is { } baseConstructor
            && baseConstructor.DeclaringModule.Assembly.Name == "UnityEngine.CoreModule"
            && baseConstructor.DeclaringModule.Mvid == new Guid("9b3c2d40-4437-435a-8a05-e8ae563b270c")
            && baseConstructor.MetadataToken.ToInt32() == 0x0600182C
            && baseConstructor.Attributes == (MethodAttributes.Family | MethodAttributes.HideBySig
                | MethodAttributes.SpecialName | MethodAttributes.RuntimeSpecialName)
            && baseConstructor.GenericParameters.Count == 0
            && baseConstructor.ImplAttributes == MethodImplAttributes.IL
            && baseConstructor.CustomAttributes.Count == 0
            && baseConstructor.CilMethodBody is { LocalVariables.Count: 0, ExceptionHandlers.Count: 0,
                Instructions.Count: 4 } baseBody
            && baseBody.Instructions.Select(instruction => instruction.OpCode.Code)
                .SequenceEqual([CilCode.Ldarg_0, CilCode.Call, CilCode.Nop, CilCode.Ret])
            && baseBody.Instructions[1].Operand is IMethodDescriptor resumeConstructor
            && resumeConstructor is not MethodSpecification && resumeConstructor.Name == ".ctor"
            && resumeConstructor.DeclaringType?.FullName == "System.Object"
            && SignatureComparer.Default.Equals(resumeConstructor.Signature,
                MethodSignature.CreateInstance(baseConstructor.DeclaringModule.CorLibTypeFactory.Void))
            && SignatureComparer.Default.Equals(baseConstructor.Signature, call.Signature))
        {
            return true;
        }
        return false;
    }

    /// <summary>Resolves and requires one method owned by the runtime startup contract.</summary>
    internal static MethodInfo RequireRuntimeMethod(string name)
    {
        // Repeats the shape check on every call rather than caching, so a contract that changes
        // between calls is still caught.
        if (!TryGetRuntimeContract(out var methods))
            throw new NotSupportedException("The runtime native WWW contract is incompatible.");
        // The contract check already guarantees exactly one method per known name, so Single
        // throws only for a name outside that set.
        return methods.Single(method => method.Name == name);
    }

    /// <summary>Validates every preserved declaration item before it is cloned.</summary>
    private static void ValidateSource(TypeDefinition source)
    {
        // The source must be the first type row, public, top-level, non-generic, without explicit
        // layout, and based on CustomYieldInstruction from the core module. It must implement only
        // IDisposable, with no events, nested types or explicit overrides, exactly 4 fields, 47
        // methods and 18 properties.
        if (source.MetadataToken.ToInt32() != 0x02000002
            || source.Attributes != (TypeAttributes.Public | TypeAttributes.BeforeFieldInit)
            || source.BaseType?.FullName != "UnityEngine.CustomYieldInstruction"
            || source.BaseType.Resolve()?.DeclaringModule.Assembly.Name != "UnityEngine.CoreModule"
            || source.DeclaringType is not null || source.GenericParameters.Count != 0
            || source.ClassLayout is not null || source.Fields.Count != 4
            || source.Interfaces.Count != 1 || source.Interfaces[0].Interface?.FullName != "System.IDisposable"
            || source.Events.Count != 0 || source.NestedTypes.Count != 0
            || source.MethodImplementations.Count != 0
            || source.Methods.Count != MethodCount || source.Properties.Count != 18)
            throw Invalid("the source WWW declaration differs from its inspected contract");

        // Expected fields in declaration order as name and field type name pairs, all private.
        var fields = new[]
        {
            ("<threadPriority>k__BackingField", "UnityEngine.ThreadPriority"),
            ("_uwr", "UnityEngine.Networking.UnityWebRequest"),
            ("_assetBundle", "UnityEngine.AssetBundle"),
            ("_responseHeaders", "System.Collections.Generic.Dictionary`2<System.String,System.String>")
        };
        // Safe to index source.Fields directly because the count was checked to be 4 above.
        for (var index = 0; index < fields.Length; index++)
        {
            var field = source.Fields[index];
            // Field i must carry token 0x04000001 + i, so the fields must also be contiguous and
            // in this order. None may have a constant or an explicit offset.
            if (field.MetadataToken.ToInt32() != 0x04000001 + index || field.Name != fields[index].Item1
                || field.Attributes != FieldAttributes.Private
                || field.Signature?.FieldType.FullName != fields[index].Item2
                || field.Constant is not null || field.FieldOffset.HasValue)
                throw Invalid("a source field differs from its inspected declaration");
        }

        // Methods.Length and source.Methods.Count were both tied to MethodCount, so each index
        // exists on both sides.
        for (var index = 0; index < Methods.Length; index++)
        {
            var method = source.Methods[index];
            var expected = Methods[index];
            // Every method must be a non-generic IL method with a CIL body, no P/Invoke map and a
            // standard calling convention. Its token, name, raw attribute value, static or
            // instance kind, return type, parameter types and parameter names must match the entry
            // at the same index.
            if (method.MetadataToken.ToInt32() != FirstMethodToken + index || method.Name != expected.Name
                || (int)method.Attributes != expected.Attributes
                || method.ImplAttributes != MethodImplAttributes.IL
                || method.ImplementationMap is not null || method.GenericParameters.Count != 0
                || method.CilMethodBody is null || !InteropDelegateContracts.HasStandardConvention(method.Signature)
                || method.Signature!.GenericParameterCount != 0
                || method.Signature.HasThis != (index >= 9)
                || method.Signature.ReturnType.FullName != expected.Item2
                || !method.Signature.ParameterTypes.Select(parameter => parameter.FullName)
                    .SequenceEqual(expected.Item4)
                || !method.Parameters.Select(parameter => parameter.Name?.ToString()).SequenceEqual(expected.Item5))
                throw Invalid("a source method differs from its inspected declaration");
            // Every parameter must have a parameter definition row; one without a row fails the
            // null check.
            for (var slot = 0; slot < method.Parameters.Count; slot++)
            {
                var parameter = method.Parameters[slot].Definition;
                // Index 8 is LoadFromCacheOrDownload(url, cachedBundle, crc), and slot 2 is its
                // crc parameter, the only parameter allowed non-zero attributes and a default
                // value.
                bool setterValue = index == 8 && slot == 2;
                if (parameter is null || (int)parameter.Attributes != (setterValue ? 4112 : 0))
                    throw Invalid("a source parameter differs from its inspected declaration");
                if (setterValue)
                {
                    // The crc default must be stored as a four-byte unsigned constant equal to 0;
                    // any other parameter with a constant fails the else branch.
                    if (parameter.Constant is not { Type: ElementType.U4, Value.Data.Length: 4 } constant
                        || constant.Value!.InterpretData(ElementType.U4) is not uint value
                        || value != 0)
                        throw Invalid("a source parameter differs from its inspected declaration");
                }
                else if (parameter.Constant is not null)
                    throw Invalid("a source parameter differs from its inspected declaration");
            }
        }

        // Expected property names in declaration order; property i must also carry token
        // 0x17000001 + i.
        string[] names =
        [
            "assetBundle", "audioClip", "bytes", "movie", "size", "bytesDownloaded", "error",
            "isDone", "progress", "responseHeaders", "data", "text", "texture", "textureNonReadable",
            "threadPriority", "uploadProgress", "url", "keepWaiting"
        ];
        // Indices into source.Methods of each property's getter. For example, texture uses 28
        // because index 27 is CreateTextureFromDownloadedData, which is not an accessor.
        int[] getter = [15, 16, 17, 18, 19, 20, 21, 22, 23, 24, 25, 26, 28, 29, 31, 33, 34, 35];
        for (var index = 0; index < names.Length; index++)
        {
            var property = source.Properties[index];
            // Only threadPriority, at position 14, has a setter (method 32, set_threadPriority).
            // Each property's signature must be an instance property typed by its getter's return
            // type.
            if (property.MetadataToken.ToInt32() != 0x17000001 + index || property.Name != names[index]
                || property.Attributes != PropertyAttributes.None
                || property.GetMethod != source.Methods[getter[index]]
                || property.SetMethod != (index == 14 ? source.Methods[32] : null)
                || !SignatureComparer.Default.Equals(
                    property.Signature,
                    PropertySignature.CreateInstance(source.Methods[getter[index]].Signature!.ReturnType)))
                throw Invalid("a source property differs from its inspected declaration");
        }
    }

    /// <summary>Reads the native WWW registration contract from the running host.</summary>
    private static bool TryGetRuntimeContract(out MethodInfo[] result)
    {
        // Assigned first so that every false return leaves an empty array rather than partial
        // results.
        result = [];
        // The type is looked up by name in the Il2CppInterop runtime assembly; if it is absent,
        // type is null and the null-conditional chain makes versionField null.
        var type = typeof(IL2CPP).Assembly.GetType("Il2CppInterop.Runtime.Injection.NativeWwwRegistration");
        var versionField = type?.GetField(
            "PublishedGraphVersion",
            BindingFlags.Public | BindingFlags.Static | BindingFlags.DeclaredOnly);
        // The version must be a compile-time int literal equal to 1; a static readonly field or
        // any other value fails.
        if (versionField is null || !versionField.IsLiteral
            || versionField.FieldType != typeof(int)
            || versionField.GetRawConstantValue() is not int version
            || version != 1)
            return false;
        string[] names =
        [
            "RequirePublishedClass", "InitializeBase", "BindBodies", "ReadCachedAssetBundle"
        ];
        // Only public static methods declared on the type itself are considered, and overloads of
        // a listed name all count toward the totals below.
        var methods = type!.GetMethods(BindingFlags.Public | BindingFlags.Static | BindingFlags.DeclaredOnly)
            .Where(method => names.Contains(method.Name)).ToArray();
        // Requires exactly four matches with one method per name, so an overload or a missing
        // method rejects the contract.
        if (methods.Length != names.Length || names.Any(name => methods.Count(method => method.Name == name) != 1))
            return false;
        var require = methods.Single(method => method.Name == names[0]);
        var baseInitializer = methods.Single(method => method.Name == names[1]);
        var bind = methods.Single(method => method.Name == names[2]);
        var reader = methods.Single(method => method.Name == names[3]);
        // Shapes expected are RequirePublishedClass() returning IntPtr and
        // InitializeBase(Il2CppObjectBase) returning void. BindBodies<T>(IntPtr, Delegate[], Type,
        // Type) must return void, and ReadCachedAssetBundle<T>(IntPtr) must return T.
        if (require.IsGenericMethod || require.ReturnType != typeof(IntPtr)
            || require.GetParameters().Length != 0
            || baseInitializer.IsGenericMethod || baseInitializer.ReturnType != typeof(void)
            || !baseInitializer.GetParameters().Select(parameter => parameter.ParameterType)
                .SequenceEqual([typeof(Il2CppObjectBase)])
            || !bind.IsGenericMethodDefinition || bind.ReturnType != typeof(void)
            || bind.GetGenericArguments().Length != 1
            || !bind.GetParameters().Select(parameter => parameter.ParameterType)
                .SequenceEqual([typeof(IntPtr), typeof(Delegate[]), typeof(Type), typeof(Type)])
            || !reader.IsGenericMethodDefinition
            || reader.GetGenericArguments().Length != 1
            || reader.ReturnType != reader.GetGenericArguments()[0]
            || !reader.GetParameters().Select(parameter => parameter.ParameterType)
                .SequenceEqual([typeof(IntPtr)]))
            return false;
        // The single type parameter of both generic methods must carry no variance or special
        // constraint flags and be constrained to Il2CppObjectBase only.
        foreach (var method in new[] { bind, reader })
        {
            var generic = method.GetGenericArguments()[0];
            if (generic.GenericParameterAttributes != GenericParameterAttributes.None
                || !generic.GetGenericParameterConstraints().SequenceEqual([typeof(Il2CppObjectBase)]))
                return false;
        }
        // Every method, including its return parameter, must use the standard calling convention,
        // with no parameter attributes and no custom modifiers.
        if (methods.Any(method => method.CallingConvention != CallingConventions.Standard
            || method.GetParameters().Append(method.ReturnParameter).Any(parameter =>
                parameter.Attributes != ParameterAttributes.None
                || parameter.GetRequiredCustomModifiers().Length != 0
                || parameter.GetOptionalCustomModifiers().Length != 0)))
            return false;
        // The array follows the order returned by GetMethods, not the order of names; callers find
        // entries by name.
        result = methods;
        return true;
    }

    private static TypeDefinition RequireType(ModuleDefinition module, string name)
    {
        // Counts nested types as well, so a nested type with the same full name makes the lookup
        // fail instead of choosing one.
        var matches = module.GetAllTypes().Where(type => type.FullName == name).ToArray();
        if (matches.Length != 1) throw Invalid("expected one declaration for " + name);
        return matches[0];
    }

    private static bool MatchesHash(string path, string expected)
    {
        // A missing file counts as a mismatch rather than an error, which lets Prepare return
        // quietly.
        if (!File.Exists(path)) return false;
        using var stream = File.OpenRead(path);
        // Convert.ToHexString produces uppercase hex with no separators, and == compares
        // ordinally, so expected digests must be written in uppercase.
        return Convert.ToHexString(SHA256.HashData(stream)) == expected;
    }

    private static InvalidDataException Invalid(string detail)
    {
        // Every validation failure is reported as InvalidDataException with this shared prefix,
        // keeping it distinct from the NotSupportedException raised by RequireRuntimeMethod.
        return new InvalidDataException("Native WWW preparation failed: " + detail + ".");
    }
}
