/*
 * Adds bodiless declarations of five video types and their three nested callback delegates to the
 * game's UnityEngine.VideoModule, cloned from the Unity reference module. Prepare returns quietly
 * unless the source module id, an Il2CppInterop runtime member and three file digests all match
 * fixed values. It treats a target already holding all eight types as done and throws on a partial
 * set. It then checks the game assemblies and validates the source graph through the private
 * helpers, which throw via Invalid on any mismatch. Last, it clones the graph, strips method
 * bodies, drops GetAudioSampleProvider and records each added type for IsPrepared.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Cloning;
using AsmResolver.PE.DotNet.Metadata.Tables;
using BepInEx.Logging;
using FieldAttributes = AsmResolver.PE.DotNet.Metadata.Tables.FieldAttributes;
using TypeAttributes = AsmResolver.PE.DotNet.Metadata.Tables.TypeAttributes;

namespace Dortelio.Preloader;

internal static class InteropNativeVideoTypes
{
    /// <summary>
    /// Matched against each assembly's simple name in both the Unity and the game metadata sets.
    /// </summary>
    private const string AssemblyName = "UnityEngine.VideoModule";
    /// <summary>
    /// Ends with a dot so TypeNames and CallbackNames entries can be appended directly, giving full
    /// names such as UnityEngineInternal.Video.VideoPlayback+Callback.
    /// </summary>
    private const string Namespace = "UnityEngineInternal.Video.";
    /// <summary>
    /// Keyed weakly by the cloned target definitions; the value is a placeholder object, so only
    /// membership matters, and entries do not keep a type alive.
    /// </summary>
    private static readonly ConditionalWeakTable<TypeDefinition, object>
        Prepared = new();

    /// <summary>
    /// Order matters: Prepare indexes sourceTypes by position, so index 0 must stay VideoPlayback,
    /// 1 VideoPlaybackMgr, and 2 to 4 the enums whose field counts ValidateEnum checks.
    /// </summary>
    private static readonly string[] TypeNames =
    [
        "VideoPlayback",
        "VideoPlaybackMgr",
        "VideoError",
        "VideoPixelFormat",
        "VideoAlphaLayout"
    ];

    /// <summary>
    /// Nested names use the '+' separator; index 0 is nested in VideoPlayback, 1 and 2 in
    /// VideoPlaybackMgr, and only index 2 is validated as the string-taking message delegate.
    /// </summary>
    private static readonly string[] CallbackNames =
    [
        "VideoPlayback+Callback",
        "VideoPlaybackMgr+Callback",
        "VideoPlaybackMgr+MessageCallback"
    ];

    internal static void Prepare(
        InteropGenerationOptions options,
        InteropAssemblyMetadata game,
        InteropAssemblyMetadata unity)
    {
        // SingleOrDefault throws if more than one assembly carries the name, while a missing one
        // yields null and ends Prepare silently below.
        ModuleDefinition? sourceModule = unity.Assemblies
            .SingleOrDefault(assembly => assembly.Name == AssemblyName)?
            .ManifestModule;
        ModuleDefinition? targetModule = game.Assemblies
            .SingleOrDefault(assembly => assembly.Name == AssemblyName)?
            .ManifestModule;
        // These early exits return without error, so an unmatched build simply gets no
        // declarations; the source module version id must equal the fixed GUID.
        if (sourceModule == null || targetModule == null ||
            string.IsNullOrEmpty(options.UnityBaseLibsDir) ||
            string.IsNullOrEmpty(options.GameAssemblyPath) ||
            sourceModule.Mvid != new Guid(
                "1ae682bf-8f22-44db-b0ff-265d12925a1f"))
        {
            return;
        }
        // The runtime type is found by name through reflection, so if it is absent native, lookup
        // and graph stay null and the check below returns.
        Type? native = typeof(Il2CppInterop.Runtime.IL2CPP).Assembly
            .GetType(
                "Il2CppInterop.Runtime.Injection.NativeVideoRegistration");
        MethodInfo? lookup = native?.GetMethod(
            "RequirePublishedClass",
            BindingFlags.Public | BindingFlags.Static | BindingFlags.DeclaredOnly,
            null,
            [typeof(string)],
            null);
        FieldInfo? graph = native?.GetField(
            "PublishedGraphVersion",
            BindingFlags.Public | BindingFlags.Static | BindingFlags.DeclaredOnly);
        // Requires a non-generic public static RequirePublishedClass(string) returning nint and a
        // const PublishedGraphVersion whose raw value is the int 1; any other shape returns
        // without changes.
        if (lookup is not { ContainsGenericParameters: false } ||
            lookup.ReturnType != typeof(nint) ||
            graph is not { IsLiteral: true } ||
            graph.GetRawConstantValue() is not 1)
        {
            return;
        }
        // Each file is hashed in full with SHA-256 and compared with an uppercase hex digest, and
        // a missing file fails the match; UnityPlayer.dll is looked up beside the game assembly,
        // or as a bare relative name if that path has no directory.
        if (!MatchesHash(Path.Combine(options.UnityBaseLibsDir,
                "UnityEngine.VideoModule.dll"),
                "9F835D11026D88821EC78173D88625A101A2876575EACCA2308DEA6FD5A3FCD2") ||
            !MatchesHash(options.GameAssemblyPath,
                "9BEED2673A205A07F9CB00A6911CA7B3372F74F98F8AA05D90A021423980AA9B") ||
            !MatchesHash(Path.Combine(
                Path.GetDirectoryName(options.GameAssemblyPath) ?? "",
                "UnityPlayer.dll"),
                "DD22770D205DF6125A8BE8F391DC8B55B2E7AE0B7BAABCFCCDDC3945A923EEB6"))
        {
            return;
        }

        // GetAllTypes includes nested types, so the three callback names can be counted alongside
        // the five top-level names.
        TypeDefinition[] targetTypes = [.. targetModule.GetAllTypes()];
        // One count per name in TypeNames-then-CallbackNames order; for example eight ones means
        // the graph is already present and Prepare returns, while [1,0,0,0,0,0,0,0] is a partial
        // graph and throws.
        int[] counts =
        [
            .. TypeNames.Concat(CallbackNames)
                .Select(name => targetTypes.Count(
                    type => type.FullName == $"{Namespace}{name}"))
        ];
        if (counts.All(count => count == 1))
            return;
        if (counts.Any(count => count != 0))
            throw Invalid(
                "the target contains an incomplete or duplicate eight-type declaration graph");
        // Each listed type must occur exactly once among the top-level types of the game's copy of
        // that assembly; a missing assembly throws on its first name.
        RequireGameTypes(game, "UnityEngine.CoreModule", "UnityEngine.",
            "Object", "Texture");
        RequireGameTypes(game, "UnityEngine.AudioModule", "UnityEngine.",
            "AudioSource");
        RequireGameTypes(game, "mscorlib", "System.",
            "Object", "ValueType", "Enum", "Delegate", "MulticastDelegate",
            "IDisposable", "IAsyncResult", "AsyncCallback", "Void", "String",
            "Boolean", "IntPtr", "Int32", "UInt16", "UInt32", "Int64",
            "UInt64", "Single", "Double");

        // Only top-level types are searched here, so a same-named nested type cannot satisfy the
        // lookup; results keep TypeNames order.
        TypeDefinition[] sourceTypes =
        [
            .. TypeNames.Select(
                name => RequireType(sourceModule.TopLevelTypes, Namespace + name))
        ];
        // VideoPlayback expects 34 methods and one nested delegate; VideoPlaybackMgr expects 9
        // methods, two nested delegates, one interface and one property. Enum counts include
        // value__, so VideoError's 11 means 10 named members.
        ValidateOwner(sourceTypes[0], 34, 1, false);
        ValidateOwner(sourceTypes[1], 9, 2, true);
        ValidateEnum(sourceTypes[2], 11);
        ValidateEnum(sourceTypes[3], 5);
        ValidateEnum(sourceTypes[4], 3);
        // Each callback is looked up among its own owner's nested types, so a delegate declared
        // under the other owner fails here.
        TypeDefinition[] callbackTypes =
        [
            RequireType(sourceTypes[0].NestedTypes, Namespace + CallbackNames[0]),
            RequireType(sourceTypes[1].NestedTypes, Namespace + CallbackNames[1]),
            RequireType(sourceTypes[1].NestedTypes, Namespace + CallbackNames[2])
        ];
        // Index 0 belongs to VideoPlayback and the others to VideoPlaybackMgr; only index 2, the
        // message callback, takes a string.
        for (int i = 0; i < callbackTypes.Length; i++)
            ValidateCallback(callbackTypes[i],
                i == 0 ? sourceTypes[0] : sourceTypes[1], i == 2);
        MethodDefinition provider = RequireMethod(
            sourceTypes[0], "GetAudioSampleProvider",
            "UnityEngine.Experimental.Audio.AudioSampleProvider",
            ["System.UInt16"]);
        // With 34 methods and 32 internal calls, VideoPlayback has exactly two non-native methods,
        // and the provider must be one of them as an instance method with IL; the manager must
        // keep 7 of its 9 methods as internal calls.
        if (provider.IsStatic || provider.IsInternalCall ||
            provider.CilMethodBody == null ||
            sourceTypes[0].Methods.Count(method => method.IsInternalCall) != 32 ||
            sourceTypes[1].Methods.Count(method => method.IsInternalCall) != 7)
        {
            throw Invalid(
                "the managed helper and native playback boundaries do not match");
        }
        RequireMethod(sourceTypes[0], "GetAudioSampleProviderId",
            "System.UInt32", ["System.UInt16"]);
        RequireMethod(sourceTypes[0], "GetTexture",
            "System.Boolean", ["UnityEngine.Texture", "System.Int64&"]);
        RequireMethod(sourceTypes[0], "SetAudioTarget",
            "System.Void", ["System.UInt16", "System.Boolean",
                "System.Boolean", "UnityEngine.AudioSource"]);
        // Parameter order is checked exactly: string, message callback, two manager callbacks,
        // then a boolean.
        RequireMethod(sourceTypes[1], "CreateVideoPlayback",
            "UnityEngineInternal.Video.VideoPlayback",
            ["System.String", Namespace + CallbackNames[2],
                Namespace + CallbackNames[1], Namespace + CallbackNames[1],
                "System.Boolean"]);
        MethodDefinition dispose = RequireMethod(
            sourceTypes[1], "Dispose", "System.Void");
        MethodDefinition countGetter = RequireMethod(
            sourceTypes[1], "get_videoPlaybackCount", "System.UInt64");
        // Single would throw on zero or several properties, but ValidateOwner already required
        // exactly one on the manager.
        PropertyDefinition count =
            sourceTypes[1].Properties.Single();
        // Dispose must be a public, sealed, virtual instance method, and videoPlaybackCount a
        // read-only instance property whose getter is the method found above.
        if (!dispose.IsPublic || !dispose.IsVirtual || !dispose.IsFinal ||
            dispose.IsStatic || count.Name != "videoPlaybackCount" ||
            count.GetMethod != countGetter || count.SetMethod != null ||
            countGetter.IsStatic)
        {
            throw Invalid(
                "the manager disposal or playback-count contract does not match");
        }
        TypeDefinition[] sourceGraph =
        [
            .. sourceTypes.Concat(callbackTypes)
        ];
        // All eight types, nested callbacks included, are checked before any cloning, so a failure
        // leaves the target module untouched.
        foreach (TypeDefinition source in sourceGraph)
            ValidateNativeAttributes(source);
        // Including the top-level types recursively also clones their nested callbacks, which is
        // why result can map every entry of sourceGraph.
        MemberCloner cloner = new(targetModule);
        foreach (TypeDefinition source in sourceTypes)
            cloner.Include(source, true);
        MemberCloneResult result = cloner.Clone();
        TypeDefinition[] targetGraph =
        [
            .. sourceGraph.Select(source => result.GetClonedMember(source))
        ];
        // Only the clone is removed, leaving the cloned VideoPlayback with 33 methods; the source
        // provider keeps its IL.
        targetGraph[0].Methods.Remove(
            result.GetClonedMember(provider));
        // Every remaining method, constructors and delegate members included, loses its body, so
        // the target holds declarations only.
        foreach (TypeDefinition type in targetGraph)
        {
            foreach (MethodDefinition method in type.Methods)
            {
                method.MethodBody = null;
            }
        }
        // Only the first five entries are top-level; the three callbacks arrive attached to their
        // cloned declaring types.
        for (int i = 0; i < sourceTypes.Length; i++)
            targetModule.TopLevelTypes.Add(targetGraph[i]);
        // Registration covers all eight, so IsPrepared also reports true for the nested callback
        // clones.
        foreach (TypeDefinition type in targetGraph)
            Prepared.Add(type, new object());
        InteropGenerationDiagnostics.Log(LogLevel.Info,
            "Supplied 8 prepared native video declarations; " +
            "GetAudioSampleProvider remains on the managed restoration path.");
    }

    /// <summary>
    /// True only for definitions registered by a completed Prepare in this process; null and every
    /// other type give false.
    /// </summary>
    internal static bool IsPrepared(TypeDefinition? type)
    {
        return type != null && Prepared.TryGetValue(type, out _);
    }

    private static bool MatchesHash(string path, string expected)
    {
        if (!File.Exists(path))
            return false;
        using FileStream stream = File.OpenRead(path);
        // Convert.ToHexString yields uppercase, matching the expected digests, and string equality
        // here is ordinal and case-sensitive.
        return Convert.ToHexString(SHA256.HashData(stream)) == expected;
    }

    private static void RequireGameTypes(InteropAssemblyMetadata game,
        string assemblyName, string ns, params string[] names)
    {
        // A missing assembly yields null, which makes the loop throw on the first requested name.
        ModuleDefinition? module = game.Assemblies
            .SingleOrDefault(assembly => assembly.Name == assemblyName)?
            .ManifestModule;
        foreach (string name in names)
        {
            if (module == null || module.TopLevelTypes.Count(type =>
                    type.FullName == $"{ns}{name}") != 1)
            {
                throw Invalid("the original game " + assemblyName +
                    " is missing " + ns + name);
            }
        }
    }

    private static TypeDefinition RequireType(
        IEnumerable<TypeDefinition> types, string name)
    {
        // Exactly one match is required; zero or several throw, naming the expected full name.
        TypeDefinition[] matches = [.. types.Where(type => type.FullName == name)];
        return matches.Length == 1
            ? matches[0]
            : throw Invalid("expected exactly one source declaration for " + name);
    }

    private static void ValidateType(TypeDefinition type, string baseName,
        int fields, int methods, int nested, int interfaces, int properties)
    {
        // Besides the given counts, the type must not be an interface, be generic or declare
        // events, and no method may lack a signature or be generic, which lets RequireMethod
        // dereference signatures.
        if (type.BaseType?.FullName != baseName ||
            type.IsInterface || type.GenericParameters.Count != 0 ||
            type.Fields.Count != fields || type.Methods.Count != methods ||
            type.NestedTypes.Count != nested ||
            type.Interfaces.Count != interfaces ||
            type.Properties.Count != properties || type.Events.Count != 0 ||
            type.Methods.Any(method =>
                method.Signature == null ||
                method.GenericParameters.Count != 0 ||
                method.Signature.GenericParameterCount != 0))
        {
            throw Invalid("source declaration contract does not match for " +
                type.FullName);
        }
    }

    private static void ValidateOwner(TypeDefinition type, int methods,
        int nested, bool manager)
    {
        // Owners derive directly from System.Object and hold the single m_Ptr field; only the
        // manager carries one interface and one property.
        ValidateType(type, "System.Object", 1, methods, nested,
            manager ? 1 : 0, manager ? 1 : 0);
        FieldDefinition field = type.Fields[0];
        // Type attributes must be exactly BeforeFieldInit, so the owner is a non-public, unsealed,
        // non-abstract class; field attributes must be exactly Assembly, meaning an internal,
        // writable instance field with no RVA data or constant.
        if (type.DeclaringType != null ||
            type.Attributes != TypeAttributes.BeforeFieldInit ||
            field.Name != "m_Ptr" || field.Signature?.FieldType.FullName !=
                "System.IntPtr" ||
            field.Attributes != FieldAttributes.Assembly ||
            field.FieldRva != null || field.Constant != null ||
            manager &&
                type.Interfaces[0].Interface?.FullName != "System.IDisposable")
        {
            throw Invalid("source owner or pointer contract does not match for " +
                type.FullName);
        }
        // RequireMethod rejects overloads, so the owner must have exactly one constructor, and it
        // must take no parameters.
        MethodDefinition constructor = RequireMethod(
            type, ".ctor", "System.Void");
        if (!constructor.IsPublic || constructor.IsStatic ||
            !constructor.IsRuntimeSpecialName)
        {
            throw Invalid("source constructor contract does not match for " +
                type.FullName);
        }
    }

    private static void ValidateCallback(TypeDefinition type,
        TypeDefinition owner, bool message)
    {
        // A delegate here has no fields and exactly four methods: constructor, Invoke, BeginInvoke
        // and EndInvoke.
        ValidateType(type, "System.MulticastDelegate", 0, 4, 0, 0, 0);
        // DeclaringType ties each callback to the owner it was found under, and every member must
        // be a public, runtime-implemented instance method.
        if (type.DeclaringType != owner || !type.IsNestedPublic ||
            !type.IsSealed || type.Methods.Any(method =>
                method.IsStatic || !method.IsPublic || !method.IsRuntime))
        {
            throw Invalid("source callback contract does not match for " +
                type.FullName);
        }
        RequireMethod(type, ".ctor", "System.Void",
            ["System.Object", "System.IntPtr"]);
        // With message true this requires Invoke(string) and BeginInvoke(string, AsyncCallback,
        // object); with false, Invoke() and BeginInvoke(AsyncCallback, object).
        RequireMethod(type, "Invoke", "System.Void",
            message ? ["System.String"] : []);
        RequireMethod(type, "BeginInvoke", "System.IAsyncResult",
            message
                ? ["System.String", "System.AsyncCallback", "System.Object"]
                : ["System.AsyncCallback", "System.Object"]);
        RequireMethod(type, "EndInvoke", "System.Void",
            ["System.IAsyncResult"]);
    }

    private static void ValidateEnum(TypeDefinition type, int fields)
    {
        ValidateType(type, "System.Enum", fields, 0, 0, 0, 0);
        // value__ is the enum's instance storage field; every other field must be a static literal
        // typed as the enum itself.
        FieldDefinition? value = type.Fields.SingleOrDefault(
            field => field.Name == "value__");
        // A literal that carries a constant must store it as ElementType.I4, matching the Int32
        // underlying type.
        if (!type.IsEnum || !type.IsSealed || type.DeclaringType != null ||
            value == null || value.IsStatic || value.IsLiteral ||
            value.Signature?.FieldType.FullName != "System.Int32" ||
            type.Fields.Where(field => field != value).Any(field =>
                !field.IsStatic || !field.IsLiteral ||
                field.Signature?.FieldType.FullName != type.FullName ||
                field.Constant is { Type: not ElementType.I4 }))
        {
            throw Invalid("source I4 enum contract does not match for " +
                type.FullName);
        }
    }

    private static MethodDefinition RequireMethod(TypeDefinition type,
        string name, string returnType, params string[] parameters)
    {
        // Methods are matched by name first, so any overload makes the lookup fail even if one
        // overload fits; with no parameters given, the signature must have none.
        MethodDefinition[] methods =
            [.. type.Methods.Where(method => method.Name == name)];
        return methods.Length == 1 &&
            methods[0].Signature!.ReturnType.FullName == returnType &&
            methods[0].Signature!.ParameterTypes.Select(
                parameter => parameter.FullName)
                .SequenceEqual(parameters)
            ? methods[0]
            : throw Invalid("source method contract does not match for " +
                type.FullName + "::" + name);
    }

    /// <summary>
    /// Checks the type, its fields, properties, methods and each method's parameters; parameter
    /// failures are reported under the method's name.
    /// </summary>
    private static void ValidateNativeAttributes(TypeDefinition type)
    {
        ValidateNativeAttributes(type, type.FullName);
        foreach (FieldDefinition field in type.Fields)
            ValidateNativeAttributes(field, field.FullName);
        foreach (PropertyDefinition property in type.Properties)
            ValidateNativeAttributes(property, property.FullName);
        foreach (MethodDefinition method in type.Methods)
        {
            ValidateNativeAttributes(method, method.FullName);
            foreach (ParameterDefinition parameter in method.ParameterDefinitions)
                ValidateNativeAttributes(parameter, method.FullName);
        }
    }

    private static void ValidateNativeAttributes(IHasCustomAttribute member,
        string name)
    {
        // Any nonzero token, offset or RVA value extracted, or any attribute whose type is named
        // TokenAttribute or AddressAttribute, rejects the member.
        if (InteropAttributeValues.ExtractToken(member) != 0 ||
            InteropAttributeValues.ExtractOffset(member) != 0 ||
            InteropAttributeValues.ExtractRva(member) != 0 ||
            member.CustomAttributes.Any(attribute =>
                attribute.Constructor?.DeclaringType?.Name == "TokenAttribute" ||
                attribute.Constructor?.DeclaringType?.Name == "AddressAttribute"))
        {
            throw Invalid("unexpected native token or address attributes on " +
                name);
        }
    }

    /// <summary>
    /// Every validation failure is raised as InvalidDataException with a shared prefix and a
    /// trailing period, so all messages share one format.
    /// </summary>
    private static InvalidDataException Invalid(string reason) =>
        new("Cannot prepare matched native video declarations: " + reason + ".");
}
