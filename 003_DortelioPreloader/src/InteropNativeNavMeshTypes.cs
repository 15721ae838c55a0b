/*
 * Copies nine UnityEngine.AI NavMesh type declarations from a reference Unity AIModule into the
 * game's AIModule metadata. It does this only for one exact setup, pinned by the reference
 * module's MVID, a runtime registration contract and SHA-256 hashes of three files, and returns
 * quietly when any of these differ. Once that setup is confirmed, any mismatch in the declarations
 * throws instead. The clones are cut down to bodiless declarations with fixed struct layouts,
 * added to the target module and recorded in a weak table. IsPrepared and GetFieldOffset let later
 * steps recognise these types and read their assigned offsets.
 */
using System.Reflection;
using System.Runtime.CompilerServices;
using AsmResolver;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Cloning;
using Il2CppInterop.Runtime;

namespace Dortelio.Preloader;

internal static class InteropNativeNavMeshTypes
{
    /// <summary>
    /// Marks the TypeDefinitions this class added to the target; only key presence matters, and
    /// weak keys keep no definition alive.
    /// </summary>
    private static readonly ConditionalWeakTable<TypeDefinition, object>
        Prepared = new();
    private const string AssemblyName = "UnityEngine.AIModule";
    private const string Namespace = "UnityEngine.AI.";
    /// <summary>
    /// Positions in this array become indexes into sourceTypes and targetTypes below, for example 1
    /// is the settings struct and 8 the builder, so the order must not change.
    /// </summary>
    private static readonly string[] TypeNames =
    [
        "NavMeshData",
        "NavMeshBuildSettings",
        "NavMeshBuildDebugSettings",
        "NavMeshBuildDebugFlags",
        "NavMeshBuildSource",
        "NavMeshBuildMarkup",
        "NavMeshBuildSourceShape",
        "NavMeshCollectGeometry",
        "NavMeshBuilder"
    ];
    /// <summary>
    /// Matched by position against the source struct's fields, then laid out at index * 4, so 16
    /// four-byte slots give the 64-byte size set later.
    /// </summary>
    private static readonly (string Name, string Type)[] SettingsFields =
    [
        ("m_AgentTypeID", "System.Int32"),
        ("m_AgentRadius", "System.Single"),
        ("m_AgentHeight", "System.Single"),
        ("m_AgentSlope", "System.Single"),
        ("m_AgentClimb", "System.Single"),
        ("m_LedgeDropHeight", "System.Single"),
        ("m_MaxJumpAcrossDistance", "System.Single"),
        ("m_MinRegionArea", "System.Single"),
        ("m_OverrideVoxelSize", "System.Int32"),
        ("m_VoxelSize", "System.Single"),
        ("m_OverrideTileSize", "System.Int32"),
        ("m_TileSize", "System.Int32"),
        ("m_BuildHeightMesh", "System.Int32"),
        ("m_MaxJobWorkers", "System.UInt32"),
        ("m_PreserveTilesOutsideBounds", "System.Int32"),
        ("m_Debug", "UnityEngine.AI.NavMeshBuildDebugSettings")
    ];
    /// <summary>
    /// Matrix4x4 fills bytes 0 to 63 (16 floats) and Vector3 fills 64 to 75; the four-byte fields
    /// that follow end at 92 + 4 = 96, the declared struct size.
    /// </summary>
    private static readonly (string Name, string Type, int Offset)[] SourceFields =
    [
        ("m_Transform", "UnityEngine.Matrix4x4", 0),
        ("m_Size", "UnityEngine.Vector3", 64),
        ("m_Shape", "UnityEngine.AI.NavMeshBuildSourceShape", 76),
        ("m_Area", "System.Int32", 80),
        ("m_InstanceID", "System.Int32", 84),
        ("m_ComponentID", "System.Int32", 88),
        ("m_GenerateLinks", "System.Int32", 92)
    ];
    /// <summary>
    /// Eight Int32 fields at index * 4 give the 32-byte size used for the markup struct.
    /// </summary>
    private static readonly string[] MarkupFields =
    [
        "m_OverrideArea",
        "m_Area",
        "m_InheritIgnoreFromBuild",
        "m_IgnoreFromBuild",
        "m_OverrideGenerateLinks",
        "m_GenerateLinks",
        "m_InstanceID",
        "m_IgnoreChildren"
    ];

    /// <summary>
    /// Returns without change when the setup differs; throws InvalidDataException when the setup
    /// matches but the declarations or target state do not; otherwise mutates the target module in
    /// place.
    /// </summary>
    internal static void Prepare(
        InteropGenerationOptions options,
        InteropAssemblyMetadata game,
        InteropAssemblyMetadata unity)
    {
        ModuleDefinition? sourceModule = unity.Assemblies.SingleOrDefault(
            static assembly => assembly.Name == AssemblyName)?.ManifestModule;
        ModuleDefinition? targetModule = game.Assemblies.SingleOrDefault(
            static assembly => assembly.Name == AssemblyName)?.ManifestModule;
        // Both modules must exist, both option paths must be set, and the reference module must
        // carry one fixed MVID.
        if (sourceModule is null || targetModule is null
            || string.IsNullOrEmpty(options.UnityBaseLibsDir)
            || string.IsNullOrEmpty(options.GameAssemblyPath)
            || sourceModule.Mvid != new Guid("67185cb2-d65c-4e42-8ab9-781bfee20f59"))
        {
            return;
        }

        // Looked up by reflection, so a runtime without this type just ends up at the early return
        // below.
        Type? registrationType
            = typeof(Il2CppInterop.Runtime.IL2CPP).Assembly.GetType(
                "Il2CppInterop.Runtime.Injection."
                + "NativeNavMeshRegistration");
        MethodInfo? requireClass = registrationType?.GetMethod(
            "RequirePublishedClass",
            [typeof(string)]);
        FieldInfo? version = registrationType?.GetField(
            "PublishedGraphVersion");
        // Requires a static RequirePublishedClass(string) returning nint and a compile-time int
        // PublishedGraphVersion equal to 3.
        if (requireClass is not { IsStatic: true,
                                  ReturnType: Type returnType }
            || returnType != typeof(nint)
            || version is not { IsLiteral: true }
            || version.GetRawConstantValue() is not int published
            || published != 3)
        {
            return;
        }
        // Hex from Convert.ToHexString is uppercase, which matches the expected strings; a missing
        // file counts as a mismatch. A null directory becomes "", so UnityPlayer.dll is then
        // looked up relative to the current directory.
        if (!MatchesHash(
                Path.Combine(
                    options.UnityBaseLibsDir,
                    "UnityEngine.AIModule.dll"),
                "1CCA4DFB1E33061FE408C280ADECE567004EE8FD35BA5CAE01ED24367D78D130")
            || !MatchesHash(
                options.GameAssemblyPath,
                "9BEED2673A205A07F9CB00A6911CA7B3372F74F98F8AA05D90A021423980AA9B")
            || !MatchesHash(
                Path.Combine(
                    Path.GetDirectoryName(options.GameAssemblyPath) ?? "",
                    "UnityPlayer.dll"),
                "DD22770D205DF6125A8BE8F391DC8B55B2E7AE0B7BAABCFCCDDC3945A923EEB6"))
            return;

        // All nine already present means an earlier run finished, so nothing is done; a partial
        // set is rejected rather than merged.
        int declarationCount = TypeNames.Count(name => targetModule.TopLevelTypes
            .Any(type => type.FullName == Namespace + name));
        if (declarationCount == TypeNames.Length) return;
        if (declarationCount != 0)
            throw Invalid("the target contains only part of the "
                + "nine-type declaration graph");

        // The cloned declarations reference these CoreModule types, so they are checked before
        // anything is copied.
        ModuleDefinition? coreModule = game.Assemblies
            .SingleOrDefault(static assembly =>
                assembly.Name == "UnityEngine.CoreModule")?.ManifestModule;
        foreach (string name in new[]
            {
                "Object",
                "Component",
                "Transform",
                "Vector3",
                "Quaternion",
                "Bounds",
                "Matrix4x4",
                "AsyncOperation"
            })
        {
            if (coreModule is null
                || !coreModule.TopLevelTypes.Any(type =>
                    type.FullName == "UnityEngine." + name))
            {
                throw Invalid("the original game CoreModule is missing "
                    + "UnityEngine." + name);
            }
        }

        // RequireType throws unless the name occurs exactly once.
        TypeDefinition[] sourceTypes = TypeNames.Select(
            name => RequireType(sourceModule, name)).ToArray();
        // Arguments are base type, field count, method count and whether sequential layout is
        // required. Enum counts include value__, so the nine debug flag names give 10, six shapes
        // give 7 and two collect modes give 3.
        ValidateType(sourceTypes[0], "UnityEngine.Object", 0, 16, false);
        ValidateType(sourceTypes[1], "System.ValueType", 16, 35, true);
        ValidateType(sourceTypes[2], "System.ValueType", 1, 2, true);
        ValidateType(sourceTypes[3], "System.Enum", 10, 0, false);
        ValidateType(sourceTypes[4], "System.ValueType", 7, 16, true);
        ValidateType(sourceTypes[5], "System.ValueType", 8, 17, true);
        ValidateType(sourceTypes[6], "System.Enum", 7, 0, false);
        ValidateType(sourceTypes[7], "System.Enum", 3, 0, false);
        ValidateType(sourceTypes[8], "System.Object", 0, 14, false);
        // The builder must be a static class (abstract and sealed), and exactly seven of its 14
        // methods must be call boundaries.
        if (!sourceTypes[8].IsAbstract || !sourceTypes[8].IsSealed
            || sourceTypes[8].Methods.Count(IsBuilderBoundary) != 7
            || sourceTypes[8].Methods.Any(method => !method.IsStatic))
        {
            throw Invalid("the NavMeshBuilder static method contract does "
                + "not match");
        }

        // Positional checks stay in range because ValidateType already fixed each field count to
        // the length of its table.
        for (var index = 0; index < SettingsFields.Length; index++)
            ValidateField(
                sourceTypes[1].Fields[index],
                SettingsFields[index].Name,
                SettingsFields[index].Type);
        ValidateField(
            sourceTypes[2].Fields[0],
            "m_Flags",
            "System.Byte");
        ValidateEnum(
            sourceTypes[3],
            "None",
            "InputGeometry",
            "Voxels",
            "Regions",
            "RawContours",
            "SimplifiedContours",
            "PolygonMeshes",
            "PolygonMeshesDetail",
            "All");
        for (var index = 0; index < SourceFields.Length; index++)
            ValidateField(
                sourceTypes[4].Fields[index],
                SourceFields[index].Name,
                SourceFields[index].Type);
        for (var index = 0; index < MarkupFields.Length; index++)
            ValidateField(sourceTypes[5].Fields[index],
                MarkupFields[index], "System.Int32");
        ValidateEnum(
            sourceTypes[6],
            "Mesh",
            "Terrain",
            "Box",
            "Sphere",
            "Capsule",
            "ModifierBox");
        ValidateEnum(
            sourceTypes[7],
            "RenderMeshes",
            "PhysicsColliders");

        // All nine are cloned in one pass so that references between them can resolve to the
        // clones.
        MemberCloner cloner = new(targetModule);
        foreach (TypeDefinition type in sourceTypes) cloner.Include(type);
        MemberCloneResult result = cloner.Clone();
        TypeDefinition[] targetTypes = sourceTypes.Select(source
            => result.GetClonedMember(source)).ToArray();
        // ToArray snapshots the list before removal, and only the seven boundary methods are kept.
        foreach (MethodDefinition method in targetTypes[8].Methods
            .Where(method => !IsBuilderBoundary(method))
            .ToArray()) targetTypes[8].Methods.Remove(method);
        // Every cloned type, field and method must carry no native token, offset or address data,
        // and method bodies are dropped so only declarations remain.
        foreach (TypeDefinition type in targetTypes)
        {
            ValidateNativeAttributes(type, type.FullName);
            foreach (FieldDefinition field in type.Fields)
                ValidateNativeAttributes(field, field.FullName);
            foreach (MethodDefinition method in type.Methods)
            {
                ValidateNativeAttributes(method, method.FullName);
                method.CilMethodBody = null;
            }
        }
        // Pack 4 and size 64, matching 16 fields at 0, 4, ... 60.
        targetTypes[1].IsExplicitLayout = true;
        targetTypes[1].ClassLayout = new((ushort)4, 64);
        for (var index = 0; index < SettingsFields.Length; index++)
            targetTypes[1].Fields[index].FieldOffset = index * 4;
        // A single byte at offset 0 in a one-byte struct.
        targetTypes[2].IsExplicitLayout = true;
        targetTypes[2].ClassLayout = new((ushort)1, 1);
        targetTypes[2].Fields[0].FieldOffset = 0;
        // The class and the enums get no packing or size entry.
        targetTypes[0].ClassLayout = null;
        targetTypes[3].ClassLayout = null;
        targetTypes[4].IsExplicitLayout = true;
        targetTypes[4].ClassLayout = new((ushort)4, 96);
        for (var index = 0; index < SourceFields.Length; index++)
            targetTypes[4].Fields[index].FieldOffset
                = SourceFields[index].Offset;
        targetTypes[5].IsExplicitLayout = true;
        targetTypes[5].ClassLayout = new((ushort)4, 32);
        for (var index = 0; index < MarkupFields.Length; index++)
            targetTypes[5].Fields[index].FieldOffset = index * 4;
        targetTypes[6].ClassLayout = null;
        targetTypes[7].ClassLayout = null;
        targetTypes[8].ClassLayout = null;
        // Types become top-level in the target only here, after every check and layout step above
        // has passed.
        foreach (TypeDefinition type in targetTypes)
        {
            targetModule.TopLevelTypes.Add(type);
            Prepared.Add(type, new object());
        }
        InteropGenerationDiagnostics.Log(
            BepInEx.Logging.LogLevel.Info,
            "Supplied 9 prepared native NavMesh declarations, including "
            + "7 builder call boundaries; closed list contracts remain "
            + "separate.");
    }
    /// <summary>
    /// True only for definitions added by Prepare; null gives false.
    /// </summary>
    internal static bool IsPrepared(TypeDefinition? type)
        => type is not null && Prepared.TryGetValue(type, out _);

    /// <summary>
    /// Yields null for a null field or a field of any other type; otherwise it yields the offset
    /// set in Prepare.
    /// </summary>
    internal static int? GetFieldOffset(FieldDefinition? field)
        => field is not null && IsPrepared(field.DeclaringType)
            ? field.FieldOffset
            : null;

    /// <summary>
    /// The four internal builder entries, Cancel, and the three _Injected variants make up the
    /// seven boundaries.
    /// </summary>
    private static bool IsBuilderBoundary(MethodDefinition method)
        => (string)method.Name is "CollectSourcesInternal"
            or "UpdateNavMeshDataListInternal" or "Cancel"
            or "UpdateNavMeshDataAsyncListInternal"
            or "CollectSourcesInternal_Injected"
            or "UpdateNavMeshDataListInternal_Injected"
            or "UpdateNavMeshDataAsyncListInternal_Injected";

    /// <summary>
    /// Returns false for a missing path instead of throwing, which keeps Prepare on its quiet
    /// return path.
    /// </summary>
    private static bool MatchesHash(string path, string expected)
    {
        if (!File.Exists(path)) return false;
        using FileStream stream = File.OpenRead(path);
        return Convert.ToHexString(
            System.Security.Cryptography.SHA256.HashData(stream)) == expected;
    }

    /// <summary>
    /// Zero or several matches both throw, so the validations never pick an arbitrary duplicate.
    /// </summary>
    private static TypeDefinition RequireType(
        ModuleDefinition module,
        string name)
    {
        TypeDefinition[] matches = module.TopLevelTypes.Where(
            type => type.FullName == Namespace + name).ToArray();
        if (matches.Length != 1)
            throw Invalid("expected exactly one source declaration for "
                + Namespace + name);
        return matches[0];
    }

    /// <summary>
    /// Rejects interfaces, generic or nested types, types with nested types or implemented
    /// interfaces, wrong counts, and any generic method or method with no signature. The layout
    /// check runs only when sequential is true.
    /// </summary>
    private static void ValidateType(
        TypeDefinition type,
        string baseName,
        int fields,
        int methods,
        bool sequential)
    {
        if (type.BaseType?.FullName != baseName || type.IsInterface
            || type.GenericParameters.Count != 0 || type.DeclaringType is not null
            || type.NestedTypes.Count != 0 || type.Interfaces.Count != 0
            || type.Fields.Count != fields || type.Methods.Count != methods
            || sequential && !type.IsSequentialLayout
            || type.Methods.Any(method => method.Signature is null
                || method.GenericParameters.Count != 0
                || method.Signature.GenericParameterCount != 0))
        {
            throw Invalid("source declaration contract does not match for "
                + type.FullName);
        }
    }

    /// <summary>
    /// The field must be an instance, non-constant field with no marshal info and no RVA data, and
    /// its name and type must match exactly.
    /// </summary>
    private static void ValidateField(
        FieldDefinition field,
        string name,
        string typeName)
    {
        if (field.Name != name || field.Signature?.FieldType.FullName != typeName
            || field.IsStatic || field.IsLiteral
            || field.HasFieldMarshal || field.FieldRva is not null)
        {
            throw Invalid("source field contract does not match for "
                + field.FullName);
        }
    }

    /// <summary>
    /// Each listed name must be one static literal of the enum's own type with a constant, and
    /// value__ must be Int32. Because ValidateType already fixed the field count, this list plus
    /// value__ covers every field.
    /// </summary>
    private static void ValidateEnum(
        TypeDefinition type,
        params string[] names)
    {
        if (!type.IsEnum) throw Invalid(type.Name + " is not an enum");
        FieldDefinition? value = type.Fields.SingleOrDefault(
            static field => field.Name == "value__");
        if (value is null) throw Invalid(type.Name + " is missing value__");
        ValidateField(value, "value__", "System.Int32");
        foreach (string name in names)
        {
            FieldDefinition[] fields = type.Fields.Where(
                field => field.Name == name).ToArray();
            if (fields.Length != 1 || !fields[0].IsStatic
                || !fields[0].IsLiteral || fields[0].Constant is null
                || fields[0].Signature?.FieldType.FullName != type.FullName)
            {
                throw Invalid(type.Name + " constant contract does not "
                    + "match for " + name);
            }
        }
    }
    /// <summary>
    /// Rejects any nonzero token, offset or RVA and any attribute whose type is named
    /// TokenAttribute or AddressAttribute.
    /// </summary>
    private static void ValidateNativeAttributes(
        IHasCustomAttribute member,
        string name)
    {
        if (InteropAttributeValues.ExtractToken(member) != 0
            || InteropAttributeValues.ExtractOffset(member) != 0
            || InteropAttributeValues.ExtractRva(member) != 0
            || member.CustomAttributes.Any(attribute =>
                attribute.Constructor?.DeclaringType?.Name == "TokenAttribute"
                || attribute.Constructor?.DeclaringType?.Name == "AddressAttribute"))
        {
            throw Invalid("unexpected native token or address attributes on " + name);
        }
    }

    /// <summary>
    /// Every failure message shares this prefix, so each rejection reads as one kind of failure.
    /// </summary>
    private static InvalidDataException Invalid(string reason)
        => new("Cannot prepare matched native NavMesh declarations: "
            + reason + ".");
}
