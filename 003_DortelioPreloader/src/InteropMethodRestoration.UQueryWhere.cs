/*
 * Rebuilds a Where method of UnityEngine.UIElementsModule, on the type matching UQueryBuilderType,
 * as a new method on the rewritten interop type. It first checks the managed source against one
 * exact shape, then emits a body that calls native counterparts. TryRestoreUQueryWhere drives the
 * work. TryGetUQueryWhereSource validates the source signature and IL and extracts the methods it
 * calls, and GetUQueryNativeType maps each source type to its rewritten type context.
 * HasUQueryElementConstraint and HasUQuerySourceMember check the generic constraint and each
 * called member, while IsUQueryCoreReference marks core-library types that are matched by name
 * rather than resolved. Each stage writes its rejection reason to the restoration entry before
 * testing, so a stage that fails leaves its own reason behind.
 */
using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.DotNet.Serialized;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Cil;
using AsmResolver.PE.DotNet.Metadata.Tables;

namespace Dortelio.Preloader;

internal sealed partial class InteropMethodRestoration
{
	/// <summary>
	/// Returns false only when source is not the targeted Where method, so the caller can treat it
	/// as unhandled; once matched it returns true on every path, and whether anything was restored
	/// is read from entry, which holds either the last stage's rejection or the success marker.
	/// </summary>
	private static bool TryRestoreUQueryWhere(MethodDefinition source, InteropTypeContext owner, InteropRuntimeReferences imports, InteropUnstripTypeResolver resolver, InteropRestorationEntry entry)
	{
		if (source.DeclaringModule.Assembly.Name != "UnityEngine.UIElementsModule" || source.DeclaringType.FullName != UQueryBuilderType || source.Name != "Where")
		{
			return false;
		}

		entry.Set("signature-rejected", "uquery-predicate-source-contract", "Where requires the exact source predicate construction, parts append, and builder value return.");
		if (!TryGetUQueryWhereSource(source, out IMethodDescriptor partsMethod, out IMethodDescriptor createPredicate, out IMethodDescriptor partsAdd))
		{
			return true;
		}

		entry.Set("signature-rejected", "uquery-predicate-native-contract", "Where requires existing native builder, selector, list, and delegate identities with exact constructed member signatures.");
		InteropRewriteContext context = owner.AssemblyContext.GlobalContext;
		// These casts, and the index lookups up to the constraint below, rely on
		// TryGetUQueryWhereSource having already proved that the return, parameter and parts-list
		// types are generic instances and that the declaring type has one constrained generic
		// parameter.
		GenericInstanceTypeSignature sourceBuilder = (GenericInstanceTypeSignature)source.Signature!.ReturnType;
		GenericInstanceTypeSignature sourcePredicate = (GenericInstanceTypeSignature)source.Signature.ParameterTypes[0];
		GenericInstanceTypeSignature sourcePartsList = (GenericInstanceTypeSignature)partsMethod.Signature!.ReturnType;
		TypeSignature sourceSelectorPart = sourcePartsList.TypeArguments[0];
		// The single constraint on the builder's type parameter; its native context must be the
		// type that the rewritten owner's own parameter is constrained to.
		TypeSignature upperBound = source.DeclaringType.GenericParameters[0].Constraints[0].Constraint!.ToTypeSignature();
		// These lookups run before any null check; a null from GetUQueryNativeType is caught in
		// the combined condition below.
		InteropTypeContext builderType = GetUQueryNativeType(context, resolver, upperBound);
		InteropTypeContext selectorPartType = GetUQueryNativeType(context, resolver, sourceSelectorPart);
		InteropTypeContext partsListType = GetUQueryNativeType(context, resolver, sourcePartsList.GenericType.ToTypeSignature());
		InteropTypeContext predicateWrapperBase = GetUQueryNativeType(context, resolver, sourcePredicate.GenericType.ToTypeSignature());
		InteropTypeContext objectType = GetUQueryNativeType(context, resolver, source.DeclaringModule.CorLibTypeFactory.Object);
		// Requires several things at once. The source's declaring type must map to this very owner
		// in the UIElements module as a non-blittable struct wrapper derived from
		// Il2CppSystem.ValueType, and every looked-up context must exist. The selector part must
		// be such a struct too, and the rewritten type parameter must keep one constraint
		// resolving to builderType. The predicate wrapper must be able to hold a native delegate,
		// and the resolved builder must be the owner's self-substituted type with the predicate's
		// element argument. Finally, all three source calls must bind to native methods.
		if ((object)GetUQueryNativeType(context, resolver, source.DeclaringType.ToTypeSignature()) != owner
			|| (object)owner.NewType.DeclaringModule != imports.Module
			|| imports.Module.Assembly.Name != "UnityEngine.UIElementsModule"
			|| owner.ComputedTypeSpecifics != InteropTypeContext.TypeSpecifics.NonBlittableStruct
			|| owner.NewType.BaseType?.FullName != "Il2CppSystem.ValueType"
			|| builderType is null
			|| selectorPartType is null
			|| partsListType is null
			|| predicateWrapperBase is null
			|| objectType is null
			|| selectorPartType.ComputedTypeSpecifics != InteropTypeContext.TypeSpecifics.NonBlittableStruct
			|| selectorPartType.NewType.BaseType?.FullName != "Il2CppSystem.ValueType"
			|| owner.NewType.GenericParameters[0].Attributes != default
			|| owner.NewType.GenericParameters[0].Constraints.Count != 1
			|| (object)owner.NewType.GenericParameters[0].Constraints[0].Constraint?.Resolve() != builderType.NewType
			|| !InteropDelegateContracts.CanStoreNativeDelegate(predicateWrapperBase.OriginalType, predicateWrapperBase.NewType)
			|| resolver.Resolve(sourceBuilder) is not GenericInstanceTypeSignature newBuilder
			|| resolver.Resolve(sourcePredicate) is not GenericInstanceTypeSignature newPredicate
			|| !SignatureComparer.Default.Equals(newBuilder, owner.SelfSubstitutedRef?.ToTypeSignature())
			|| !SignatureComparer.Default.Equals(newBuilder.TypeArguments[0], newPredicate.TypeArguments[0])
			|| !TryBindUQueryNativeMethod(partsMethod, owner, resolver, imports, out IMethodDescriptor getParts)
			|| !TryBindUQueryNativeMethod(createPredicate, selectorPartType, resolver, imports, out IMethodDescriptor createNativePredicate)
			|| !TryBindUQueryNativeMethod(partsAdd, partsListType, resolver, imports, out IMethodDescriptor partsListAdd))
		{
			return true;
		}

		entry.Set("signature-rejected", "uquery-predicate-runtime-contract", "The loaded Runtime must expose NativeVisualPredicate.Create<T>(Il2CppSystem.Func<T, bool>) returning Il2CppSystem.Object.");
		// The factory is looked up in the loaded runtime module; if it is absent, restoration
		// stops with the runtime-contract reason.
		MethodDefinition? predicateFactory = GetUQueryPredicateFactory(imports);
		if (predicateFactory is null)
		{
			return true;
		}

		// Instantiates the generic factory with the builder's element argument, which the checks
		// above made equal to the predicate's first argument.
		IMethodDescriptor predicateCreate = imports.Module.DefaultImporter.ImportMethod(predicateFactory).MakeGenericInstanceMethod(newBuilder.TypeArguments[0]);
		MethodSignature predicateSignature = predicateCreate.Signature!;
		GenericContext predicateGenericContext = GenericContext.FromMethod(predicateCreate);
		// After substitution the factory must take exactly newPredicate and return the resolved
		// Object type, because its result is fed to the selector part's CreatePredicate, which
		// takes an object.
		if (!SignatureComparer.Default.Equals(predicateSignature.ParameterTypes[0].InstantiateGenericTypes(predicateGenericContext), newPredicate) || !SignatureComparer.Default.Equals(predicateSignature.ReturnType.InstantiateGenericTypes(predicateGenericContext), resolver.Resolve(source.DeclaringModule.CorLibTypeFactory.Object)))
		{
			return true;
		}

		// An instance method returning the builder value; ImplAttributes 0 gives a plain IL method
		// whose body is filled in below.
		MethodDefinition target = new(source.Name, MethodAttributes.Public | MethodAttributes.HideBySig, MethodSignature.CreateInstance(newBuilder)) { ImplAttributes = 0, CilMethodBody = new() };
		InteropMethodDeclarations.AddParameter(target, newPredicate, source.Parameters[0].Name, 0);
		if (!InteropMethodTranslator.ValidateGenericSignature(source, target, owner, imports, out string reason))
		{
			entry.Set("signature-rejected", "managed-generic-contract", reason);
			return true;
		}

		// If the type already has a method with this name and signature, nothing is added, so the
		// new Where never collides with an existing one.
		if (owner.NewType.Methods.Any(method => method.Name == target.Name && SignatureComparer.Default.Equals(method.Signature, target.Signature)))
		{
			return true;
		}

		// Copy is found by reflection on InteropNativeValueStorage and instantiated over the
		// builder type; it takes the place of the source's ldobj, stloc, br.s and ldloc sequence
		// that returned a copy of this.
		MethodSpecification copyBuilder = ((IMethodDefOrRef)imports.Module.DefaultImporter.ImportMethod(typeof(InteropNativeValueStorage).GetMethod("Copy")!)).MakeGenericInstanceMethod(newBuilder);
		CilInstructionCollection instructions = target.CilMethodBody!.Instructions;
		// Stack trace: this; get_parts leaves the list; the predicate is pushed; the factory turns
		// it into an object; CreatePredicate turns that into a selector part; Add consumes list
		// and part, leaving the stack empty; this is pushed again and Copy leaves the builder
		// value that is returned. The source's PredicateWrapper construction has no counterpart
		// here, since the factory result is used instead.
		instructions.Add(CilOpCodes.Ldarg_0);
		instructions.Add(CilOpCodes.Call, getParts);
		instructions.Add(CilOpCodes.Ldarg_1);
		instructions.Add(CilOpCodes.Call, predicateCreate);
		instructions.Add(CilOpCodes.Call, createNativePredicate);
		instructions.Add(CilOpCodes.Callvirt, partsListAdd);
		instructions.Add(CilOpCodes.Ldarg_0);
		instructions.Add(CilOpCodes.Call, copyBuilder);
		instructions.Add(CilOpCodes.Ret);
		owner.NewType.Methods.Add(target);
		// Records the source-to-target pairing on the owner once the method is part of the type.
		owner.AddRestoredManagedMethod(source, target);
		entry.Set("restored-native-uquery-predicate", null, "Native predicate interface adapter; lazy parts append and nullable selector preserved; builder returned by native value copy.");
		return true;
	}

	/// <summary>
	/// Matches one fixed compiled form of Where and on success returns the methods its body calls
	/// for get_parts, CreatePredicate and List.Add; all three outputs stay null whenever it returns
	/// false.
	/// </summary>
	private static bool TryGetUQueryWhereSource(MethodDefinition source, out IMethodDescriptor? getParts, out IMethodDescriptor? createPredicate, out IMethodDescriptor? add)
	{
		getParts = createPredicate = add = null;
		TypeDefinition owner = source.DeclaringType;
		// Pins the method to a fixed module Mvid and metadata token. It must be a public,
		// hide-by-sig instance method with an IL body, no generics of its own and one plain
		// parameter, declared on a public sealed sequential top-level struct with the element
		// constraint. It must return that struct instantiated over its own first type parameter
		// and take a reference-type System.Func`2.
		if (source.DeclaringModule.Mvid != new Guid("b6e504b1-20f0-43e3-9923-7045b32ad8bb")
			|| source.MetadataToken.ToInt32() != 0x06001E1D
			|| source.Attributes != (MethodAttributes.Public | MethodAttributes.HideBySig)
			|| source.ImplAttributes != MethodImplAttributes.IL
			|| !source.HasMethodBody
			|| !InteropDelegateContracts.HasStandardConvention(source.Signature!)
			|| !source.Signature!.HasThis
			|| source.Signature.GenericParameterCount != 0
			|| source.GenericParameters.Count != 0
			|| source.Signature.ParameterTypes.Count != 1
			|| source.Parameters.Count != 1
			|| source.Parameters[0].Definition is not { Attributes: 0 }
			|| source.Parameters[0].Definition?.MarshalDescriptor is not null
			|| source.Parameters[0].Definition?.Constant is not null
			|| !owner.IsValueType
			|| owner.IsEnum
			|| !owner.IsPublic
			|| !owner.IsSealed
			|| !owner.IsSequentialLayout
			|| owner.DeclaringType is not null
			|| !HasUQueryElementConstraint(owner)
			|| source.Signature.ReturnType is not GenericInstanceTypeSignature storedBuilder
			|| !storedBuilder.IsValueType
			|| (object)storedBuilder.GenericType.Resolve() != owner
			|| storedBuilder.TypeArguments.Count != 1
			|| storedBuilder.TypeArguments[0] is not GenericParameterSignature returnedElement
			|| returnedElement.ParameterType != GenericParameterType.Type
			|| returnedElement.Index != 0
			|| source.Signature.ParameterTypes[0] is not GenericInstanceTypeSignature predicateWrapper
			|| predicateWrapper.IsValueType
			|| predicateWrapper.GenericType.FullName != "System.Func`2")
		{
			return false;
		}

		string predicateAssembly = InteropRestoredTypeSupport.GetAssemblyName(predicateWrapper);
		// The predicate must be the core library's Func<T, bool>, where T is the same type-level
		// parameter as the returned builder's argument.
		if (predicateAssembly is not ("netstandard" or "mscorlib")
			|| predicateWrapper.TypeArguments.Count != 2
			|| !SignatureComparer.Default.Equals(predicateWrapper.TypeArguments[0], storedBuilder.TypeArguments[0])
			|| predicateWrapper.TypeArguments[1] is not CorLibTypeSignature { ElementType: ElementType.Boolean })
		{
			return false;
		}

		CilMethodBody body = source.CilMethodBody!;
		CilInstructionCollection instructions = body.Instructions;
		// The opcode sequence the compiled body must match exactly, one entry per instruction; the
		// operands at indexes 2, 4, 5, 6, 9 and 11 are checked separately below.
		CilCode[] expected =
		[
			CilCode.Nop,
			CilCode.Ldarg_0,
			CilCode.Call,
			CilCode.Ldarg_1,
			CilCode.Newobj,
			CilCode.Call,
			CilCode.Callvirt,
			CilCode.Nop,
			CilCode.Ldarg_0,
			CilCode.Ldobj,
			CilCode.Stloc_0,
			CilCode.Br_S,
			CilCode.Ldloc_0,
			CilCode.Ret
		];
		// Beyond the opcodes, the body needs no handlers and one local of the builder type, and
		// the br.s at index 11 must jump to the very next instruction. ldobj must load the builder
		// type, and get_parts must return a core List`1 of the module's StyleSelectorPart struct.
		// newobj must build UQuery's PredicateWrapper`1 over the same element, with one
		// IVisualPredicateWrapper interface from this module. Each called member must also pass
		// HasUQuerySourceMember with its exact owner and signature.
		if (body.ExceptionHandlers.Count != 0
			|| !body.InitializeLocals
			|| body.LocalVariables.Count != 1
			|| !SignatureComparer.Default.Equals(body.LocalVariables[0].VariableType, storedBuilder)
			|| instructions.Count != expected.Length
			|| instructions.Where((instruction, index) => instruction.OpCode.Code != expected[index]).Any()
			|| instructions[11].Operand is not CilInstructionLabel { Instruction: { } label }
			|| label != instructions[12]
			|| instructions[9].Operand is not ITypeDefOrRef loadedBuilder
			|| !SignatureComparer.Default.Equals(loadedBuilder.ToTypeSignature(), storedBuilder)
			|| instructions[2].Operand is not IMethodDescriptor partsGetter
			|| instructions[4].Operand is not IMethodDescriptor wrapperConstructor
			|| instructions[5].Operand is not IMethodDescriptor predicateCreation
			|| instructions[6].Operand is not IMethodDescriptor partsAddInstruction
			|| partsGetter.Signature?.ReturnType is not GenericInstanceTypeSignature partsList
			|| partsList.IsValueType
			|| partsList.GenericType.FullName != "System.Collections.Generic.List`1"
			|| InteropRestoredTypeSupport.GetAssemblyName(partsList) is not ("netstandard" or "mscorlib")
			|| partsList.TypeArguments.Count != 1
			|| partsList.TypeArguments[0] is not TypeDefOrRefSignature selectorPart
			|| !selectorPart.IsValueType
			|| selectorPart.FullName != "UnityEngine.UIElements.StyleSelectorPart"
			|| selectorPart.Resolve()?.DeclaringModule != source.DeclaringModule
			|| wrapperConstructor.DeclaringType?.ToTypeSignature() is not GenericInstanceTypeSignature predicateWrapperCreation
			|| predicateWrapperCreation.IsValueType
			|| predicateWrapperCreation.GenericType.Name != "PredicateWrapper`1"
			|| predicateWrapperCreation.GenericType.DeclaringType?.FullName != "UnityEngine.UIElements.UQuery"
			|| predicateWrapperCreation.GenericType.Resolve() is not TypeDefinition predicateOwner
			|| predicateOwner.DeclaringModule != source.DeclaringModule
			|| !HasUQueryElementConstraint(predicateOwner)
			|| predicateWrapperCreation.TypeArguments.Count != 1
			|| !SignatureComparer.Default.Equals(predicateWrapperCreation.TypeArguments[0], storedBuilder.TypeArguments[0])
			|| predicateOwner.Interfaces.Count != 1
			|| predicateOwner.Interfaces[0].Interface?.Name != "IVisualPredicateWrapper"
			|| predicateOwner.Interfaces[0].Interface!.DeclaringType?.Resolve() != predicateOwner.DeclaringType
			|| ((ITypeDescriptor)predicateOwner.Interfaces[0].Interface!).Resolve() is not { DeclaringModule: not null } predicateInterface
			|| predicateInterface.DeclaringModule != source.DeclaringModule
			|| !HasUQuerySourceMember(partsGetter, storedBuilder, "get_parts", true, partsList)
			|| !HasUQuerySourceMember(wrapperConstructor, predicateWrapperCreation, ".ctor", true, source.DeclaringModule.CorLibTypeFactory.Void, predicateWrapper)
			|| !HasUQuerySourceMember(predicateCreation, selectorPart, "CreatePredicate", false, selectorPart, source.DeclaringModule.CorLibTypeFactory.Object)
			|| !HasUQuerySourceMember(partsAddInstruction, partsList, "Add", true, source.DeclaringModule.CorLibTypeFactory.Void, selectorPart))
		{
			return false;
		}

		// Only these three calls are handed back; the wrapper constructor is validated above but
		// not returned.
		getParts = partsGetter;
		createPredicate = predicateCreation;
		add = partsAddInstruction;
		return true;
	}
	/// <summary>
	/// True for a type with exactly one generic parameter that has no variance or
	/// special-constraint flags and one constraint whose full name equals TransitionElement and
	/// which resolves to a class in the same module as the type.
	/// </summary>
	private static bool HasUQueryElementConstraint(TypeDefinition type)
		=> type.GenericParameters.Count == 1
			&& type.GenericParameters[0].Attributes == default
			&& type.GenericParameters[0].Constraints.Count == 1
			&& type.GenericParameters[0].Constraints[0].Constraint is { } constraint
			&& constraint.FullName == TransitionElement
			&& constraint.Resolve() is { IsValueType: false, IsInterface: false } constraintType
			&& constraintType.DeclaringModule == type.DeclaringModule;

	/// <summary>
	/// Checks that a called member is the non-generic method name on owner, with instance or static
	/// form per hasThis and signature result(parameters), where the parameters are written in terms
	/// of the caller's types.
	/// </summary>
	private static bool HasUQuerySourceMember(IMethodDescriptor? method, TypeSignature owner, string name, bool hasThis, TypeSignature result, params TypeSignature[] parameters)
	{
		if (method is MethodSpecification || method?.Name != name || !SignatureComparer.Default.Equals(method.DeclaringType?.ToTypeSignature(), owner) || !InteropDelegateContracts.HasStandardConvention(method.Signature!) || method.Signature!.HasThis != hasThis || method.Signature.GenericParameterCount != 0)
		{
			return false;
		}

		// The reference's signature is instantiated with its declaring type's arguments before
		// comparing; for example List`1<StyleSelectorPart>.Add carries void(!0), which becomes
		// void(StyleSelectorPart) and so equals the expected Add signature.
		MethodSignature expected = hasThis ? MethodSignature.CreateInstance(result, parameters) : MethodSignature.CreateStatic(result, parameters);
		if (!SignatureComparer.Default.Equals(method.Signature.InstantiateGenericTypes(GenericContext.FromMethod(method)), expected))
		{
			return false;
		}
		// Core-library generic owners are not resolved; they are accepted only for instance Add on
		// List`1 or Invoke on Action`1 or Func`2, and any static member on them is refused.
		if (owner is GenericInstanceTypeSignature genericOwner && IsUQueryCoreReference(genericOwner.GenericType.ToTypeSignature()))
		{
			return hasThis
				? name == "Add" && genericOwner.GenericType.FullName == "System.Collections.Generic.List`1" || name == "Invoke" && genericOwner.GenericType.FullName is "System.Action`1" or "System.Func`2"
				: false;
		}

		// Any other member must resolve to a concrete, non-P/Invoke, non-generic definition on the
		// owner's type whose static flag agrees with hasThis and whose own signature equals the
		// reference's uninstantiated one.
		MethodDefinition? resolved = method.Resolve();
		return resolved is not null
			&& (object)resolved.DeclaringType == owner.Resolve()
			&& resolved.IsStatic != hasThis
			&& !resolved.IsAbstract
			&& !resolved.IsPInvokeImpl
			&& resolved.GenericParameters.Count == 0
			&& SignatureComparer.Default.Equals(method.Signature, resolved.Signature);
	}

	/// <summary>
	/// Expects an uninstantiated type: callers pass GenericType for instances, since an instance's
	/// full name carries its arguments and would match none of these names.
	/// </summary>
	private static bool IsUQueryCoreReference(TypeSignature type)
		=> InteropRestoredTypeSupport.GetAssemblyName(type) is "netstandard" or "mscorlib"
			&& type.FullName is "System.Object" or "System.Action`1" or "System.Func`2" or "System.Collections.Generic.List`1";

	/// <summary>
	/// Maps a source type to its rewritten context, returning null unless the lookup by the
	/// source's assembly and full name passes every identity check below.
	/// </summary>
	private static InteropTypeContext? GetUQueryNativeType(InteropRewriteContext context, InteropUnstripTypeResolver resolver, TypeSignature source)
	{
		InteropTypeContext? visible = context.TryGetTypeByName(InteropRestoredTypeSupport.GetAssemblyName(source), source.FullName);
		// Core types are taken as their found context's original definition rather than resolved
		// from source.
		TypeDefinition? expected = IsUQueryCoreReference(source) ? visible?.OriginalType : source.Resolve();
		// For example System.Collections.Generic.List`1 must map to a NewType named
		// Il2CppSystem.Collections.Generic.List`1, while a UnityEngine type keeps its name.
		// NewType must be a non-interface class even for structs, and a reverse lookup by the
		// definition's own assembly must return the same context. The raw resolver must reach that
		// same NewType, and the restoration plan must not reject the native identity.
		return expected is not null
			&& visible?.OriginalType is not null
			&& visible.ClassPointerFieldRef is not null
			&& expected.FullName == source.FullName
			&& expected.IsValueType == source.IsValueType
			&& visible.OriginalType.FullName == expected.FullName
			&& context.TryGetTypeByName(expected.DeclaringModule!.Assembly!.Name!, expected.FullName) == visible
			&& visible.OriginalType.IsValueType == expected.IsValueType
			&& !visible.OriginalType.IsEnum
			&& !visible.OriginalType.IsInterface
			&& !visible.NewType.IsInterface
			&& !visible.NewType.IsValueType
			&& visible.OriginalType.GenericParameters.Count == expected.GenericParameters.Count
			&& visible.NewType.GenericParameters.Count == expected.GenericParameters.Count
			&& visible.NewType.FullName == ((expected.Namespace == "System" || expected.Namespace == "System.Collections.Generic" ? "Il2Cpp" : "") + expected.FullName)
			&& resolver.ResolveRaw(source, true)?.Resolve() == visible.NewType
			&& InteropRestorationPlan.For(context).GetNativeIdentityRejection(source) is null
				? visible
				: null;
	}
}
