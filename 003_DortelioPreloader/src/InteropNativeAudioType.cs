/*
 * Adds a copy of the UnityEngine.AudioType enum to a game's CoreModule assembly when that assembly
 * lacks one. Prepare finds the accepted assembly in the Unity metadata and the matching candidates
 * in the game metadata. It quietly returns unless the module MVID, the assembly identity, the
 * runtime interop contract and the SHA-256 hashes of three files on disk all agree. Past that
 * gate, any mismatch throws an InvalidDataException built by Invalid. ValidateEnum and
 * ValidateField check the source declaration strictly, including metadata tokens, and check an
 * existing target more loosely; the source is cloned only when the target has no declaration.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Linq;
using System.Reflection;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Cloning;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Metadata.Tables;
using BepInEx.Logging;
using TypeAttributes = AsmResolver.PE.DotNet.Metadata.Tables.TypeAttributes;
using FieldAttributes = AsmResolver.PE.DotNet.Metadata.Tables.FieldAttributes;
using ParameterAttributes = System.Reflection.ParameterAttributes;

namespace Dortelio.Preloader;

internal static class InteropNativeAudioType
{
    private const string AssemblyName = "UnityEngine.CoreModule";
    private const string ModuleName = "UnityEngine.CoreModule.dll";
    private const string TypeName = "UnityEngine.AudioType";

    /// <summary>
    /// Parallel to LiteralValues: index i of each array describes the same literal, so both must
    /// keep the same length and order. ValidateEnum derives the expected field count and the source
    /// tokens from these positions.
    /// </summary>
    private static readonly string[] LiteralNames =
    [
        "UNKNOWN",
        "ACC",
        "AIFF",
        "IT",
        "MOD",
        "MPEG",
        "OGGVORBIS",
        "S3M",
        "WAV",
        "XM",
        "XMA",
        "VAG",
        "AUDIOQUEUE",
    ];

    /// <summary>
    /// Each value pairs with the name at the same index, for example index 3 pairs "IT" with 10.
    /// </summary>
    private static readonly int[] LiteralValues = [0, 1, 2, 10, 12, 13, 14, 17, 20, 21, 22, 23, 24];

    internal static void Prepare(
        InteropGenerationOptions options,
        InteropAssemblyMetadata game,
        InteropAssemblyMetadata unity)
    {
        // SingleOrDefault throws if more than one Unity assembly has this name; if none matches,
        // the result is null and the guard below returns.
        var accepted = unity.Assemblies.SingleOrDefault(assembly =>
            assembly.Name == AssemblyName);
        var acceptedModule = accepted?.ManifestModule;
        // A candidate matches case-insensitively on the assembly name or on any module name. An
        // assembly with another name but the same module file therefore still counts, and it then
        // fails the identity check below.
        var assemblies = game.Assemblies
            .Where(assembly =>
                string.Equals(assembly.Name?.ToString(), AssemblyName, StringComparison.OrdinalIgnoreCase) ||
                assembly.Modules.Any(module =>
                    string.Equals(module.Name?.ToString(), ModuleName,
                        StringComparison.OrdinalIgnoreCase)))
            .ToArray();
        // Every condition here ends the call with no change, so preparation applies only to the
        // exact build whose MVID and file hashes match. The hash checks sit last because they read
        // whole files. If GetDirectoryName returns null, the UnityPlayer.dll path is resolved
        // against the current directory.
        if (acceptedModule == null ||
            assemblies.Length == 0 ||
            (assemblies.Length == 1 && assemblies[0].ManifestModule == null) ||
            acceptedModule.Mvid !=
                new Guid("9b3c2d40-4437-435a-8a05-e8ae563b270c") ||
            !HasAssemblyIdentity(accepted!) ||
            string.IsNullOrEmpty(options.UnityBaseLibsDir) ||
            string.IsNullOrEmpty(options.GameAssemblyPath) ||
            !HasRuntimeContract() ||
            !MatchesHash(
                Path.Combine(options.UnityBaseLibsDir, ModuleName),
                "6B465079537366D7F7933C77E3D6453BF8098CBD020A86EB66642532A9D5279A") ||
            !MatchesHash(
                options.GameAssemblyPath,
                "9BEED2673A205A07F9CB00A6911CA7B3372F74F98F8AA05D90A021423980AA9B") ||
            !MatchesHash(
                Path.Combine(
                    Path.GetDirectoryName(options.GameAssemblyPath) ?? "",
                    "UnityPlayer.dll"),
                "DD22770D205DF6125A8BE8F391DC8B55B2E7AE0B7BAABCFCCDDC3945A923EEB6"))
            return;
        // After the gate, a second candidate or a candidate with the wrong identity is treated as
        // an error rather than a skip.
        if (assemblies.Length != 1 || !HasAssemblyIdentity(assemblies[0]))
            throw Invalid(
                "the target contains a conflicting assembly or module identity");
        var module = assemblies[0].ManifestModule!;
        var sources = acceptedModule.GetAllTypes()
            .Where(type => type.FullName == TypeName).ToArray();
        if (sources.Length != 1)
            throw Invalid("expected exactly one source AudioType declaration");
        var source = sources[0];
        ValidateEnum(source, true);
        // Finding a target that already declares the type means validating it and returning. A
        // later run that finds an inserted copy therefore does not add a second one.
        var targets = module.GetAllTypes().Where(type =>
            type.FullName == TypeName).ToArray();
        if (targets.Length > 1)
            throw Invalid("the target contains duplicate AudioType declarations");
        if (targets.Length == 1)
        {
            ValidateEnum(targets[0], false);
            return;
        }
        // MemberCloner is bound to the target module, so references in the copy resolve against
        // that module. Include, then Clone, then GetClonedMember maps the source to its copy,
        // which is then added as a top-level type.
        var cloner = new MemberCloner(module);
        cloner.Include(source);
        var clone = cloner.Clone().GetClonedMember(source);
        module.TopLevelTypes.Add(clone);
        InteropGenerationDiagnostics.Log(LogLevel.Info,
            "Supplied the prepared native AudioType declaration.");
    }

    private static bool HasAssemblyIdentity(AssemblyDefinition assembly)
        => assembly.Name == AssemblyName &&
            assembly.Modules.Count == 1 &&
            assembly.ManifestModule?.Name == ModuleName &&
            assembly.Version == new Version(0, 0, 0, 0) &&
            string.IsNullOrEmpty(assembly.Culture?.ToString()) &&
            !assembly.HasPublicKey &&
            (assembly.PublicKey == null || assembly.PublicKey.Length == 0);

    /// <summary>
    /// Looks up NativeAudioTypeRegistration in the Il2CppInterop runtime assembly through
    /// reflection. Any missing or differently shaped member returns false instead of throwing, so a
    /// mismatch here also leads to the quiet return in Prepare.
    /// </summary>
    private static bool HasRuntimeContract()
    {
        var native = typeof(Il2CppInterop.Runtime.IL2CPP).Assembly.GetType(
            "Il2CppInterop.Runtime.Injection.NativeAudioTypeRegistration");
        var graph = native?.GetField("PublishedGraphVersion",
            BindingFlags.Public | BindingFlags.Static | BindingFlags.DeclaredOnly);
        // IsLiteral limits this to a const field; GetRawConstantValue reads the value from
        // metadata without running a static constructor.
        if (graph == null || !graph.IsLiteral || graph.FieldType != typeof(int) ||
            graph.GetRawConstantValue() is not int version || version != 1)
            return false;
        // There must be exactly one public static RequirePublishedClass. It must be non-generic,
        // take no parameters, and return nint with no attributes or custom modifiers.
        var methods = native!.GetMethods(
            BindingFlags.Public | BindingFlags.Static | BindingFlags.DeclaredOnly)
            .Where(method => method.Name == "RequirePublishedClass")
            .ToArray();
        if (methods.Length != 1)
            return false;
        var method = methods[0];
        return !method.IsGenericMethod && !method.ContainsGenericParameters &&
            method.ReturnType == typeof(nint) &&
            method.CallingConvention == CallingConventions.Standard &&
            method.GetParameters().Length == 0 &&
            method.ReturnParameter.Attributes == ParameterAttributes.None &&
            method.ReturnParameter.GetRequiredCustomModifiers().Length == 0 &&
            method.ReturnParameter.GetOptionalCustomModifiers().Length == 0;
    }

    /// <summary>
    /// For a target, the Serializable flag is masked out, so the flag may be present or absent. A
    /// source must match the flags exactly, and it also needs a fixed token and no custom
    /// attributes. The expected field count is 13 literals plus value__, which makes 14.
    /// </summary>
    internal static void ValidateEnum(TypeDefinition type, bool source)
    {
        if ((source ? type.Attributes : type.Attributes & ~TypeAttributes.Serializable) !=
                (TypeAttributes.Public | TypeAttributes.AutoLayout |
                    TypeAttributes.AnsiClass | TypeAttributes.Sealed) ||
            type.DeclaringType != null || !type.IsEnum ||
            type.BaseType?.FullName != "System.Enum" ||
            type.GenericParameters.Count != 0 || type.ClassLayout != null ||
            type.Methods.Count != 0 || type.NestedTypes.Count != 0 ||
            type.Interfaces.Count != 0 || type.Properties.Count != 0 ||
            type.Events.Count != 0 || type.MethodImplementations.Count != 0 ||
            type.Fields.Count != LiteralNames.Length + 1 ||
            (source && (type.MetadataToken.ToInt32() != 0x020000F2 ||
                type.CustomAttributes.Count != 0)))
            throw Invalid($"the {(source ? "source" : "target")} AudioType enum contract does not match");
        // value__ is the enum's instance backing field. It must be public, SpecialName and
        // RTSpecialName, of type int32, and carry no constant.
        var fields = type.Fields.Where(field => field.Name == "value__").ToArray();
        if (fields.Length != 1)
            throw Invalid("expected exactly one AudioType value__ field");
        var value = fields[0];
        ValidateField(value, source, 0x040002B6);
        if (value.Attributes != (FieldAttributes.Public | FieldAttributes.SpecialName | FieldAttributes.RuntimeSpecialName) ||
            value.Signature!.FieldType is not CorLibTypeSignature {ElementType: ElementType.I4} ||
            value.Constant != null)
            throw Invalid("the AudioType value__ field contract does not match");
        // Each name must occur exactly once. In the source its token is 0x040002B7 plus the index,
        // so "AIFF" at index 2 expects 0x040002B9. Its type must be the enum itself, and it needs
        // a 4-byte I4 constant equal to LiteralValues at the same index.
        for (var index = 0; index < LiteralNames.Length; index++)
        {
            var literals = type.Fields.Where(field =>
                field.Name == LiteralNames[index]).ToArray();
            if (literals.Length != 1)
                throw Invalid($"expected exactly one AudioType literal {LiteralNames[index]}");
            var literal = literals[0];
            ValidateField(literal, source, 0x040002B7 + index);
            if (literal.Attributes !=
                    (FieldAttributes.Public | FieldAttributes.Static | FieldAttributes.Literal |
                        FieldAttributes.HasDefault) ||
                literal.Signature!.FieldType is not TypeDefOrRefSignature
                {
                    IsValueType: true,
                } returnType ||
                !SignatureComparer.Default.Equals(returnType.Type, type) ||
                literal.Constant?.Type != ElementType.I4 ||
                literal.Constant.Value?.Data?.Length != 4 ||
                literal.Constant.Value.InterpretData(ElementType.I4) is not int constant ||
                constant != LiteralValues[index])
                throw Invalid($"the AudioType literal contract does not match for {LiteralNames[index]}");
        }
    }

    /// <summary>
    /// Holds checks shared by value__ and every literal: a plain field signature with no extra
    /// data, and no RVA, explicit offset or marshalling. The token and custom-attribute checks
    /// apply to the source only.
    /// </summary>
    private static void ValidateField(
        FieldDefinition field,
        bool source,
        int token)
    {
        if (field.Signature?.FieldType == null ||
            field.Signature.Attributes != CallingConventionAttributes.Field ||
            (field.Signature.ExtraData is {Length: > 0}) ||
            (field.Signature.FieldType.ExtraData is {Length: > 0}) ||
            field.FieldRva != null || field.FieldOffset != null ||
            field.HasFieldMarshal || field.MarshalDescriptor != null ||
            (source && (field.MetadataToken.ToInt32() != token ||
                field.CustomAttributes.Count != 0)))
            throw Invalid("the AudioType field metadata contract does not match for " + field.Name);
    }

    /// <summary>
    /// A missing file yields false rather than an exception. Convert.ToHexString produces uppercase
    /// hex, so each expected hash must be written in uppercase to compare equal.
    /// </summary>
    private static bool MatchesHash(string path, string expected)
    {
        if (!File.Exists(path))
            return false;
        using var file = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(file)) == expected;
    }

    /// <summary>
    /// Prefixes every failure reason with a shared sentence, so all errors raised after the gate in
    /// Prepare read consistently.
    /// </summary>
    private static InvalidDataException Invalid(string reason)
        => new("Cannot prepare the matched native AudioType declaration: " + reason + ".");
}
