/*
 * Decides, once per rewrite context, which type declarations from the Unity source assemblies can
 * be restored and how each one is represented. The constructor runs in stages: it creates one
 * Entry per source type, paired with any already rewritten type of the same assembly and full
 * name; it records direct rejections; it walks interface and delegate signatures, generic
 * constraints and fields to record dependency edges; then it settles finite value layouts and
 * managed-only storage through worklists, spreading rejections along the edges after each stage.
 * Users edges carry rejections to dependent entries, while StorageUsers and PendingFields track
 * inline value-type fields. The public queries only read the settled entries, and For shares one
 * plan among all callers with the same context.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Metadata.Tables;

namespace Dortelio.Preloader;

/// <summary>
/// Built only through For; the constructor performs all analysis, so every query afterward sees a
/// plan whose rejections and layout flags no longer change.
/// </summary>
internal sealed class InteropRestorationPlan {
    /// <summary>
    /// Keyed weakly by context, so a plan lives as long as its context object and a second For call
    /// on the same context reuses it.
    /// </summary>
    private static readonly ConditionalWeakTable<InteropRewriteContext, InteropRestorationPlan> plans = [];

    private readonly InteropRewriteContext context;
    /// <summary>
    /// Holds every type, nested ones included, from the manifest module of each assembly in
    /// UnityAssemblies.
    /// </summary>
    private readonly Dictionary<TypeDefinition, Entry> entries = [];
    /// <summary>
    /// Indexed assignment, so when two types share an assembly name and full name the later one
    /// replaces the earlier.
    /// </summary>
    private readonly Dictionary<(string, string), Entry> names = [];
    /// <summary>
    /// Lets a lookup for assembly "UnityEngine" find a type declared in any assembly whose name
    /// starts with UnityEngine; TryAdd keeps the first such declaration when names repeat.
    /// </summary>
    private readonly Dictionary<string, Entry> unityNames = new(StringComparer.Ordinal);
    /// <summary>
    /// Caches negative results too: a null value means the name was looked up and no rewritten type
    /// was found.
    /// </summary>
    private readonly Dictionary<(string, string), TypeDefinition?> existingTypes = [];

    private InteropRestorationPlan(InteropRewriteContext context) {
        this.context = context;

        // Pass 1: collect source declarations and resolve exactly the targets loaded today.
        foreach (var assembly in context.UnityAssemblies.Assemblies) {
            // All entries must exist before the later passes, because nested types and field
            // dependencies index into entries and names by declarations that may not have been
            // visited yet.
            foreach (var type in assembly.ManifestModule!.GetAllTypes()) {
                // A non-null Existing marks a type the rewrite already provides; such entries skip
                // every check below and stay supported.
                var existing = FindExisting(assembly.Name!, type.FullName);
                var entry = new Entry(type, existing);
                entries.Add(type, entry);
                names[(assembly.Name!, type.FullName)] = entry;
                if (InteropNaming.StartsWith(assembly.Name!, "UnityEngine")) {
                    unityNames.TryAdd(type.FullName, entry);
                }
            }
        }

        // Pass 2: establish every direct supportability fact. Field/signature facts may
        // name declarations that have not been visited yet, so this pass does not propagate.
        foreach (var entry in entries.Values) {
            var type = entry.Type;
            // Only source-only types, those without a rewritten counterpart, receive direct
            // checks.
            if (entry.Existing is null) {
                if (type.Name == "<Module>") {
                    entry.Reject("module-type: The module pseudo-type is not a restorable declaration.");
                } else if (type.IsInterface) {
                    if (!InteropRestoredInterfaceSupport.TryDescribe(type, out var error)) entry.Reject(error);
                } else if (type.BaseType?.FullName == "System.MulticastDelegate") {
                    // Either delegate shape suffices; when both fail, the reported reason comes
                    // from the managed description.
                    if (!InteropRestoredUnmanagedDelegateSupport.TryDescribe(type, out _, out _, out _) &&
                        !InteropRestoredManagedDelegateSupport.TryDescribe(type, out _, out var error)) entry.Reject(error!);
                } else if (type.DeclaringType is { IsEnum: true }) {
                    entry.Reject("enum-enclosing-type: Nested declarations under an enum are unsupported.");
                } else if (type.GenericParameters.Count != 0 && !IsManagedGenericHelper(type, out var error)) {
                    entry.Reject(error!);
                } else if (!InteropTypeReferences.IsValueType(type) && !IsManagedHelper(entry) &&
                           !InteropRestoredTypeSupport.IsManagedException(type)) {
                    entry.Reject("missing-native-reference-type: Reference helpers require an entirely managed, nonvirtual base chain or a supported Exception root.");
                }

                // Set even when the entry was just rejected: reference types and generic helpers
                // never get a native inline layout, whatever else is decided.
                if (!InteropTypeReferences.IsValueType(type) || type.GenericParameters.Count != 0) entry.ManagedOnlyStorage = true;
                // Registering the nested type as a user of its declaring type means that a later
                // rejection of the enclosing type also rejects the nested one, with reason
                // "enclosing-type-unavailable: Outer -> Outer's reason".
                if (type.DeclaringType is not null)
                    entries[type.DeclaringType].Users.Add((entry, "enclosing-type-unavailable: " + type.DeclaringType.FullName));
            }
        }

        // Third pass, only for source-only entries still supported; rejections here are recorded
        // but not propagated until ResolveDependencies.
        foreach (var entry in entries.Values) {
            if (entry.Existing is null && entry.Supported) {
                var type = entry.Type;
                if (type.IsInterface) {
                    foreach (var method in type.Methods) {
                        // The return type may be void while parameters may be by-reference; once
                        // error is set, ??= skips the remaining parameters, so no dependencies are
                        // recorded after the first failure.
                        string? error = AddManagedSignatureDependency(entry, method.Signature!.ReturnType, true, method.Name!);
                        foreach (var parameter in method.Signature.ParameterTypes)
                            error ??= AddManagedSignatureDependency(entry, parameter, false, method.Name!);
                        if (error is not null) entry.Reject("managed-interface-signature: " + method.FullName + ": " + error);
                    }
                } else if (type.BaseType?.FullName == "System.MulticastDelegate" &&
                           InteropRestoredManagedDelegateSupport.TryDescribe(type, out var invoke, out _)) {
                    string? error = AddManagedSignatureDependency(entry, invoke!.Signature!.ReturnType, true, "Invoke");
                    foreach (var parameter in invoke.Signature.ParameterTypes)
                        error ??= AddManagedSignatureDependency(entry, parameter, false, "Invoke");
                    // Variance is checked only when every signature type was accepted;
                    // FindVarianceDefinition lets the check see rewritten, source or resolved
                    // definitions.
                    if (error is null)
                        InteropRestoredManagedDelegateSupport.ValidateVariance(
                            type,
                            invoke.Signature!,
                            FindVarianceDefinition,
                            true,
                            out error);
                    if (error is not null) entry.Reject("managed-delegate-signature: " + type.FullName + ": " + error);
                }

                if (entry.Supported) {
                    foreach (var parameter in type.GenericParameters) {
                        foreach (var constraint in parameter.Constraints) {
                            // Each constraint is checked separately; Reject keeps the first
                            // reason, so later failing constraints do not overwrite it.
                            string? error = AddConstraintDependency(entry, constraint.Constraint?.ToTypeSignature());
                            if (error is not null) entry.Reject("managed-generic-constraint: " + type.FullName + "::" + parameter.Name + ": " + error);
                        }
                    }
                }

                // Auto layout is rejected for source structs because restoring them needs a known
                // field order; enums are exempt because NeedsLayout excludes them.
                if (entry.Supported && entry.NeedsLayout && !type.IsSequentialLayout && !type.IsExplicitLayout) {
                    entry.Reject("unsupported-value-layout: A restored struct requires sequential or explicit layout.");
                } else if (entry.Supported) {
                    foreach (var field in type.Fields) {
                        // Checked before the literal skip, so a thread-static literal field is
                        // still rejected.
                        if (InteropFieldRestoration.IsThreadStatic(field) && (!field.IsStatic || field.IsLiteral || field.FieldRva is not null)) {
                            entry.Reject(type.FullName + "::" + field.Name + ": invalid-thread-static-storage: Thread-local storage requires a static, nonliteral field without RVA data.");
                            break;
                        }
                        // Constants occupy no storage and add no dependency.
                        if (field.IsLiteral) continue;
                        // Tests run in order: RVA data on a generic type, then an instance field
                        // of an explicit-layout type lacking a nonnegative offset (a null offset
                        // also fails "is not >= 0"), then marshalling. A field with marshalling
                        // must carry a descriptor, and only a missing or simple descriptor reaches
                        // AddFieldDependency.
                        string? error = type.GenericParameters.Count != 0 && field.FieldRva is not null
                            ? "managed-generic-special-field-storage: RVA storage requires a separate restoration contract."
                            : (!field.IsStatic && type.IsExplicitLayout && field.FieldOffset is not >= 0
                                ? "missing-field-offset: Explicit-layout storage requires a nonnegative offset."
                                : (!field.HasFieldMarshal || field.MarshalDescriptor is not null)
                                    ? (field.MarshalDescriptor is null or SimpleMarshalDescriptor ? AddFieldDependency(entry, field) : "unsupported-field-marshalling: Inline storage cannot be reconstructed from this marshal descriptor.")
                                    : "missing-field-marshalling: The field declares marshalling without a descriptor.");
                        // Stops at the first failing field, since one reason is enough and later
                        // fields would only record dependencies for an entry already rejected.
                        if (error is not null) {
                            entry.Reject(type.FullName + "::" + field.Name + ": " + error);
                            break;
                        }
                    }
                }
            }
        }

        // Layout resolution runs first so recursive structs are rejected before managed-only
        // storage spreads; each stage then propagates its new rejections.
        ResolveDependencies();
        PropagateManagedStorage();
    }

    /// <summary>
    /// The factory runs when the context has no stored plan yet; the constructor finishes all
    /// analysis before the plan is stored.
    /// </summary>
    internal static InteropRestorationPlan For(InteropRewriteContext context) =>
        plans.GetValue(context, value => new InteropRestorationPlan(value));

    /// <summary>
    /// False for types outside the plan; entries with an existing rewritten type count as
    /// restorable.
    /// </summary>
    internal bool CanRestore(TypeDefinition type) =>
        entries.TryGetValue(type, out var entry) && entry.Supported;

    /// <summary>
    /// A generic instance is judged by its definition, so List-like instantiations of a restored
    /// helper report true whatever their arguments.
    /// </summary>
    internal bool IsManagedOnlyDefinition(TypeSignature? type) {
        if (type is GenericInstanceTypeSignature generic) type = generic.GenericType.ToTypeSignature();
        if (type is null) return false;
        var entry = FindSource(InteropRestoredTypeSupport.GetAssemblyName(type), type.FullName);
        return entry is { Existing: null, Supported: true };
    }

    internal string GetRejectionReason(TypeDefinition type) =>
        entries.TryGetValue(type, out var entry) ? entry.RejectionReason! : "source-type-not-planned: " + type.FullName;

    /// <summary>
    /// Labels are chosen in a fixed order: unplanned, existing rewritten types (prepared ones
    /// first), rejected, delegate, interface, then the storage kind.
    /// </summary>
    internal string GetRepresentation(TypeDefinition type) {
        if (!entries.TryGetValue(type, out var entry)) return "unplanned";
        if (entry.Existing is not null) {
            if (InteropNativeNavMeshTypes.IsPrepared(entry.Existing) || InteropNativeVideoTypes.IsPrepared(entry.Existing) ||
                InteropNativeEventDebuggerTypes.IsPrepared(entry.Existing) || InteropNativeStyleEnumType.IsPrepared(entry.Existing))
                return entry.Existing.FullName == "UnityEngine.AI.NavMeshBuilder"
                    ? "prepared-native-call-boundaries"
                    : InteropTypeReferences.IsValueType(entry.Existing) ? "prepared-native-value" : "prepared-native-wrapper";
            return InteropTypeReferences.IsValueType(entry.Existing) ? "existing-native-value" : "existing-native-wrapper";
        }
        if (!entry.Supported) return "unavailable";
        if (entry.Type.BaseType?.FullName == "System.MulticastDelegate") {
            return InteropRestoredManagedDelegateSupport.HasNativeConvention(entry.Type)
                ? "clr-function-pointer-delegate"
                : "clr-managed-delegate";
        }
        if (entry.Type.IsInterface) return "clr-interface-contract";
        // A supported source value type that never gained managed-only storage, enums included,
        // keeps a CLR value layout with no native class behind it.
        return entry.ManagedOnlyStorage ? "managed-only-storage" : "value-layout-without-native-identity";
    }

    internal bool ContainsManagedOnlyStorage(TypeSignature? type) {
        if (type is null)
            return false;

        // Any lowering that recognises the signature counts as managed-only storage outright,
        // before the signature is taken apart.
        if (InteropManagedDictionaryLowering.TryGetStorage(context, type, out _, out var managedStorage, out _, this) ||
            InteropManagedCollectionLowering.TryGetStorage(context, type, out managedStorage, out _, this) ||
            InteropSpanLowering.TryGetSpan(context, type, out managedStorage, out _) ||
            InteropArraySegmentLowering.TryGetStorage(context, type, out managedStorage, out _) ||
            InteropNativeArrayLowering.TryGetStorage(context, type, out managedStorage, out _) ||
            InteropManagedVectorLowering.TryGetElement(context, type, out managedStorage, this))
            return true;

        // Modifiers and other type specifications are peeled down to their element, so an array or
        // pointer of a managed-only source struct that no lowering claims reaches the entry check
        // below.
        if (type is CustomModifierTypeSignature modifier)
            return ContainsManagedOnlyStorage(modifier.BaseType);
        if (type is TypeSpecificationSignature spec)
            return ContainsManagedOnlyStorage(spec.BaseType);
        if (type is GenericInstanceTypeSignature generic) {
            // A generic instance contains managed-only storage if its definition or any argument
            // does.
            return ContainsManagedOnlyStorage(generic.GenericType.ToTypeSignature()) ||
                generic.TypeArguments.Any(ContainsManagedOnlyStorage);
        }

        var entry = FindSource(InteropRestoredTypeSupport.GetAssemblyName(type), type.FullName);
        // Only source-only, supported entries count; a rewritten type never reports managed-only
        // storage here.
        return entry is { Existing: null, Supported: true, ManagedOnlyStorage: true };
    }

    internal string GetRejectionReason(TypeSignature? type) {
        var entry = FindSource(InteropRestoredTypeSupport.GetAssemblyName(type), type?.FullName);
        // Three outcomes: the entry's own reason, no source entry at all, or a supported entry,
        // which has no reason and gets the not-declared label.
        return entry?.RejectionReason
            ?? (entry is null ? "native-type-not-mapped: " + type?.FullName : "planned-type-not-declared: " + type!.FullName);
    }

    // Full-name substitution is only an identity proof when IL2CPP owns the class.
    // Managed-only fields/helpers may carry restored layout or method signatures,
    // but an object/array/box type token must never retain that merely optimistic layout.
    internal string? GetNativeIdentityRejection(TypeSignature? type) {
        // Primitives, string, object and generic parameters need no proof of native identity.
        if (type is GenericParameterSignature or CorLibTypeSignature {
                ElementType: ElementType.Boolean or ElementType.Char or ElementType.I1 or ElementType.U1 or
                    ElementType.I2 or ElementType.U2 or ElementType.I4 or ElementType.U4 or ElementType.I8 or
                    ElementType.U8 or ElementType.R4 or ElementType.R8 or ElementType.String or ElementType.I or
                    ElementType.U or ElementType.Object
            })
            return null;

        // Modifiers are peeled; generic instances check the definition and then each argument,
        // keeping only the first error; arrays check rectangular shape, then the element type. Any
        // other signature falls through to the lookup below.
        switch (type) {
            case CustomModifierTypeSignature modifier:
                return GetNativeIdentityRejection(modifier.BaseType);
            case GenericInstanceTypeSignature generic: {
                string? error = GetNativeIdentityRejection(generic.GenericType.ToTypeSignature());
                foreach (var argument in generic.TypeArguments)
                    error ??= GetNativeIdentityRejection(argument);
                return error;
            }
            case ArrayBaseTypeSignature array: {
                if (array is not SzArrayTypeSignature && !InteropRectangularArraySupport.CanRepresent(context, array, out var rectangularError))
                    return rectangularError;
                return GetNativeIdentityRejection(array.BaseType);
            }
        }

        string assemblyName = InteropRestoredTypeSupport.GetAssemblyName(type)!;
        var entry = FindSource(assemblyName, type.FullName);
        // Accepted when the source entry has a rewritten counterpart, or when no source entry
        // exists but a rewritten type is found; a supported source-only entry is still rejected
        // here because it has no native class.
        if (entry?.Existing is not null || (entry is null && FindExisting(assemblyName, type.FullName) is not null))
            return null;
        return "missing-native-type-identity: " + type.FullName +
            ". A restored CLR layout or declaration does not provide an IL2CPP class, boxing or array identity.";
    }

    private string? AddFieldDependency(Entry owner, FieldDefinition field) {
        // Span-containing fields are refused before any other test.
        if (InteropSpanLowering.ContainsSpan(context, field.Signature?.FieldType))
            return "ref-like-field-storage: Restored fields do not have a span lifetime contract.";
        // Fields the tree-view cache can store need no dependency; otherwise instance fields count
        // as inline while static fields do not.
        return InteropTreeViewFactoryCache.CanStore(context, field)
            ? null
            : AddStorageDependency(owner, field.Signature?.FieldType, !field.IsStatic, field.Name!);
    }

    private string? AddManagedSignatureDependency(Entry owner, TypeSignature? type, bool result, string member) {
        // Void is allowed only as a result.
        if (result && type is CorLibTypeSignature { ElementType: ElementType.Void })
            return null;
        // One by-reference layer is removed from parameters only, so a ref parameter is checked as
        // its element while a ref return falls into the rejection below.
        if (!result && type is ByReferenceTypeSignature reference)
            type = reference.BaseType;
        if (type is null or PointerTypeSignature or ByReferenceTypeSignature or CustomModifierTypeSignature
            or PinnedTypeSignature or FunctionPointerTypeSignature)
            return "unsupported-managed-contract-signature: " + type?.FullName;
        // Signature types are never inline, so they add Users edges but never PendingFields or
        // managed-only storage.
        return AddStorageDependency(owner, type, false, member);
    }

    /// <summary>
    /// Classifies one field or signature type. Inline means the value lives directly in the owner's
    /// storage, which decides whether the owner gains managed-only storage or a pending layout
    /// dependency. Returns null on acceptance and a reason otherwise.
    /// </summary>
    private string? AddStorageDependency(Entry owner, TypeSignature? type, bool inline, string fieldName) {
        // Each modifier layer must map to a known modifier type before its base type is examined.
        while (type is CustomModifierTypeSignature modifier) {
            if (InteropRestoredTypeSupport.GetModifierType(modifier.ModifierType) is null)
                return "unsupported-field-modifier: " + modifier.ModifierType.FullName;
            type = modifier.BaseType;
        }

        // Pointers are accepted without inspecting the pointee, which is why a struct holding a
        // pointer to itself is not treated as recursive.
        if (type is PointerTypeSignature)
            return null;
        // Only type parameters of the owner within its parameter count are accepted; method-level
        // parameters are rejected.
        if (type is GenericParameterSignature parameter) {
            return parameter.ParameterType == GenericParameterType.Type && parameter.Index < owner.Type.GenericParameters.Count
                ? null
                : "unbound-field-generic-parameter: " + type.FullName;
        }
        if (type is CorLibTypeSignature corLib) {
            if (corLib.ElementType is ElementType.Boolean or ElementType.Char or ElementType.I1 or ElementType.U1 or ElementType.I2 or ElementType.U2 or ElementType.I4
                or ElementType.U4 or ElementType.I8 or ElementType.U8 or ElementType.R4 or ElementType.R8
                or ElementType.I or ElementType.U)
                return null;
            // A string or object stored inline is a CLR reference, so the owner cannot keep a
            // native value layout.
            if (corLib.ElementType is ElementType.String or ElementType.Object) {
                if (inline) owner.ManagedOnlyStorage = true;
                return null;
            }
            // Any other corlib element type, such as void, is rejected.
            return "unsupported-field-type: " + type.FullName;
        }
        if (type is ArrayBaseTypeSignature array) {
            // A managed vector lowering checks its element type as non-inline storage; the vector
            // itself is a reference, so an inline field makes the owner managed-only.
            if (InteropManagedVectorLowering.TryGetElement(context, array, out var vectorElement, this)) {
                string? vectorError = AddStorageDependency(owner, vectorElement, false, fieldName);
                if (vectorError is not null) return vectorError;
                if (inline) owner.ManagedOnlyStorage = true;
                return null;
            }
            // A template type argument has no single IL2CPP array identity the preloader can prove.
            if (owner.Type.GenericParameters.Count != 0 &&
                InteropRestoredGenericSupport.ContainsGenericParameter(array))
                return "managed-generic-native-array-storage: An arbitrary CLR type argument has no guaranteed IL2CPP array identity.";
            if (array is not SzArrayTypeSignature && !InteropRectangularArraySupport.CanRepresent(context, array, out string? rectangularError))
                return rectangularError;
            // Array elements must have native identity, since an array type token needs a native
            // element class.
            string? error = GetNativeIdentityRejection(array.BaseType);
            if (error is not null)
                return error;
            if (inline) owner.ManagedOnlyStorage = true;
            return null;
        }
        if (type is GenericInstanceTypeSignature generic) {
            if (InteropManagedDictionaryLowering.TryGetStorage(
                    context,
                    generic,
                    out _,
                    out var dictionaryStorage,
                    out var dictionaryInline,
                    this)) {
                // The lowered storage is inline only when the field is inline and the lowering
                // reports its inline form as a value type.
                var error = AddStorageDependency(owner, dictionaryStorage, inline && dictionaryInline.IsValueType, fieldName);
                if (error is not null) return error;
                if (inline) owner.ManagedOnlyStorage = true;
                return null;
            }
            if (InteropManagedCollectionLowering.TryGetStorage(
                    context,
                    generic,
                    out var collectionStorage,
                    out var collectionInline,
                    this)) {
                var error = AddStorageDependency(owner, collectionStorage, inline && collectionInline.IsValueType, fieldName);
                if (error is not null) return error;
                if (inline) owner.ManagedOnlyStorage = true;
                return null;
            }
            if (InteropArraySegmentLowering.TryGetStorage(context, generic, out var segmentElement, out _)) {
                // Segment and native-array elements are looked up by full name in
                // UnityEngine.AnimationModule only.
                var segmentEntry = FindSource("UnityEngine.AnimationModule", segmentElement.FullName);
                if (segmentEntry is null)
                    return "managed-array-segment-element-unavailable: " + segmentElement.FullName;
                AddTypeDependency(owner, segmentEntry, false, fieldName);
                if (inline) owner.ManagedOnlyStorage = true;
                return null;
            }
            if (InteropNativeArrayLowering.TryGetStorage(context, generic, out var nativeElement, out var nativeInline)) {
                var nativeEntry = FindSource("UnityEngine.AnimationModule", nativeElement.FullName);
                if (nativeEntry is null)
                    return "native-array-storage-element-unavailable: " + nativeElement.FullName;
                // Native array storage adds an inline dependency only when the lowered shape is an
                // enumerator and never marks the owner managed-only.
                AddTypeDependency(owner, nativeEntry, inline && InteropNativeArrayLowering.IsEnumerator(nativeInline), fieldName);
                return null;
            }
            string definitionAssembly = InteropRestoredTypeSupport.GetAssemblyName(generic.GenericType.ToTypeSignature())!;
            var existing = FindExisting(definitionAssembly, generic.GenericType.FullName);
            var definition = FindSource(definitionAssembly, generic.GenericType.FullName);
            // The definition must be found, rewritten or source, with matching arity; when neither
            // is found, the null count compares unequal to the argument count. For example, a
            // two-argument instance of a one-parameter definition is rejected.
            if ((existing ?? definition?.Type)?.GenericParameters.Count !=
                generic.TypeArguments.Count)
                return "generic-field-definition-unavailable: " + generic.FullName;
            // Rewritten generic definitions need no dependency edge, but a generic owner may not
            // use a native interface and may only instantiate native storage with type parameters
            // when the delegate contract allows it.
            if (existing is not null) {
                var sourceDefinition = definition?.Type ?? generic.Resolve();
                if (owner.Type.GenericParameters.Count > 0 && (sourceDefinition?.IsInterface ?? false))
                    return "managed-generic-native-field-contract: A native interface is not a CLR helper contract: " + generic.FullName;
                if (owner.Type.GenericParameters.Count != 0 && InteropRestoredGenericSupport.ContainsGenericParameter(generic)) {
                    if (!InteropDelegateContracts.CanStoreNativeDelegate(sourceDefinition, existing) ||
                        !generic.TypeArguments.All(argument => HasNativeDelegateStorageArgument(owner, argument)))
                        return "managed-generic-native-field-storage: An arbitrary CLR type argument cannot instantiate native field storage: " + generic.FullName;
                }
                string? identityError = GetNativeIdentityRejection(generic);
                if (identityError is not null)
                    return identityError;
                // A rewritten reference type stored inline is an object reference, so the owner
                // becomes managed-only.
                if (inline && !InteropTypeReferences.IsValueType(existing))
                    owner.ManagedOnlyStorage = true;
            } else {
                // The definition is non-null here because the arity check passed without a
                // rewritten type. Arguments are inline only when both the field and the definition
                // are value types.
                AddTypeDependency(owner, definition!, inline, fieldName);
                foreach (var argument in generic.TypeArguments) {
                    if (argument is PointerTypeSignature or ByReferenceTypeSignature)
                        return "invalid-generic-field-argument: " + argument.FullName;
                    string? argumentError = AddStorageDependency(
                        owner,
                        argument,
                        inline && InteropTypeReferences.IsValueType(definition!.Type),
                        fieldName);
                    if (argumentError is not null) return argumentError;
                }
            }
            return null;
        }

        // After the cases above, only plain type references remain acceptable.
        if (type is not TypeDefOrRefSignature)
            return "unsupported-field-type: " + (type?.FullName ?? "<missing signature>");
        string assemblyName = InteropRestoredTypeSupport.GetAssemblyName(type)!;
        var existingType = FindExisting(assemblyName, type.FullName);
        if (existingType is not null) {
            // A generic owner can hold a rewritten type only if it is not an interface and, when
            // it is a delegate, is non-generic with a native storage contract and native identity.
            if (owner.Type.GenericParameters.Count != 0) {
                var sourceType = FindSource(assemblyName, type.FullName)?.Type ?? type.Resolve();
                if (sourceType?.IsInterface == true)
                    return "managed-generic-native-field-contract: A native interface is not a CLR helper contract: " + type.FullName;
                if (sourceType?.BaseType?.FullName == "System.MulticastDelegate" &&
                    (sourceType.GenericParameters.Count != 0 || !InteropDelegateContracts.CanStoreNativeDelegate(sourceType, existingType) ||
                     GetNativeIdentityRejection(type) is not null))
                    return "managed-generic-native-field-contract: The delegate has no supported native storage contract: " + type.FullName;
            }
            if (inline && !InteropTypeReferences.IsValueType(existingType))
                owner.ManagedOnlyStorage = true;
            return null;
        }
        // Otherwise the type must be a source declaration; the dependency edge lets its rejection
        // or layout reach the owner.
        var dependency = FindSource(assemblyName, type.FullName);
        if (dependency is null)
            return "field-type-unavailable: " + type.FullName;
        AddTypeDependency(owner, dependency, inline, fieldName);
        return null;
    }

    /// <summary>
    /// Tests a type argument of a native delegate instantiated inside a generic owner. Type
    /// parameters qualify only through a native-class constraint; generic instances and arrays are
    /// checked recursively; everything else needs native identity.
    /// </summary>
    private bool HasNativeDelegateStorageArgument(Entry owner, TypeSignature type) {
        if (!InteropDelegateContracts.CanBeArgument(type, false))
            return false;
        if (type is GenericParameterSignature parameter) {
            return parameter.ParameterType == GenericParameterType.Type &&
                (uint)parameter.Index < (uint)owner.Type.GenericParameters.Count &&
                owner.Type.GenericParameters[parameter.Index].Constraints.Any(
                    constraint => IsNativeDelegateStorageConstraint(constraint.Constraint?.ToTypeSignature()));
        }
        if (type is GenericInstanceTypeSignature generic) {
            return GetNativeIdentityRejection(generic.GenericType.ToTypeSignature()) is null &&
                generic.TypeArguments.All(argument => HasNativeDelegateStorageArgument(owner, argument));
        }
        if (type is ArrayBaseTypeSignature array) {
            return GetNativeIdentityRejection(array) is null &&
                HasNativeDelegateStorageArgument(owner, array.BaseType);
        }
        return GetNativeIdentityRejection(type) is null;
    }

    /// <summary>
    /// Accepts only a concrete, parameter-free class constraint that is none of the special roots,
    /// resolves to a non-interface, non-value, non-delegate class and has native identity.
    /// </summary>
    private bool IsNativeDelegateStorageConstraint(TypeSignature? type) {
        if (type is null || type is GenericParameterSignature ||
            InteropRestoredGenericSupport.ContainsGenericParameter(type) ||
            InteropRestoredGenericSupport.GetIntrinsicConstraint(type) is not null ||
            type.FullName is "System.Object" or "System.ValueType" or "System.Enum" or "System.Delegate" or "System.MulticastDelegate")
            return false;
        var definition = type.Resolve();
        return definition is not null && !definition.IsInterface && !InteropTypeReferences.IsValueType(definition) &&
            definition.BaseType?.FullName != "System.MulticastDelegate" &&
            GetNativeIdentityRejection(type) is null;
    }

    /// <summary>
    /// Inline value-type dependencies add to PendingFields and to the dependency's StorageUsers;
    /// inline reference dependencies make the owner managed-only. For example, a struct with two
    /// fields of source struct B gets PendingFields 2 and appears twice in B.StorageUsers, so both
    /// counts settle together. Every call also adds a Users edge.
    /// </summary>
    private static void AddTypeDependency(Entry owner, Entry dependency, bool inline, string fieldName) {
        if (inline) {
            if (InteropTypeReferences.IsValueType(dependency.Type)) {
                owner.PendingFields++;
                dependency.StorageUsers.Add(owner);
            } else {
                owner.ManagedOnlyStorage = true;
            }
        }
        dependency.Users.Add((owner, "field-type-unavailable: " + owner.Type.FullName + "::" + fieldName));
    }

    private string? AddConstraintDependency(Entry owner, TypeSignature? type) {
        if (type is null)
            return "missing-constraint-type";
        // Intrinsic constraints are accepted without further checks.
        if (InteropRestoredGenericSupport.GetIntrinsicConstraint(type) is not null)
            return null;
        if (type is GenericParameterSignature parameter) {
            return parameter.ParameterType == GenericParameterType.Type && parameter.Index < owner.Type.GenericParameters.Count
                ? null
                : "unbound-constraint-parameter: " + type.FullName;
        }
        // The definition is checked first, then each argument; arguments of a rewritten definition
        // must also have native identity.
        if (type is GenericInstanceTypeSignature generic) {
            var genericDefinition = generic.GenericType.Resolve();
            if (genericDefinition?.GenericParameters.Count != generic.TypeArguments.Count)
                return "generic-constraint-arity-mismatch: " + generic.FullName;
            var definitionType = generic.GenericType.ToTypeSignature();
            string? error = AddConstraintDependency(owner, definitionType);
            if (error is not null)
                return error;
            var nativeDefinition = FindExisting(InteropRestoredTypeSupport.GetAssemblyName(definitionType)!, generic.GenericType.FullName);
            foreach (var argument in generic.TypeArguments) {
                if (nativeDefinition is not null) {
                    string? argumentError = GetNativeIdentityRejection(argument);
                    if (argumentError is not null)
                        return argumentError;
                }
                error = AddConstraintDependency(owner, argument);
                if (error is not null)
                    return error;
            }
            return null;
        }
        // Corlib value types and string are accepted as constraints.
        if (type is CorLibTypeSignature corLib && (corLib.IsValueType || corLib.ElementType == ElementType.String))
            return null;
        if (type is not TypeDefOrRefSignature)
            return "unsupported-constraint-type: " + type.FullName;

        string assemblyName = InteropRestoredTypeSupport.GetAssemblyName(type)!;
        var entry = FindSource(assemblyName, type.FullName);
        var definition = entry?.Type ?? type.Resolve();
        if (definition is null)
            return "unresolved-constraint-type: " + type.FullName;
        // Source-only interfaces are allowed, linked by a Users edge so their rejection reaches
        // the owner; any other interface or delegate is refused.
        if (definition.IsInterface && entry is not null && entry.Existing is null) {
            entry.Users.Add((owner, "constraint-type-unavailable: " + type.FullName));
            return null;
        }
        if (definition.IsInterface || definition.BaseType?.FullName is "System.MulticastDelegate" or "System.Delegate")
            return "native-generic-constraint-contract: " + type.FullName + ". Native interfaces/delegates are not equivalent CLR constraints.";
        // Rewritten classes are accepted; source-only classes add a Users edge, and unknown ones
        // are rejected.
        if (FindExisting(assemblyName, type.FullName) is not null)
            return null;
        if (entry is null)
            return "unavailable-constraint-type: " + type.FullName;
        entry.Users.Add((owner, "constraint-type-unavailable: " + type.FullName));
        return null;
    }

    /// <summary>
    /// Spreads managed-only storage to every struct that inlines one. For example, if S1 holds a
    /// string, S2 inlining S1 and S3 inlining S2 both become managed-only; an explicit-layout S3 is
    /// then rejected. The check on the owner's flag enqueues each entry at most once.
    /// </summary>
    private void PropagateManagedStorage() {
        var queue = new Queue<Entry>(entries.Values.Where(entry => entry.ManagedOnlyStorage));
        while (queue.TryDequeue(out var entry)) {
            foreach (var owner in entry.StorageUsers) {
                if (!owner.ManagedOnlyStorage) {
                    owner.ManagedOnlyStorage = true;
                    queue.Enqueue(owner);
                }
            }
        }
        foreach (var entry in entries.Values) {
            if (entry.Existing is null && entry.ManagedOnlyStorage && entry.Type.IsExplicitLayout)
                entry.Reject("managed-explicit-layout: CLR references cannot be placed at unverified native explicit offsets.");
        }
        PropagateRejections();
    }

    /// <summary>
    /// Orders inline value dependencies the way a topological sort would. Rejections propagate
    /// first so rejected owners are never enqueued; each dequeued entry is finite, and its owners
    /// become ready when their last pending field settles. An owner of a rejected dependency was
    /// already rejected through its Users edge, so a struct still pending inlines, directly or
    /// through other pending structs, a cycle of inline value fields.
    /// </summary>
    private void ResolveDependencies() {
        PropagateRejections();
        var ready = new Queue<Entry>(entries.Values.Where(entry => entry.Supported && entry.PendingFields == 0));
        while (ready.TryDequeue(out var entry)) {
            entry.FiniteLayout = true;
            foreach (var owner in entry.StorageUsers) {
                owner.PendingFields--;
                if (owner.Supported && owner.PendingFields == 0)
                    ready.Enqueue(owner);
            }
        }
        foreach (var entry in entries.Values) {
            if (entry.Supported && entry.NeedsLayout && !entry.FiniteLayout)
                entry.Reject("recursive-value-layout: Inline field dependencies do not have a finite size; pointer recursion is allowed.");
        }
        PropagateRejections();
    }

    /// <summary>
    /// Walks Users edges breadth-first, chaining reasons as "reason -&gt; dependency reason".
    /// Skipping owners that are already rejected means each entry is enqueued at most once, so
    /// cycles end.
    /// </summary>
    private void PropagateRejections() {
        var queue = new Queue<Entry>(entries.Values.Where(entry => !entry.Supported));
        while (queue.TryDequeue(out var unsupported)) {
            foreach (var (owner, reason) in unsupported.Users) {
                if (!owner.Supported) continue;
                owner.Reject(reason + " -> " + unsupported.RejectionReason);
                queue.Enqueue(owner);
            }
        }
    }

    /// <summary>
    /// Prefers the rewritten type, then the source declaration, then whatever the reference
    /// resolves to.
    /// </summary>
    private TypeDefinition? FindVarianceDefinition(ITypeDefOrRef type) {
        string assemblyName = InteropRestoredTypeSupport.GetAssemblyName(type.ToTypeSignature())!;
        return FindExisting(assemblyName, type.FullName) ??
            FindSource(assemblyName, type.FullName)?.Type ??
            type.Resolve();
    }

    /// <summary>
    /// Maps a source name to the rewritten type that replaces it; only lookups whose OriginalType
    /// is set count, and the NewType is returned.
    /// </summary>
    private TypeDefinition? FindExisting(string assemblyName, string fullName) {
        if (existingTypes.TryGetValue((assemblyName, fullName), out var cached))
            return cached;

        TypeDefinition? replacement = null;
        // "UnityEngine" is searched across every context assembly whose new name starts with
        // UnityEngine, taking the first match, before falling back to the direct lookup.
        if (assemblyName == "UnityEngine") {
            foreach (var candidate in context.Assemblies) {
                if (InteropNaming.StartsWith(candidate.NewAssembly.Name, "UnityEngine") &&
                    candidate.TryGetTypeByName(fullName)?.OriginalType is not null) {
                    replacement = candidate.TryGetTypeByName(fullName)!.NewType;
                    break;
                }
            }
        }
        replacement ??= context.TryGetTypeByName(assemblyName, fullName)?.OriginalType is not null
            ? context.TryGetTypeByName(assemblyName, fullName)!.NewType
            : null;
        existingTypes.Add((assemblyName, fullName), replacement);
        return replacement;
    }

    /// <summary>
    /// "UnityEngine" first checks the merged Unity names and falls back to the exact pair; a null
    /// assembly name yields null.
    /// </summary>
    private Entry? FindSource(string assemblyName, string fullName) =>
        (assemblyName == "UnityEngine" && unityNames.TryGetValue(fullName, out var unity)) ? unity :
        assemblyName is not null && names.TryGetValue((assemblyName, fullName), out var entry) ? entry : null;

    /// <summary>
    /// Checks run in a fixed order and the first failure gives the reason; for example, a generic
    /// struct that implements an interface and declares variance reports the native-contract
    /// reason.
    /// </summary>
    private static bool IsManagedGenericHelper(TypeDefinition type, out string? reason) {
        reason = type.IsEnum || type.IsExplicitLayout
            ? "managed-generic-layout: Generic enums and explicit layouts are not supported CLR helper representations."
            : type.CustomAttributes.Any(attribute => attribute.Constructor?.DeclaringType?.FullName == "System.Runtime.CompilerServices.IsByRefLikeAttribute")
                ? "managed-generic-byref-like: Ref-like lifetime metadata is not a plain CLR helper contract."
                : type.IsInterface || type.Interfaces.Count > 0 ||
                    type.Methods.Any(method => method.IsVirtual || method.IsAbstract)
                    ? "managed-generic-native-contract: A CLR helper cannot copy native interface or virtual dispatch contracts."
                    : type.BaseType?.FullName is not "System.Object" and not "System.ValueType"
                        ? "managed-generic-base-contract: Only object-root classes and value helpers are supported."
                        : type.Methods.Any(method => method.IsPInvokeImpl || !method.HasMethodBody || (method.ImplAttributes & MethodImplAttributes.InternalCall) != 0)
                            ? "managed-generic-native-implementation: A missing generic helper requires managed method bodies."
                            : type.GenericParameters.Any(parameter => (parameter.Attributes & (GenericParameterAttributes.Contravariant | GenericParameterAttributes.Covariant)) != 0)
                                ? "managed-generic-variance: Helper classes and structs cannot declare interface/delegate variance."
                                : null;
        return reason is null;
    }

    /// <summary>
    /// Walks the base chain. Each class must be a non-value, non-interface type with no interfaces,
    /// no virtual or abstract methods, and a body for every instance method. Reaching a
    /// System.Object base accepts the chain; otherwise the base must be a source-only, unsealed,
    /// non-generic declaration.
    /// </summary>
    private bool IsManagedHelper(Entry entry) {
        HashSet<TypeDefinition>? seen = null;
        Entry? firstManagedBase = null;
        var current = entry;
        while (true) {
            var type = current.Type;
            if (type.IsInterface || type.IsValueType || type.Interfaces.Count != 0 ||
                type.Methods.Any(method => method.IsVirtual || method.IsAbstract ||
                    (!method.IsStatic && (!method.HasMethodBody || (method.ImplAttributes & MethodImplAttributes.InternalCall) != 0))))
                return false;
            if (InteropRestoredUnmanagedDelegateSupport.IsSystemType(type.BaseType, "System.Object")) {
                // Only the immediate source base is recorded. For C : B : A : object with all
                // three source-only, C.ManagedBase is B; B gets A when its own entry is checked.
                entry.ManagedBase = firstManagedBase;
                // The edge rejects the derived type whenever its immediate base is later rejected.
                firstManagedBase?.Users.Add((entry, "managed-base-type-unavailable: " + firstManagedBase.Type.FullName));
                return true;
            }
            if (type.GenericParameters.Count != 0 || type.BaseType?.ToTypeSignature() is not TypeDefOrRefSignature baseSignature)
                return false;
            var baseSource = FindSource(InteropRestoredTypeSupport.GetAssemblyName(baseSignature)!, baseSignature.FullName);
            if (baseSource is null || baseSource.Existing is not null || baseSource.Type.IsSealed || baseSource.Type.GenericParameters.Count != 0)
                return false;
            seen ??= new(ReferenceEqualityComparer.Instance);
            // Stops on a base chain that loops back to a type already seen.
            if (!seen.Add(type)) return false;
            firstManagedBase ??= baseSource;
            current = baseSource;
        }
    }

    /// <summary>
    /// Because a rejected base rejects its derived type through a Users edge, both types of every
    /// yielded pair are supported.
    /// </summary>
    internal IEnumerable<(TypeDefinition Original, TypeDefinition BaseType)> ManagedBases() {
        foreach (var entry in entries.Values) {
            if (entry.Supported && entry.ManagedBase is not null)
                yield return (entry.Type, entry.ManagedBase.Type);
        }
    }

    internal bool IsManagedReference(TypeSignature? type) => FindManagedReference(type) is not null;
    /// <summary>
    /// Assignable when the destination appears in the source's ManagedBase chain, the source itself
    /// included.
    /// </summary>
    internal bool CanAssignManagedReference(TypeSignature? source, TypeSignature? destination) {
        var destinationEntry = FindManagedReference(destination);
        if (destinationEntry is null) return false;
        for (var entry = FindManagedReference(source); entry is not null; entry = entry.ManagedBase)
            if (entry == destinationEntry) return true;
        return false;
    }
    /// <summary>
    /// Walks left's chain from the most derived type and returns the first one also in right's
    /// chain. For C : B and D : B, the result is B; types sharing only System.Object give null.
    /// </summary>
    internal TypeSignature? CommonManagedBase(TypeSignature? left, TypeSignature? right) {
        var rightEntry = FindManagedReference(right);
        if (rightEntry is null) return null;
        for (var leftEntry = FindManagedReference(left); leftEntry is not null; leftEntry = leftEntry.ManagedBase)
            for (var rightBase = rightEntry; rightBase is not null; rightBase = rightBase.ManagedBase)
                if (leftEntry == rightBase) return leftEntry.Type.ToTypeSignature();
        return null;
    }
    /// <summary>
    /// Only supported, source-only, non-generic classes reachable through a managed chain count as
    /// managed references.
    /// </summary>
    private Entry? FindManagedReference(TypeSignature? type) {
        if (type is not TypeDefOrRefSignature || type.IsValueType) return null;
        var entry = FindSource(InteropRestoredTypeSupport.GetAssemblyName(type)!, type.FullName);
        return entry is { Existing: null, Supported: true } && !entry.Type.IsInterface &&
            entry.Type.GenericParameters.Count == 0 &&
            (entry.ManagedBase is not null || InteropRestoredUnmanagedDelegateSupport.IsSystemType(entry.Type.BaseType, "System.Object"))
            ? entry : null;
    }

    /// <summary>
    /// Per-type planning state; RejectionReason is the single source of truth for support.
    /// </summary>
    private sealed class Entry(TypeDefinition type, TypeDefinition? existing) {
        internal readonly TypeDefinition Type = type;
        internal readonly TypeDefinition? Existing = existing;
        internal Entry? ManagedBase;
        /// <summary>
        /// Only source-only, non-enum value types need a restored layout.
        /// </summary>
        internal readonly bool NeedsLayout = existing is null && InteropTypeReferences.IsValueType(type) && !type.IsEnum;
        internal string? RejectionReason;
        internal bool Supported => RejectionReason is null;
        /// <summary>
        /// FiniteLayout is set by ResolveDependencies; ManagedOnlyStorage means the type holds CLR
        /// references or is a reference or generic helper.
        /// </summary>
        internal bool FiniteLayout, ManagedOnlyStorage;
        /// <summary>
        /// Counts inline value-type dependencies whose layout is not yet known to be finite.
        /// </summary>
        internal int PendingFields;
        /// <summary>
        /// Owners that inline this value type, once per field.
        /// </summary>
        internal readonly List<Entry> StorageUsers = [];
        /// <summary>
        /// Entries to reject when this one is rejected, each with the reason prefix it will
        /// receive.
        /// </summary>
        internal readonly List<(Entry Owner, string Reason)> Users = [];
        /// <summary>
        /// The first reason wins; later rejections are ignored.
        /// </summary>
        internal void Reject(string reason) => RejectionReason ??= reason;
    }
}
