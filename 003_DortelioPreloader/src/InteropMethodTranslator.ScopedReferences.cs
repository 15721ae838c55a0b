using System.Linq;

namespace Dortelio.Preloader
{
	internal sealed partial class InteropMethodTranslator
	{
		/// <summary>
		/// Returns true when the instruction belongs to a planned scoped reference and has been
		/// handled; copy then holds the first emitted instruction, or null after a failure. A false
		/// result lets the caller translate the instruction in the ordinary way.
		/// </summary>
		private bool TryTranslateScopedReference(AsmResolver.PE.DotNet.Cil.CilInstruction instruction, out AsmResolver.PE.DotNet.Cil.CilInstruction copy)
		{
			copy = null;
			// A failure recorded during planning stops every scoped-reference instruction at its
			// first visit, and returning true keeps the caller from translating it again as plain
			// IL.
			if (referenceFailure != null)
			{
				Fail("unsupported-scoped-reference", referenceFailureDetail, referenceFailure);
				return true;
			}
			if (referenceProducers.TryGetValue(instruction, out InteropMethodTranslator.AddressOperation location))
			{
				// A scoped parameter already is a reference held by the target's parameter at the
				// same index, so a plain ldarg replaces the address-producing instruction and no
				// location object is built.
				copy = location.IsScopedParameter ? body.Add(AsmResolver.PE.DotNet.Cil.CilOpCodes.Ldarg, target.Parameters[location.ScopedParameterIndex]) : EmitReferenceProducer(location);
				return true;
			}
			// Prefixes attached to a rewritten access become a nop, so the prefix still has an
			// emitted instruction to return as its copy.
			if (referencePrefixes.Contains(instruction))
			{
				copy = body.Add(AsmResolver.PE.DotNet.Cil.CilOpCodes.Nop);
				return true;
			}
			// Instructions found in none of the three maps are not scoped-reference code.
			if (!referenceUses.TryGetValue(instruction, out InteropMethodTranslator.ReferenceUse use))
			{
				return false;
			}
			copy = EmitReferenceUse(instruction, use);
			return true;
		}

		/// <summary>
		/// Leaves an InteropReferenceLocation for a managed address on the stack and returns the
		/// first emitted instruction. Rectangular-array and nested-field locations have their own
		/// emitters. Every other location pushes owner, index, runtime type, native field name and
		/// read-only flag, then calls the five-argument constructor.
		/// </summary>
		private AsmResolver.PE.DotNet.Cil.CilInstruction EmitReferenceProducer(InteropMethodTranslator.AddressOperation location)
		{
			if (location.RectangularRank != 0)
			{
				return EmitRectangularReferenceProducer(location);
			}
			if (location.IsNestedField)
			{
				return EmitNestedReferenceProducer(location);
			}
			AsmResolver.PE.DotNet.Cil.CilInstruction first = null;
			InteropMethodTranslator.AddressOperation returnedOwnerField;
			// A location reached through a field of a returned owner needs that owner first.
			if ((returnedOwnerField = location.ReturnedOwnerField) != null)
			{
				AsmResolver.DotNet.IMethodDefOrRef helper;
				// With a method pointer name, the three names go to
				// InteropNativeReferenceReturn.Acquire, instantiated over owner type, owner field
				// element and this location's element. That call is the whole sequence, so the
				// generic location construction below is skipped.
				if (location.ReturnedMethodPointerName != null)
				{
					first = body.Add(AsmResolver.PE.DotNet.Cil.CilOpCodes.Ldstr, location.ReturnedMethodPointerName);
					body.Add(AsmResolver.PE.DotNet.Cil.CilOpCodes.Ldstr, returnedOwnerField.NativeFieldPointerName);
					body.Add(AsmResolver.PE.DotNet.Cil.CilOpCodes.Ldstr, location.NativeFieldPointerName);
					helper = (AsmResolver.DotNet.IMethodDefOrRef)imports.Module.DefaultImporter.ImportMethod(typeof(Dortelio.Preloader.InteropNativeReferenceReturn).GetMethod("Acquire"));
					body.Add(AsmResolver.PE.DotNet.Cil.CilOpCodes.Call, AsmResolver.DotNet.MethodExtensions.MakeGenericInstanceMethod(helper, [
						returnedOwnerField.OwnerType,
						returnedOwnerField.Element,
						location.Element
					]));
					return first;
				}
				else
				{
					// Without a method pointer, the owner field is produced as a nested location
					// and read back with InteropNativeReferenceObject.Read. first keeps pointing
					// at this nested sequence, so the owner code emitted next does not become the
					// start.
					first = EmitNestedReferenceProducer(returnedOwnerField);
					helper = (AsmResolver.DotNet.IMethodDefOrRef)imports.Module.DefaultImporter.ImportMethod(typeof(Dortelio.Preloader.InteropNativeReferenceObject).GetMethod("Read"));
					body.Add(AsmResolver.PE.DotNet.Cil.CilOpCodes.Call, AsmResolver.DotNet.MethodExtensions.MakeGenericInstanceMethod(helper, [returnedOwnerField.Element]));
				}
			}
			AsmResolver.PE.DotNet.Cil.CilInstruction ownerStart = EmitAddressOwner(location);
			if (first == null)
			{
				first = ownerStart;
			}
			// A location without an owner local passes null as the owner argument.
			if (location.Owner == null)
			{
				body.Add(AsmResolver.PE.DotNet.Cil.CilOpCodes.Ldnull);
			}
			else
			{
				body.Add(AsmResolver.PE.DotNet.Cil.CilOpCodes.Ldloc, location.Owner);
			}
			// Non-array locations pass index 0, so fields and elements use the same constructor
			// argument list.
			if (!location.IsArray)
			{
				body.Add(AsmResolver.PE.DotNet.Cil.CilOpCodes.Ldc_I4, 0);
			}
			else
			{
				body.Add(AsmResolver.PE.DotNet.Cil.CilOpCodes.Ldloc, location.Index);
				// Native aggregate elements use the checked conversion, so an index outside the
				// int32 range throws OverflowException instead of wrapping; other arrays use the
				// unchecked conversion.
				body.Add(IsNativeAggregateLocation(location) ? AsmResolver.PE.DotNet.Cil.CilOpCodes.Conv_Ovf_I4 : AsmResolver.PE.DotNet.Cil.CilOpCodes.Conv_I4);
			}
			// Without a native field pointer name, both the runtime type and the name arguments
			// are null. Otherwise the owner type, or the static owner type when there is none,
			// supplies the runtime type.
			if (location.NativeFieldPointerName == null)
			{
				body.Add(AsmResolver.PE.DotNet.Cil.CilOpCodes.Ldnull);
				body.Add(AsmResolver.PE.DotNet.Cil.CilOpCodes.Ldnull);
			}
			else
			{
				EmitReferenceRuntimeType(location.OwnerType ?? location.StaticOwnerType);
				body.Add(AsmResolver.PE.DotNet.Cil.CilOpCodes.Ldstr, location.NativeFieldPointerName);
			}
			// Any ReadOnly value other than false pushes 1 for the read-only argument.
			body.Add(AsmResolver.PE.DotNet.Cil.CilOpCodes.Ldc_I4, location.ReadOnly != false ? 1 : 0);
			// The stack order must match the (object, int, Type, string, bool) constructor
			// exactly.
			body.Add(AsmResolver.PE.DotNet.Cil.CilOpCodes.Newobj, imports.Module.DefaultImporter.ImportMethod(typeof(Dortelio.Preloader.InteropReferenceLocation).GetConstructor([
				typeof(object),
				typeof(int),
				typeof(System.Type),
				typeof(string),
				typeof(bool)
			])));
			// Generic-parameter elements are validated by InteropNativeReferenceStorage and native
			// aggregates by InteropNativeReferenceAggregate. Each Validate is instantiated over
			// the element type and called right after construction.
			if (location.SourceElement is AsmResolver.DotNet.Signatures.GenericParameterSignature)
			{
				AsmResolver.DotNet.IMethodDefOrRef storageValidate = (AsmResolver.DotNet.IMethodDefOrRef)imports.Module.DefaultImporter.ImportMethod(typeof(Dortelio.Preloader.InteropNativeReferenceStorage).GetMethod("Validate"));
				body.Add(AsmResolver.PE.DotNet.Cil.CilOpCodes.Call, AsmResolver.DotNet.MethodExtensions.MakeGenericInstanceMethod(storageValidate, [location.Element]));
			}
			else if (IsNativeAggregateLocation(location))
			{
				AsmResolver.DotNet.IMethodDefOrRef aggregateValidate = (AsmResolver.DotNet.IMethodDefOrRef)imports.Module.DefaultImporter.ImportMethod(typeof(Dortelio.Preloader.InteropNativeReferenceAggregate).GetMethod("Validate"));
				body.Add(AsmResolver.PE.DotNet.Cil.CilOpCodes.Call, AsmResolver.DotNet.MethodExtensions.MakeGenericInstanceMethod(aggregateValidate, [location.Element]));
			}
			return first;
		}

		/// <summary>
		/// Pushes the native field pointer name and the read-only flag, then calls
		/// InteropNativeReferenceStorage.Field over the owner type and element type. The ldstr is
		/// returned as the start of the sequence.
		/// </summary>
		private AsmResolver.PE.DotNet.Cil.CilInstruction EmitNestedReferenceProducer(InteropMethodTranslator.AddressOperation location)
		{
			AsmResolver.PE.DotNet.Cil.CilInstruction result = body.Add(AsmResolver.PE.DotNet.Cil.CilOpCodes.Ldstr, location.NativeFieldPointerName);
			body.Add(AsmResolver.PE.DotNet.Cil.CilOpCodes.Ldc_I4, location.ReadOnly != false ? 1 : 0);
			AsmResolver.DotNet.IMethodDefOrRef helper = (AsmResolver.DotNet.IMethodDefOrRef)imports.Module.DefaultImporter.ImportMethod(typeof(Dortelio.Preloader.InteropNativeReferenceStorage).GetMethod("Field"));
			body.Add(AsmResolver.PE.DotNet.Cil.CilOpCodes.Call, AsmResolver.DotNet.MethodExtensions.MakeGenericInstanceMethod(helper, [
				location.OwnerType,
				location.Element
			]));
			return result;
		}

		/// <summary>
		/// Translates an instruction that consumes a planned reference. Calls go to
		/// EmitReferenceCall; nested-field accesses and the remaining loads, stores, copies,
		/// initobj and ldfld go through locals into EmitReferenceAccess. Returns the first emitted
		/// instruction, or null when the ldfld field translation fails.
		/// </summary>
		private AsmResolver.PE.DotNet.Cil.CilInstruction EmitReferenceUse(AsmResolver.PE.DotNet.Cil.CilInstruction instruction, InteropMethodTranslator.ReferenceUse use)
		{
			if (use.Call != null)
			{
				return EmitReferenceCall(use.Call);
			}
			if (use.NestedFieldRead != null || use.NestedFieldWrite != null)
			{
				// When both a nested read and a nested write are set, the write is used.
				InteropMethodTranslator.AddressOperation location = use.NestedFieldWrite ?? use.NestedFieldRead;
				// A leading nop gives the sequence a fixed first instruction whichever branch
				// follows.
				AsmResolver.PE.DotNet.Cil.CilInstruction result = body.Add(AsmResolver.PE.DotNet.Cil.CilOpCodes.Nop);
				AsmResolver.DotNet.Code.Cil.CilLocalVariable carrierValue = null;
				// For a write, the value is on top of the stack. It is converted to its storage
				// type and parked in a local before the nested location is produced, and is later
				// passed to the access as the value to store.
				if (use.NestedFieldWrite != null)
				{
					carrierValue = AddArrayLocal(location.Element);
					EmitArrayStoreConversion(ArrayStorageType(location.SourceElement));
					body.Add(AsmResolver.PE.DotNet.Cil.CilOpCodes.Stloc, carrierValue);
				}
				EmitNestedReferenceProducer(location);
				// The location is kept in a local so EmitReferenceAccess can load it more than
				// once and keep it alive after the access.
				AsmResolver.DotNet.Code.Cil.CilLocalVariable carrier = AddArrayLocal(imports.Module.DefaultImporter.ImportTypeSignature(typeof(Dortelio.Preloader.InteropReferenceLocation)));
				body.Add(AsmResolver.PE.DotNet.Cil.CilOpCodes.Stloc, carrier);
				EmitReferenceAccess(location, carrier, carrierValue);
				return result;
			}
			AsmResolver.PE.DotNet.Cil.CilCode code = instruction.OpCode.Code;
			InteropMethodTranslator.AddressOperation useLocation = use.Location;
			AsmResolver.DotNet.Signatures.TypeSignature locationType = imports.Module.DefaultImporter.ImportTypeSignature(typeof(Dortelio.Preloader.InteropReferenceLocation));
			AsmResolver.DotNet.Code.Cil.CilLocalVariable useCarrier = AddArrayLocal(locationType);
			AsmResolver.DotNet.Code.Cil.CilLocalVariable useValue = null;
			AsmResolver.PE.DotNet.Cil.CilInstruction first = body.Add(AsmResolver.PE.DotNet.Cil.CilOpCodes.Nop);
			// Aggregate copies and initobj go to whole-aggregate helpers instead of element
			// accessors.
			if (IsNativeAggregateLocation(useLocation) && (use.CopySource != null || code == AsmResolver.PE.DotNet.Cil.CilCode.Initobj))
			{
				AsmResolver.DotNet.Code.Cil.CilLocalVariable sourceCarrier = null;
				// For a copy, the source location lies above the destination on the stack, so it
				// is stored first and the destination goes to useCarrier.
				if (use.CopySource != null)
				{
					sourceCarrier = AddArrayLocal(locationType);
					body.Add(AsmResolver.PE.DotNet.Cil.CilOpCodes.Stloc, sourceCarrier);
				}
				body.Add(AsmResolver.PE.DotNet.Cil.CilOpCodes.Stloc, useCarrier);
				body.Add(AsmResolver.PE.DotNet.Cil.CilOpCodes.Ldloc, useCarrier);
				if (sourceCarrier != null)
				{
					body.Add(AsmResolver.PE.DotNet.Cil.CilOpCodes.Ldloc, sourceCarrier);
				}
				// The stack then holds the destination alone for Initialize, or destination and
				// source for Copy. Either helper is instantiated over the element type.
				AsmResolver.DotNet.IMethodDefOrRef helper = (AsmResolver.DotNet.IMethodDefOrRef)imports.Module.DefaultImporter.ImportMethod(typeof(Dortelio.Preloader.InteropNativeReferenceAggregate).GetMethod((sourceCarrier == null) ? "Initialize" : "Copy"));
				body.Add(AsmResolver.PE.DotNet.Cil.CilOpCodes.Call, AsmResolver.DotNet.MethodExtensions.MakeGenericInstanceMethod(helper, [useLocation.Element]));
				return first;
			}
			// A non-aggregate copy reads the source, stores the value in useValue and then writes
			// it through useCarrier below.
			if (use.CopySource != null)
			{
				AsmResolver.DotNet.Code.Cil.CilLocalVariable sourceCarrier = AddArrayLocal(locationType);
				body.Add(AsmResolver.PE.DotNet.Cil.CilOpCodes.Stloc, sourceCarrier);
				body.Add(AsmResolver.PE.DotNet.Cil.CilOpCodes.Stloc, useCarrier);
				EmitReferenceAccess(use.CopySource, sourceCarrier, null);
				useValue = AddArrayLocal(useLocation.Element);
				body.Add(AsmResolver.PE.DotNet.Cil.CilOpCodes.Stloc, useValue);
			}
			else
			{
				// For a store, the value sits above the location, so it is converted and stored to
				// useValue before the location is popped into useCarrier. For initobj only the
				// location is on the stack, so useValue is zeroed with ldloca and initobj instead,
				// and that default value is what the write stores.
				if (IsScopedReferenceWrite(code))
				{
					useValue = AddArrayLocal(useLocation.Element);
					if (code != AsmResolver.PE.DotNet.Cil.CilCode.Initobj)
					{
						EmitArrayStoreConversion(ArrayStorageType(useLocation.SourceElement));
						body.Add(AsmResolver.PE.DotNet.Cil.CilOpCodes.Stloc, useValue);
					}
				}
				body.Add(AsmResolver.PE.DotNet.Cil.CilOpCodes.Stloc, useCarrier);
				if (code == AsmResolver.PE.DotNet.Cil.CilCode.Initobj)
				{
					body.Add(AsmResolver.PE.DotNet.Cil.CilOpCodes.Ldloca, useValue);
					body.Add(AsmResolver.PE.DotNet.Cil.CilOpCodes.Initobj, useLocation.Element.ToTypeDefOrRef());
				}
			}
			// With useValue set this emits a write; otherwise it emits a read that leaves the
			// element value on the stack.
			EmitReferenceAccess(useLocation, useCarrier, useValue);
			// An ldfld through a reference first reads the whole element into a local, then
			// applies the field load to that local: by address for value types, by value for
			// objects. A null from TranslateField signals failure and is passed on.
			if (code == AsmResolver.PE.DotNet.Cil.CilCode.Ldfld)
			{
				AsmResolver.DotNet.Code.Cil.CilLocalVariable readValue = AddArrayLocal(useLocation.Element);
				body.Add(AsmResolver.PE.DotNet.Cil.CilOpCodes.Stloc, readValue);
				body.Add(useLocation.Element.IsValueType ? AsmResolver.PE.DotNet.Cil.CilOpCodes.Ldloca : AsmResolver.PE.DotNet.Cil.CilOpCodes.Ldloc, readValue);
				if (TranslateField(AsmResolver.PE.DotNet.Cil.CilOpCodes.Ldfld, (AsmResolver.DotNet.IFieldDescriptor)instruction.Operand) == null)
				{
					return null;
				}
				// For object elements, the read local is kept alive after the field load.
				if (!useLocation.Element.IsValueType)
				{
					EmitAddressKeepAlive(readValue);
				}
			}
			else if (useValue == null)
			{
				// Plain reads get the conversion that matches the original load opcode.
				EmitReferenceLoadConversion(code);
			}
			return first;
		}

		/// <summary>
		/// Emits a read of the location in carrier, leaving the value on the stack, when
		/// carrierValue is null, and a write of carrierValue otherwise. Aggregate and native-value
		/// locations use generic Read/Write helpers. Managed locations reload owner and index from
		/// the carrier and call an array accessor or the location's getter or setter.
		/// </summary>
		private void EmitReferenceAccess(InteropMethodTranslator.AddressOperation location, AsmResolver.DotNet.Code.Cil.CilLocalVariable carrier, AsmResolver.DotNet.Code.Cil.CilLocalVariable carrierValue)
		{
			if (IsNativeAggregateLocation(location))
			{
				body.Add(AsmResolver.PE.DotNet.Cil.CilOpCodes.Ldloc, carrier);
				if (carrierValue != null)
				{
					body.Add(AsmResolver.PE.DotNet.Cil.CilOpCodes.Ldloc, carrierValue);
				}
				AsmResolver.DotNet.IMethodDefOrRef aggregateAccessor = (AsmResolver.DotNet.IMethodDefOrRef)imports.Module.DefaultImporter.ImportMethod(typeof(Dortelio.Preloader.InteropNativeReferenceAggregate).GetMethod((carrierValue == null) ? "Read" : "Write"));
				body.Add(AsmResolver.PE.DotNet.Cil.CilOpCodes.Call, AsmResolver.DotNet.MethodExtensions.MakeGenericInstanceMethod(aggregateAccessor, [location.Element]));
				return;
			}
			if (location.UsesNativeValueAccess)
			{
				body.Add(AsmResolver.PE.DotNet.Cil.CilOpCodes.Ldloc, carrier);
				if (carrierValue != null)
				{
					body.Add(AsmResolver.PE.DotNet.Cil.CilOpCodes.Ldloc, carrierValue);
				}
				// IsNativeReferenceValue chooses InteropNativeReferenceObject over
				// InteropNativeReferenceValue; either is instantiated over the element type.
				AsmResolver.DotNet.IMethodDefOrRef valueAccessor = (AsmResolver.DotNet.IMethodDefOrRef)imports.Module.DefaultImporter.ImportMethod(((IsNativeReferenceValue(location) ? typeof(Dortelio.Preloader.InteropNativeReferenceObject) : typeof(Dortelio.Preloader.InteropNativeReferenceValue)).GetMethod((carrierValue == null) ? "Read" : "Write")));
				body.Add(AsmResolver.PE.DotNet.Cil.CilOpCodes.Call, AsmResolver.DotNet.MethodExtensions.MakeGenericInstanceMethod(valueAccessor, [location.Element]));
				return;
			}
			// The managed path rebuilds the accessor arguments in order: the owner cast back to
			// its type, then the index for arrays, then the value for writes.
			if (location.OwnerType != null)
			{
				body.Add(AsmResolver.PE.DotNet.Cil.CilOpCodes.Ldloc, carrier);
				body.Add(AsmResolver.PE.DotNet.Cil.CilOpCodes.Callvirt, imports.Module.DefaultImporter.ImportMethod(typeof(Dortelio.Preloader.InteropReferenceLocation).GetProperty("Owner").GetMethod));
				body.Add(AsmResolver.PE.DotNet.Cil.CilOpCodes.Castclass, location.OwnerType.ToTypeDefOrRef());
			}
			if (location.IsArray)
			{
				body.Add(AsmResolver.PE.DotNet.Cil.CilOpCodes.Ldloc, carrier);
				body.Add(AsmResolver.PE.DotNet.Cil.CilOpCodes.Callvirt, imports.Module.DefaultImporter.ImportMethod(typeof(Dortelio.Preloader.InteropReferenceLocation).GetProperty("Index").GetMethod));
			}
			if (carrierValue != null)
			{
				body.Add(AsmResolver.PE.DotNet.Cil.CilOpCodes.Ldloc, carrierValue);
			}
			// Reads of native reference arrays also pass the location's IsReadOnly flag; writes do
			// not.
			if (IsNativeReferenceArrayAddress(location))
			{
				if (carrierValue == null)
				{
					body.Add(AsmResolver.PE.DotNet.Cil.CilOpCodes.Ldloc, carrier);
					body.Add(AsmResolver.PE.DotNet.Cil.CilOpCodes.Callvirt, imports.Module.DefaultImporter.ImportMethod(typeof(Dortelio.Preloader.InteropReferenceLocation).GetProperty("IsReadOnly").GetMethod));
				}
				EmitReferenceArrayAccessor(carrierValue != null, location.Element);
			}
			else if (location.IsArray)
			{
				EmitArrayAccessor(carrierValue != null, location.Element);
			}
			else
			{
				body.Add(AsmResolver.PE.DotNet.Cil.CilOpCodes.Call, imports.Module.DefaultImporter.ImportMethod((carrierValue == null) ? location.Getter : location.Setter));
			}
			// The carrier is kept alive past the access, and so is the written value when it is an
			// object.
			EmitAddressKeepAlive(carrier);
			if (carrierValue != null && !location.Element.IsValueType)
			{
				EmitAddressKeepAlive(carrierValue);
			}
		}

		/// <summary>
		/// Plans a call on a tracked receiver to an instance method of a non-generic value type. It
		/// follows methods that only forward their arguments to another method of the same type
		/// until it reaches an internal-call method, which TryPlanInternalReferenceCall plans.
		/// Returns false with use null when the chain leaves the type, loops, or reaches a method
		/// that is neither a pure forwarder nor a bodyless internal call.
		/// </summary>
		private bool TryPlanForwardedInternalReferenceCall(AsmResolver.PE.DotNet.Cil.CilInstruction instruction, AsmResolver.DotNet.IMethodDescriptor method, InteropMethodTranslator.ReferenceOrigins[] consumed, out InteropMethodTranslator.ReferenceUse use)
		{
			use = null;
			AsmResolver.DotNet.TypeDefinition declaringType = method.DeclaringType?.Resolve();
			// consumed holds one entry per argument including the receiver, and the receiver entry
			// must be non-null.
			if (instruction.OpCode.Code != AsmResolver.PE.DotNet.Cil.CilCode.Call || declaringType == null || !declaringType.IsValueType || declaringType.GenericParameters.Count != 0 || !method.Signature.HasThis || consumed.Length != method.Signature.ParameterTypes.Count + 1 || consumed[0] == null)
			{
				return false;
			}
			InteropTypeContext typeContext = context.TryGetAssemblyByName((string)declaringType.DeclaringModule.Assembly.Name)?.TryGetTypeByName(declaringType.FullName);
			// The type must be known to the interop context with an original type, and the
			// resolver must map it to the context's new type.
			if (typeContext?.OriginalType == null || resolver.ResolveRaw(declaringType.ToTypeSignature(), true)?.Resolve() != typeContext.NewType)
			{
				return false;
			}
			// seen ends the walk if forwarders call each other in a cycle.
			System.Collections.Generic.HashSet<AsmResolver.DotNet.MethodDefinition> seen = [];
			AsmResolver.DotNet.IMethodDescriptor current = method;
			// Each step must resolve to a non-generic, non-virtual, non-abstract, non-constructor,
			// non-synchronized method of the same type. It also needs standard convention, a
			// static flag consistent with HasThis, and a signature equal to the descriptor that
			// referenced it. Example: S.A's body is ldarg.0, ldarg.1, call S.B, ret, and B is an
			// internal call, so the plan is made for B with the original consumed origins.
			while (current is not AsmResolver.DotNet.MethodSpecification && current.Resolve() is AsmResolver.DotNet.MethodDefinition sourceMethod && seen.Add(sourceMethod) && sourceMethod.DeclaringType == declaringType && !sourceMethod.IsConstructor && !sourceMethod.IsVirtual && !sourceMethod.IsAbstract && sourceMethod.GenericParameters.Count == 0 && sourceMethod.Signature.GenericParameterCount == 0 && sourceMethod.IsStatic != sourceMethod.Signature.HasThis && InteropDelegateContracts.HasStandardConvention(sourceMethod.Signature) && AsmResolver.DotNet.Signatures.SignatureComparer.Default.Equals(current.Signature, sourceMethod.Signature) && (sourceMethod.ImplAttributes & AsmResolver.PE.DotNet.Metadata.Tables.MethodImplAttributes.Synchronized) == 0)
			{
				if ((sourceMethod.ImplAttributes & AsmResolver.PE.DotNet.Metadata.Tables.MethodImplAttributes.InternalCall) != 0)
				{
					// An internal call that also has a body does not qualify.
					return !sourceMethod.HasMethodBody && TryPlanInternalReferenceCall(instruction, current, consumed, out use);
				}
				// Any other step needs a restored body that is a pure forwarder, and current then
				// moves to the forwarded target.
				if (typeContext.TryGetRestoredBody(sourceMethod) == null || !TryGetArgumentForwarder(sourceMethod, out current))
				{
					return false;
				}
			}
			return false;
		}

		/// <summary>
		/// Recognizes a body that loads every argument in order and calls a method of the same type
		/// with the same argument count, argument types and return type. The body must then return
		/// that call's result, and target receives the callee.
		/// </summary>
		private static bool TryGetArgumentForwarder(AsmResolver.DotNet.MethodDefinition source, out AsmResolver.DotNet.IMethodDescriptor target)
		{
			target = null;
			// Only IL bodies, where the CodeTypeMask bits are zero, without exception handlers are
			// accepted.
			if (!source.HasMethodBody || source.CilMethodBody.ExceptionHandlers.Count != 0 || (source.ImplAttributes & AsmResolver.PE.DotNet.Metadata.Tables.MethodImplAttributes.CodeTypeMask) != 0)
			{
				return false;
			}
			AsmResolver.PE.DotNet.Cil.CilInstruction[] code = source.CilMethodBody.Instructions.Where(delegate(AsmResolver.PE.DotNet.Cil.CilInstruction instruction)
			{
				return instruction.OpCode.Code != AsmResolver.PE.DotNet.Cil.CilCode.Nop;
			}).ToArray();
			// start counts the arguments including this. For an instance method with two
			// parameters it is 3: code[0..2] must be the loads, code[3] the call, and the return
			// check starts at code[4].
			int start = source.Signature.ParameterTypes.Count + (source.Signature.HasThis ? 1 : 0);
			if (code.Length < start + 2 || code[start].OpCode.Code != AsmResolver.PE.DotNet.Cil.CilCode.Call || code[start].Operand is not AsmResolver.DotNet.IMethodDescriptor descriptor || descriptor is AsmResolver.DotNet.MethodSpecification || descriptor.DeclaringType?.Resolve() != source.DeclaringType || descriptor.Signature == null || descriptor.Signature.GenericParameterCount != 0 || !InteropDelegateContracts.HasStandardConvention(descriptor.Signature) || !AsmResolver.DotNet.Signatures.SignatureComparer.Default.Equals(source.Signature.ReturnType, descriptor.Signature.ReturnType) || descriptor.Signature.ParameterTypes.Count + (descriptor.Signature.HasThis ? 1 : 0) != start)
			{
				return false;
			}
			static AsmResolver.DotNet.Signatures.TypeSignature ForwardedArgumentType(AsmResolver.DotNet.IMethodDescriptor method, int index)
			{
				// The implicit this of an instance method is compared as a by-ref of the declaring
				// type, so a static method whose first parameter is ref S can line up with an
				// instance method of S.
				return !method.Signature.HasThis ? method.Signature.ParameterTypes[index] : index == 0 ? AsmResolver.DotNet.TypeDescriptorExtensions.MakeByReferenceType((AsmResolver.DotNet.ITypeDescriptor)method.DeclaringType.ToTypeSignature()) : method.Signature.ParameterTypes[index - 1];
			}
			for (int index = 0; index < start; index++)
			{
				// Argument i must be loaded at position i and have the same type on both sides.
				if (ForwardedArgumentIndex(code[index], source) != index || !AsmResolver.DotNet.Signatures.SignatureComparer.Default.Equals(ForwardedArgumentType(source, index), ForwardedArgumentType(descriptor, index)))
				{
					return false;
				}
			}
			if (!HasForwardedReturn(source, code, start + 1))
			{
				return false;
			}
			target = descriptor;
			return true;
		}

		/// <summary>
		/// Maps an ldarg instruction to the argument slot it loads, or returns -1 for anything
		/// else. Long forms take the index from the Parameter operand's MethodSignatureIndex.
		/// </summary>
		private static int ForwardedArgumentIndex(AsmResolver.PE.DotNet.Cil.CilInstruction instruction, AsmResolver.DotNet.MethodDefinition method)
		{
			return instruction.OpCode.Code switch
			{
				AsmResolver.PE.DotNet.Cil.CilCode.Ldarg_0 => 0,
				AsmResolver.PE.DotNet.Cil.CilCode.Ldarg_1 => 1,
				AsmResolver.PE.DotNet.Cil.CilCode.Ldarg_2 => 2,
				AsmResolver.PE.DotNet.Cil.CilCode.Ldarg_3 => 3,
				AsmResolver.PE.DotNet.Cil.CilCode.Ldarg or AsmResolver.PE.DotNet.Cil.CilCode.Ldarg_S when instruction.Operand is AsmResolver.DotNet.Collections.Parameter parameter => parameter.MethodSignatureIndex,
				_ => -1
			};
		}

		/// <summary>
		/// Checks what follows the forwarded call. With no locals, a single ret must follow. With
		/// exactly one local of the non-void return type, the tail must be stloc, an optional br to
		/// the very next instruction, ldloc and ret, with nothing after; for example call; stloc.0;
		/// br.s L; L: ldloc.0; ret.
		/// </summary>
		private static bool HasForwardedReturn(AsmResolver.DotNet.MethodDefinition forwarder, AsmResolver.PE.DotNet.Cil.CilInstruction[] instructions, int returnStart)
		{
			AsmResolver.DotNet.Code.Cil.CilLocalVariableCollection locals = forwarder.CilMethodBody.LocalVariables;
			if (locals.Count == 0)
			{
				return instructions.Length == returnStart + 1 && instructions[returnStart].OpCode.Code == AsmResolver.PE.DotNet.Cil.CilCode.Ret;
			}
			if (locals.Count != 1 || forwarder.Signature.ReturnType.ElementType == AsmResolver.PE.DotNet.Metadata.Tables.ElementType.Void || !AsmResolver.DotNet.Signatures.SignatureComparer.Default.Equals(locals[0].VariableType, forwarder.Signature.ReturnType) || instructions.Length < returnStart + 3 || !IsForwardedReturnLocal(instructions[returnStart], locals[0], store: true))
			{
				return false;
			}
			int finalLoadIndex = returnStart + 1;
			if (instructions[finalLoadIndex].OpCode.Code == AsmResolver.PE.DotNet.Cil.CilCode.Br || instructions[finalLoadIndex].OpCode.Code == AsmResolver.PE.DotNet.Cil.CilCode.Br_S)
			{
				// The branch must target the following instruction, so skipping over it leaves
				// control flow unchanged.
				if (instructions[finalLoadIndex].Operand is not AsmResolver.PE.DotNet.Cil.CilInstructionLabel label || label.Instruction != instructions[finalLoadIndex + 1])
				{
					return false;
				}
				finalLoadIndex++;
			}
			return instructions.Length == finalLoadIndex + 2 && IsForwardedReturnLocal(instructions[finalLoadIndex], locals[0], store: false) && instructions[finalLoadIndex + 1].OpCode.Code == AsmResolver.PE.DotNet.Cil.CilCode.Ret;
		}

		/// <summary>
		/// The short _0 forms are accepted without checking the operand because the caller has
		/// already required exactly one local.
		/// </summary>
		private static bool IsForwardedReturnLocal(AsmResolver.PE.DotNet.Cil.CilInstruction instruction, AsmResolver.DotNet.Code.Cil.CilLocalVariable local, bool store)
		{
			if (!store)
			{
				return instruction.OpCode.Code switch
				{
					AsmResolver.PE.DotNet.Cil.CilCode.Ldloc_0 => true,
					AsmResolver.PE.DotNet.Cil.CilCode.Ldloc or AsmResolver.PE.DotNet.Cil.CilCode.Ldloc_S => instruction.Operand == local,
					_ => false
				};
			}
			return instruction.OpCode.Code switch
			{
				AsmResolver.PE.DotNet.Cil.CilCode.Stloc_0 => true,
				AsmResolver.PE.DotNet.Cil.CilCode.Stloc or AsmResolver.PE.DotNet.Cil.CilCode.Stloc_S => instruction.Operand == local,
				_ => false
			};
		}

		/// <summary>
		/// Replaces beq, bne.un or ceq between two native array references, or a reference and
		/// null, with a call to InteropNativeReferenceIdentity.AreEqual. beq becomes brtrue and
		/// bne.un becomes brfalse on its result, while ceq keeps the result. Returns false when an
		/// operand is unknown, both operands are null, or either is not such a reference.
		/// </summary>
		private bool TryTranslateNativeReferenceIdentity(AsmResolver.PE.DotNet.Cil.CilInstruction instruction, out AsmResolver.PE.DotNet.Cil.CilInstruction copy)
		{
			copy = null;
			if ((instruction.OpCode.Code != AsmResolver.PE.DotNet.Cil.CilCode.Beq && instruction.OpCode.Code != AsmResolver.PE.DotNet.Cil.CilCode.Bne_Un && instruction.OpCode.Code != AsmResolver.PE.DotNet.Cil.CilCode.Ceq) || !TryGetStackValue(instruction, 1, out InteropMethodTranslator.StackValue right) || !TryGetStackValue(instruction, 0, out InteropMethodTranslator.StackValue left) || left.IsNull && right.IsNull || !IsNativeIdentityOperand(left) || !IsNativeIdentityOperand(right))
			{
				return false;
			}
			// A branch without a label operand cannot be redirected, so it is reported as a
			// failure and returned as handled.
			if (instruction.OpCode.Code != AsmResolver.PE.DotNet.Cil.CilCode.Ceq && instruction.Operand is not AsmResolver.PE.DotNet.Cil.CilInstructionLabel)
			{
				Fail("unsupported-reference-identity-branch", "A native identity branch requires an instruction label.", instruction);
				return true;
			}
			copy = body.Add(AsmResolver.PE.DotNet.Cil.CilOpCodes.Call, imports.Module.DefaultImporter.ImportMethod(typeof(Dortelio.Preloader.InteropNativeReferenceIdentity).GetMethod("AreEqual")));
			if (instruction.OpCode.Code != AsmResolver.PE.DotNet.Cil.CilCode.Ceq)
			{
				body.Add(instruction.OpCode.Code == AsmResolver.PE.DotNet.Cil.CilCode.Beq ? AsmResolver.PE.DotNet.Cil.CilOpCodes.Brtrue : AsmResolver.PE.DotNet.Cil.CilOpCodes.Brfalse, CopyBranchLabel((AsmResolver.PE.DotNet.Cil.CilInstructionLabel)instruction.Operand));
			}
			return true;
		}

		private bool IsNativeIdentityOperand(InteropMethodTranslator.StackValue value)
		{
			// A null operand qualifies. Any other value must have a known non-value type whose
			// address element is a native array reference.
			return value.IsNull || (value.Type != null && !InteropTypeReferences.IsValueType(value.Type) && TryGetAddressElement(value.Type, out AsmResolver.DotNet.Signatures.TypeSignature element) && IsNativeArrayReference(element));
		}
	}
}
