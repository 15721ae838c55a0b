/*
 * Restores methods from the Unity assemblies onto their mapped interop types in two phases and
 * records one report entry per source method. Restore walks every method of every type. It tries a
 * fixed sequence of specialised restorers, then builds a new method shell with resolved signature,
 * parameters and generic parameters. It then fills the shell right away (atomic, shared-static or
 * native-call bridge) or queues it in pendingBodies. FillBodies must run afterwards: it translates
 * the queued bodies, prepends delegate initializers and marks and binds the replay, style-enum,
 * movie-texture and WWW contracts. The lists and dictionaries below carry state from Restore to
 * FillBodies and are emptied in FillBodies' finally block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.DotNet.Collections;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Cil;
using AsmResolver.PE.DotNet.Metadata.Tables;

namespace Dortelio.Preloader
{
    internal sealed partial class InteropMethodRestoration
    {
        /// <summary>
        /// Source method, its new shell, the type context, the module imports and the report entry
        /// for each body that still needs IL. Restore and TryRestoreAnimationScriptPlayable append
        /// to it, and FillBodies drains it in insertion order.
        /// </summary>
        private readonly List<(MethodDefinition Original, MethodDefinition Target, InteropTypeContext Type, InteropRuntimeReferences Imports, InteropRestorationEntry Entry)> pendingBodies =
            new List<(MethodDefinition Original, MethodDefinition Target, InteropTypeContext Type, InteropRuntimeReferences Imports, InteropRestorationEntry Entry)>();

        /// <summary>
        /// Native-call delegate fields created for types with no OriginalType. Their initializer
        /// code is prepended only after every pending body has been translated in FillBodies.
        /// </summary>
        private readonly List<(FieldDefinition Field, TypeDefinition DelegateType, MethodDefinition Original, InteropRuntimeReferences Imports)> pendingInitializers =
            new List<(FieldDefinition Field, TypeDefinition DelegateType, MethodDefinition Original, InteropRuntimeReferences Imports)>();

        /// <summary>
        /// Method/report-entry pairs; reset together with the other per-run state at the end of
        /// FillBodies.
        /// </summary>
        private readonly List<(MethodDefinition Method, InteropRestorationEntry Entry)> completedBodies =
            new List<(MethodDefinition Method, InteropRestorationEntry Entry)>();

        /// <summary>
        /// Event replay bindings, cleared once FillBodies has bound or abandoned them.
        /// </summary>
        private readonly List<ReplayBinding> replayBindings = new List<ReplayBinding>();

        /// <summary>
        /// Keys are compared by object identity through ReferenceEqualityComparer, so two distinct
        /// MethodDefinition objects stay separate keys even if they describe the same member.
        /// </summary>
        private readonly Dictionary<MethodDefinition, MethodDefinition[]> replayDependencies =
            new Dictionary<MethodDefinition, MethodDefinition[]>(ReferenceEqualityComparer.Instance);

        /// <summary>
        /// Also identity-keyed; reset at the end of FillBodies like the other per-run maps.
        /// </summary>
        private readonly Dictionary<MethodDefinition, MethodDefinition> referenceConstructorBodies =
            new Dictionary<MethodDefinition, MethodDefinition>(ReferenceEqualityComparer.Instance);

        /// <summary>
        /// Movie texture bindings; FillBodies marks unavailable ones before binding the rest.
        /// </summary>
        private readonly List<MovieTextureBinding> movieTextureBindings = new List<MovieTextureBinding>();

        /// <summary>
        /// Identity-keyed dependency arrays per method, cleared after FillBodies.
        /// </summary>
        private readonly Dictionary<MethodDefinition, MethodDefinition[]> movieTextureDependencies =
            new Dictionary<MethodDefinition, MethodDefinition[]>(ReferenceEqualityComparer.Instance);

        /// <summary>
        /// Style enum bindings, handled in FillBodies in the same mark-then-bind order as the other
        /// binding kinds.
        /// </summary>
        private readonly List<StyleEnumBinding> styleEnumBindings = new List<StyleEnumBinding>();

        /// <summary>
        /// Identity-keyed dependency arrays for the style enum bindings.
        /// </summary>
        private readonly Dictionary<MethodDefinition, MethodDefinition[]> styleEnumDependencies =
            new Dictionary<MethodDefinition, MethodDefinition[]>(ReferenceEqualityComparer.Instance);

        /// <summary>
        /// Source methods set aside by TryQueueTransitionAnimation; Restore does not count them in
        /// its own loop, and PrepareTransitionAnimations receives the counters by reference after
        /// all assemblies are walked.
        /// </summary>
        private readonly List<(MethodDefinition Original, InteropTypeContext Type, InteropRuntimeReferences Imports, InteropUnstripTypeResolver Resolver, InteropRestorationEntry Entry)> pendingTransitionAnimations =
            new List<(MethodDefinition Original, InteropTypeContext Type, InteropRuntimeReferences Imports, InteropUnstripTypeResolver Resolver, InteropRestorationEntry Entry)>();

        /// <summary>
        /// Identity-keyed, reset at the end of FillBodies.
        /// </summary>
        private readonly Dictionary<MethodDefinition, MethodDefinition> valueConstructorBodies =
            new Dictionary<MethodDefinition, MethodDefinition>(ReferenceEqualityComparer.Instance);

        /// <summary>
        /// WWW bindings, marked and bound last among the binding kinds in FillBodies.
        /// </summary>
        private readonly List<WwwBinding> wwwBindings = new List<WwwBinding>();

        /// <summary>
        /// Identity-keyed dependency arrays for the WWW bindings.
        /// </summary>
        private readonly Dictionary<MethodDefinition, MethodDefinition[]> wwwDependencies =
            new Dictionary<MethodDefinition, MethodDefinition[]>(ReferenceEqualityComparer.Instance);

        /// <summary>
        /// The report is shared by both phases: Restore sets Started and adds entries, FillBodies
        /// sets Completed only if it finishes without an exception.
        /// </summary>
        internal InteropMethodRestoration(InteropRestorationReport report)
        {
            this.report = report;
        }

        /// <summary>
        /// First phase. For each source method the checks run in a fixed order and the first one
        /// that handles the method ends its iteration with continue, so a method is handled by at
        /// most one restorer.
        /// </summary>
        internal void Restore(InteropRewriteContext context)
        {
            // Both counters feed only the two log lines at the end. Outcomes such as
            // existing-wrapper, skipped, unavailable-type or clr-interface-member count toward
            // neither.
            var restored = 0;
            var rejected = 0;
            // The plan supplies each source type's representation and the reason text used when a
            // type has no mapping.
            var plan = InteropRestorationPlan.For(context);
            // Set before any entry is added, so a report with Started but not Completed shows that
            // FillBodies did not finish.
            report.Started = true;

            foreach (var assembly in context.UnityAssemblies.Assemblies)
            {
                // When the assembly has no mapping, imports and resolver stay null. Every type in
                // it then gets a null type below and is reported as assembly-not-mapped, so
                // neither null is dereferenced.
                var assemblyContext = context.TryGetAssemblyByName(assembly.Name);
                var imports = assemblyContext?.Imports;
                var resolver = assemblyContext == null
                    ? null
                    : new InteropUnstripTypeResolver(context, imports);

                foreach (var definition in assembly.ManifestModule.GetAllTypes())
                {
                    var type = assemblyContext?.TryGetTypeByName(definition.FullName);
                    // Walks a snapshot array, so the loop covers the methods present when the type
                    // is reached even if the collection changes during the loop.
                    foreach (var original in definition.Methods.ToArray())
                    {
                        // Every source method gets an entry before any check, so even skipped
                        // methods appear in the report.
                        var entry = report.Add(original);
                        entry.Representation = plan.GetRepresentation(definition);

                        // From here on type is non-null, which also means assemblyContext, imports
                        // and resolver are non-null.
                        if (type == null)
                        {
                            entry.Set(
                                "unavailable-type",
                                assemblyContext == null
                                    ? "assembly-not-mapped"
                                    : "declaring-type-not-mapped",
                                $"{definition.FullName}: {plan.GetRejectionReason(definition)}");
                            continue;
                        }

                        // An already generated wrapper, if any; its NewMethod is passed to the two
                        // restorers below, which run before the existing-wrapper check.
                        var existing = type.TryGetMethodByUnityAssemblyMethod(original);
                        // A true return only means the helper took the method. The outcome string
                        // it set decides the count: native-audio-state-adapter counts as restored,
                        // and any other outcome it set counts as rejected.
                        if (TryRestoreAudioProvider(
                            original,
                            existing?.NewMethod,
                            type,
                            imports,
                            resolver,
                            entry))
                        {
                            if (entry.Outcome == "native-audio-state-adapter")
                            {
                                restored++;
                            }
                            else
                            {
                                rejected++;
                            }
                            continue;
                        }
                        // Runs before the existing-wrapper check because this path works on the
                        // existing target method rather than creating a new one.
                        if (InteropMethodTranslator.IsAnimationScriptPlayableMethod(original))
                        {
                            if (TryRestoreAnimationScriptPlayable(
                                original, existing?.NewMethod, type, imports, resolver, entry))
                            {
                                restored++;
                            }
                            else
                            {
                                rejected++;
                            }
                            continue;
                        }
                        // A wrapper already exists and no restorer above claimed the method, so
                        // nothing is added and neither counter changes.
                        if (existing != null)
                        {
                            entry.Set("existing-wrapper");
                            continue;
                        }
                        // Queued methods are counted later by PrepareTransitionAnimations, not
                        // here.
                        if (TryQueueTransitionAnimation(
                            original, type, imports, resolver, entry))
                        {
                            continue;
                        }
                        // Any true return from this helper counts as restored, with no outcome
                        // check.
                        if (TryRestoreMuscleHandles(original, type, imports, entry))
                        {
                            restored++;
                            continue;
                        }
                        // This and the following adapters use the same pattern as the audio
                        // provider: true means handled, and only the adapter's own success outcome
                        // string counts as restored.
                        if (TryRestoreNavMeshTriangulation(
                            original, type, imports, resolver, entry))
                        {
                            if (entry.Outcome == "native-triangulation-adapter")
                            {
                                restored++;
                            }
                            else
                            {
                                rejected++;
                            }
                            continue;
                        }
                        // Success outcome: native-screen-display-adapter.
                        if (TryRestoreScreenDisplay(
                            original, type, imports, resolver, entry))
                        {
                            if (entry.Outcome == "native-screen-display-adapter")
                            {
                                restored++;
                            }
                            else
                            {
                                rejected++;
                            }
                            continue;
                        }
                        // Success outcome: native-screen-layout-adapter.
                        if (TryRestoreScreenLayout(
                            original, type, imports, resolver, entry))
                        {
                            if (entry.Outcome == "native-screen-layout-adapter")
                            {
                                restored++;
                            }
                            else
                            {
                                rejected++;
                            }
                            continue;
                        }
                        // Success outcome: native-shader-warmup-adapter.
                        if (TryRestoreShaderWarmup(
                            original, type, imports, resolver, entry))
                        {
                            if (entry.Outcome == "native-shader-warmup-adapter")
                            {
                                restored++;
                            }
                            else
                            {
                                rejected++;
                            }
                            continue;
                        }
                        // Success outcome: native-particle-trigger-adapter.
                        if (TryRestoreParticleTriggers(
                            original, type, imports, resolver, entry))
                        {
                            if (entry.Outcome == "native-particle-trigger-adapter")
                            {
                                restored++;
                            }
                            else
                            {
                                rejected++;
                            }
                            continue;
                        }
                        // Success outcome: restored-native-uquery-predicate.
                        if (TryRestoreUQueryWhere(original, type, imports, resolver, entry))
                        {
                            if (entry.Outcome == "restored-native-uquery-predicate")
                            {
                                restored++;
                            }
                            else
                            {
                                rejected++;
                            }
                            continue;
                        }
                        // Success outcome: restored-uquery-projection.
                        if (TryRestoreUQueryProjection(
                            original, type, imports, resolver, entry))
                        {
                            if (entry.Outcome == "restored-uquery-projection")
                            {
                                restored++;
                            }
                            else
                            {
                                rejected++;
                            }
                            continue;
                        }
                        // Success outcome: native-list-view-multi-edit-adapter.
                        if (TryRestoreListViewMultiEdit(
                            original, type, imports, resolver, entry))
                        {
                            if (entry.Outcome == "native-list-view-multi-edit-adapter")
                            {
                                restored++;
                            }
                            else
                            {
                                rejected++;
                            }
                            continue;
                        }
                        // Success outcome: native-event-debugger-property-adapter.
                        if (TryRestoreEventDebuggerProperty(
                            original, type, imports, resolver, entry))
                        {
                            if (entry.Outcome == "native-event-debugger-property-adapter")
                            {
                                restored++;
                            }
                            else
                            {
                                rejected++;
                            }
                            continue;
                        }
                        // Success outcome: native-overlay-event-adapter.
                        if (TryRestoreOverlayAccessor(
                            original, type, imports, resolver, entry))
                        {
                            if (entry.Outcome == "native-overlay-event-adapter")
                            {
                                restored++;
                            }
                            else
                            {
                                rejected++;
                            }
                            continue;
                        }
                        // A non-null helper result sends the method to TryRestoreAnimationBulk,
                        // which receives that result; its boolean alone decides restored versus
                        // rejected.
                        var audioBulk = AnimationBulkHelper(original);
                        if (audioBulk != null)
                        {
                            if (TryRestoreAnimationBulk(
                                original, type, imports, resolver, entry, audioBulk))
                            {
                                restored++;
                            }
                            else
                            {
                                rejected++;
                            }
                            continue;
                        }
                        // On restored delegate types only .ctor and Invoke are served by the CLR
                        // delegate itself. Every other member is skipped with the
                        // asynchronous-invocation reason and is not counted.
                        if (InteropRestoredUnmanagedDelegateSupport.IsRestored(type) ||
                            InteropRestoredManagedDelegateSupport.IsRestored(type))
                        {
                            if (original.Name == ".ctor" || original.Name == "Invoke")
                            {
                                entry.Set("clr-runtime-delegate-member");
                            }
                            else
                            {
                                entry.Set(
                                    "skipped",
                                    "clr-delegate-async-unavailable",
                                    "Legacy asynchronous delegate invocation is not " +
                                    "supported by this CLR delegate representation.");
                            }
                            continue;
                        }
                        // Members of an interface that has no original type are recorded without
                        // generating a method.
                        if (type.OriginalType == null && type.NewType.IsInterface)
                        {
                            entry.Set("clr-interface-member");
                            continue;
                        }

                        // Bound before the skip test because a method with no managed body is
                        // still restorable when an atomic bridge exists for it.
                        IMethodDescriptor atomicTarget;
                        // resolver is non-null here because type is non-null, as noted above.
                        var atomicNoBody = InteropAtomicBridge.TryBind(
                            original,
                            imports.Module,
                            element => resolver.Resolve(element),
                            out atomicTarget);
                        // Marks methods implemented by the runtime; these have no IL body and take
                        // the native delegate bridge further down.
                        var internalCall = (original.ImplAttributes & MethodImplAttributes.InternalCall) != 0;
                        // An instance constructor with IL on a non-enum struct in the source.
                        var restoredValueConstructor = original.IsConstructor &&
                            !original.IsStatic &&
                            original.HasMethodBody &&
                            original.DeclaringType.IsValueType &&
                            !original.DeclaringType.IsEnum;
                        // Same source shape, but the target is also a non-enum value type and
                        // classified as a blittable struct.
                        var valueConstructor = restoredValueConstructor &&
                            type.OriginalType != null &&
                            type.NewType.IsValueType &&
                            !type.NewType.IsEnum &&
                            type.ComputedTypeSpecifics == InteropTypeContext.TypeSpecifics.BlittableStruct;
                        // Source struct whose target is a class wrapper (non-blittable, with a
                        // class pointer field); the source constructor must also not be generic.
                        var referenceValueConstructor = restoredValueConstructor &&
                            original.Signature.GenericParameterCount == 0 &&
                            type.OriginalType != null &&
                            !type.NewType.IsValueType &&
                            type.ClassPointerFieldRef != null &&
                            type.ComputedTypeSpecifics == InteropTypeContext.TypeSpecifics.NonBlittableStruct;
                        // Instance constructor with IL on a source class whose type has an
                        // original mapping.
                        var restoredReferenceConstructor = original.IsConstructor && !original.IsStatic &&
                            original.HasMethodBody && !original.DeclaringType.IsValueType &&
                            type.OriginalType != null;
                        // Skips constructors on mapped types that fit none of the three shapes
                        // above, abstract methods, and bodiless methods that are neither internal
                        // calls nor atomic bridges. Constructors on types without OriginalType get
                        // through this test. The reason is chosen in order constructor, abstract,
                        // no-managed-body, and skips are not counted.
                        if ((original.IsConstructor && type.OriginalType != null &&
                             !valueConstructor && !referenceValueConstructor &&
                             !restoredReferenceConstructor) ||
                            original.IsAbstract ||
                            (!original.HasMethodBody && !internalCall && !atomicNoBody))
                        {
                            entry.Set(
                                "skipped",
                                original.IsConstructor
                                    ? "constructor"
                                    : original.IsAbstract
                                        ? "abstract"
                                        : "no-managed-body");
                            continue;
                        }

                        // Virtual methods are only allowed on helper types (no OriginalType) when
                        // the value contract can carry them; otherwise the method is rejected just
                        // below.
                        var restoredVirtualInterfaceMethod = type.OriginalType == null &&
                            original.IsVirtual &&
                            InteropRestoredValueContracts.CanRestore(original, type.NewType);
                        if (type.OriginalType == null && original.IsVirtual &&
                            !restoredVirtualInterfaceMethod)
                        {
                            entry.Set(
                                "signature-rejected",
                                "managed-helper-virtual-contract",
                                "A restored container does not implement the source's " +
                                    "native interface or virtual dispatch identity.");
                            rejected++;
                            continue;
                        }

                        // && binds tighter than ||, so this rejects an instance call on a helper
                        // type, or any signature whose return or parameter type contains
                        // managed-only storage.
                        if (internalCall && !atomicNoBody)
                        {
                            if (!original.IsStatic && type.OriginalType == null ||
                                plan.ContainsManagedOnlyStorage(
                                    original.Signature.ReturnType) ||
                                original.Signature.ParameterTypes.Any(
                                    plan.ContainsManagedOnlyStorage))
                            {
                                entry.Set(
                                    "signature-rejected",
                                    "managed-storage-native-call",
                                    "The native call cannot receive a restored CLR-only " +
                                        "container without an explicit native marshalling " +
                                        "contract.");
                                rejected++;
                                continue;
                            }
                        }

                        // Rejects open generics on either the method or its declaring source type,
                        // because the delegate bridge is bound once per method.
                        if (internalCall && !atomicNoBody)
                        {
                            if (original.GenericParameters.Count != 0 ||
                                definition.GenericParameters.Count != 0)
                            {
                                entry.Set(
                                    "signature-rejected",
                                    "generic-internal-call",
                                    "The native delegate bridge does not bind open generic " +
                                    "parameters.");
                                rejected++;
                                continue;
                            }
                        }

                        // Applies to instance internal calls on value-type targets even when an
                        // atomic bridge was found.
                        if (internalCall && !original.IsStatic && type.NewType.IsValueType)
                        {
                            entry.Set(
                                "signature-rejected",
                                "native-value-receiver-unavailable",
                                "The native delegate bridge requires an object receiver; " +
                                "it cannot reinterpret a CLR struct address as an IL2CPP wrapper.");
                            rejected++;
                            continue;
                        }

                        // Resolved into the target module; null means the type has no usable
                        // counterpart, and the reason comes from the resolver.
                        var returnType = resolver.Resolve(original.Signature.ReturnType);
                        if (returnType == null)
                        {
                            LogUnsupported(original, "return", original.Signature.ReturnType);
                            entry.Set(
                                "signature-rejected",
                                "return-type-unresolved",
                                $"{InteropRestorationReport.Describe(() => original.Signature.ReturnType.FullName)}: " +
                                    resolver.GetRejectionReason(original.Signature.ReturnType));
                            rejected++;
                            continue;
                        }

                        // Members of prepared movie texture and WWW types keep their original
                        // access. All others have their access bits cleared and set to Public: for
                        // example a Private method becomes (attributes & ~MemberAccessMask) |
                        // Public.
                        var restoredMovieTextureMember = InteropNativeMovieTextureType.IsPrepared(
                            type.OriginalType);
                        var restoredWwwMember = InteropNativeWwwType.IsPrepared(type.OriginalType);
                        var attributes = original.Attributes;
                        if (!restoredMovieTextureMember && !restoredWwwMember)
                        {
                            attributes = attributes & ~MethodAttributes.MemberAccessMask | MethodAttributes.Public;
                        }
                        if (restoredVirtualInterfaceMethod)
                        {
                            attributes = InteropRestoredValueContracts.RewriteAttributes(
                                original,
                                attributes);
                        }
                        // Only the return type and generic arity go in here; parameters are
                        // appended one by one below.
                        var signature = original.IsStatic
                            ? MethodSignature.CreateStatic(
                                returnType,
                                original.Signature.GenericParameterCount)
                            : MethodSignature.CreateInstance(
                                returnType,
                                original.Signature.GenericParameterCount);

                        // An empty body is attached now; it is filled by a bridge below or later
                        // by FillBodies.
                        var method = new MethodDefinition(original.Name, attributes, signature)
                        {
                            CilMethodBody = new CilMethodBody()
                        };
                        var failed = false;
                        // Stops at the first unresolved parameter. The half-built shell has not
                        // been added to any type yet, so it is simply discarded.
                        foreach (var parameter in original.Parameters)
                        {
                            var parameterType = resolver.Resolve(parameter.ParameterType);
                            if (parameterType == null)
                            {
                                LogUnsupported(original, "parameter", parameter);
                                entry.Set(
                                    "signature-rejected",
                                    "parameter-type-unresolved",
                                    $"{InteropRestorationReport.Describe(() => parameter.ToString())}: " +
                                        resolver.GetRejectionReason(parameter.ParameterType));
                                failed = true;
                                break;
                            }

                            InteropMethodDeclarations.AddParameter(
                                method,
                                parameterType,
                                parameter.Name,
                                parameter.Definition?.Attributes ?? default(ParameterAttributes));
                            // For prepared WWW types the default value constant of the source
                            // parameter is copied onto the parameter just added.
                            if (InteropNativeWwwType.IsPrepared(type.OriginalType))
                            {
                                method.Parameters[method.Parameters.Count - 1]
                                    .Definition.Constant = parameter.Definition?.Constant;
                            }
                        }
                        if (failed)
                        {
                            rejected++;
                            continue;
                        }

                        // Extension methods are treated like members of helper types for generic
                        // parameter copying.
                        var restoredManagedMember =
                            InteropManagedJobContracts.IsExtensionMethod(original, type);
                        // When true, the shared helper copies generic parameters and reports
                        // failures; otherwise the own parameters are copied by hand in the loop
                        // below.
                        var copyOriginalTypeParameters =
                            type.OriginalType == null || restoredManagedMember;
                        if (copyOriginalTypeParameters &&
                            !InteropRestoredGenericSupport.TryCopyMethodParameters(
                                original,
                                method,
                                resolver,
                                out var genericFailure))
                        {
                            entry.Set(
                                "signature-rejected",
                                "managed-generic-contract",
                                genericFailure);
                            rejected++;
                            continue;
                        }

                        // Empty when the helper already copied them, so generic parameters are
                        // never added twice.
                        var ownGenericParameters =
                            copyOriginalTypeParameters
                                ? Enumerable.Empty<GenericParameter>()
                                : original.GenericParameters;
                        foreach (var genericParameter in ownGenericParameters)
                        {
                            // The name is made valid in source, and the value-type constraint flag
                            // is stripped from the attributes.
                            var copied = new GenericParameter(
                                InteropNaming.MakeValidInSource(genericParameter.Name),
                                InteropTypeReferences.StripValueTypeConstraint(genericParameter.Attributes));
                            foreach (var constraint in genericParameter.Constraints)
                            {
                                // A System.ValueType constraint is not carried over.
                                if (constraint.Constraint?.FullName == "System.ValueType")
                                {
                                    continue;
                                }

                                // Interface constraints are not carried over.
                                if (constraint.Constraint?.Resolve()?.IsInterface == true)
                                {
                                    continue;
                                }

                                // A System.Enum constraint is imported from the runtime's Enum
                                // type; any other constraint goes through the resolver. A
                                // constraint that resolves to null is dropped without rejecting
                                // the method.
                                var constraintType = constraint.Constraint?.FullName == "System.Enum"
                                    ? imports.Module.DefaultImporter.ImportTypeSignature(
                                        typeof(Enum))
                                    : resolver.Resolve(constraint.Constraint?.ToTypeSignature());
                                if (constraintType != null)
                                {
                                    copied.Constraints.Add(
                                        new GenericParameterConstraint(
                                            constraintType.ToTypeDefOrRef()));
                                }
                            }

                            method.GenericParameters.Add(copied);
                        }

                        // Final check of the generic signature against the source; a failure
                        // rejects the method after the shell is built but before it is added
                        // anywhere.
                        if (!InteropMethodTranslator.ValidateGenericSignature(
                                original,
                                method,
                                type,
                                imports,
                                out var constraintFailure))
                        {
                            entry.Set(
                                "signature-rejected",
                                "managed-generic-contract",
                                constraintFailure);
                            rejected++;
                            continue;
                        }

                        // Reference and value constructors are handed to their own restorers; on
                        // failure the method counts as rejected.
                        if (restoredReferenceConstructor)
                        {
                            if (!TryRestoreReferenceConstructor(
                                original,
                                method,
                                type,
                                imports,
                                resolver,
                                entry))
                            {
                                rejected++;
                                continue;
                            }
                        }
                        else if (referenceValueConstructor)
                        {
                            // Passed by ref, so the restorer may replace the shell that the
                            // property and params-overload steps below then use.
                            if (!TryRestoreValueConstructor(
                                original,
                                ref method,
                                type,
                                imports,
                                entry))
                            {
                                rejected++;
                                continue;
                            }
                        }
                        else if (atomicNoBody)
                        {
                            type.NewType.Methods.Add(method);
                            InteropAtomicBridge.FillBody(method, atomicTarget);
                            entry.Set("clr-atomic-bridge");
                        }
                        else if (InteropSharedStaticSupport.TryFillBody(
                                    original,
                                    method,
                                    type,
                                    imports))
                        {
                            type.NewType.Methods.Add(method);
                            entry.Set("native-shared-static-bridge");
                        }
                        else if (internalCall)
                        {
                            var delegateType = InteropNativeCallStubs.CreateDelegateType(
                                original,
                                method,
                                imports);
                            type.NewType.NestedTypes.Add(delegateType);
                            type.NewType.Methods.Add(method);
                            var delegateField = type.OriginalType == null
                                ? InteropNativeCallStubs.CreateDelegateField(type.NewType, delegateType)
                                : InteropNativeCallStubs.AddInitializer(
                                    type.NewType,
                                    delegateType,
                                    original,
                                    imports);
                            if (type.OriginalType == null)
                            {
                                pendingInitializers.Add((
                                    delegateField,
                                    delegateType,
                                    original,
                                    imports));
                            }
                            // Returns the parameter adaptation used in the stub, which is recorded
                            // on the type together with the field and delegate type.
                            var adaptedParameters = InteropNativeCallStubs.FillBody(
                                original,
                                method,
                                delegateField,
                                delegateType,
                                type,
                                imports);
                            type.AddRestoredInternalCall(
                                original,
                                method,
                                delegateField,
                                delegateType,
                                adaptedParameters);
                            entry.Set("internal-call-bridge");
                        }
                        else
                        {
                            pendingBodies.Add((
                                original,
                                method,
                                type,
                                imports,
                                entry));
                            type.AddRestoredBody(original, method);
                            entry.Set("body-pending");
                            type.NewType.Methods.Add(method);
                            if (restoredManagedMember)
                            {
                                type.AddRestoredManagedMethod(original, method);
                                InteropManagedJobContracts.PreserveExtensionAttribute(original, method);
                            }
                        }

                        // Runs after the shell was placed by any of the branches above.
                        if (restoredVirtualInterfaceMethod)
                        {
                            InteropRestoredValueContracts.AttachInterface(
                                original,
                                method,
                                imports.Module);
                        }

                        // Accessors are attached to the property returned by GetOrCreateProperty,
                        // so a getter and a setter of the same source property end up on one
                        // property.
                        if (original.IsGetMethod)
                        {
                            GetOrCreateProperty(original, method).GetMethod = method;
                        }
                        else if (original.IsSetMethod)
                        {
                            GetOrCreateProperty(original, method).SetMethod = method;
                        }

                        // Adds a second overload only when the helper returns one for this method.
                        var paramsOverload = InteropMethodDeclarations.CreateParamsOverload(
                            original, method, imports, resolver.Resolve);
                        if (paramsOverload != null)
                        {
                            type.NewType.Methods.Add(paramsOverload);
                        }

                        // Counts the shell as restored even if its body is only pending;
                        // FillBodies reports translation results separately.
                        restored++;
                    }
                    // Runs once per source type after all of its methods, including types with no
                    // mapping.
                    RestoreOverlayEvents(definition, type, imports);
                }
            }

            // Runs after every assembly is walked, so all queued transition animations are known;
            // it updates both counters through ref.
            PrepareTransitionAnimations(ref restored, ref rejected);
            // Stored so FillBodies can clear it in its finally block.
            interfaceImplementations =
                InteropRestoredInterfaceSupport.AttachImplementations(context);
            // The binding preparations run after interface implementations are attached, in the
            // same kind order FillBodies later uses.
            PrepareEventReplayBindings(context);
            PrepareStyleEnumBindings(context);
            PrepareMovieTextureBindings(context);
            PrepareWwwBindings(context);
            // Restored here counts created shells and handled adapters, not translated bodies.
            InteropGenerationDiagnostics.Log(
                BepInEx.Logging.LogLevel.Info,
                $"Restored {restored} methods");
            InteropGenerationDiagnostics.Log(
                BepInEx.Logging.LogLevel.Info,
                $"Failed to restore {rejected} methods");
        }

        /// <summary>
        /// Animation script playable methods keep their existing target. A throwaway skeleton with
        /// the target's name, attributes and signature is used to copy and validate generic
        /// parameters. Only the first generic parameter's attributes and constraints are then
        /// copied onto the target, and the target is queued like any other pending body.
        /// </summary>
        private bool TryRestoreAnimationScriptPlayable(
            MethodDefinition original,
            MethodDefinition target,
            InteropTypeContext type,
            InteropRuntimeReferences imports,
            InteropUnstripTypeResolver resolver,
            InteropRestorationEntry entry)
        {
            // The out FieldDefinition is discarded; only the pass/fail result and the failure text
            // are used.
            if (!InteropMethodTranslator.ValidateAnimationScriptPlayableMethod(
                    original,
                    target,
                    type,
                    resolver,
                    out FieldDefinition _,
                    out var failure))
            {
                entry.Set(
                    "signature-rejected",
                    "animation-job-contract",
                    failure);
                return false;
            }

            // A separate skeleton lets the generic copy and validation fail without changing the
            // existing target.
            var skeleton = new MethodDefinition(
                target.Name,
                target.Attributes,
                target.Signature)
            {
                CilMethodBody = new CilMethodBody()
            };
            // Either failure is reported as managed-generic-contract; failure holds whichever
            // message the failing call produced.
            if (!InteropRestoredGenericSupport.TryCopyMethodParameters(
                    original,
                    skeleton,
                    resolver,
                    out failure) ||
                !InteropMethodTranslator.ValidateGenericSignature(
                    original, skeleton, type, imports, out failure))
            {
                entry.Set(
                    "signature-rejected",
                    "managed-generic-contract",
                    failure);
                return false;
            }

            // Replaces the target's first type parameter settings with the validated copy:
            // constraints are cleared first, so the result is a replacement rather than a merge.
            var typeParameter = target.GenericParameters[0];
            var copiedTypeParameter = skeleton.GenericParameters[0];
            typeParameter.Attributes = copiedTypeParameter.Attributes;
            typeParameter.Constraints.Clear();
            foreach (var constraint in copiedTypeParameter.Constraints)
            {
                // New constraint objects wrapping the same constraint types are added, so the
                // skeleton's own constraint objects are left where they are.
                typeParameter.Constraints.Add(
                    new GenericParameterConstraint(constraint.Constraint));
            }

            // The target is registered as a restored managed method and body before FillBodies
            // translates it.
            type.AddRestoredManagedMethod(original, target);
            pendingBodies.Add((original, target, type, imports, entry));
            type.AddRestoredBody(original, target);
            entry.Set("body-pending");
            return true;
        }

        /// <summary>
        /// Second phase, run after Restore. Each queued body is translated. Failures get a throwing
        /// body and a report entry, while an exception marks the entry as generation-error and is
        /// rethrown, which skips the remaining steps and leaves Completed false. The finally block
        /// empties all shared queues either way, so a repeat call without a new Restore finds
        /// nothing to do.
        /// </summary>
        internal void FillBodies()
        {
            var succeeded = 0;
            var rejected = 0;
            try
            {
                foreach (var item in pendingBodies)
                {
                    try
                    {
                        InteropTranslationFailure failure;
                        // Style enum start methods use their own filler; every other pending body
                        // goes through the general translator. Both report the reason through
                        // failure.
                        if (IsStyleEnumStart(item.Original, item.Type)
                            ? FillStyleEnumStart(
                                item.Original,
                                item.Target,
                                item.Type,
                                item.Imports,
                                out failure)
                            : InteropMethodTranslator.TranslateMethod(
                                item.Original,
                                item.Target,
                                item.Type,
                                item.Imports,
                                out failure))
                        {
                            // Only when the target is the type's restored reference initializer
                            // for this source method are event trace arguments retained in it.
                            if (ReferenceEquals(
                                item.Type.TryGetRestoredReferenceInitializer(item.Original),
                                item.Target))
                            {
                                RetainEventTraceArguments(item.Target, item.Imports);
                            }
                            succeeded++;
                            item.Entry.Set("managed-body-translated");
                            continue;
                        }

                        // The shell was already added to its type in Restore, so a failed
                        // translation gets a body that throws instead of being removed.
                        rejected++;
                        item.Entry.Set("body-rejected", failure?.Reason, failure?.Detail);
                        item.Entry.Failure = failure;
                        InteropMethodTranslator.ReplaceBodyWithException(item.Target, item.Imports);
                        LogUnsupportedBody(item.Original, failure);
                    }
                    catch (Exception ex)
                    {
                        item.Entry.Set(
                            "generation-error",
                            ex.GetType().FullName,
                            InteropGenerationDiagnostics.Message(ex));
                        // Rethrown after recording, so the report names the method that caused the
                        // abort.
                        throw;
                    }
                }

                // Runs only after the translation loop; PrependInitializer puts the delegate setup
                // for helper-type native calls in front of existing code.
                foreach (var item in pendingInitializers)
                {
                    InteropNativeCallStubs.PrependInitializer(
                        item.Field,
                        item.DelegateType,
                        item.Original,
                        item.Imports);
                }
                // Unavailable contracts are marked for all four binding kinds, and dependency gaps
                // are reported, before any binding is done.
                MarkUnavailableReplayContracts();
                MarkUnavailableStyleEnumContracts();
                MarkUnavailableMovieTextureContracts();
                MarkUnavailableWwwContracts();
                ReportUnavailableDependencies();
                // Binding happens in the same kind order as the preparation at the end of Restore.
                BindEventReplayBodies();
                BindStyleEnumBodies();
                BindMovieTextureBodies();
                BindWwwBodies();
                // Reached only when every previous step completed without throwing.
                report.Completed = true;
            }
            finally
            {
                // Cleared on both success and exception, so no queue or binding survives into a
                // later run.
                pendingBodies.Clear();
                completedBodies.Clear();
                pendingInitializers.Clear();
                valueConstructorBodies.Clear();
                referenceConstructorBodies.Clear();
                interfaceImplementations?.Clear();
                replayBindings.Clear();
                replayDependencies.Clear();
                styleEnumBindings.Clear();
                styleEnumDependencies.Clear();
                movieTextureBindings.Clear();
                movieTextureDependencies.Clear();
                wwwBindings.Clear();
                wwwDependencies.Clear();
                pendingTransitionAnimations.Clear();
            }

            // Logged only after a normal finish; an exception above skips this line.
            InteropGenerationDiagnostics.Log(
                BepInEx.Logging.LogLevel.Info,
                $"IL unstrip statistics: {succeeded} translated bodies, {rejected} rejected bodies; " +
                    "dependency and native-call availability are separate.");
        }
    }
}
