/*
 * Rebuilds a typed projection overload of the UIElements UQueryState`1 ForEach method on the
 * generated interop struct for that type, and binds calls that target query methods to their
 * projected counterparts. TryRestoreUQueryProjection is the main path. It matches the source
 * ForEach overload, confirms the Action-based traversal sibling through
 * TryGetUQueryProjectionSource, and locates the native traversal method on the owner type. It then
 * checks the runtime's CreateProjection factory and emits a new generic method that builds a
 * selector through the factory and passes it to that traversal. Each stage first writes its
 * rejection reason to the shared restoration entry, so the entry ends up describing the furthest
 * stage reached.
 */
namespace Dortelio.Preloader;

using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Cil;
using AsmResolver.PE.DotNet.Metadata.Tables;
using System.Linq;

internal sealed partial class InteropMethodRestoration
{
    /// <summary>
    /// Maps a source method on a query type to the projected method on owner.NewType and returns an
    /// imported reference on the resolved generic declaring type. A generic instance whose generic
    /// type passes IsUQueryCoreReference is looked up by name and exact signature in
    /// owner.OriginalType, where SingleOrDefault throws if more than one method matches. Any other
    /// source is resolved directly. Every check returns false and leaves target null.
    /// </summary>
    private static bool TryBindUQueryNativeMethod(IMethodDescriptor source, InteropTypeContext owner, InteropUnstripTypeResolver resolver, InteropRuntimeReferences imports, out IMethodDescriptor target)
    {
        target = null;
        var declaring = source.DeclaringType?.ToTypeSignature ( ) as GenericInstanceTypeSignature;
        MethodDefinition method = declaring is not null && IsUQueryCoreReference ( declaring.GenericType.ToTypeSignature ( ) )
            ? owner.OriginalType?.Methods.SingleOrDefault ( m => m.Name == source.Name && SignatureComparer.Default.Equals ( m.Signature, source.Signature ) )
            : source.Resolve ( );
        // The Unity-side definition is mapped to its generated method; a missing mapping ends the
        // bind at the next check.
        var projected = method is null ? null : owner.TryGetMethodByUnityAssemblyMethod ( method )?.NewMethod;

        // Only a non-generic, non-abstract, non-P/Invoke method declared directly on owner.NewType
        // qualifies, and its static-ness and HasThis flag must match the source. When projected is
        // non-null, method is non-null, which is what the null-forgiving access relies on.
        if ( projected is null
            || projected.DeclaringType != owner.NewType
            || projected.IsAbstract
            || projected.IsPInvokeImpl
            || projected.GenericParameters.Count != 0
            || projected.IsStatic != method!.IsStatic
            || !InteropDelegateContracts.HasStandardConvention ( projected.Signature! )
            || projected.Signature!.HasThis != source.Signature!.HasThis
            || projected.Signature.GenericParameterCount != 0 )
        {
            return false;
        }

        // The source's declaring instance, for example a closed generic query struct, must resolve
        // to a type whose definition is owner.NewType. The reference is then built on that
        // instantiation rather than on the open type.
        if ( resolver.Resolve ( source.DeclaringType!.ToTypeSignature ( ) ) is not { } admittedGeneric
            || admittedGeneric.Resolve ( ) != owner.NewType )
        {
            return false;
        }

        IMethodDescriptor restored = new MemberReference ( admittedGeneric.ToTypeDefOrRef ( ), projected.Name, projected.Signature );
        // Both signatures are instantiated under their own generic contexts so that type
        // parameters become the actual type arguments before comparison.
        var sourceSignature = source.Signature.InstantiateGenericTypes ( GenericContext.FromMethod ( source ) );
        var targetSignature = restored.Signature.InstantiateGenericTypes ( GenericContext.FromMethod ( restored ) );
        // Parameter counts must be equal, and the return type and each parameter type of the
        // source, after resolution through the resolver, must equal the target's at the same
        // index.
        if ( targetSignature.ParameterTypes.Count != sourceSignature.ParameterTypes.Count
            || !SignatureComparer.Default.Equals ( targetSignature.ReturnType, resolver.Resolve ( sourceSignature.ReturnType ) )
            || targetSignature.ParameterTypes.Where ( ( parameter, index ) => !SignatureComparer.Default.Equals ( parameter, resolver.Resolve ( sourceSignature.ParameterTypes [ index ] ) ) ).Any ( ) )
        {
            return false;
        }

        // The reference is imported into the interop module so the caller can emit it there.
        target = imports.Module.DefaultImporter.ImportMethod ( restored );
        return true;
    }
    /// <summary>
    /// Returns the runtime's NativeVisualPredicate.Create method, or null if it does not have one
    /// method generic parameter that is based on object, an Il2CppSystem.Object return, and a
    /// single Il2CppSystem.Func`2 parameter. That Func`2 must take the method's own type parameter
    /// and return bool.
    /// </summary>
    private static MethodDefinition GetUQueryPredicateFactory ( InteropRuntimeReferences imports )
    {
        var factory = FindRuntimeStaticMethod ( imports, "Il2CppInterop.Runtime.Injection.NativeVisualPredicate", "Create" );
        return factory is not null
            && !factory.IsAbstract
            && HasPlainSignature ( factory, 1, 1 )
            && IsObjectBaseParameter ( factory.GenericParameters [ 0 ] )
            && factory.Signature!.ReturnType.FullName == "Il2CppSystem.Object"
            && factory.Signature.ParameterTypes [ 0 ] is GenericInstanceTypeSignature delegateType
            && delegateType.GenericType.FullName == "Il2CppSystem.Func`2"
            && delegateType.TypeArguments.Count == 2
            && IsMethodParameter ( delegateType.TypeArguments [ 0 ], 0 )
            && SignatureComparer.Default.Equals ( delegateType.TypeArguments [ 1 ], factory.DeclaringModule!.CorLibTypeFactory.Boolean )
            ? factory
            : null;
    }
    /// <summary>
    /// Returns true whenever source is the two-parameter generic ForEach of UQueryState`1 in
    /// UnityEngine.UIElementsModule, whether or not a method is added. Any other method returns
    /// false and leaves entry untouched. When every check passes, the emitted method is
    /// ForEach&lt;T&gt;(result, predicate) with one generic parameter. It calls the factory as
    /// CreateProjection&lt;E, T&gt;(result, predicate), where E is the selector's first type
    /// argument. It then calls the native traversal with that selector inside try/finally.
    /// </summary>
    private bool TryRestoreUQueryProjection ( MethodDefinition source, InteropTypeContext owner, InteropRuntimeReferences imports, InteropUnstripTypeResolver resolver, InteropRestorationEntry entry )
    {
        // Only reference-type generic instances that IsBuiltInGenericTypeArgument accepts may
        // cross into the restored signature.
        static bool admitted ( GenericInstanceTypeSignature typeArgument )
            => !typeArgument.IsValueType && InteropRestoredTypeSupport.IsBuiltInGenericTypeArgument ( typeArgument );
        if ( source.DeclaringModule!.Assembly!.Name == "UnityEngine.UIElementsModule"
            && source.DeclaringType!.FullName == "UnityEngine.UIElements.UQueryState`1"
            && source.Name == "ForEach"
            && source.Signature!.GenericParameterCount == 1
            && source.Signature.ParameterTypes.Count == 2)
        {
            // Each entry.Set overwrites the previous reason, so a later failure replaces this
            // source-contract message with a more specific one.
            entry.Set ( "signature-rejected", "uquery-projection-source-contract", "Projection requires the matched selector, result append, traversal and callback cleanup bodies." );
            if ( TryGetUQueryProjectionSource ( source, out var traversal ) )
            {
                entry.Set ( "signature-rejected", "uquery-projection-native-contract", "Projection requires native query, result-list and delegate identities and the action traversal declaration." );
                var context = owner.AssemblyContext.GlobalContext;
                var sourceResult = (GenericInstanceTypeSignature) source.Signature!.ParameterTypes [ 0 ];
                var sourcePredicate = (GenericInstanceTypeSignature) source.Signature!.ParameterTypes [ 1 ];
                // selectedNative is the interop context of the first constraint on UQueryState's
                // type parameter, meaning the element type the query selects.
                var selectedNative = GetUQueryNativeType ( context, resolver, source.DeclaringType.GenericParameters [ 0 ].Constraints [ 0 ].Constraint!.ToTypeSignature ( ) );
                // The owner must be the native context of the declaring type itself: a
                // non-blittable struct deriving Il2CppSystem.ValueType, emitted into the interop
                // module. Its single nonvariant type parameter must be constrained only to the
                // selected element's new type. The result list type, the predicate and the
                // traversal's Action parameter must also be admitted and resolvable.
                if ( GetUQueryNativeType ( context, resolver, source.DeclaringType.ToTypeSignature ( ) ) == owner
                    && owner.ComputedTypeSpecifics == InteropTypeContext.TypeSpecifics.NonBlittableStruct
                    && owner.NewType!.BaseType?.FullName == "Il2CppSystem.ValueType"
                    && owner.NewType.DeclaringModule == imports.Module
                    && selectedNative is not null
                    && owner.NewType.GenericParameters [ 0 ].Attributes == GenericParameterAttributes.NonVariant
                    && owner.NewType.GenericParameters [ 0 ].Constraints.Count == 1
                    && owner.NewType.GenericParameters [ 0 ].Constraints [ 0 ].Constraint?.Resolve ( ) == selectedNative.NewType
                    && GetUQueryNativeType ( context, resolver, sourceResult.GenericType.ToTypeSignature ( ) ) is not null
                    && admitted ( sourcePredicate )
                    && admitted ( (GenericInstanceTypeSignature) traversal!.Signature!.ParameterTypes [ 0 ] )
                    && resolver.Resolve ( sourceResult ) is { } result
                    && resolver.Resolve ( sourcePredicate ) is { } predicate
                    && resolver.Resolve ( traversal.Signature!.ParameterTypes [ 0 ] ) is GenericInstanceTypeSignature resolvedSelector)
                {
                    // The native traversal is taken from the generated method mapping first and
                    // otherwise from a restored body.
                    var native = owner.TryGetMethodByUnityAssemblyMethod ( traversal )?.NewMethod
                        ?? owner.TryGetRestoredBody ( traversal );
                    // The native traversal must be an instance, non-generic, non-abstract method
                    // on owner.NewType whose signature is exactly void(resolvedSelector). The
                    // projected selector is then the only argument it needs.
                    if ( native is not null
                        && native.DeclaringType == owner.NewType
                        && !native.IsStatic
                        && !native.IsAbstract
                        && native.GenericParameters.Count == 0
                        && InteropDelegateContracts.HasStandardConvention ( native.Signature! )
                        && SignatureComparer.Default.Equals ( native.Signature, MethodSignature.CreateInstance ( imports.Module!.CorLibTypeFactory.Void, resolvedSelector ) ) )
                    {
                        entry.Set ( "signature-rejected", "uquery-projection-runtime-contract", "The loaded Runtime must expose the typed native query projection factory." );
                        if ( GetUQueryProjectionFactory ( imports ) is { } factory )
                        {
                            // This is the restored method's own type parameter !!0, used as the
                            // factory's second type argument so the projection keeps the caller's
                            // result type.
                            var parameter = new GenericParameterSignature ( imports.Module!, GenericParameterType.Method, 0 );
                            var factoryReference = imports.Module!.DefaultImporter.ImportMethod ( factory );
                            var factoryCall = factoryReference.MakeGenericInstanceMethod ( resolvedSelector.TypeArguments [ 0 ], parameter );
                            var factorySignature = factoryCall.Method!.Signature!.InstantiateGenericTypes ( GenericContext.FromMethod ( factoryCall ) );
                            // The instantiated factory must return resolvedSelector and accept
                            // exactly the resolved result and predicate types, in that order.
                            if ( SignatureComparer.Default.Equals ( factorySignature.ReturnType, resolvedSelector )
                                && SignatureComparer.Default.Equals ( factorySignature.ParameterTypes [ 0 ], result )
                                && SignatureComparer.Default.Equals ( factorySignature.ParameterTypes [ 1 ], predicate ) )
                            {
                                // The new method is a public instance method returning void, with
                                // one generic parameter, and starts with an empty body that is
                                // filled only after the checks below.
                                var restoredMethod = new MethodDefinition ( source.Name, MethodAttributes.Public | MethodAttributes.HideBySig, MethodSignature.CreateInstance ( imports.Module!.CorLibTypeFactory.Void, 1 ) ) { CilMethodBody = new ( ) };
                                restoredMethod.GenericParameters.Add ( new ( source.GenericParameters [ 0 ].Name, GenericParameterAttributes.NonVariant ) );
                                InteropMethodDeclarations.AddParameter ( restoredMethod, result, source.Parameters [ 0 ].Name, default(ParameterAttributes) );
                                InteropMethodDeclarations.AddParameter ( restoredMethod, predicate, source.Parameters [ 1 ].Name, default(ParameterAttributes) );
                                // A failed generic-signature validation records its rejection
                                // under managed-generic-contract, and the method is not added.
                                if ( !InteropMethodTranslator.ValidateGenericSignature ( source, restoredMethod, owner, imports, out var rejection ) )
                                {
                                    entry.Set ( "signature-rejected", "managed-generic-contract", rejection );
                                }
                                else if ( !owner.NewType.Methods.Any ( method => method.Name == restoredMethod.Name && SignatureComparer.Default.Equals ( method.Signature?.InstantiateGenericTypes ( GenericContext.FromMethod ( method ) ), restoredMethod.Signature ) ) )
                                {
                                    // The local holds the projected selector so the finally block
                                    // can still reach it after the traversal call.
                                    var materialized = new CilLocalVariable ( resolvedSelector );
                                    restoredMethod.CilMethodBody.LocalVariables.Add ( materialized );
                                    restoredMethod.CilMethodBody.InitializeLocals = true;
                                    var il = restoredMethod.CilMethodBody.Instructions;
                                    // Argument 0 is this, so arguments 1 and 2 are the result and
                                    // predicate parameters passed to the factory.
                                    il.Add ( CilOpCodes.Ldarg_1 );
                                    il.Add ( CilOpCodes.Ldarg_2 );
                                    il.Add ( CilOpCodes.Call, factoryCall );
                                    il.Add ( CilOpCodes.Stloc, materialized );
                                    // The protected region begins here, after the selector is
                                    // stored, so a failure inside the factory leaves no finally
                                    // block to run.
                                    var tryStart = il.Add ( CilOpCodes.Ldarg_0 );
                                    il.Add ( CilOpCodes.Ldloc, materialized );
                                    // The traversal is called through the self-substituted owner
                                    // reference, which supplies the owner's own generic parameters
                                    // as its type arguments.
                                    il.Add ( CilOpCodes.Call, new MemberReference ( owner.SelfSubstitutedRef!, native.Name, native.Signature ) );
                                    // The ret is created in advance so that leave can target it.
                                    // It is appended after endfinally and also serves as the
                                    // handler's end label.
                                    var exit = new CilInstruction ( CilOpCodes.Ret );
                                    il.Add ( CilOpCodes.Leave, exit.CreateLabel ( ) );
                                    // The finally block passes the selector to GC.KeepAlive, which
                                    // keeps it reachable until the traversal has returned or
                                    // thrown.
                                    var fault = il.Add ( CilOpCodes.Ldloc, materialized );
                                    il.Add ( CilOpCodes.Call, imports.Module.DefaultImporter.ImportMethod ( typeof ( GC ).GetMethod ( nameof ( GC.KeepAlive ), [ typeof ( object ) ] )! ) );
                                    il.Add ( CilOpCodes.Endfinally );
                                    il.Add ( exit );
                                    // The try covers ldarg_0 through leave, and the handler runs
                                    // from the KeepAlive load up to the ret, excluding the ret.
                                    restoredMethod.CilMethodBody.ExceptionHandlers.Add ( new CilExceptionHandler
                                    {
                                        HandlerType = CilExceptionHandlerType.Finally,
                                        TryStart = tryStart.CreateLabel ( ),
                                        TryEnd = fault.CreateLabel ( ),
                                        HandlerStart = fault.CreateLabel ( ),
                                        HandlerEnd = exit.CreateLabel ( )
                                    } );
                                    // The method is added to the type, recorded against its
                                    // source, and queued in completedBodies together with its
                                    // entry.
                                    owner.NewType.Methods.Add ( restoredMethod );
                                    owner.AddRestoredManagedMethod ( source, restoredMethod );
                                    completedBodies.Add ( (restoredMethod, entry) );
                                    entry.Set ( "restored-uquery-projection", null, "Typed projection over the action traversal; result order, deferred null failures and re-entrant cleanup preserved." );
                                }
                            }
                        }
                    }
                }
            }
            // The ForEach overload counts as handled even when a check above rejected it. In that
            // case the entry holds the reason.
            return true;
        }
        return false;
    }
    /// <summary>
    /// Returns NativeVisualQuery.CreateProjection only if HasPlainSignature accepts it with two
    /// generic parameters and two parameters. Its first generic parameter must be based on object,
    /// and its second must be nonvariant and unconstrained, so any result type can be supplied.
    /// Return and parameter types are checked by the caller after instantiation.
    /// </summary>
    private static MethodDefinition GetUQueryProjectionFactory ( InteropRuntimeReferences imports )
    {
        var factory = FindRuntimeStaticMethod ( imports, "Il2CppInterop.Runtime.Injection.NativeVisualQuery", "CreateProjection" );
        return factory is not null && HasPlainSignature ( factory, 2, 2 ) && IsObjectBaseParameter ( factory.GenericParameters [ 0 ] )
            && factory.GenericParameters [ 1 ].Attributes == GenericParameterAttributes.NonVariant
            && factory.GenericParameters [ 1 ].Constraints.Count == 0
            ? factory
            : null;
    }
    /// <summary>
    /// Confirms that source is the exact projection overload expected and returns its non-generic
    /// traversal sibling. The source is matched by fixed module version id and metadata token. Its
    /// declaring type must be a public, sealed, sequential, top-level value type.
    /// </summary>
    private static bool TryGetUQueryProjectionSource ( MethodDefinition source, out MethodDefinition traversal )
    {
        traversal = null;
        var type = source.DeclaringType!;
        // The module version id and both metadata tokens are compared against fixed values, so a
        // differently built UIElements module is rejected.
        if ( source.DeclaringModule!.Mvid == new Guid ( "b6e504b1-20f0-43e3-9923-7045b32ad8bb" )
            && source.MetadataToken.ToInt32 ( ) == 100670960
            && type.IsValueType && !type.IsEnum && type.IsPublic && type.IsSealed && type.IsSequentialLayout && type.DeclaringType is null
            && HasUQueryElementConstraint ( type )
            && HasUQueryTraversalSignature ( source, 1, 2 )
            && source.GenericParameters [ 0 ].Attributes == GenericParameterAttributes.NonVariant
            && source.GenericParameters [ 0 ].Constraints.Count == 0
            && source.Signature!.ParameterTypes [ 0 ] is GenericInstanceTypeSignature sourceResult
            && source.Signature.ParameterTypes [ 1 ] is GenericInstanceTypeSignature sourcePredicate
            && IsUQuerySourceGeneric ( sourceResult, "System.Collections.Generic.List`1", 1 )
            && IsUQuerySourceGeneric ( sourcePredicate, "System.Func`2", 2 )
            && sourceResult.TypeArguments [ 0 ] is GenericParameterSignature { ParameterType: GenericParameterType.Method, Index: 0 }
            && sourcePredicate.TypeArguments [ 0 ] is GenericParameterSignature { ParameterType: GenericParameterType.Type, Index: 0 }
            && SignatureComparer.Default.Equals ( sourceResult.TypeArguments [ 0 ], sourcePredicate.TypeArguments [ 1 ] )
            && type.Methods.FirstOrDefault ( method => method.MetadataToken.ToInt32 ( ) == 100670959 ) is { } candidate
            && candidate.Name == source.Name
            && HasUQueryTraversalSignature ( candidate, 0, 1 )
            && candidate.Signature!.ParameterTypes [ 0 ] is GenericInstanceTypeSignature actionType
            && IsUQuerySourceGeneric ( actionType, "System.Action`1", 1 )
            && SignatureComparer.Default.Equals ( actionType.TypeArguments [ 0 ], sourcePredicate.TypeArguments [ 0 ] )
            && HasUQueryTraversalBody ( candidate, false )
            && HasUQueryTraversalBody ( source, true )
            && candidate.CilMethodBody!.LocalVariables [ 0 ].VariableType.Resolve ( ) is var innerMatcher
            && source.CilMethodBody!.LocalVariables [ 0 ].VariableType.Resolve ( ) is var outerMatcher
            && HasUQueryMatcher ( innerMatcher, type, false )
            && HasUQueryMatcher ( outerMatcher, type, true )
            && HasUQueryMatchBody ( innerMatcher, false )
            && HasUQueryMatchBody ( outerMatcher, true ))
        {
            traversal = candidate;
            return true;
        }
        return false;
    }
    /// <summary>
    /// Requires exactly public and hidebysig attributes, an IL body, an instance void signature
    /// with the given generic arity and parameter count, and a matching definition count. Every
    /// parameter must have a definition row with no attributes, marshal descriptor or constant.
    /// </summary>
    private static bool HasUQueryTraversalSignature ( MethodDefinition method, int arity, int parameters )
        => method.Attributes == ( MethodAttributes.Public | MethodAttributes.HideBySig )
            && method.ImplAttributes == MethodImplAttributes.IL
            && method.CilMethodBody is not null
            && InteropDelegateContracts.HasStandardConvention ( method.Signature! )
            && method.Signature!.HasThis
            && method.Signature.GenericParameterCount == arity
            && method.GenericParameters.Count == arity
            && method.Signature.ReturnType is CorLibTypeSignature { ElementType: ElementType.Void }
            && method.Signature.ParameterTypes.Count == parameters
            && method.Parameters.Count == parameters
            && method.Parameters.All ( parameter => parameter.Definition is { Attributes: default(ParameterAttributes), MarshalDescriptor: null, Constant: null } );
    /// <summary>
    /// Accepts a reference-type generic instance with the given full name and arity whose assembly
    /// name is netstandard or mscorlib.
    /// </summary>
    private static bool IsUQuerySourceGeneric ( GenericInstanceTypeSignature type, string name, int arity )
        => !type.IsValueType
            && type.GenericType.FullName == name
            && type.TypeArguments.Count == arity
            && InteropRestoredTypeSupport.GetAssemblyName ( type ) is "netstandard" or "mscorlib";
}
