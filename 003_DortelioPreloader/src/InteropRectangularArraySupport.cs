/*
 * Maps non-vector array signatures to generated wrapper types while interop assemblies are
 * rewritten, and falls back to the opaque object base when a shape can't be represented.
 * TryResolve checks the shape with CanRepresent, then describes the element to get an identity key
 * and an owning assembly. It declares at most one wrapper per key through
 * InteropRectangularArrayRuntimeEmitter and caches it in a per-context State. Complete fills the
 * bodies of the wrappers declared so far once the native System.Array methods have been generated.
 * Wrappers declared after Complete are filled as soon as they are declared. Find and NativeMethod
 * let the emitter look up wrappers and the generated System.Array methods.
 */
namespace Dortelio.Preloader;

internal static class InteropRectangularArraySupport
{
	/// <summary>
	/// On success, returns a signature for the shared wrapper type, imported into imports.Module.
	/// On failure, returns false with the reason from CanRepresent or TryDescribeElement, and
	/// rewritten stays null.
	/// </summary>
	internal static bool TryResolve(
		InteropRewriteContext context,
		InteropRuntimeReferences imports,
		AsmResolver.DotNet.Signatures.ArrayBaseTypeSignature array,
		out AsmResolver.DotNet.Signatures.TypeSignature rewritten,
		out string reason
	)
	{
		rewritten = null;
		// CanRepresent already describes the element, but only to validate it. The element, owner
		// and key are needed here, so the description is repeated.
		if (!InteropRectangularArraySupport.CanRepresent(context, array, out reason))
		{
			return false;
		}

		if (!InteropRectangularArraySupport.TryDescribeElement(
			context,
			array.BaseType,
			out InteropTypeContext element,
			out InteropAssemblyContext owner,
			out string key,
			out reason
		))
		{
			return false;
		}

		// State is created lazily per context. The weak table keys on the context instance, so the
		// cache lives exactly as long as that rewrite context.
		InteropRectangularArraySupport.State state = InteropRectangularArraySupport.States.GetValue(
			context,
			_ => new InteropRectangularArraySupport.State()
		);
		// The element identity lacks the outer rank, so it is appended. For example, int[,] gives
		// "<mscorlib full name>:System.Int32:rank=2", which keeps it apart from int[,,].
		key += ":rank=" + array.Rank.ToString();
		if (!state.Wrappers.TryGetValue(key, out InteropRectangularArraySupport.Wrapper wrapper))
		{
			wrapper = InteropRectangularArrayRuntimeEmitter.Declare(
				context,
				element,
				owner,
				array.BaseType,
				InteropRectangularArraySupport.RewriteElement(context, owner, array.BaseType),
				key,
				array.Rank
			);
			state.Wrappers.Add(key, wrapper);
			// Complete only loops over wrappers that already exist, so a wrapper added after it
			// ran must be filled here. UnavailableReason can't be set on this path, because
			// CanRepresent would have rejected the shape; that makes Fill rather than
			// FillUnavailable correct.
			if (state.BodiesReady)
			{
				InteropRectangularArrayRuntimeEmitter.Fill(context, wrapper);
			}
		}

		// The wrapper lives in the owner's new assembly, so it is imported into the module that
		// will use the signature.
		rewritten = imports.Module.DefaultImporter.ImportTypeSignature(wrapper.Type.ToTypeSignature());
		return true;
	}

	/// <summary>
	/// Rejects a shape on any of these: a bad rank, an element that can't be described, missing
	/// mscorlib Array/Type/Object types, a missing one of the eight System.Array methods, or an
	/// unavailable reason recorded by Complete.
	/// </summary>
	internal static bool CanRepresent(
		InteropRewriteContext context,
		AsmResolver.DotNet.Signatures.ArrayBaseTypeSignature array,
		out string reason
	)
	{
		reason = null;
		// SzArrayTypeSignature is the single-dimension zero-based vector T[], so it is excluded. A
		// rank-1 general array is still accepted.
		if (array is AsmResolver.DotNet.Signatures.SzArrayTypeSignature || array.Rank is < 1 or > 32)
		{
			reason = "unsupported-rectangular-rank: Expected a nonvector rank from 1 through 32.";
			return false;
		}

		if (!InteropRectangularArraySupport.TryDescribeElement(
			context,
			array.BaseType,
			out _,
			out _,
			out _,
			out reason
		))
		{
			return false;
		}

		// mscorlib is looked up by name here, not through context.CorLib.
		InteropAssemblyContext corLib = context.TryGetAssemblyByName("mscorlib");
		InteropTypeContext arrayType = corLib?.TryGetTypeByName("System.Array");
		if (arrayType?.OriginalType is null ||
			corLib.TryGetTypeByName("System.Type")?.OriginalType is null ||
			corLib.TryGetTypeByName("System.Object")?.OriginalType is null ||
			!InteropRectangularArraySupport.HasNativeArraySurface(arrayType))
		{
			reason = "rectangular-native-surface-unavailable: Native System.Array shape/indexing APIs or element identity are absent.";
			return false;
		}

		// TryGetValue is used rather than GetValue, so asking the question never creates State.
		// Only Complete sets UnavailableReason.
		if (InteropRectangularArraySupport.States.TryGetValue(context, out InteropRectangularArraySupport.State state) &&
			state.UnavailableReason is not null)
		{
			reason = state.UnavailableReason;
			return false;
		}
		return true;
	}

	/// <summary>
	/// Resolves the innermost element of a signature to its input type context, or returns null.
	/// Generic instances resolve to their generic definition.
	/// </summary>
	private static InteropTypeContext FindElement(
		InteropRewriteContext context,
		AsmResolver.DotNet.Signatures.TypeSignature element
	)
	{
		// Strips every array layer. For example, int[][,] and int[,][] both reduce to int.
		while (element is AsmResolver.DotNet.Signatures.ArrayBaseTypeSignature nested)
		{
			element = nested.BaseType;
		}

		if (element is AsmResolver.DotNet.Signatures.GenericInstanceTypeSignature generic)
		{
			element = generic.GenericType.ToTypeSignature();
		}
		// Generic parameters, pointers, by-refs and similar signatures end up here and are not
		// resolvable.
		if (element is not (AsmResolver.DotNet.Signatures.CorLibTypeSignature or AsmResolver.DotNet.Signatures.TypeDefOrRefSignature))
		{
			return null;
		}
		string assemblyName = InteropRestoredTypeSupport.GetAssemblyName(element);
		if (element is AsmResolver.DotNet.Signatures.CorLibTypeSignature)
		{
			assemblyName = "mscorlib";
		}
		InteropTypeContext exact = context.TryGetTypeByName(assemblyName, element.FullName);
		if (exact?.OriginalType is not null)
		{
			return exact;
		}

		// The fallback runs only for names resolved as UnityEngine. It searches every assembly
		// whose name starts with "UnityEngine" for the same full name and accepts a match only
		// when it is unique. Take(2) is enough to see an ambiguity.
		if (assemblyName != "UnityEngine")
		{
			return null;
		}

		InteropTypeContext[] candidates = [
			.. context.Assemblies
				.Where(assembly => InteropNaming.StartsWith(assembly.OriginalAssembly.Name, "UnityEngine"))
				.Select(assembly => assembly.TryGetTypeByName(element.FullName))
				.Where(type => type?.OriginalType is not null)
				.Take(2)
		];
		return candidates.Length == 1 ? candidates[0] : null;
	}

	/// <summary>
	/// Builds a canonical identity string for the whole element shape, collecting every assembly
	/// the shape touches. It then picks one of those assemblies as owner, one that can reference
	/// all the others.
	/// </summary>
	private static bool TryDescribeElement(
		InteropRewriteContext context,
		AsmResolver.DotNet.Signatures.TypeSignature source,
		out InteropTypeContext element,
		out InteropAssemblyContext owner,
		out string key,
		out string reason
	)
	{
		element = InteropRectangularArraySupport.FindElement(context, source);
		owner = null;
		key = null;
		// This is the default message. Describe may set nestedReason to a more specific one, which
		// replaces it.
		reason = "unsupported-rectangular-element: A closed metadata-backed native element is required; open generics, pointers and restored-only types are not supported.";
		string nestedReason = null;

		HashSet<InteropAssemblyContext> required = [];
		if (!Describe(source, required, out key))
		{
			reason = nestedReason ?? reason;
			return false;
		}
		owner = OwnerFor(element, required);
		if (owner is null)
		{
			reason = "unsupported-rectangular-element-owner: No element assembly can reference the complete closed native shape without adding a reverse dependency.";
			return false;
		}
		reason = null;
		return true;

		// Describes one signature recursively. For example, Dictionary<string,int> gives
		// "A:System.Collections.Generic.Dictionary`2<A:System.String;A:System.Int32>", where A is
		// the defining assembly's full name. An int[] element gives "vector<A:System.Int32>".
		bool Describe(
			AsmResolver.DotNet.Signatures.TypeSignature type,
			HashSet<InteropAssemblyContext> required,
			out string identity
		)
		{
			identity = null;
			if (type is AsmResolver.DotNet.Signatures.ArrayBaseTypeSignature array)
			{
				if (array.Rank is < 1 or > 32)
				{
					nestedReason = "unsupported-rectangular-rank: " +
						"Expected a rank from 1 through 32 at every array level.";
					return false;
				}
				// A separate set is used so a nested rectangular level can be checked for its own
				// owner before its assemblies merge into the caller's set.
				HashSet<InteropAssemblyContext> nested = [];
				if (!Describe(array.BaseType, nested, out string element))
				{
					return false;
				}
				// A nested rectangular level needs its own wrapper, so it must have a valid owner
				// too. Vectors carry no such requirement.
				if (array is not AsmResolver.DotNet.Signatures.SzArrayTypeSignature &&
					OwnerFor(InteropRectangularArraySupport.FindElement(context, array.BaseType), nested) is null)
				{
					nestedReason = "unsupported-rectangular-element-owner: No element assembly can reference the complete closed native shape without adding a reverse dependency.";
					return false;
				}
				required.UnionWith(nested);
				identity = (array is AsmResolver.DotNet.Signatures.SzArrayTypeSignature ? "vector" : "array:rank=" + array.Rank.ToString()) + "<" + element + ">";
				return true;
			}

			InteropTypeContext definition = InteropRectangularArraySupport.FindElement(context, type);
			// Rejects unresolved types, types whose specifics are unsupported or still being
			// computed, and Void or TypedReference.
			if (definition?.OriginalType is null ||
				definition.ComputedTypeSpecifics is InteropTypeContext.TypeSpecifics.Unsupported or InteropTypeContext.TypeSpecifics.Computing ||
				definition.OriginalType.FullName is "System.Void" or "System.TypedReference")
			{
				return false;
			}
			AsmResolver.DotNet.TypeDefinition originalType = definition.OriginalType;
			required.Add(definition.AssemblyContext);
			identity = definition.AssemblyContext.OriginalAssembly.FullName + ":" + originalType.FullName;
			if (type is not AsmResolver.DotNet.Signatures.GenericInstanceTypeSignature instance)
			{
				// A plain reference to a generic definition is open, so it counts only when the
				// type has no generic parameters.
				return originalType.GenericParameters.Count == 0;
			}
			if (instance.TypeArguments.Count == 0 ||
				instance.TypeArguments.Count != originalType.GenericParameters.Count)
			{
				return false;
			}
			// Nullable<T> from corlib must have a non-array value-type argument that is not itself
			// Nullable. Nullable<Nullable<X>> resolves to Nullable`1 and fails.
			if (originalType.FullName == "System.Nullable`1" && definition.AssemblyContext == context.CorLib)
			{
				AsmResolver.DotNet.Signatures.TypeSignature value = instance.TypeArguments.Count == 1
					? instance.TypeArguments[0] : null;
				InteropTypeContext native = value is null || value is AsmResolver.DotNet.Signatures.ArrayBaseTypeSignature
					? null : InteropRectangularArraySupport.FindElement(context, value);
				if (native?.OriginalType is null || !InteropTypeReferences.IsValueType(native.OriginalType) ||
					native.OriginalType.FullName == "System.Nullable`1")
				{
					nestedReason = "unsupported-rectangular-nullable: A closed non-nullable native value argument is required.";
					return false;
				}
			}
			// Arguments share the caller's required set, so their assemblies also constrain the
			// owner choice.
			string[] arguments = new string[instance.TypeArguments.Count];
			for (int i = 0; i < arguments.Length; i++)
			{
				if (!Describe(instance.TypeArguments[i], required, out arguments[i]))
				{
					return false;
				}
			}
			identity += "<" + string.Join(";", arguments) + ">";
			return true;
		}

		// Prefers the element's own assembly, then orders the rest by ordinal name, and returns
		// the first one that reaches every required assembly. For example, for List<Foo> with Foo
		// in A, required is {mscorlib, A}. A wins because it reaches itself and corlib.
		InteropAssemblyContext OwnerFor(InteropTypeContext definition, HashSet<InteropAssemblyContext> required)
		{
			return required
				.OrderBy<InteropAssemblyContext, int>(candidate => candidate == definition.AssemblyContext ? 0 : 1)
				.ThenBy(candidate => candidate.OriginalAssembly.Name.ToString(), StringComparer.Ordinal)
				.FirstOrDefault(candidate => required.All(dependency => Reaches(candidate, dependency)));
		}

		// Runs a depth-first search over manifest assembly references resolved by name in this
		// context. Corlib counts as reachable from anywhere and is never traversed. The visited
		// set stops cycles, and names not found in the context are skipped.
		bool Reaches(InteropAssemblyContext from, InteropAssemblyContext to)
		{
			if (from == to || to == context.CorLib)
			{
				return true;
			}
			HashSet<InteropAssemblyContext> visited = [];
			Stack<InteropAssemblyContext> pending = new();
			pending.Push(from);
			while (pending.Count > 0)
			{
				InteropAssemblyContext assembly = pending.Pop();
				if (!visited.Add(assembly))
				{
					continue;
				}
				foreach (AsmResolver.DotNet.AssemblyReference reference in assembly.OriginalAssembly.ManifestModule.AssemblyReferences)
				{
					InteropAssemblyContext next = context.TryGetAssemblyByName(reference.Name);
					if (next == to)
					{
						return true;
					}
					if (next is not null && next != context.CorLib)
					{
						pending.Push(next);
					}
				}
			}
			return false;
		}
	}

	/// <summary>
	/// Maps an element signature onto the owner's new assembly. Arrays are handed to
	/// InteropTypeReferences.Rewrite. Generic instances are rebuilt over the new generic type, with
	/// each argument rewritten recursively.
	/// </summary>
	private static AsmResolver.DotNet.Signatures.TypeSignature RewriteElement(
		InteropRewriteContext context,
		InteropAssemblyContext owner,
		AsmResolver.DotNet.Signatures.TypeSignature source
	)
	{
		if (source is AsmResolver.DotNet.Signatures.ArrayBaseTypeSignature)
		{
			return InteropTypeReferences.Rewrite(owner, source);
		}
		InteropTypeContext native = InteropRectangularArraySupport.FindElement(context, source);
		AsmResolver.DotNet.ReferenceImporter importer = owner.NewAssembly.ManifestModule.DefaultImporter;
		if (source is AsmResolver.DotNet.Signatures.GenericInstanceTypeSignature instance)
		{
			return new AsmResolver.DotNet.Signatures.GenericInstanceTypeSignature(
				importer.ImportType(native.NewType),
				InteropTypeReferences.IsValueType(native.NewType),
				[.. instance.TypeArguments.Select(argument => InteropRectangularArraySupport.RewriteElement(context, owner, argument))]
			);
		}
		// A corlib element is looked up by full name in the running runtime's corlib. Primitives
		// and string import that runtime type; any other type, such as System.Object, imports the
		// generated NewType.
		Type primitive = native.AssemblyContext == context.CorLib
			? typeof(string).Assembly.GetType(native.OriginalType.FullName)
			: null;
		return primitive is not null && (primitive.IsPrimitive || primitive == typeof(string))
			? importer.ImportTypeSignature(primitive)
			: importer.ImportTypeSignature(native.NewType.ToTypeSignature());
	}

	/// <summary>
	/// Arrays count as reference elements. An unresolved element gives false.
	/// </summary>
	internal static bool IsReferenceElement(
		InteropRewriteContext context,
		AsmResolver.DotNet.Signatures.TypeSignature element
	)
	{
		if (element is AsmResolver.DotNet.Signatures.ArrayBaseTypeSignature)
		{
			return true;
		}
		InteropTypeContext definition = InteropRectangularArraySupport.FindElement(context, element);
		return definition?.OriginalType is not null && !InteropTypeReferences.IsValueType(definition.OriginalType);
	}

	/// <summary>
	/// Falls back to Il2CppObjectBase when TryResolve fails. The warning is logged once per array
	/// full name per context.
	/// </summary>
	internal static AsmResolver.DotNet.Signatures.TypeSignature RewriteNativeOrOpaque(
		InteropRewriteContext context,
		InteropRuntimeReferences imports,
		AsmResolver.DotNet.Signatures.ArrayBaseTypeSignature array
	)
	{
		if (InteropRectangularArraySupport.TryResolve(context, imports, array, out AsmResolver.DotNet.Signatures.TypeSignature rewritten, out string reason))
		{
			return rewritten;
		}
		InteropRectangularArraySupport.State state = InteropRectangularArraySupport.States.GetValue(
			context,
			_ => new InteropRectangularArraySupport.State()
		);
		if (state.OpaqueShapes.Add(array.FullName))
		{
			InteropGenerationDiagnostics.Log(BepInEx.Logging.LogLevel.Warning, "Native array remains an opaque object wrapper: " + array.FullName + ". " + reason);
		}
		return imports.Il2CppObjectBase;
	}

	/// <summary>
	/// The BodiesReady flag makes this run once. If the generated System.Array bodies are missing,
	/// the reason is recorded: existing wrappers get unavailable bodies, and later CanRepresent
	/// calls refuse new shapes.
	/// </summary>
	internal static void Complete(InteropRewriteContext context)
	{
		InteropRectangularArraySupport.State state = InteropRectangularArraySupport.States.GetValue(
			context,
			_ => new InteropRectangularArraySupport.State()
		);
		if (state.BodiesReady)
		{
			return;
		}
		if (!InteropRectangularArraySupport.HasGeneratedArraySurface(context))
		{
			state.UnavailableReason = "rectangular-native-surface-unavailable: Native System.Array bodies were not generated.";
		}
		foreach (InteropRectangularArraySupport.Wrapper wrapper in state.Wrappers.Values)
		{
			if (state.UnavailableReason is null)
			{
				InteropRectangularArrayRuntimeEmitter.Fill(context, wrapper);
			}
			else
			{
				InteropRectangularArrayRuntimeEmitter.FillUnavailable(wrapper, state.UnavailableReason);
			}
		}
		state.BodiesReady = true;
	}

	/// <summary>
	/// Scans every wrapper linearly, comparing signatures structurally. Returns null when no state
	/// exists yet or nothing matches.
	/// </summary>
	internal static InteropRectangularArraySupport.Wrapper Find(
		InteropRewriteContext context,
		AsmResolver.DotNet.Signatures.TypeSignature rewritten
	)
	{
		if (!InteropRectangularArraySupport.States.TryGetValue(context, out InteropRectangularArraySupport.State state))
		{
			return null;
		}
		return state.Wrappers.Values.FirstOrDefault(wrapper =>
			AsmResolver.DotNet.Signatures.SignatureComparer.Default.Equals(
				wrapper.Type.ToTypeSignature(),
				rewritten
			)
		);
	}

	/// <summary>
	/// Returns the generated counterpart of one System.Array method, matched with the same rules as
	/// Matches. It throws InvalidOperationException when the method is absent, lacks an info
	/// pointer field, or has an empty body. SingleOrDefault also throws if several methods match.
	/// </summary>
	internal static AsmResolver.DotNet.MethodDefinition NativeMethod(
		InteropRewriteContext context,
		string name,
		bool isStatic,
		params string[] parameters
	)
	{
		InteropMethodContext method = context.CorLib.GetTypeByName("System.Array").Methods
				.SingleOrDefault(candidate => InteropRectangularArraySupport.Matches(
					candidate.OriginalMethod,
					name,
					isStatic,
					parameters
				));
		if (method?.NonGenericMethodInfoPointerField is null ||
			method.NewMethod.CilMethodBody?.Instructions.Count is not > 0)
		{
			throw new System.InvalidOperationException(
				"Rectangular array support requires a generated native System.Array." + name
			);
		}
		return method.NewMethod;
	}

	/// <summary>
	/// The weak table lets State be reclaimed together with its rewrite context.
	/// </summary>
	private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<
		InteropRewriteContext,
		InteropRectangularArraySupport.State
	> States = new();

	/// <summary>
	/// Checks only that the input System.Array declares each of the eight methods, not that
	/// anything was generated for them.
	/// </summary>
	private static bool HasNativeArraySurface(InteropTypeContext type)
	{
		return type.Has("CreateInstance", true, "System.Type", "System.Int32[]", "System.Int32[]")
			&& type.Has("GetValue", false, "System.Int32[]")
			&& type.Has("SetValue", false, "System.Object", "System.Int32[]")
			&& type.Has("get_Length", false)
			&& type.Has("get_Rank", false)
			&& type.Has("GetLength", false, "System.Int32")
			&& type.Has("GetLowerBound", false, "System.Int32")
			&& type.Has("GetUpperBound", false, "System.Int32");
	}

	/// <summary>
	/// Also requires each matching input method's generated counterpart to have an info pointer
	/// field and a non-empty body. HasNativeArraySurface guarantees each method exists, so All is
	/// never checked over a missing one.
	/// </summary>
	private static bool HasGeneratedArraySurface(InteropRewriteContext context)
	{
		InteropTypeContext type = context.TryGetAssemblyByName("mscorlib")?.TryGetTypeByName("System.Array");
		return type?.OriginalType is not null &&
			InteropRectangularArraySupport.HasNativeArraySurface(type) &&
			type.OriginalType.Methods
			.Where(method =>
				Matches(method, "CreateInstance", true, ["System.Type", "System.Int32[]", "System.Int32[]"]) ||
				Matches(method, "GetValue", false, ["System.Int32[]"]) ||
				Matches(method, "SetValue", false, ["System.Object", "System.Int32[]"]) ||
				Matches(method, "get_Length", false, []) ||
				Matches(method, "get_Rank", false, []) ||
				Matches(method, "GetLength", false, ["System.Int32"]) ||
				Matches(method, "GetLowerBound", false, ["System.Int32"]) ||
				Matches(method, "GetUpperBound", false, ["System.Int32"])
			)
			.All(method =>
			{
				InteropMethodContext native = type.TryGetMethodByOldMethod(method);
				return native?.NonGenericMethodInfoPointerField is not null &&
					native.NewMethod.CilMethodBody?.Instructions.Count > 0;
			});
	}

	private static bool Has(this InteropTypeContext type, string name, bool isStatic, params string[] parameters)
	{
		return type.OriginalType.Methods
			.Any(method => InteropRectangularArraySupport.Matches(method, name, isStatic, parameters));
	}

	/// <summary>
	/// The expected return type follows from the name. CreateInstance returns System.Array,
	/// GetValue returns System.Object, SetValue returns System.Void, and every other checked name
	/// returns System.Int32. Generic methods never match, and parameter full names must match in
	/// order.
	/// </summary>
	private static bool Matches(
		AsmResolver.DotNet.MethodDefinition method,
		string name,
		bool isStatic,
		string[] parameters
	)
	{
		bool matches = method.Name == name &&
			method.IsStatic == isStatic &&
			method.GenericParameters.Count == 0 &&
			method.Signature is not null &&
			method.Signature.ReturnType.FullName == (
				name == "CreateInstance" ? "System.Array" :
				name == "GetValue" ? "System.Object" :
				name == "SetValue" ? "System.Void" :
				"System.Int32"
			);
		return matches &&
			method.Signature.ParameterTypes
				.Select(type => type.FullName)
				.SequenceEqual(parameters);
	}

	/// <summary>
	/// Per-context cache shared by resolution, completion and lookup.
	/// </summary>
	private sealed class State
	{
		/// <summary>
		/// Set by Complete. Once true, newly declared wrappers are filled immediately.
		/// </summary>
		internal bool BodiesReady;
		internal string UnavailableReason;
		/// <summary>
		/// Keyed by element identity plus ":rank=N", compared ordinally, so each shape gets one
		/// wrapper.
		/// </summary>
		internal readonly Dictionary<
			string,
			InteropRectangularArraySupport.Wrapper
		> Wrappers = new(StringComparer.Ordinal);
		/// <summary>
		/// Array full names already warned about, so each opaque shape is logged once.
		/// </summary>
		internal readonly HashSet<string> OpaqueShapes = new(StringComparer.Ordinal);
	}

	/// <summary>
	/// Holds the generated type for one key, plus its rank, element data and the member definitions
	/// that Declare and Fill work on.
	/// </summary>
	internal sealed class Wrapper
	{
		internal AsmResolver.DotNet.TypeDefinition Type;
		internal AsmResolver.DotNet.Signatures.TypeSignature Element;
		internal InteropTypeContext ElementContext;
		internal InteropAssemblyContext AssemblyContext;
		internal bool IsReferenceElement;
		internal int Rank;
		internal AsmResolver.DotNet.MethodDefinition PointerConstructor;
		internal AsmResolver.DotNet.MethodDefinition LengthConstructor;
		internal AsmResolver.DotNet.MethodDefinition BoundsConstructor;
		internal AsmResolver.DotNet.MethodDefinition Get;
		internal AsmResolver.DotNet.MethodDefinition Set;
		internal AsmResolver.DotNet.MethodDefinition AddressGet;
		internal AsmResolver.DotNet.MethodDefinition AddressSet;
	}
}
