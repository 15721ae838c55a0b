/*
 * Duplicates a catch handler's instruction range and checks beforehand that the duplicate keeps
 * valid exception structure and control flow. It also re-emits compiler-style array initialisation
 * from a static data field as explicit element stores. ValidateHandlerCopyRegion maps instructions
 * to indexes and collects the clauses that lie inside the range as children. It then checks their
 * pairwise layout with ValidateCatchNesting and every branch and fallthrough with
 * ValidateCatchFlow. TryCopyCatchBody clones instructions, remaps labels and bridged locals, and
 * rebuilds nested clauses against the clones, while FindArrayInitializers fills arrayInitializers
 * and arrayInitializerCalls for EmitArrayInitializer. Rejections go through Fail with a reason
 * code and a message.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using AsmResolver;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Cil;
using AsmResolver.PE.DotNet.Metadata.Tables;

namespace Dortelio.Preloader;

internal sealed partial class InteropMethodTranslator
{
	/// <summary>
	/// Builds the copy in two passes because a branch may point forward. The first pass clones
	/// every instruction and records original-to-clone pairs. The second rewrites label, switch and
	/// bridged-local operands through that map, while other operands stay shared with the
	/// originals. Nested clauses are rebuilt last against the clones, with originalEnd standing for
	/// the range end and copiedEnd for its counterpart. Returns false as soon as a label can't be
	/// mapped, with copy then only partly filled.
	/// </summary>
	private bool TryCopyCatchBody(List<CilInstruction> original, List<CilExceptionHandler> children, ICilLabel originalEnd, ICilLabel copiedEnd, out List<CilInstruction> copy, out List<CilExceptionHandler> copiedChildren)
	{
		copy = new List<CilInstruction>(original.Count);
		copiedChildren = new List<CilExceptionHandler>(children.Count);
		// Reference comparers key on object identity, so two instructions with equal opcode and
		// operand still map to their own clones.
		Dictionary<CilInstruction, CilInstruction> mapped = new Dictionary<CilInstruction, CilInstruction>(ReferenceEqualityComparer.Instance);
		Dictionary<CilLocalVariable, CilLocalVariable> locals = new Dictionary<CilLocalVariable, CilLocalVariable>(ReferenceEqualityComparer.Instance);
		foreach (CilInstruction instruction in original)
		{
			CilInstruction copiedInstruction = new CilInstruction(instruction.OpCode, instruction.Operand);
			mapped.Add(instruction, copiedInstruction);
			copy.Add(copiedInstruction);
			// Locals listed for an instruction in exceptionBridgeLocals get a fresh variable of
			// the same type on target's body, so the copy does not share those slots; a source
			// local listed twice makes Add throw.
			if (exceptionBridgeLocals != null && exceptionBridgeLocals.TryGetValue(instruction, out var sources))
			{
				foreach (CilLocalVariable source in sources)
				{
					CilLocalVariable copied = new CilLocalVariable(source.VariableType);
					target.CilMethodBody!.LocalVariables.Add(copied);
					locals.Add(source, copied);
				}
			}
		}
		foreach (CilInstruction instruction in original)
		{
			if (instruction.Operand is ICilLabel label)
			{
				// The branch label is resolved against the clone map, with originalEnd translated
				// to copiedEnd where TryCloneBranchLabel allows it.
				if (!TryMapLabel(instruction, label, out var copiedLabel, mapped, originalEnd, copiedEnd))
				{
					return false;
				}
				mapped[instruction].Operand = copiedLabel;
			}
			else if (instruction.Operand is IReadOnlyList<ICilLabel> labels)
			{
				// The new target list is built in the same order, so case N still jumps to the
				// clone of the original case N target.
				List<ICilLabel> targets = new List<ICilLabel>(labels.Count);
				foreach (ICilLabel targetLabel in labels)
				{
					if (!TryMapLabel(instruction, targetLabel, out var copiedTarget, mapped, originalEnd, copiedEnd))
					{
						return false;
					}
					targets.Add(copiedTarget);
				}
				mapped[instruction].Operand = targets;
			}
			else if (instruction.Operand is CilLocalVariable local && locals.TryGetValue(local, out var copiedLocal))
			{
				// Only locals created in the first pass are swapped; any other local operand keeps
				// pointing at the shared variable.
				mapped[instruction].Operand = copiedLocal;
			}
		}
		foreach (CilExceptionHandler child in children)
		{
			// End boundaries may map to copiedEnd because a clause can close exactly at the range
			// end, while starts are passed with allowEnd false. FilterStart is passed for every
			// clause and is null for non-filter kinds, a case TryCloneLabel handles.
			if (!TryMapLabel(null, child.TryStart, out var tryStart, mapped, originalEnd, copiedEnd, allowEnd: false) || !TryMapLabel(null, child.TryEnd, out var tryEnd, mapped, originalEnd, copiedEnd, allowEnd: true) || !TryMapLabel(null, child.HandlerStart, out var handlerStart, mapped, originalEnd, copiedEnd, allowEnd: false) || !TryMapLabel(null, child.HandlerEnd, out var handlerEnd, mapped, originalEnd, copiedEnd, allowEnd: true) || !TryMapLabel(null, child.FilterStart, out var filterStart, mapped, originalEnd, copiedEnd, allowEnd: false))
			{
				return false;
			}
			// The clone keeps the handler kind and caught type; only the five boundaries are
			// redirected.
			copiedChildren.Add(new CilExceptionHandler
			{
				HandlerType = child.HandlerType,
				ExceptionType = child.ExceptionType,
				TryStart = tryStart,
				TryEnd = tryEnd,
				HandlerStart = handlerStart,
				HandlerEnd = handlerEnd,
				FilterStart = filterStart
			});
		}
		return true;
	}

	/// <summary>
	/// Maps one label into the copy: an operand label of <paramref name="instruction"/> as a branch,
	/// or, without an instruction, a clause boundary that may take the copied end when allowed.
	/// </summary>
	private bool TryMapLabel(CilInstruction? instruction, ICilLabel? label, out ICilLabel? cloned, Dictionary<CilInstruction, CilInstruction> mapped, ICilLabel originalEnd, ICilLabel copiedEnd, bool allowEnd = false)
	{
		// CloneBoundary bundles the map and both end labels so the helpers take one ref argument.
		// A null label with an instruction fails here, while without an instruction the null case
		// goes to TryCloneLabel.
		CloneBoundary e = new CloneBoundary { mapped = mapped, originalEnd = originalEnd, copiedEnd = copiedEnd };
		if (instruction != null)
		{
			// cloned must be assigned before the short-circuit, since a null label skips
			// TryCloneBranchLabel.
			cloned = null;
			return label != null && TryCloneBranchLabel(instruction, label, out cloned, ref e);
		}
		return TryCloneLabel(label, allowEnd, out cloned, ref e);
	}

	/// <summary>
	/// Decides whether the range from start to end, with an inner part from payloadStart to end,
	/// can be duplicated. family holds the clauses sharing the catch, and family[0]'s table
	/// position bounds the children; clauses in aliases are ignored. On success, children holds
	/// every other clause overlapping the range, in table order, and the result of
	/// ValidateCatchFlow is returned.
	/// </summary>
	private bool ValidateHandlerCopyRegion(CilMethodBody method, List<CilExceptionHandler> family, ICilLabel start, ICilLabel end, ICilLabel payloadStart, Dictionary<CilExceptionHandler, CilExceptionHandler>? aliases, bool source, out List<CilExceptionHandler> children)
	{
		children = new List<CilExceptionHandler>();
		CilInstructionCollection code = method.Instructions;
		// Positions turn labels into indexes so that ranges can be compared as integers.
		Dictionary<CilInstruction, int> positions = new Dictionary<CilInstruction, int>(ReferenceEqualityComparer.Instance);
		for (int i = 0; i < code.Count; i++)
		{
			positions.Add(code[i], i);
		}
		// Requires 0 < start <= payload < end. For example, start 4, payload 6 and end 10 give an
		// owner range [4,10) and an inner part [6,10), while start 0 or payload 10 is rejected.
		if (!TryGetCopyPosition(start, positions, code.EndLabel, out var startIndex) || !TryGetCopyPosition(end, positions, code.EndLabel, out var endIndex) || !TryGetCopyPosition(payloadStart, positions, code.EndLabel, out var payloadIndex) || startIndex <= 0 || startIndex > payloadIndex || payloadIndex >= endIndex)
		{
			return Fail("unsupported-shared-native-handler-range", "A copied catch requires a distinct, nonempty instruction range.");
		}
		CatchRange owner = new CatchRange(startIndex, endIndex);
		CatchRange protectedRegion = new CatchRange(payloadIndex, endIndex);
		List<CatchCopyClause> declared = new List<CatchCopyClause>();
		List<CatchCopyClause> copiedClauses = new List<CatchCopyClause>();
		// Overlapping clauses must come before this index, matching the table rule that inner
		// clauses are listed before outer ones.
		int ownerIndex = method.ExceptionHandlers.IndexOf(family[0]);
		for (int index = 0; index < method.ExceptionHandlers.Count; index++)
		{
			CilExceptionHandler handler = method.ExceptionHandlers[index];
			if (aliases?.ContainsKey(handler) == true)
			{
				continue;
			}
			// TryGetCopyRange turns a label pair into a CatchRange through order and fails on
			// unresolved or empty boundaries.
			CopyOrderer order = new CopyOrderer { code = code, positions = positions };
			if (!TryGetCopyRange(handler.TryStart, handler.TryEnd, out var protectedClause, ref order) || !TryGetCopyRange(handler.HandlerStart, handler.HandlerEnd, out var catchHandler, ref order))
			{
				return Fail("unsupported-shared-native-handler-range", "An exception clause has unresolved or empty boundaries.");
			}
			CatchRange[] regions;
			if (handler.HandlerType == CilExceptionHandlerType.Filter)
			{
				// A filter runs from FilterStart up to HandlerStart, and its last instruction, at
				// End - 1, must be endfilter.
				if (!TryGetCopyRange(handler.FilterStart!, handler.HandlerStart, out var filter, ref order) || code[filter.End - 1].OpCode.Code != CilCode.Endfilter)
				{
					return Fail("unsupported-shared-native-handler-filter", "A filter requires a complete range ending in endfilter.");
				}
				regions = new CatchRange[3] { protectedClause, catchHandler, filter };
			}
			else
			{
				// Non-filter clauses must be catch, finally or fault and must carry no filter
				// start.
				if (handler.FilterStart != null || (handler.HandlerType != CilExceptionHandlerType.Exception && handler.HandlerType != CilExceptionHandlerType.Finally && handler.HandlerType != CilExceptionHandlerType.Fault))
				{
					return Fail("unsupported-shared-native-handler-kind", "An exception clause has an unsupported handler kind.");
				}
				regions = new CatchRange[2] { protectedClause, catchHandler };
			}
			// The regions of one clause must be pairwise disjoint, which is one pair with two
			// regions and three pairs when a filter is present.
			for (int left = 0; left < regions.Length; left++)
			{
				for (int right = left + 1; right < regions.Length; right++)
				{
					if (regions[left].Overlaps(regions[right]))
					{
						return Fail("unsupported-shared-native-handler-regions", "An exception clause overlaps its own protected, filter or handler region.");
					}
				}
			}
			// Every non-aliased clause, including family and unrelated ones, goes into declared so
			// that the flow check sees every region boundary in the method.
			CatchCopyClause clause = new CatchCopyClause(handler, index, regions);
			declared.Add(clause);
			// Family clauses are never copied, and their try block must lie wholly outside the
			// owner range.
			if (family.Contains(handler))
			{
				if (protectedClause.Overlaps(owner))
				{
					return Fail("unsupported-shared-native-handler-regions", "A shared catch overlaps its protected region.");
				}
				continue;
			}
			// Clauses wholly outside the owner range need no copy.
			if (!clause.Overlaps(owner))
			{
				continue;
			}
			// An overlapping clause must fit entirely within [payload, end) and precede the owner;
			// with ownerIndex 5, a clause at index 7 is rejected even when it is contained.
			if (!clause.Fits(protectedRegion) || index >= ownerIndex)
			{
				return Fail("unsupported-shared-native-handler-regions", "A copied catch requires complete contained clauses preceding their owner.");
			}
			copiedClauses.Add(clause);
			children.Add(handler);
		}
		// Each pair of copied clauses is checked once.
		for (int left = 0; left < copiedClauses.Count; left++)
		{
			for (int right = left + 1; right < copiedClauses.Count; right++)
			{
				if (!ValidateCatchNesting(copiedClauses[left], copiedClauses[right]))
				{
					return false;
				}
			}
		}
		// Flow is checked over the whole owner range, not just the inner part.
		return ValidateCatchFlow(method, positions, declared, owner, source);
	}

	/// <summary>
	/// Accepts two clauses in three cases: they share a try block as disjoint catches; one lies
	/// inside the other's try or handler region and is listed first; or they are fully apart.
	/// Region 0 is the try block, 1 the handler and 2 a filter.
	/// </summary>
	private bool ValidateCatchNesting(CatchCopyClause left, CatchCopyClause right)
	{
		bool BadLayout()
		{
			return Fail("unsupported-shared-native-handler-nesting", "Nested clauses require ordered containment or disjoint handlers; crossing regions and nested shared bodies are unsupported.");
		}
		// With the same protected range, only sibling catch or filter clauses whose handler and
		// filter regions don't meet pass; a finally or fault sharing the try ends in BadLayout.
		if (left.Regions[0] == right.Regions[0])
		{
			if (IsCatch(left.Handler) && IsCatch(right.Handler))
			{
				bool disjoint = true;
				for (int leftRegion = 1; leftRegion < left.Regions.Length; leftRegion++)
				{
					for (int rightRegion = 1; rightRegion < right.Regions.Length; rightRegion++)
					{
						disjoint &= !left.Regions[leftRegion].Overlaps(right.Regions[rightRegion]);
					}
				}
				if (disjoint)
				{
					return true;
				}
			}
		}
		else
		{
			// Only regions 0 and 1 are tested for containment, so a clause inside another's filter
			// falls through to the disjointness test and fails it.
			for (int i = 0; i < 2; i++)
			{
				if (left.Fits(right.Regions[i]))
				{
					// Containment needs the inner clause earlier in the table: index 2 inside
					// index 4 passes, index 4 inside index 2 fails.
					return left.Index < right.Index || BadLayout();
				}
				if (right.Fits(left.Regions[i]))
				{
					return right.Index < left.Index || BadLayout();
				}
			}
			// Otherwise, no region of left may overlap right at all.
			bool disjoint = true;
			foreach (CatchRange region in left.Regions)
			{
				disjoint &= !right.Overlaps(region);
			}
			if (disjoint)
			{
				return true;
			}
		}
		return BadLayout();
	}

	/// <summary>
	/// Counts typed catch and filter clauses as catches, but not finally or fault.
	/// </summary>
	private static bool IsCatch(CilExceptionHandler handler)
	{
		CilExceptionHandlerType handlerType = handler.HandlerType;
		return handlerType == CilExceptionHandlerType.Exception || handlerType == CilExceptionHandlerType.Filter;
	}

	/// <summary>
	/// Walks every instruction once, checking exception exits inside envelope, every branch target
	/// and every fallthrough through CheckEdge. source turns on the rule that a non-leave entry
	/// into a try start needs an empty recorded input stack in inputStacks.
	/// </summary>
	private bool ValidateCatchFlow(CilMethodBody method, Dictionary<CilInstruction, int> positions, List<CatchCopyClause> clauses, CatchRange envelope, bool source)
	{
		CilInstructionCollection code = method.Instructions;
		for (int index = 0; index < code.Count; index++)
		{
			CilInstruction instruction = code[index];
			if (envelope.Contains(index))
			{
				CilCode instructionCode = instruction.OpCode.Code;
				// Inside the range, ret and jmp are rejected outright.
				if (instructionCode == CilCode.Ret || instructionCode == CilCode.Jmp)
				{
					return BadFlow("A copied catch cannot return or jump out of its method.");
				}
				if (instructionCode == CilCode.Endfinally || instructionCode == CilCode.Endfilter || instructionCode == CilCode.Rethrow)
				{
					// The exit's owner is the smallest region containing it, taken as the
					// innermost; on equal sizes the first clause found wins.
					CatchCopyClause? exitOwner = null;
					int exitRegion = -1;
					int exitSize = int.MaxValue;
					bool suppressed = false;
					foreach (CatchCopyClause clause in clauses)
					{
						for (int i = 0; i < clause.Regions.Length; i++)
						{
							CatchRange region = clause.Regions[i];
							if (region.Contains(index))
							{
								// rethrow only needs some enclosing catch handler, not necessarily
								// in the innermost region.
								suppressed |= i == 1 && IsCatch(clause.Handler);
								if (region.End - region.Start < exitSize)
								{
									exitOwner = clause;
									exitRegion = i;
									exitSize = region.End - region.Start;
								}
							}
						}
					}
					// endfilter must be the last instruction of its innermost region, and that
					// region must be a filter. endfinally needs its innermost region to be the
					// handler of a finally or fault clause.
					if ((instructionCode == CilCode.Rethrow && !suppressed) || (instructionCode == CilCode.Endfilter && (exitRegion != 2 || exitOwner!.Regions[2].End - 1 != index)) || (instructionCode == CilCode.Endfinally && (exitRegion != 1 || (exitOwner!.Handler.HandlerType != CilExceptionHandlerType.Finally && exitOwner.Handler.HandlerType != CilExceptionHandlerType.Fault))))
					{
						return BadFlow("An exception exit is outside its owning handler or filter.");
					}
				}
			}
			// Operand checks cover all instructions, inside or outside envelope, and a label
			// operand on any opcode other than a branch or switch is rejected.
			switch (instruction.OpCode.OperandType)
			{
			case CilOperandType.InlineSwitch:
				if (!(instruction.Operand is IReadOnlyList<ICilLabel> labels))
				{
					return BadFlow("A switch requires resolved instruction labels.");
				}
				foreach (ICilLabel label in labels)
				{
					if (!CheckLabel(label, index, instruction))
					{
						return false;
					}
				}
				break;
			case CilOperandType.InlineBrTarget:
			case CilOperandType.ShortInlineBrTarget:
				if (!CheckLabel(instruction.Operand as ICilLabel, index, instruction))
				{
					return false;
				}
				break;
			default:
				if (instruction.Operand is ICilLabel || instruction.Operand is IReadOnlyList<ICilLabel>)
				{
					return BadFlow("An unsupported operand holds a handler label.");
				}
				break;
			}
			// Instructions that never fall through are skipped, while conditional branches and
			// switch still check their edge to the next instruction.
			switch (instruction.OpCode.FlowControl)
			{
			case CilFlowControl.Branch:
			case CilFlowControl.Throw:
			case CilFlowControl.Return:
				continue;
			}
			switch (instruction.OpCode.Code)
			{
			case CilCode.Jmp:
			case CilCode.Endfinally:
			case CilCode.Endfilter:
				continue;
			}
			// Fallthrough is checked like a non-leave branch to index + 1.
			if (!CheckEdge(index, index + 1, leave: false))
			{
				return false;
			}
		}
		return true;
		bool CheckLabel(ICilLabel? label, int from, CilInstruction instruction)
		{
			// Only an instruction label resolving to an instruction of this body counts, and only
			// leave and leave.s are treated as leave.
			if (!(label is CilInstructionLabel target) || target.Instruction == null || !positions.TryGetValue(target.Instruction, out var to))
			{
				return BadFlow("A copied catch requires resolved instruction labels.");
			}
			CilCode instructionCode = instruction.OpCode.Code;
			return CheckEdge(from, to, instructionCode == CilCode.Leave_S || instructionCode == CilCode.Leave);
		}
		bool CheckEdge(int from, int to, bool leave)
		{
			// Edges with both ends outside the range are ignored, and an edge may cross the range
			// boundary only outward and only by leave.
			bool fromInside = envelope.Contains(from);
			bool toInside = envelope.Contains(to);
			if (!fromInside && !toInside)
			{
				return true;
			}
			if (fromInside != toInside && (!fromInside || !leave))
			{
				return BadFlow("Only leave may cross a copied catch's boundary; external entry is unsupported.");
			}
			foreach (CatchCopyClause clause in clauses)
			{
				for (int i = 0; i < clause.Regions.Length; i++)
				{
					CatchRange region = clause.Regions[i];
					bool fromInsideRegion = region.Contains(from);
					bool toInsideRegion = region.Contains(to);
					// Leaving a region is allowed only by leave out of a try block or a catch
					// handler; filters and finally or fault handlers can't be left this way.
					if (fromInsideRegion != toInsideRegion)
					{
						if (fromInsideRegion)
						{
							if (leave && i != 2 && (i != 1 || IsCatch(clause.Handler)))
							{
								continue;
							}
							return BadFlow("Control flow cannot leave this exception region through an ordinary branch or fallthrough.");
						}
						// Entry is allowed only into a try block at its first instruction. The one
						// exception is a leave from the same clause's catch handler, which may
						// land anywhere in its try.
						if (i != 0 || (to != region.Start && (!leave || !IsCatch(clause.Handler) || !clause.Regions[1].Contains(from))))
						{
							return BadFlow("Control flow enters an unrelated handler, filter or protected block.");
						}
						// For source bodies, falling or branching into a try start needs
						// inputStacks to show an empty stack there; leave is exempt because it
						// empties the stack itself.
						if (source && to == region.Start && !leave && (!inputStacks.TryGetValue(code[to], out var inputStack) || inputStack == null || inputStack.Count != 0))
						{
							return BadFlow("Entry to a nested protected block requires a proven empty evaluation stack.");
						}
					}
				}
			}
			return true;
		}
		bool BadFlow(string message)
		{
			return Fail("unsupported-shared-native-handler-flow", message);
		}
	}

	/// <summary>
	/// Finds the sequence ldc.i4 count, newarr, dup, ldtoken field, call InitializeArray and
	/// records each match: the ldtoken maps to its element data in arrayInitializers, and the call
	/// goes into arrayInitializerCalls.
	/// </summary>
	private void FindArrayInitializers(CilMethodBody original)
	{
		// These are instructions that are branch targets or clause boundaries. A match may not
		// have any of its last four instructions among them, so no jump lands inside the sequence.
		HashSet<CilInstruction> boundaries = new HashSet<CilInstruction>(ReferenceEqualityComparer.Instance);
		void AddBoundary(ICilLabel? label)
		{
			if (label is CilInstructionLabel { Instruction: not null } target)
			{
				boundaries.Add(target.Instruction);
			}
		}
		foreach (CilInstruction instruction in original.Instructions)
		{
			if (instruction.Operand is ICilLabel label)
			{
				AddBoundary(label);
			}
			else if (instruction.Operand is IReadOnlyList<ICilLabel> labels)
			{
				foreach (ICilLabel item in labels)
				{
					AddBoundary(item);
				}
			}
		}
		foreach (CilExceptionHandler handler in original.ExceptionHandlers)
		{
			AddBoundary(handler.TryStart);
			AddBoundary(handler.TryEnd);
			AddBoundary(handler.HandlerStart);
			AddBoundary(handler.HandlerEnd);
			AddBoundary(handler.FilterStart);
		}
		CilInstructionCollection instructions = original.Instructions;
		// index points at the ldtoken; it starts at 3 so that the three preceding instructions
		// exist, and stops while a following call still exists.
		for (int index = 3; index + 1 < instructions.Count; index++)
		{
			CilInstruction ldtoken = instructions[index];
			CilInstruction call = instructions[index + 1];
			if (ldtoken.OpCode.Code != CilCode.Ldtoken || !(ldtoken.Operand is IFieldDescriptor field) || instructions[index - 1].OpCode.Code != CilCode.Dup || instructions[index - 2].OpCode.Code != CilCode.Newarr || instructions[index - 3].OpCode.Code != CilCode.Ldc_I4)
			{
				continue;
			}
			object? operand = instructions[index - 3].Operand;
			// Only an int operand from 1 to 4096 is accepted, and other forms or sizes leave the
			// sequence untouched.
			if (!(operand is int count) || count <= 0 || count > 4096)
			{
				continue;
			}
			IMethodDescriptor? method = call.Operand as IMethodDescriptor;
			SzArrayTypeSignature array;
			TypeSignature source;
			if (call.OpCode.Code != CilCode.Call || method == null || !IsArrayInitializerCall(method) || boundaries.Contains(instructions[index - 2]) || boundaries.Contains(instructions[index - 1]) || boundaries.Contains(ldtoken) || boundaries.Contains(call) || !TryGetArrayOperand(ldtoken, 0, out array, out _, out source))
			{
				continue;
			}
			// The array's element storage must match the field's source type, and its width drives
			// the size check below.
			ElementType? storage = ArrayStorageType(array.BaseType);
			if (storage != ArrayStorageType(source))
			{
				continue;
			}
			int width;
			switch (storage)
			{
			case ElementType.I1:
			case ElementType.U1:
				width = 1;
				break;
			case ElementType.I2:
			case ElementType.U2:
			case ElementType.Char:
				width = 2;
				break;
			case ElementType.I4:
			case ElementType.U4:
				width = 4;
				break;
			case ElementType.I8:
			case ElementType.U8:
				width = 8;
				break;
			default:
				width = 0;
				break;
			}
			if (width == 0)
			{
				continue;
			}
			FieldDefinition? definition = field.Resolve();
			DataSegment? data = definition?.FieldRva as DataSegment;
			// The data must be a static field's RVA segment of exactly count times width bytes;
			// for example, 3 four-byte elements need 12 bytes, and anything else is skipped.
			if (definition?.IsStatic == true && data != null && data.Data.Length == count * width)
			{
				arrayInitializers.Add(ldtoken, new ArrayInitializer(source, storage!.Value, width, data.Data));
				arrayInitializerCalls.Add(call);
			}
		}
	}

	private static bool IsArrayInitializerCall(IMethodDescriptor method)
	{
		MethodSignature? signature = method.Signature;
		// Matches only a static, non-generic, void RuntimeHelpers.InitializeArray(Array,
		// RuntimeFieldHandle), by name and parameter types.
		if (method.Name == "InitializeArray" && method.DeclaringType?.FullName == "System.Runtime.CompilerServices.RuntimeHelpers" && signature != null && !signature.HasThis && signature.GenericParameterCount == 0 && signature.ReturnType.ElementType == ElementType.Void && signature.ParameterTypes.Count == 2 && signature.ParameterTypes[0].FullName == "System.Array")
		{
			return signature.ParameterTypes[1].FullName == "System.RuntimeFieldHandle";
		}
		return false;
	}

	/// <summary>
	/// Emits the initializer as explicit stores and returns the leading nop so a label can point at
	/// the start. The stack effect matches the ldtoken and call pair: each element dups the array,
	/// pushes an index and a constant, and stores. The final pop then removes the array copy that
	/// InitializeArray would have consumed.
	/// </summary>
	private CilInstruction EmitArrayInitializer(ArrayInitializer initializer)
	{
		CilInstruction first = body.Add(CilOpCodes.Nop);
		for (int offset = 0; offset < initializer.Data.Length; offset += initializer.Width)
		{
			body.Add(CilOpCodes.Dup);
			// The element index is the byte offset divided by the width, so width 4 at offset 8
			// stores element 2.
			body.Add(CilOpCodes.Ldc_I4, offset / initializer.Width);
			ReadOnlySpan<byte> bytes = initializer.Data.AsSpan(offset, initializer.Width);
			// Eight-byte elements load with ldc.i8, and smaller widths use ldc.i4.
			if (initializer.Width == 8)
			{
				body.Add(CilOpCodes.Ldc_I8, BinaryPrimitives.ReadInt64LittleEndian(bytes));
			}
			else
			{
				int value;
				switch (initializer.Width)
				{
				// One- and two-byte values are read unsigned and little-endian, so bytes 0x34 0x12
				// give 0x1234 before EmitArrayStoreConversion adapts it to the storage type.
				case 1:
					value = bytes[0];
					break;
				case 2:
					value = BinaryPrimitives.ReadUInt16LittleEndian(bytes);
					break;
				default:
					value = BinaryPrimitives.ReadInt32LittleEndian(bytes);
					break;
				}
				int constant = value;
				body.Add(CilOpCodes.Ldc_I4, constant);
			}
			EmitArrayStoreConversion(initializer.Storage);
			EmitArrayAccessor(true, initializer.Element);
		}
		body.Add(CilOpCodes.Pop);
		return first;
	}
}
