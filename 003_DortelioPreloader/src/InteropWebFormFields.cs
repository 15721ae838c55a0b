/*
 * Recognises the WWWForm type from the UnityWebRequestModule assembly and confirms that its source
 * definition, its original interop type and its generated type all have one exact expected shape.
 * HasOwner is the gate. It checks the type's identity, the eight static byte[] fields, the nine
 * instance methods and the constructor. It then compares the six instance fields against expected
 * generated signatures and scans the whole module for any other access to those fields.
 * TryDescribe maps each instance field by metadata token to a name, an accessor pair and a kind,
 * which HasOwner uses to pick each expected type. ImportAccessor imports the matching public
 * static accessor from NativeWebFormState by name.
 */
using System;
using System.Linq;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Cil;
using AsmResolver.PE.DotNet.Metadata.Tables;
using Il2CppInterop.Runtime.Injection;

namespace Dortelio.Preloader;

internal static class InteropWebFormFields
{
	/// <summary>
	/// Compared against the declaring assembly's name, not a module name.
	/// </summary>
	private const string ModuleName = "UnityEngine.UnityWebRequestModule";

	private const string OwnerName = "UnityEngine.WWWForm";

	/// <summary>
	/// Compared as a sorted set, so the order here does not matter; its length also fixes the
	/// expected count of static fields on the original type.
	/// </summary>
	private static readonly string[] StaticFields =
	[
		"dDash", "crlf", "contentTypeHeader", "dispositionHeader", "endQuote", "fileNameField", "ampersand", "equal"
	];

	/// <summary>
	/// A null type makes the null-conditional chain null, which differs from ModuleName, so null
	/// returns false.
	/// </summary>
	internal static bool IsOwner(TypeDefinition type)
	{
		if (type?.DeclaringModule.Assembly.Name != ModuleName || type.FullName != OwnerName)
		{
			return false;
		}

		return true;
	}

	/// <summary>
	/// Each block returns false on its first mismatch. The checks run in order: source type,
	/// original and generated types, static fields, instance methods, constructor, List`1 mapping,
	/// instance field types, then module-wide field usage.
	/// </summary>
	internal static bool HasOwner(TypeDefinition source, InteropTypeContext owner, InteropRuntimeReferences imports,
		InteropUnstripTypeResolver resolver)
	{
		// The source type must be TypeDef row 3 in a fixed module MVID, public and not nested. It
		// must have no generics, interfaces, attributes, nested types or explicit layout, and must
		// derive directly from System.Object.
		if (!IsOwner(source) || (source.DeclaringModule.Mvid != new Guid("e3e15492-8f90-4bae-ba37-bfac955d6ba2"))
		    || source.MetadataToken.ToInt32() != 0x2000003 ||
		    source.Attributes != (TypeAttributes.Public | TypeAttributes.BeforeFieldInit) ||
		    (object)source.DeclaringType != null || source.GenericParameters.Count != 0 ||
		    source.Interfaces.Count != 0 || source.CustomAttributes.Count != 0 || source.NestedTypes.Count != 0
		    || (object)source.ClassLayout != null || source.BaseType?.FullName != "System.Object")
		{
			return false;
		}

		TypeDefinition? original = owner.OriginalType;
		// The original type must be a plain concrete class with exactly the eight static byte[]
		// fields and two static non-virtual methods, one get_DefaultEncoding and the static
		// constructor. The generated type must live in the imports module, derive from
		// Il2CppSystem.Object and be what the resolver maps the source type to.
		if (original == null || original.IsValueType || original.IsInterface || original.IsAbstract ||
		    !IsOwner(original) || (object)original.DeclaringType != null || original.BaseType?.FullName != "System.Object"
		    || original.GenericParameters.Count != 0 || original.Interfaces.Count != 0 ||
		    (object)owner.ClassPointerFieldRef == null ||
		    owner.ComputedTypeSpecifics != InteropTypeContext.TypeSpecifics.ReferenceType ||
		    owner.NewType.FullName != OwnerName || (object)owner.NewType.DeclaringType != null || owner.NewType.IsValueType ||
		    owner.NewType.IsInterface || owner.NewType.GenericParameters.Count != 0 ||
		    owner.NewType.BaseType?.FullName != "Il2CppSystem.Object" ||
		    (object)owner.NewType.DeclaringModule != (object)imports.Module ||
		    (object)resolver.ResolveRaw(source.ToTypeSignature(), true)?.Resolve() != (object)owner.NewType ||
		    original.Fields.Count != StaticFields.Length || original.Fields.Any(field =>
			    !field.IsStatic || !IsByteArray(field.Signature?.FieldType)) ||
		    !original.Fields.Select(field => (string)field.Name).OrderBy(name => name)
			    .SequenceEqual(StaticFields.OrderBy(name => name)) || original.Methods.Count != 2
		    || original.Methods.Any(method => !method.IsStatic || method.IsVirtual || method.GenericParameters.Count != 0 ||
		                                      (method.Name != "get_DefaultEncoding" && method.Name != ".cctor")) ||
		    original.Methods.Count(method => method.Name == "get_DefaultEncoding") != 1)
		{
			return false;
		}

		// Fourteen fields with six instance fields leaves eight static ones. No instance field
		// name may already appear as a field or property on the generated type.
		FieldDefinition[] fields = source.Fields.Where(field => !field.IsStatic).ToArray();
		if (source.Fields.Count != 14 || fields.Length != 6 ||
		    fields.Any(field => !TryDescribe(field, out _)) || fields.Any(field =>
			    owner.NewType.Fields.Any(generated => generated.Name == field.Name) ||
			    owner.NewType.Properties.Any(property => property.Name == field.Name)))
		{
			return false;
		}
		// Each static source field needs an interop context with a pointer field, and that context
		// must come from a static field of the original type.
		foreach (FieldDefinition field in source.Fields.Where(field => field.IsStatic))
		{
			InteropFieldContext? context = owner.TryGetFieldByUnityAssemblyField(field);
			if (!StaticFields.Contains((string)field.Name) || !IsByteArray(field.Signature?.FieldType) ||
			    context?.PointerField == null || (object)context.OriginalField.DeclaringType != (object)original ||
			    !context.OriginalField.IsStatic)
			{
				return false;
			}
		}

		// Eleven methods with nine instance methods leaves two static ones. None of the nine may
		// already have an interop method mapping.
		MethodDefinition[] methods = source.Methods.Where(method => !method.IsStatic).ToArray();
		if (source.Methods.Count != 11 || methods.Length != 9 || methods.Any(method => !IsInstanceBody(method)) ||
		    methods.Select(method => method.MetadataToken.ToInt32()).Distinct().Count() != 9 ||
		    methods.Any(method => (object)owner.TryGetMethodByUnityAssemblyMethod(method) != null))
		{
			return false;
		}

		// The nine distinct tokens must all lie in the nine-value range checked by IsInstanceBody.
		// Each token from 0x6000007 to 0x600000F is therefore used exactly once, so Single always
		// finds one method here.
		var constructor = methods.Single(method => method.MetadataToken.ToInt32() == 0x6000007);
		if (constructor.Name != ".ctor" || constructor.Attributes != (MethodAttributes.SpecialName |
			                                                            MethodAttributes.RuntimeSpecialName |
			                                                            MethodAttributes.HideBySig |
			                                                            MethodAttributes.Public) || constructor.Signature!.ParameterTypes.Count != 0 ||
		    constructor.Signature.ReturnType is not CorLibTypeSignature { ElementType: ElementType.Void })
		{
			return false;
		}

		// The mscorlib List`1 and its generated Il2CppSystem counterpart are needed to build the
		// expected field types. A missing or oddly shaped mapping stops the check.
		InteropRewriteContext global = owner.AssemblyContext.GlobalContext;
		InteropTypeContext? managedListContext =
			global.TryGetTypeByName("mscorlib", "System.Collections.Generic.List`1");
		TypeDefinition? managedList = managedListContext?.OriginalType;
		if (managedList == null || managedList.IsValueType || managedList.IsInterface ||
		    managedList.FullName != "System.Collections.Generic.List`1" ||
		    managedList.DeclaringModule.Assembly.Name != "mscorlib" || managedList.GenericParameters.Count != 1 ||
		    managedListContext!.ClassPointerFieldRef == null ||
		    managedListContext.NewType.FullName != "Il2CppSystem.Collections.Generic.List`1" ||
		    managedListContext.NewType.GenericParameters.Count != 1 ||
		    managedListContext.NewType.IsValueType ||
		    managedListContext.NewType.IsInterface)
		{
			return false;
		}

		// Il2CppStructArray<byte> is the expected generated form of every byte[] value.
		var expectedArray = new GenericInstanceTypeSignature(imports.Il2CppStructArray.ToTypeDefOrRef(), false,
			imports.Module.CorLibTypeFactory.Byte);
		InteropRestorationPlan plan = InteropRestorationPlan.For(global);
		foreach (FieldDefinition field in fields)
		{
			TryDescribe(field, out (string Get, string Set, int Kind) access);
			// Kind 0 (formData) expects generated List<Il2CppStructArray<byte>>, and 1 to 3
			// (fieldNames, fileNames, types) expect List<string>. Kind 4 (boundary) expects the
			// struct array, and -1 (containsFiles) falls to bool.
			TypeSignature expected = access.Kind switch
			{
				0 => new GenericInstanceTypeSignature((ITypeDefOrRef)managedListContext.NewType, false, expectedArray),
				1 or 2 or 3 => new GenericInstanceTypeSignature(
					(ITypeDefOrRef)managedListContext.NewType,
					false, imports.Module.CorLibTypeFactory.String),
				4 => expectedArray,
				_ => imports.Module.CorLibTypeFactory.Boolean
			};
			// The plan must report neither managed-only storage nor a native identity rejection
			// for the source field type. The resolved type must also match the expected signature
			// exactly.
			if (plan.ContainsManagedOnlyStorage(field.Signature!.FieldType) ||
			    plan.GetNativeIdentityRejection(field.Signature.FieldType) != null ||
			    !SignatureComparer.Default.Equals(resolver.Resolve(field.Signature.FieldType), expected))
			{
				return false;
			}
		}

		// Any ldstr equal to one of the six field names rejects the type. So does any reference to
		// a WWWForm field with one of those names, unless it is an ldfld or stfld inside one of
		// the source type's own nine instance methods.
		foreach (MethodDefinition method in source.DeclaringModule.GetAllTypes().SelectMany(type => type.Methods))
		{
			if (method.CilMethodBody == null)
			{
				continue;
			}

			foreach (CilInstruction instruction in method.CilMethodBody.Instructions)
			{
				if (instruction.OpCode.Code == CilCode.Ldstr && instruction.Operand is string literal &&
				    fields.Any(field => field.Name == literal))
				{
					return false;
				}

				if (instruction.Operand is not IFieldDescriptor reference ||
				    reference.DeclaringType?.FullName != OwnerName ||
				    fields.All(field => field.Name != reference.Name))
				{
					continue;
				}

				// An accepted access must resolve to a described field of the source type, with
				// the same field signature and declaring-type signature as that definition.
				// Anything else falls through to false.
				if ((object)method.DeclaringType == (object)source && IsInstanceBody(method) &&
				    instruction.OpCode.Code is CilCode.Ldfld or CilCode.Stfld &&
				    reference.Resolve() is { } resolvedField && (object)resolvedField.DeclaringType == (object)source &&
				    TryDescribe(resolvedField, out _) &&
				    SignatureComparer.Default.Equals(reference.Signature, resolvedField.Signature) &&
				    SignatureComparer.Default.Equals(reference.DeclaringType.ToTypeSignature(), source.ToTypeSignature()))
				{
					continue;
				}

				return false;
			}
		}

		return true;
	}

	/// <summary>
	/// Works purely from the field's metadata token: the token minus 0x4000002 gives an offset from
	/// 0 to 5, and the field's name must match. For example, token 0x4000006 gives offset 4, name
	/// boundary, a byte[] type and the result (GetReference, SetReference, 4).
	/// </summary>
	internal static bool TryDescribe(FieldDefinition field, out (string Get, string Set, int Kind) access)
	{
		access = default;
		// A null field makes the subtraction null, so ?? gives -1 and the name lookup gives null.
		int offset = field?.MetadataToken.ToInt32() - 0x4000002 ?? -1;
		string? name = offset switch
		{
			0 => "formData",
			1 => "fieldNames",
			2 => "fileNames",
			3 => "types",
			4 => "boundary",
			5 => "containsFiles",
			_ => null
		};
		// The field must be a plain private field of the exact source type, with no constant, RVA
		// data, explicit offset, marshalling or attributes.
		if (field == null || !IsOwner(field.DeclaringType) ||
		    (field.DeclaringModule.Mvid != new Guid("e3e15492-8f90-4bae-ba37-bfac955d6ba2")) ||
		    field.DeclaringType!.MetadataToken.ToInt32() != 0x2000003 || field.Attributes != FieldAttributes.Private ||
		    field.Signature == null || field.Signature.HasThis ||
		    field.Constant != null || field.FieldRva != null ||
		    field.FieldOffset != null || field.HasFieldMarshal || field.MarshalDescriptor != null ||
		    field.CustomAttributes.Count != 0 || name == null || field.Name != name)
		{
			return false;
		}

		TypeSignature type = field.Signature.FieldType;
		// Offsets 0 to 3 must be a netstandard List`1 with one type argument: byte[] for offset 0
		// and string for offsets 1 to 3.
		if (offset < 4)
		{
			if (type is not GenericInstanceTypeSignature { IsValueType: false } list ||
			    list.GenericType.FullName != "System.Collections.Generic.List`1" ||
			    InteropRestoredTypeSupport.GetAssemblyName(list.GenericType.ToTypeSignature()) != "netstandard" ||
			    list.TypeArguments.Count != 1 ||
			    (offset == 0
				    ? !IsByteArray(list.TypeArguments[0])
				    : list.TypeArguments[0] is not CorLibTypeSignature { ElementType: ElementType.String }))
			{
				return false;
			}
		}
		else if (offset != 4
		         ? type is not CorLibTypeSignature { ElementType: ElementType.Boolean }
		         : !IsByteArray(type))
		{
			return false;
		}

		// containsFiles gets its own accessor pair with kind -1; every other field shares the
		// reference accessors with its offset as the kind.
		access = offset == 5
			? ("GetContainsFiles", "SetContainsFiles", -1)
			: ("GetReference", "SetReference", offset);
		return true;
	}

	/// <summary>
	/// Single throws if NativeWebFormState has no public static method with this name, or more than
	/// one, as with overloads.
	/// </summary>
	internal static IMethodDescriptor ImportAccessor(InteropRuntimeReferences imports, string name)
	{
		TypeDefinition stateType = imports.Module.DefaultImporter.ImportType(typeof(NativeWebFormState)).Resolve()!;
		return imports.Module.DefaultImporter
			.ImportMethod(stateType.Methods.Single(method => method.Name == name && method.IsPublic && method.IsStatic));
	}

	/// <summary>
	/// Only single-dimensional, zero-based arrays of byte match; null returns false.
	/// </summary>
	private static bool IsByteArray(TypeSignature? type)
	{
		return type is SzArrayTypeSignature { BaseType: CorLibTypeSignature { ElementType: ElementType.U1 } };
	}

	/// <summary>
	/// The token range covers exactly nine MethodDef rows, matching the nine instance methods
	/// HasOwner requires. Each method must also be public, non-virtual, IL-bodied, non-generic and
	/// an instance method with the standard calling convention.
	/// </summary>
	private static bool IsInstanceBody(MethodDefinition method)
	{
		int token = method.MetadataToken.ToInt32();
		return token is >= 0x6000007 and <= 0x600000F && !method.IsStatic && !method.IsVirtual &&
		       !method.IsAbstract && !method.IsPInvokeImpl && method.IsPublic &&
		       method.ImplAttributes == MethodImplAttributes.IL &&
		       method.CilMethodBody != null && method.GenericParameters.Count == 0 &&
		       InteropDelegateContracts.HasStandardConvention(method.Signature) && method.Signature!.HasThis &&
		       method.Signature.GenericParameterCount == 0;
	}
}
