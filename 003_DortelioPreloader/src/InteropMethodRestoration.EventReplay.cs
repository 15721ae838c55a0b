/*
 * Restores UI Elements event-debugger code in the generated interop assembly along two paths. For
 * replay iterator types, PrepareEventReplayBindings pairs each restored constructor with five
 * sibling bodies from pendingBodies. MarkUnavailableReplayContracts then downgrades constructors
 * whose siblings are missing, and BindEventReplayBodies rewrites each type's class initializer to
 * hand the class pointer and five delegates to the runtime's BindIterator, or to throw. For
 * debugger and trace types, TryRestoreEventTraceConstructor emits a constructor that allocates the
 * native object and then calls a generated initializer that receives the translated body.
 * RetainEventTraceArguments wraps that initializer so its arguments stay reachable. The replay
 * steps share replayBindings, so preparation must come first.
 */
using System;
using System.Linq;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Cil;
using AsmResolver.PE.DotNet.Metadata.Tables;

namespace Dortelio.Preloader;

internal sealed partial class InteropMethodRestoration {
	/// <summary>
	/// Collects one ReplayBinding per replay iterator type, reading pendingBodies, so it must run
	/// after those bodies are queued and before the marking and binding steps.
	/// </summary>
	private void PrepareEventReplayBindings(InteropRewriteContext context) {
		// Both the source module and its rewrite context are required; if either is absent, no
		// bindings are made.
		var module = context.UnityAssemblies.Assemblies.SingleOrDefault(assembly => assembly.Name == "UnityEngine.UIElementsModule")?.ManifestModule;
		var assemblyContext = context.TryGetAssemblyByName("UnityEngine.UIElementsModule");
		if (module == null || assemblyContext == null)
			return;

		foreach (var type in module.GetAllTypes()) {
			var owner = assemblyContext.TryGetTypeByName(type.FullName);
			if (owner == null || !InteropNativeEventDebuggerTypes.IsReplayIterator(owner.OriginalType))
				continue;

			var constructorToken = InteropNativeEventDebuggerTypes.ReplayConstructorToken(type);
			var constructor = pendingBodies.SingleOrDefault(item => item.Type == owner && item.Original.MetadataToken.ToInt32() == constructorToken);
			// Sibling bodies are looked up at constructor token plus 2, 3, 5, 4, 1 in that order,
			// so index i matches binder parameter i+1. For constructor token T, index 0 is T+2
			// (the bool Func) and index 4 is T+1 (an Action). A missing body yields a default
			// tuple with null InteropMethod and Entry.
			var methods = new[] { 2, 3, 5, 4, 1 }
				.Select(offset => pendingBodies.SingleOrDefault(item => item.Type == owner && item.Original.MetadataToken.ToInt32() == constructorToken + offset))
				.Select(item => (InteropMethod: item.Target, item.Entry))
				.ToArray();
			replayBindings.Add(new ReplayBinding(owner, constructor.Entry, methods));
			// Dependencies are recorded only for a restored constructor, and list only the
			// siblings actually found.
			if (constructor.Target != null)
				replayDependencies.Add(constructor.Target, methods.Where(method => method.InteropMethod != null).Select(method => method.InteropMethod!).ToArray());
		}
	}

	/// <summary>
	/// A translated constructor whose binding lacks any of the five sibling methods is reported as
	/// partial, since its type cannot be bound.
	/// </summary>
	private void MarkUnavailableReplayContracts() {
		foreach (var binding in replayBindings) {
			if (binding.ConstructorEntry?.Outcome == "managed-body-translated" && !binding.Methods.All(method => method.InteropMethod != null)) {
				binding.ConstructorEntry.Set(
					"managed-body-partial",
					"native-replay-interface-unavailable",
					"A native replay iterator cannot be allocated without all five restored interface bodies."
				);
			}
		}
	}

	/// <summary>
	/// Replaces the trailing ret of each replay type's class initializer with either a BindIterator
	/// call or a NotSupportedException throw.
	/// </summary>
	private void BindEventReplayBodies() {
		if (replayBindings.Count == 0)
			return;

		// The binder is resolved and validated once from the first binding, then imported into
		// each binding's module below.
		var binder = GetEventReplayBinder(replayBindings[0].Owner.AssemblyContext.Imports);
		foreach (var binding in replayBindings) {
			var owner = binding.Owner;
			var imports = owner.AssemblyContext.Imports;
			var importer = imports.Module.DefaultImporter;
			var instructions = owner.NewType.GetOrCreateStaticConstructor().CilMethodBody?.Instructions;
			// New code is appended after removing the final ret, so the initializer must already
			// exist and end in ret.
			if (instructions == null || instructions.Count == 0 || instructions[^1].OpCode.Code != CilCode.Ret)
				throw new InvalidOperationException("The native replay wrapper has no completed class initializer: " + owner.NewType.FullName);
			// Binding needs the constructor and all five siblings translated; a null entry counts
			// as incomplete.
			var complete = binding.ConstructorEntry?.Outcome == "managed-body-translated" && binding.Methods.All(method => method.Entry?.Outcome == "managed-body-translated");
			// Without BeforeFieldInit the initializer runs at first access of the type, so an
			// incomplete type throws exactly when used.
			owner.NewType.IsBeforeFieldInit = false;
			instructions.RemoveAt(instructions.Count - 1);
			if (!complete) {
				instructions.Add(CilOpCodes.Ldstr, "Native replay is unavailable because an iterator body or its dependency could not be restored: " + owner.OriginalType.FullName);
				instructions.Add(CilOpCodes.Newobj, importer.ImportMethod(typeof(NotSupportedException).GetConstructor([typeof(string)])!));
				instructions.Add(CilOpCodes.Throw);
				continue;
			}

			var iterator = owner.NewType.ToTypeSignature();
			var boolean = imports.Module.CorLibTypeFactory.Boolean;
			// The object-returning Func parameter's result argument, checked by
			// GetEventReplayBinder, gives the return type for indexes 1 and 2.
			var payload = importer.ImportTypeSignature(((GenericInstanceTypeSignature)binder.Signature!.ParameterTypes[2]).TypeArguments[1]);
			var voidType = imports.Module.CorLibTypeFactory.Void;
			// Return types by index: 0 bool, 1 and 2 the payload, 3 and 4 void, matching binder
			// parameters 1 through 5.
			var returns = new TypeSignature[] { boolean, payload, payload, voidType, voidType };
			// Pushes the class pointer as the binder's IntPtr argument, ahead of the five
			// delegates.
			instructions.Add(CilOpCodes.Ldsfld, owner.ClassPointerFieldRef);
			for (var offset = 0; offset < binding.Methods.Length; offset++) {
				var source = binding.Methods[offset].InteropMethod!;
				// Each sibling must be an instance, non-generic, parameterless method whose return
				// type equals the slot's, or the build stops.
				if (source.IsStatic || source.GenericParameters.Count != 0 || source.Signature!.ParameterTypes.Count != 0 || !(SignatureComparer.Default.Equals(source.Signature.ReturnType, returns[offset])))
					throw new InvalidOperationException("The restored replay body differs from its native dispatch signature: " + source.FullName);
				var name = "__ReplayDispatch" + offset;
				if (owner.NewType.Methods.Any(method => method.Name == name))
					throw new InvalidOperationException("The replay dispatcher already exists: " + owner.NewType.FullName);
				// A private static bridge takes the iterator as its argument and calls the
				// instance body on it, which makes it usable as an open delegate target.
				var bridge = new MethodDefinition(name, MethodAttributes.Static | MethodAttributes.Private | MethodAttributes.HideBySig, MethodSignature.CreateStatic(returns[offset], iterator)) { CilMethodBody = new CilMethodBody() };
				bridge.CilMethodBody.Instructions.Add(CilOpCodes.Ldarg_0);
				bridge.CilMethodBody.Instructions.Add(CilOpCodes.Call, source);
				bridge.CilMethodBody.Instructions.Add(CilOpCodes.Ret);
				owner.NewType.Methods.Add(bridge);
				// Indexes 0 to 2 become Func<iterator, result>; 3 and 4 become Action<iterator>.
				var delegateType = offset < 3
					? new GenericInstanceTypeSignature(importer.ImportType(typeof(Func<,>)), false, iterator, returns[offset])
					: new GenericInstanceTypeSignature(importer.ImportType(typeof(Action<>)), false, iterator);
				// Null target plus the bridge's function pointer feeds the delegate's (object,
				// IntPtr) constructor for a static method.
				instructions.Add(CilOpCodes.Ldnull);
				instructions.Add(CilOpCodes.Ldftn, bridge);
				instructions.Add(CilOpCodes.Newobj, new MemberReference(delegateType.ToTypeDefOrRef(), ".ctor", MethodSignature.CreateInstance(voidType, imports.Module.CorLibTypeFactory.Object, imports.Module.CorLibTypeFactory.IntPtr)));
			}
			// Calls BindIterator instantiated with the wrapper type, consuming the pointer and
			// five delegates, then restores the ret.
			instructions.Add(CilOpCodes.Call, importer.ImportMethod(binder).MakeGenericInstanceMethod(iterator));
			instructions.Add(CilOpCodes.Ret);
		}
	}

	/// <summary>
	/// Finds the runtime's BindIterator and accepts it only in the shape BindEventReplayBodies
	/// emits arguments for; any mismatch throws NotSupportedException.
	/// </summary>
	private static MethodDefinition GetEventReplayBinder(InteropRuntimeReferences imports) {
		MethodDefinition binder = FindRuntimeStaticMethod(imports, "Il2CppInterop.Runtime.Injection.NativeEventDebuggerRegistration", "BindIterator") ?? throw new NotSupportedException("The runtime does not expose the native replay binding contract.");
		var factory = binder.DeclaringModule!.CorLibTypeFactory;
		var parameters = binder.Signature?.ParameterTypes!;
		// Accepts a named corlib generic instance of the given arity whose first type argument
		// passes IsMethodParameter for index 0; otherwise null.
		GenericInstanceTypeSignature? IteratorCallback(TypeSignature type, string name, int arity) {
			if (type is not GenericInstanceTypeSignature signature || !IsCorLibType(signature.GenericType, name) || signature.TypeArguments.Count != arity || !IsMethodParameter(signature.TypeArguments[0], 0))
				return null;
			return signature;
		}

		// The indexing below relies on one generic parameter and six parameters; the method must
		// return void and take IntPtr first.
		if (!HasPlainSignature(binder, 1, 6) || !IsObjectBaseParameter(binder.GenericParameters[0]) || !SignatureComparer.Default.Equals(binder.Signature!.ReturnType, factory.Void) || !SignatureComparer.Default.Equals(parameters[0], factory.IntPtr)) {
			throw new NotSupportedException("The runtime native replay binding signature is incompatible.");
		}
		var restoreCallback = IteratorCallback(parameters[1], "System.Func`2", 2);
		var disposeCallback = IteratorCallback(parameters[2], "System.Func`2", 2);
		// Requires parameter 1 as a bool Func, 2 and 3 as identical Funcs returning
		// Il2CppSystem.Object, and 4 and 5 as identical Actions.
		if (restoreCallback == null || disposeCallback == null || !SignatureComparer.Default.Equals(restoreCallback.TypeArguments[1], factory.Boolean) || disposeCallback.TypeArguments[1].FullName != "Il2CppSystem.Object" || !SignatureComparer.Default.Equals(parameters[3], disposeCallback) || IteratorCallback(parameters[4], "System.Action`1", 1) == null || !SignatureComparer.Default.Equals(parameters[5], parameters[4]))
			throw new NotSupportedException("The runtime native replay binding signature is incompatible.");
		return binder;
	}

	/// <summary>
	/// Sets up a wrapper constructor for a debugger or trace type and queues the original body into
	/// a generated initializer; on false, nothing is added to the type.
	/// </summary>
	private bool TryRestoreEventTraceConstructor(MethodDefinition source, MethodDefinition constructor, InteropTypeContext owner, InteropRuntimeReferences imports, InteropUnstripTypeResolver resolver, InteropRestorationEntry entry) {
		// Set first so that every early false return leaves this rejection on the entry.
		entry.Set("signature-rejected", "event-trace-constructor-contract", "Debugger objects require their original constructor and a single pointer-wrapping base chain.");
		// Named types use fixed expected tokens; other types use the replay constructor token,
		// where 0 means no match.
		var typeToken = (string)source.DeclaringType!.Name! switch {
			"EventDebugger" => 0x06000CE1,
			"EventDebuggerEventRecord" => 0x06000D37,
			"EventDebuggerTrace" => 0x06000D3E,
			"EventDebuggerCallTrace" => 0x06000D44,
			"EventDebuggerDefaultActionTrace" => 0x06000D47,
			"EventDebuggerPathTrace" => 0x06000D49,
			_ => InteropNativeEventDebuggerTypes.ReplayConstructorToken(source.DeclaringType)
		};
		// The source module identity, token, declaration shape, a body without handlers or locals,
		// and matching base types must all hold.
		if (source.DeclaringModule!.Mvid != new Guid("b6e504b1-20f0-43e3-9923-7045b32ad8bb") || typeToken == 0 || source.MetadataToken.ToInt32() != typeToken || !IsReferenceConstructorDeclaration(source) || source.CilMethodBody is not { ExceptionHandlers.Count: 0, LocalVariables.Count: 0 } body || owner.OriginalType.BaseType?.FullName != source.DeclaringType.BaseType?.FullName)
			return false;
		// The debugger type also needs its field owner check, no parameters, and exactly 13
		// fields, each describable by InteropEventDebuggerFields.
		if (typeToken == 0x06000CE1 && (!InteropEventDebuggerFields.HasOwner(source.DeclaringType, owner, imports, resolver) || source.Signature!.ParameterTypes.Count != 0 || source.DeclaringType.Fields.Count != 13 || source.DeclaringType.Fields.Any(field => !InteropEventDebuggerFields.TryDescribe(field, out _))))
			return false;

		// The body must call exactly one constructor, declared on the base type and not generic,
		// since it is replaced by the pointer-wrapping call.
		var baseConstructors = body.Instructions.Where(instruction => instruction.Operand is IMethodDescriptor { Name: ".ctor" } && instruction.OpCode.Code == CilCode.Call).ToArray();
		if (baseConstructors.Length != 1 || baseConstructors[0].Operand is not IMethodDescriptor baseConstructor || baseConstructor.DeclaringType?.FullName != source.DeclaringType.BaseType.FullName || baseConstructor is MethodSpecification)
			return false;
		var pointerSignature = MethodSignature.CreateInstance(imports.Module.CorLibTypeFactory.Void, imports.Module.CorLibTypeFactory.IntPtr);
		// The wrapper must have exactly one public IntPtr constructor with a body to delegate to.
		var injected = owner.NewType.Methods.Where(method => method.Name == ".ctor" && SignatureComparer.Default.Equals(method.Signature, pointerSignature)).ToArray();
		if (injected.Length != 1 || injected[0].CilMethodBody == null || !injected[0].IsPublic)
			return false;

		// Example: token 0x06000D3E gives "__InitializeEventTrace_06000D3E"; an existing method
		// with that name rejects the restore.
		var initializerName = (typeToken == 0x06000CE1 ? "__InitializeEventDebugger_" : "__InitializeEventTrace_") + typeToken.ToString("X8");
		if (owner.NewType.Methods.Any(method => method.Name == initializerName))
			return false;
		// Protected so derived wrappers can call it; it receives the constructor's parameters.
		var initializer = new MethodDefinition(initializerName, MethodAttributes.Family | MethodAttributes.HideBySig, MethodSignature.CreateInstance(imports.Module.CorLibTypeFactory.Void)) { CilMethodBody = new CilMethodBody() };
		foreach (var parameter in constructor.Parameters)
			InteropMethodDeclarations.AddParameter(initializer, parameter.ParameterType, parameter.Name, parameter.Definition?.Attributes ?? 0);
		owner.NewType.Methods.Add(constructor);
		owner.NewType.Methods.Add(initializer);
		owner.AddRestoredReferenceConstructor(source, constructor, initializer);
		owner.AddRestoredBody(source, constructor);
		referenceConstructorBodies.Add(constructor, initializer);
		// The original body is queued against the initializer, not the constructor, which only
		// allocates and forwards.
		pendingBodies.Add((source, initializer, owner, imports, entry));
		entry.Set("body-pending", null, null);

		// Emits: allocate a native object from the class pointer, bind it to this through the
		// IntPtr constructor, then call the initializer with all arguments.
		var instructions = constructor.CilMethodBody.Instructions;
		instructions.Add(CilOpCodes.Ldarg_0);
		instructions.Add(CilOpCodes.Ldsfld, owner.ClassPointerFieldRef);
		instructions.Add(CilOpCodes.Call, imports.IL2CPP_il2cpp_object_new.Value);
		instructions.Add(CilOpCodes.Call, imports.Module.DefaultImporter.ImportMethod(injected[0]));
		instructions.Add(CilOpCodes.Ldarg_0);
		foreach (var parameter in constructor.Parameters)
			instructions.Add(CilOpCodes.Ldarg, parameter);
		instructions.Add(CilOpCodes.Call, imports.Module.DefaultImporter.ImportMethod(initializer));
		instructions.Add(CilOpCodes.Ret);
		return true;
	}

	/// <summary>
	/// Turns the initializer into try/finally so this and every reference-type argument stay
	/// reachable until the body finishes, even if it throws; the body must be non-empty.
	/// </summary>
	private static void RetainEventTraceArguments(MethodDefinition initializer, InteropRuntimeReferences imports) {
		var instructions = initializer.CilMethodBody!.Instructions;
		var first = instructions[0];
		var exit = new CilInstruction(CilOpCodes.Ret);
		// Each ret becomes a leave to one shared final ret, since a ret may not exit a protected
		// region.
		foreach (var instruction in instructions.Where(instruction => instruction.OpCode.Code == CilCode.Ret)) {
			instruction.OpCode = CilOpCodes.Leave;
			instruction.Operand = exit.CreateLabel();
		}
		var keepAlive = imports.Module.DefaultImporter.ImportMethod(typeof(GC).GetMethod(nameof(GC.KeepAlive), [typeof(object)])!);
		var handlerStart = instructions.Add(CilOpCodes.Ldarg_0);
		instructions.Add(CilOpCodes.Call, keepAlive);
		// Value-type parameters are skipped because KeepAlive applies to object references.
		foreach (var parameter in initializer.Parameters.Where(parameter => !parameter.ParameterType.IsValueType)) {
			instructions.Add(CilOpCodes.Ldarg, parameter);
			instructions.Add(CilOpCodes.Call, keepAlive);
		}
		instructions.Add(CilOpCodes.Endfinally);
		instructions.Add(exit);
		// The try covers the original body up to the KeepAlive calls, which form the finally
		// handler ending before the appended ret.
		initializer.CilMethodBody.ExceptionHandlers.Add(new CilExceptionHandler {
			HandlerType = CilExceptionHandlerType.Finally,
			TryStart = first.CreateLabel(),
			TryEnd = handlerStart.CreateLabel(),
			HandlerStart = handlerStart.CreateLabel(),
			HandlerEnd = exit.CreateLabel()
		});
	}
}
