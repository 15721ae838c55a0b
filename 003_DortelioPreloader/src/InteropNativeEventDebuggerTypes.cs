/*
 * Adds nine UIElements EventDebugger type declarations to the game's interop module when those
 * declarations are missing, and only when every input matches fixed fingerprints. Prepare locates
 * UnityEngine.UIElementsModule in both the Unity reference metadata (the source) and the game
 * metadata (the target). It checks a runtime registration contract and three file hashes, then
 * checks the exact shape of every source declaration. It clones the declarations into the target
 * with their methods, properties, events and interface bodies removed, and records each clone in a
 * weak table. IsPrepared, IsReplayIterator and ReplayConstructorToken let other code recognise
 * those clones and their replay state machines later.
 */
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Cloning;
using AsmResolver.PE.DotNet.Metadata.Tables;
using BepInEx.Logging;
using Il2CppInterop.Runtime;

namespace Dortelio.Preloader;

internal static class InteropNativeEventDebuggerTypes
{
    /// <summary>
    /// Simple assembly name matched against AssemblyDefinition.Name in both the source and target
    /// metadata sets.
    /// </summary>
    private const string AssemblyName = "UnityEngine.UIElementsModule";
    /// <summary>
    /// Prefix joined to the short names in TypeNames and ReplayTypeNames to build full type names.
    /// It ends with a dot so that a nested name such as "EventDebugger+..." becomes a valid full
    /// name.
    /// </summary>
    private const string Namespace = "UnityEngine.UIElements.";
    private const string ReplayDisplayName = "EventDebugger+<>c__DisplayClass34_0";
    private const string ReplayAwaitName = "EventDebugger+<>c__DisplayClass34_0+<<DoReplayEvents>g__AwaitForNextEvent|1>d";
    private const string ReplayDoName = "EventDebugger+<DoReplayEvents>d__34";
    private const string ReplayName = "EventDebugger+<ReplayEvents>d__32";

    /// <summary>
    /// Keyed by the cloned TypeDefinition instances and compared by reference. The table does not
    /// keep a type alive, and the stored object is only a marker.
    /// </summary>
    private static readonly ConditionalWeakTable<TypeDefinition, object> Prepared = [];

    /// <summary>
    /// Five top-level declarations, in a fixed order: the indexes 0 to 4 used by the ValidateType
    /// and ValidateField calls in Prepare depend on it.
    /// </summary>
    private static readonly string[] TypeNames =
    [
        "EventDebuggerEventRecord", "EventDebuggerTrace", "EventDebuggerCallTrace",
        "EventDebuggerDefaultActionTrace", "EventDebuggerPathTrace"
    ];

    /// <summary>
    /// Expected backing fields of EventDebuggerEventRecord, in declaration order, as (property
    /// name, full field type) pairs. The 26 entries match the field count required by ValidateType
    /// for declarations[0].
    /// </summary>
    private static readonly (string Name, string Type)[] RecordFields =
    [
        ("eventBaseName", "System.String"), ("eventTypeId", "System.Int64"),
        ("eventId", "System.UInt64"), ("triggerEventId", "System.UInt64"),
        ("timestamp", "System.Int64"), ("target", "UnityEngine.UIElements.IEventHandler"),
        ("skipElements", "System.Collections.Generic.List`1<UnityEngine.UIElements.IEventHandler>"),
        ("hasUnderlyingPhysicalEvent", "System.Boolean"), ("isPropagationStopped", "System.Boolean"),
        ("isImmediatePropagationStopped", "System.Boolean"), ("isDefaultPrevented", "System.Boolean"),
        ("propagationPhase", "UnityEngine.UIElements.PropagationPhase"),
        ("currentTarget", "UnityEngine.UIElements.IEventHandler"), ("dispatch", "System.Boolean"),
        ("originalMousePosition", "UnityEngine.Vector2"), ("modifiers", "UnityEngine.EventModifiers"),
        ("mousePosition", "UnityEngine.Vector2"), ("clickCount", "System.Int32"),
        ("button", "System.Int32"), ("pressedButtons", "System.Int32"),
        ("delta", "UnityEngine.Vector3"), ("character", "System.Char"),
        ("keyCode", "UnityEngine.KeyCode"), ("commandName", "System.String"),
        ("deviceType", "UnityEngine.UIElements.NavigationDeviceType"),
        ("navigationDirection", "UnityEngine.UIElements.NavigationMoveEvent+Direction")
    ];

    /// <summary>
    /// Four nested declarations in the order RequireReplayTypes validates them: the display class,
    /// its await iterator, then the DoReplayEvents and ReplayEvents iterators. With TypeNames this
    /// makes the nine-type graph.
    /// </summary>
    private static readonly string[] ReplayTypeNames =
    [
        "EventDebugger+<>c__DisplayClass34_0",
        "EventDebugger+<>c__DisplayClass34_0+<<DoReplayEvents>g__AwaitForNextEvent|1>d",
        "EventDebugger+<DoReplayEvents>d__34", "EventDebugger+<ReplayEvents>d__32"
    ];

    /// <summary>
    /// Interfaces each replay iterator must implement, in exactly this order. Entry 0 also serves
    /// as the interface name for the generic get_Current override.
    /// </summary>
    private static readonly string[] ReplayInterfaces =
    [
        "System.Collections.Generic.IEnumerator`1<System.Object>",
        "System.Collections.IEnumerator", "System.IDisposable"
    ];

    /// <summary>
    /// Returns without changes whenever a precondition is absent, returns early if all nine types
    /// already exist in the target, and throws InvalidDataException if the inputs match but the
    /// declarations do not have the expected shape.
    /// </summary>
    internal static void Prepare(InteropGenerationOptions options,
        InteropAssemblyMetadata game, InteropAssemblyMetadata unity)
    {
        var sourceModule = unity.Assemblies.SingleOrDefault(
            assembly => assembly.Name == AssemblyName)?.ManifestModule;
        var targetModule = game.Assemblies.SingleOrDefault(
            assembly => assembly.Name == AssemblyName)?.ManifestModule;
        // Any missing module, empty path option or different source module version id means the
        // inputs are not the expected build, so the method quietly does nothing.
        if (sourceModule is null || targetModule is null ||
            string.IsNullOrEmpty(options.UnityBaseLibsDir) ||
            string.IsNullOrEmpty(options.GameAssemblyPath) ||
            sourceModule.Mvid != new Guid("b6e504b1-20f0-43e3-9923-7045b32ad8bb"))
        {
            return;
        }

        // Looked up by name through reflection, so a runtime assembly without this type gives null
        // and the checks below end the method.
        var publisher = typeof(IL2CPP).Assembly.GetType(
            "Il2CppInterop.Runtime.Injection.NativeEventDebuggerRegistration");
        var requirePublish = publisher?.GetMethod(
            "RequirePublishedClass", System.Reflection.BindingFlags.DeclaredOnly |
            System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static,
            null, [typeof(string)], null);
        var graphVersion = publisher?.GetField("PublishedGraphVersion",
            System.Reflection.BindingFlags.DeclaredOnly |
            System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
        // The registration method must be non-generic, take one string and return nint, and
        // PublishedGraphVersion must be a const whose boxed value is the int 2. A constant of
        // another numeric type fails the pattern.
        if (requirePublish is null || requirePublish.ContainsGenericParameters ||
            requirePublish.ReturnType != typeof(nint) ||
            graphVersion is null || !graphVersion.IsLiteral ||
            graphVersion.GetRawConstantValue() is not 2)
            return;
        // Each file must exist and its SHA-256 must equal the given uppercase hex digest: the
        // Unity base library, the game assembly, and UnityPlayer.dll beside the game assembly.
        if (!MatchesHash(Path.Combine(options.UnityBaseLibsDir, AssemblyName + ".dll"),
                "EE6E54289BF2F8FCBAD2C494053FA6661AE4B29C0B712B80FEED0A2C159ABE67") ||
            !MatchesHash(options.GameAssemblyPath,
                "9BEED2673A205A07F9CB00A6911CA7B3372F74F98F8AA05D90A021423980AA9B") ||
            !MatchesHash(Path.Combine(
                Path.GetDirectoryName(options.GameAssemblyPath) ?? "", "UnityPlayer.dll"),
                "DD22770D205DF6125A8BE8F391DC8B55B2E7AE0B7BAABCFCCDDC3945A923EEB6"))
            return;

        var targetTypes = targetModule.GetAllTypes().ToArray();
        var targetDebuggers = targetTypes.Where(
            type => type.FullName == "UnityEngine.UIElements.EventDebugger").ToArray();
        // The replay types are attached as nested types of this declaration, so it must be unique
        // and must not itself be nested.
        if (targetDebuggers.Length != 1 || targetDebuggers[0].DeclaringType is not null)
            throw Invalid("expected exactly one top-level target EventDebugger declaration");
        var targetDebugger = targetDebuggers[0];
        // One count per name, nine in all. For example, if all nine are present once, the counts
        // are [1,1,1,1,1,1,1,1,1] and the next check returns, so a second run adds nothing.
        var targetCounts = TypeNames.Concat(ReplayTypeNames)
            .Select(name => targetTypes.Count(
                type => type.FullName == Namespace + name)).ToArray();
        if (targetCounts.All(count => count == 1))
            return;
        // A mix such as some types present and others absent, or any name present twice, is
        // treated as a broken graph and is not merged into.
        if (targetCounts.Any(count => count != 0))
            throw Invalid("the target contains an incomplete or duplicate nine-type declaration graph");
        // RequireType searches only top-level types, so it is used for EventDebugger and the five
        // top-level declarations. The nested replay types go through RequireReplayTypes.
        var sourceOwner = RequireType(sourceModule, "EventDebugger");
        // Every type the cloned fields and signatures refer to must exist exactly once in the
        // named target assembly, so the cloned references can resolve there.
        RequireGameTypes(game, AssemblyName,
            "UnityEngine.UIElements.IEventHandler", "UnityEngine.UIElements.PropagationPhase",
            "UnityEngine.UIElements.PropagationPaths", "UnityEngine.UIElements.NavigationDeviceType",
            "UnityEngine.UIElements.NavigationMoveEvent+Direction");
        RequireGameTypes(game, "UnityEngine.CoreModule",
            "UnityEngine.Vector2", "UnityEngine.Vector3", "UnityEngine.KeyCode");
        RequireGameTypes(game, "UnityEngine.IMGUIModule",
            "UnityEngine.EventModifiers", "UnityEngine.Event");
        RequireGameTypes(game, "mscorlib",
            "System.Object", "System.String", "System.Boolean", "System.Char",
            "System.Int32", "System.Int64", "System.UInt64", "System.Single",
            "System.Void", "System.Collections.Generic.List`1",
            "System.Collections.Generic.IEnumerable`1", "System.Action`2",
            "System.Collections.IEnumerator", "System.Collections.Generic.IEnumerator`1",
            "System.IDisposable");
        var declarations = TypeNames.Select(
            name => RequireType(sourceModule, name)).ToArray();
        // Arguments are base type, field count, method count, property count and whether the type
        // is serializable. Only the event record is serializable, and the three trace subclasses
        // derive from EventDebuggerTrace.
        ValidateType(declarations[0], "System.Object", 26, 55, 26, true);
        ValidateType(declarations[1], "System.Object", 4, 6, 4, false);
        ValidateType(declarations[2], "UnityEngine.UIElements.EventDebuggerTrace", 5, 6, 5, false);
        ValidateType(declarations[3], "UnityEngine.UIElements.EventDebuggerTrace", 1, 3, 2, false);
        ValidateType(declarations[4], "UnityEngine.UIElements.EventDebuggerTrace", 1, 2, 1, false);
        // Compares by position, so the record's fields must appear in the same order as
        // RecordFields. All of them are writable backing fields.
        for (var index = 0; index < RecordFields.Length; ++index)
            ValidateField(declarations[0].Fields[index], RecordFields[index].Name,
                RecordFields[index].Type, false);
        // Readonly here means the backing field must carry InitOnly. Only duration in
        // EventDebuggerTrace is writable.
        ValidateField(declarations[1].Fields[0], "eventBase",
            "UnityEngine.UIElements.EventDebuggerEventRecord", true);
        ValidateField(declarations[1].Fields[1], "focusedElement",
            "UnityEngine.UIElements.IEventHandler", true);
        ValidateField(declarations[1].Fields[2], "mouseCapture",
            "UnityEngine.UIElements.IEventHandler", true);
        ValidateField(declarations[1].Fields[3], "duration", "System.Int64", false);
        ValidateField(declarations[2].Fields[0], "callbackHashCode", "System.Int32", true);
        ValidateField(declarations[2].Fields[1], "callbackName", "System.String", true);
        ValidateField(declarations[2].Fields[2], "propagationHasStopped", "System.Boolean", true);
        ValidateField(declarations[2].Fields[3], "immediatePropagationHasStopped", "System.Boolean", true);
        ValidateField(declarations[2].Fields[4], "defaultHasBeenPrevented", "System.Boolean", true);
        ValidateField(declarations[3].Fields[0], "phase",
            "UnityEngine.UIElements.PropagationPhase", true);
        ValidateField(declarations[4].Fields[0], "paths",
            "UnityEngine.UIElements.PropagationPaths", true);
        // Source declarations and their fields must carry no native token, offset, RVA,
        // TokenAttribute or AddressAttribute, so the clones bring no native binding data into the
        // target.
        foreach (var declaration in declarations)
        {
            ValidateNativeAttributes(declaration, declaration.FullName);
            foreach (var field in declaration.Fields)
                ValidateNativeAttributes(field, field.FullName);
        }

        var replayDeclarations = RequireReplayTypes(sourceModule, sourceOwner);
        var sourceRoots = declarations.Concat(replayDeclarations).ToArray();
        var cloner = new MemberCloner(targetModule);
        // Only the three replay types declared directly in EventDebugger are included here. The
        // await iterator is nested in the display class and is reached through that type.
        foreach (var type in declarations.Concat(replayDeclarations.Where(
                     type => type.DeclaringType == sourceOwner)))
            cloner.Include(type);
        var result = cloner.Clone();
        // Looks up the clone of each of the nine source types, including the await iterator. The
        // result is used both for stripping and for registration.
        var clonedSourceRoots = sourceRoots.Select(
            source => result.GetClonedMember(source)).ToArray();
        // Only the type shells stay on each clone (fields, base type, interfaces and nesting). All
        // members that carry code, and the metadata tied to that code, are removed.
        foreach (var clone in clonedSourceRoots)
        {
            clone.Properties.Clear();
            clone.Events.Clear();
            clone.MethodImplementations.Clear();
            clone.Methods.Clear();
        }

        // The five record and trace clones become top-level types of the target module, while the
        // replay clones are nested under the existing target EventDebugger so their full names
        // match the source names.
        foreach (var declaration in declarations)
            targetModule.TopLevelTypes.Add(result.GetClonedMember(declaration));
        foreach (var declaration in replayDeclarations.Where(
                     type => type.DeclaringType == sourceOwner))
            targetDebugger.NestedTypes.Add(result.GetClonedMember(declaration));
        // Registered only after all clones are attached. IsPrepared and IsReplayIterator then
        // recognise exactly these nine definitions.
        foreach (var clone in clonedSourceRoots)
            Prepared.Add(clone, new object());
        InteropGenerationDiagnostics.Log(LogLevel.Info,
            "Supplied 9 prepared native EventDebugger declarations; all methods remain on the managed restoration path.");
    }

    /// <summary>
    /// A reference lookup in Prepared, so it is true only for the clone instances created by
    /// Prepare. Null and any other definition with the same name give false.
    /// </summary>
    internal static bool IsPrepared(TypeDefinition? type)
        => type is not null && Prepared.TryGetValue(type, out _);

    /// <summary>
    /// Returns false for a missing file instead of throwing. Convert.ToHexString yields uppercase
    /// hex, so the expected strings must also be uppercase for the ordinal comparison to pass.
    /// </summary>
    private static bool MatchesHash(string path, string expected)
    {
        if (!File.Exists(path))
            return false;
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream)) == expected;
    }

    /// <summary>
    /// Throws on the first name that does not occur exactly once among all types of the assembly,
    /// nested types included. If the assembly is absent, types is null and any non-empty name list
    /// throws.
    /// </summary>
    private static void RequireGameTypes(InteropAssemblyMetadata game,
        string assemblyName, params string[] names)
    {
        var module = game.Assemblies.SingleOrDefault(
            assembly => assembly.Name == assemblyName)?.ManifestModule;
        var types = module?.GetAllTypes().ToArray();
        foreach (var name in names)
        {
            if (types is null || types.Count(type => type.FullName == name) != 1)
                throw Invalid($"the original game {assemblyName} is missing {name}");
        }
    }

    /// <summary>
    /// Matches only top-level types, by full name under Namespace. Zero or several matches both
    /// throw.
    /// </summary>
    private static TypeDefinition RequireType(ModuleDefinition module, string name)
    {
        var matches = module.TopLevelTypes
            .Where(type => type.FullName == Namespace + name).ToArray();
        if (matches.Length != 1)
            throw Invalid("expected exactly one source declaration for " +
                          "UnityEngine.UIElements." + name);
        return matches[0];
    }

    /// <summary>
    /// Requires the exact attribute set, so the type must be a non-public, non-sealed, non-abstract
    /// class with automatic layout. It must be top-level, non-generic, with no nested types,
    /// interfaces, explicit layout or events. Its methods must be plain non-virtual, non-generic
    /// managed methods with a signature.
    /// </summary>
    private static void ValidateType(TypeDefinition type, string baseName,
        int fields, int methods, int properties, bool serializable)
    {
        var expectedAttributes = TypeAttributes.BeforeFieldInit | TypeAttributes.AnsiClass |
            (serializable ? TypeAttributes.Serializable : default);
        if (type.Attributes != expectedAttributes ||
            type.BaseType?.FullName != baseName || type.DeclaringType is not null ||
            type.GenericParameters.Count != 0 || type.NestedTypes.Count != 0 ||
            type.Interfaces.Count != 0 || type.MethodImplementations.Count != 0 ||
            type.ClassLayout is not null || type.Fields.Count != fields ||
            type.Methods.Count != methods || type.Properties.Count != properties ||
            type.Events.Count != 0 ||
            type.Methods.Any(method => method.Signature is null || method.IsVirtual ||
                method.IsAbstract || method.IsInternalCall || method.IsRuntime ||
                method.GenericParameters.Count != 0 || method.Signature.GenericParameterCount != 0))
            throw Invalid("source declaration contract does not match for " + type.FullName);
    }

    /// <summary>
    /// Expects a private auto-property backing field named "&lt;name&gt;k__BackingField", with
    /// InitOnly only when readOnly is true. It must have no explicit offset, marshalling, RVA data
    /// or constant.
    /// </summary>
    private static void ValidateField(FieldDefinition field, string name,
        string typeName, bool readOnly)
    {
        var expected = FieldAttributes.Private | (readOnly ? FieldAttributes.InitOnly : default);
        if (field.Name != "<" + name + ">k__BackingField" ||
            field.Signature?.FieldType.FullName != typeName ||
            field.Attributes != expected || field.FieldOffset.HasValue ||
            field.HasFieldMarshal || field.MarshalDescriptor is not null ||
            field.FieldRva is not null || field.Constant is not null)
            throw Invalid("source field contract does not match for " + field.FullName);
    }

    /// <summary>
    /// The name argument is used only in the exception message. The attribute check matches by
    /// simple type name, in any namespace.
    /// </summary>
    private static void ValidateNativeAttributes(IHasCustomAttribute member, string name)
    {
        if (InteropAttributeValues.ExtractToken(member) != 0 ||
            InteropAttributeValues.ExtractOffset(member) != 0 ||
            InteropAttributeValues.ExtractRva(member) != 0 ||
            member.CustomAttributes.Any(attribute =>
                attribute.Constructor?.DeclaringType?.Name == "TokenAttribute" ||
                attribute.Constructor?.DeclaringType?.Name == "AddressAttribute"))
            throw Invalid("unexpected native token or address attributes on " + name);
    }

    /// <summary>
    /// Only constructs the exception, and callers throw it. All failures share one message prefix
    /// and are told apart by the reason.
    /// </summary>
    private static InvalidDataException Invalid(string reason) => new(
        "Cannot prepare matched native EventDebugger declarations: " + reason + ".");

    /// <summary>
    /// True only for the three iterator state machines among prepared clones. The display class is
    /// a prepared clone but is excluded.
    /// </summary>
    internal static bool IsReplayIterator(TypeDefinition type) => IsPrepared(type) &&
        type.FullName is "UnityEngine.UIElements.EventDebugger+<ReplayEvents>d__32" or
            "UnityEngine.UIElements.EventDebugger+<DoReplayEvents>d__34" or
            "UnityEngine.UIElements.EventDebugger+<>c__DisplayClass34_0+<<DoReplayEvents>g__AwaitForNextEvent|1>d";

    /// <summary>
    /// Maps each replay type's full name to the expected metadata token of its constructor. Any
    /// other name or a null type gives 0. For example, DoReplayEvents gives 100_666_613, and its
    /// five interface methods are then expected at 100_666_614 through 100_666_618.
    /// </summary>
    internal static int ReplayConstructorToken(TypeDefinition? source) => source?.FullName switch
    {
        "UnityEngine.UIElements.EventDebugger+<>c__DisplayClass34_0" => 100_666_605,
        "UnityEngine.UIElements.EventDebugger+<>c__DisplayClass34_0+<<DoReplayEvents>g__AwaitForNextEvent|1>d" => 100_666_607,
        "UnityEngine.UIElements.EventDebugger+<DoReplayEvents>d__34" => 100_666_613,
        "UnityEngine.UIElements.EventDebugger+<ReplayEvents>d__32" => 100_666_619,
        _ => 0
    };

    /// <summary>
    /// Unlike RequireType, this searches all types including nested ones, because every replay type
    /// is nested. It returns the four definitions in ReplayTypeNames order after checking their
    /// tokens, owners, fields and key methods.
    /// </summary>
    private static TypeDefinition[] RequireReplayTypes(ModuleDefinition module, TypeDefinition owner)
    {
        var types = module.GetAllTypes().ToArray();
        var declarations = new TypeDefinition[ReplayTypeNames.Length];
        for (var index = 0; index < declarations.Length; ++index)
        {
            var matches = types.Where(type => type.FullName == Namespace +
                                              ReplayTypeNames[index]).ToArray();
            if (matches.Length != 1)
                throw Invalid("expected exactly one source declaration for " +
                              "UnityEngine.UIElements." + ReplayTypeNames[index]);
            declarations[index] = matches[0];
        }

        // Arguments are expected owner, type token, field count and whether the type is an
        // iterator. The await iterator is owned by the display class rather than by EventDebugger.
        ValidateReplayType(declarations[0], owner, 33_554_862, 2, false);
        ValidateReplayType(declarations[1], declarations[0], 33_554_863, 8, true);
        ValidateReplayType(declarations[2], owner, 33_554_864, 13, true);
        ValidateReplayType(declarations[3], owner, 33_554_865, 6, true);
        // ValidateReplayType already required the display class to have exactly one nested type,
        // so index 0 is that type, and it must be the same definition as the await iterator.
        if (!ReferenceEquals(declarations[0].NestedTypes[0], declarations[1]))
            throw Invalid("the replay await iterator has an unexpected owner");

        // Field tokens must be consecutive from the given first token. For example, sortedEvents
        // must be 67_110_433 and <>4__this 67_110_434.
        ValidateReplayFields(declarations[0], 67_110_433,
        [
            ("sortedEvents", "System.Collections.Generic.List`1<" +
                "UnityEngine.UIElements.EventDebuggerEventRecord>", true),
            ("<>4__this", "UnityEngine.UIElements.EventDebugger", true)
        ]);
        ValidateReplayFields(declarations[1], 67_110_435,
        [
            ("<>1__state", "System.Int32", false), ("<>2__current", "System.Object", false),
            ("currentIndex", "System.Int32", true), ("<>4__this",
                "UnityEngine.UIElements.EventDebugger+<>c__DisplayClass34_0", true),
            ("<deltaTimestampMs>5__1", "System.Int64", false),
            ("<timeMs>5__2", "System.Single", false), ("<time>5__3", "System.Int64", false),
            ("<delta>5__4", "System.Int64", false)
        ]);
        ValidateReplayFields(declarations[2], 67_110_443,
        [
            ("<>1__state", "System.Int32", false), ("<>2__current", "System.Object", false),
            ("eventBases", "System.Collections.Generic.IEnumerable`1<" +
                "UnityEngine.UIElements.EventDebuggerEventRecord>", true),
            ("refreshList", "System.Action`2<System.Int32, System.Int32>", true),
            ("<>4__this", "UnityEngine.UIElements.EventDebugger", true),
            ("<>8__1", "UnityEngine.UIElements.EventDebugger+<>c__DisplayClass34_0", false),
            ("<sortedEventsCount>5__2", "System.Int32", false), ("<i>5__3", "System.Int32", false),
            ("<eventBase>5__4", "UnityEngine.UIElements.EventDebuggerEventRecord", false),
            ("<newEvent>5__5", "UnityEngine.Event", false),
            ("<await>5__6", "System.Collections.IEnumerator", false),
            ("<awaitSkipped>5__7", "System.Collections.IEnumerator", false),
            ("<awaitSkipped>5__8", "System.Collections.IEnumerator", false)
        ]);
        ValidateReplayFields(declarations[3], 67_110_456,
        [
            ("<>1__state", "System.Int32", false), ("<>2__current", "System.Object", false),
            ("eventBases", "System.Collections.Generic.IEnumerable`1<" +
                "UnityEngine.UIElements.EventDebuggerEventRecord>", true),
            ("refreshList", "System.Action`2<System.Int32, System.Int32>", true),
            ("<>4__this", "UnityEngine.UIElements.EventDebugger", true),
            ("<doReplay>5__1", "System.Collections.IEnumerator", false)
        ]);
        // Index 1 of the display class follows the constructor at index 0. The token is the
        // display class constructor token plus one, and the method must be an internal instance
        // method taking one int.
        ValidateReplayMethod(declarations[0].Methods[1], 100_666_606,
            "<DoReplayEvents>g__AwaitForNextEvent|1",
            MethodAttributes.Assembly | MethodAttributes.HideBySig,
            "System.Collections.IEnumerator", "System.Int32");
        // Callers rely on the order of this array: index 0 is the display class and index 1 the
        // await iterator, which is nested under it rather than under EventDebugger.
        return declarations;
    }

    private static void ValidateReplayType(TypeDefinition type, TypeDefinition owner,
        int token, int fields, bool iterator)
    {
        // Both kinds must be sealed nested-private classes deriving from System.Object with an
        // exact token and owner. Iterators need 6 methods, 2 properties, 5 interface bodies and
        // the ReplayInterfaces list in order. The display class needs 2 methods, 1 nested type and
        // no interfaces.
        if (type.MetadataToken.ToInt32() != token || type.DeclaringType != owner ||
            type.Attributes != (TypeAttributes.Sealed | TypeAttributes.BeforeFieldInit |
                TypeAttributes.NestedPrivate | TypeAttributes.AnsiClass) ||
            type.BaseType?.FullName != "System.Object" || type.GenericParameters.Count != 0 ||
            type.ClassLayout is not null || type.Fields.Count != fields ||
            type.Methods.Count != (iterator ? 6 : 2) ||
            type.NestedTypes.Count != (iterator ? 0 : 1) ||
            type.Properties.Count != (iterator ? 2 : 0) || type.Events.Count != 0 ||
            type.MethodImplementations.Count != (iterator ? 5 : 0) ||
            !type.Interfaces.Select(implementation =>
                implementation.Interface?.FullName).SequenceEqual(
                iterator ? ReplayInterfaces : []))
            throw Invalid("source replay declaration contract does not match for " + type.FullName);
        ValidateNativeAttributes(type, type.FullName!);
        foreach (var method in type.Methods)
        {
            ValidateNativeAttributes(method, method.FullName);
            // Parameter definitions are reported under their method's name in the exception
            // message.
            foreach (var parameter in method.ParameterDefinitions)
                ValidateNativeAttributes(parameter, method.FullName);
        }
        var constructorToken = ReplayConstructorToken(type);
        // Methods[0] must be the public constructor. Iterator constructors take one int, and the
        // display class constructor takes none.
        ValidateReplayMethod(type.Methods[0], constructorToken, ".ctor",
            MethodAttributes.Public | MethodAttributes.HideBySig |
            MethodAttributes.SpecialName | MethodAttributes.RuntimeSpecialName,
            "System.Void", iterator ? ["System.Int32"] : []);
        // The display class has no interface methods or properties, so only its constructor and
        // method 1 (checked by the caller) are validated.
        if (!iterator)
            return;
        // Methods 1 to 5 must be the interface bodies in this fixed order, each with the
        // constructor token plus its index.
        ValidateReplayOverride(type, 1, constructorToken + 1, "System.IDisposable.Dispose",
            "System.Void", "System.IDisposable", "Dispose", "System.Void", false);
        ValidateReplayOverride(type, 2, constructorToken + 2, "MoveNext",
            "System.Boolean", "System.Collections.IEnumerator", "MoveNext", "System.Boolean", false);
        // The generic interface's get_Current is declared with return type "!0", the interface's
        // own type parameter. The implementing method returns System.Object.
        ValidateReplayOverride(type, 3, constructorToken + 3, "System.Collections.Generic.IEnumerator<System.Object>.get_Current",
            "System.Object", ReplayInterfaces[0], "get_Current", "!0", true);
        ValidateReplayOverride(type, 4, constructorToken + 4, "System.Collections.IEnumerator.Reset",
            "System.Void", "System.Collections.IEnumerator", "Reset", "System.Void", false);
        ValidateReplayOverride(type, 5, constructorToken + 5, "System.Collections.IEnumerator.get_Current",
            "System.Object", "System.Collections.IEnumerator", "get_Current", "System.Object", true);
        // Each Current property must use the matching get_Current body as its only accessor: index
        // 3 for the generic interface and index 5 for the non-generic one.
        ValidateReplayProperty(type.Properties[0],
            "System.Collections.Generic.IEnumerator<System.Object>.Current", type.Methods[3]);
        ValidateReplayProperty(type.Properties[1], "System.Collections.IEnumerator.Current",
            type.Methods[5]);
    }

    /// <summary>
    /// Checks the fields in order against the expected list. A tuple with ReadOnly true requires
    /// exactly the Public attribute, and false requires exactly Private.
    /// </summary>
    private static void ValidateReplayFields(TypeDefinition type, int firstToken,
        params (string Name, string Type, bool ReadOnly)[] fields)
    {
        // Checked before the loop so that indexing type.Fields by the expected list cannot run
        // past its end.
        if (type.Fields.Count != fields.Length)
            throw Invalid("source replay field count does not match for " + type.FullName);
        for (var index = 0; index < fields.Length; ++index)
        {
            var field = type.Fields[index];
            var expected = fields[index];
            if (field.MetadataToken.ToInt32() != firstToken + index ||
                field.Name != expected.Name ||
                field.Signature?.FieldType.FullName != expected.Type ||
                field.Attributes != (expected.ReadOnly ? FieldAttributes.Public :
                    FieldAttributes.Private) ||
                field.FieldOffset.HasValue || field.HasFieldMarshal ||
                field.MarshalDescriptor is not null || field.FieldRva is not null ||
                field.Constant is not null)
                throw Invalid("source replay field contract does not match for " + field.FullName);
            // Each field is also checked for native token, offset and address data, like the type
            // members in ValidateReplayType.
            ValidateNativeAttributes(field, field.FullName);
        }
    }

    /// <summary>
    /// The method must match the token, name, exact attributes and default implementation
    /// attributes. It must have a CIL body and no P/Invoke map, and pass
    /// InteropDelegateContracts.HasStandardConvention. It must be a non-generic instance method,
    /// and its return and parameter type names must match in order. Omitting parameters means the
    /// method must take none.
    /// </summary>
    private static void ValidateReplayMethod(MethodDefinition method, int token,
        string name, MethodAttributes attributes, string returnType,
        params string[] parameters)
    {
        if (method.MetadataToken.ToInt32() != token || method.Name != name ||
            method.Attributes != attributes || method.ImplAttributes != default ||
            method.CilMethodBody is null || method.GenericParameters.Count != 0 ||
            method.ImplementationMap is not null || !InteropDelegateContracts.HasStandardConvention(method.Signature) ||
            !method.Signature.HasThis || method.Signature.GenericParameterCount != 0 ||
            method.Signature.ReturnType.FullName != returnType ||
            !method.Signature.ParameterTypes.Select(parameter =>
                parameter.FullName).SequenceEqual(parameters))
            throw Invalid("source replay method contract does not match for " + method.FullName);
    }

    private static void ValidateReplayOverride(TypeDefinition type, int index, int token,
        string name, string returnType, string interfaceName, string memberName,
        string interfaceReturnType, bool getter)
    {
        var method = type.Methods[index];
        // Interface bodies must be private, final, new-slot virtual methods. Getters also carry
        // SpecialName.
        var attributes = MethodAttributes.HideBySig | MethodAttributes.Final |
            MethodAttributes.NewSlot | MethodAttributes.Virtual | MethodAttributes.Private |
            (getter ? MethodAttributes.SpecialName : default);
        ValidateReplayMethod(method, token, name, attributes, returnType);
        // Exactly one MethodImplementation entry may name this method as its body. None or several
        // both throw.
        var implementations = type.MethodImplementations.Where(
            implementation => implementation.Body == method).ToArray();
        if (implementations.Length != 1)
            throw Invalid("source replay interface body does not match for " + method.FullName);
        // The implemented declaration must be a parameterless, non-generic instance member of the
        // named interface with the expected return type.
        if (implementations[0].Declaration is not {} declaration ||
            declaration.DeclaringType?.FullName != interfaceName ||
            declaration.Name != memberName || !InteropDelegateContracts.HasStandardConvention(declaration.Signature) ||
            !declaration.Signature.HasThis || declaration.Signature.GenericParameterCount != 0 ||
            declaration.Signature.ParameterTypes.Count != 0 ||
            declaration.Signature.ReturnType.FullName != interfaceReturnType)
            throw Invalid("source replay interface declaration does not match for " + method.FullName);
    }

    private static void ValidateReplayProperty(PropertyDefinition property, string name,
        MethodDefinition getter)
    {
        // The property must have a plain name and no attributes or constant, and be a non-indexed
        // instance property returning System.Object. Its only accessor must be this getter,
        // compared by reference, and it must have no setter.
        if (property.Name != name || property.Attributes != default ||
            property.Constant is not null || property.Signature is null ||
            !property.Signature.HasThis || property.Signature.ReturnType.FullName != "System.Object" ||
            property.Signature.ParameterTypes.Count != 0 || property.Semantics.Count != 1 ||
            !ReferenceEquals(property.GetMethod, getter) || property.SetMethod is not null)
            throw Invalid("source replay property contract does not match for " + property.FullName);
        ValidateNativeAttributes(property, property.FullName!);
    }
}
