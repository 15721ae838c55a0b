/*
 * Finds the places where a method body makes or uses managed references to interop storage, and
 * checks that each such reference stays within a use this translator can rewrite. A first scan
 * records reference producers (forwarded scoped parameters, rectangular-array references, field
 * returns, nested field fetches and field or element addresses). A worklist dataflow pass then
 * follows each stack slot and local to the set of producers that can reach it, merging paths until
 * nothing changes. Later passes use these per-instruction states to mark read-only locations,
 * check reference locals, plan a replacement for every consumer, and retype reference locals.
 * Failures are only recorded in referenceFailure and referenceFailureDetail, never thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Cil;

namespace Dortelio.Preloader;

sealed partial class InteropMethodTranslator
{
    /// <summary>
    /// Returns false only when no producer is found; once producers exist it returns true even if a
    /// rejection was recorded, so callers must also check referenceFailure.
    /// </summary>
    bool FindScopedReferenceOperations(CilMethodBody original)
    {
        var instructions = original.Instructions;
        // Nested ldflda fetches keyed by instruction; the entry holds the managed-parent form of
        // the location, chosen later in the flow pass when the receiver itself carries a reference
        // origin.
        Dictionary<CilInstruction, AddressOperation>? nestedReferenceFetches = new(
            ReferenceEqualityComparer.Instance);
        // Native-parent form of the same nested fetches, used instead when the receiver has no
        // reference origin.
        Dictionary<CilInstruction, AddressOperation>? nestedNativeFetches = new(
            ReferenceEqualityComparer.Instance);
        // Created only when the first field return is found, so it stays null for most bodies.
        Dictionary<CilInstruction, AddressOperation>? fieldReturns = null;
        HashSet<CilInstruction> addressBoundaries = GetAddressBoundaries(original);
        for (int index = 0; index < instructions.Count; index++)
        {
            var instruction = instructions[index];
            // A forwarded scoped-parameter argument is a producer on its own, and the checks below
            // are skipped for it.
            if (scopedParameters is not null)
            {
                int argumentIndex = ForwardedArgumentIndex(instruction, sourceMethod!);
                if (argumentIndex >= 0 && argumentIndex < scopedParameters.Length &&
                    scopedParameters[argumentIndex] is { } parameter)
                {
                    referenceProducers.Add(instruction, parameter);
                    continue;
                }
            }
            // An instruction right after an address prefix is never a rectangular or field-return
            // candidate.
            if (index == 0 || !IsAddressPrefix(instructions[index - 1].OpCode.Code))
            {
                if (TryGetRectangularReference(instruction, out var rectangular))
                {
                    referenceProducers.Add(instruction, rectangular);
                    continue;
                }
            }
            if (index == 0 || !IsAddressPrefix(instructions[index - 1].OpCode.Code))
            {
                if (TryGetFieldReturn(instruction, out var fieldReturn))
                {
                    (fieldReturns ??= new(ReferenceEqualityComparer.Instance))
                        .Add(instruction, fieldReturn);
                    continue;
                }
            }
            // No continue here: the same ldflda may still get a native address operation below,
            // stored in nestedNativeFetches.
            if (instruction.OpCode.Code == CilCode.Ldflda &&
                (index == 0 || !IsAddressPrefix(instructions[index - 1].OpCode.Code)) &&
                TryGetNestedReferenceField(instruction, out var nestedFetch, 0))
            {
                nestedReferenceFetches.Add(instruction, nestedFetch!);
            }

            // The fixed-array buffer producer and instructions already in addressOperations are
            // handled elsewhere.
            if (instruction == fixedArrayBuffer?.Producer)
            {
                continue;
            }
            if (addressOperations.ContainsKey(instruction))
            {
                continue;
            }

            var code = instruction.OpCode.Code;
            if (code != CilCode.Ldflda && code != CilCode.Ldsflda &&
                code != CilCode.Ldelema)
            {
                continue;
            }
            // A readonly prefix is recorded so the location can be marked read-only and the prefix
            // can be dealt with together with its producer.
            bool readOnly = index > 0 && instructions[index - 1].OpCode.Code ==
                CilCode.Readonly;
            // Prefixed instructions are skipped, except a readonly ldelema that starts no address
            // boundary and has no second prefix before its readonly prefix.
            if (index > 0 && IsAddressPrefix(instructions[index - 1].OpCode.Code) &&
                !(readOnly && instruction.OpCode.Code == CilCode.Ldelema &&
                !addressBoundaries.Contains(instruction) &&
                !(index > 1 && IsAddressPrefix(instructions[index - 2].OpCode.Code))))
            {
                continue;
            }

            AddressOperation? operation;
            if (instruction.OpCode.Code == CilCode.Ldelema)
            {
                if (!TryGetArrayAddress(instruction, out operation))
                {
                    continue;
                }
            }
            else if (!TryGetFieldAddress(instruction, index == 0 ||
                addressBoundaries.Contains(instruction) ? null : instructions[index - 1],
                out operation, true))
            {
                continue;
            }

            operation!.ReadOnly |= readOnly;
            referenceProducers.Add(instruction, operation);
            if (nestedReferenceFetches.ContainsKey(instruction))
            {
                nestedNativeFetches.Add(instruction, operation);
            }
            if (readOnly)
            {
                referencePrefixes.Add(instructions[index - 1]);
            }
        }
        // With nothing produced there is nothing to track, and no state, use or local is changed.
        if (referenceProducers.Count == 0)
        {
            return false;
        }

        // Maps instructions to their positions so fall-through successors can be found;
        // reference-equality keys keep distinct but equal-looking instructions apart.
        var positions = new Dictionary<CilInstruction, int>(ReferenceEqualityComparer.Instance);
        for (int index = 0; index < instructions.Count; index++)
        {
            positions.Add(instructions[index], index);
        }
        var localIndices = new Dictionary<CilLocalVariable, int>();
        for (int index = 0; index < original.LocalVariables.Count; index++)
        {
            localIndices.Add(original.LocalVariables[index], index);
        }
        // Each reachable instruction keeps one entry state: one origin entry per stack slot and
        // per local, where null means the value is not a tracked reference.
        var states = new Dictionary<CilInstruction, ReferenceState>(
            ReferenceEqualityComparer.Instance);
        var pending = new Queue<CilInstruction>();

        // Merge propagates all reachable paths to a fixed point.
        ReferenceState EntryState(int stackSize) => new()
        {
            Stack = Enumerable.Repeat<ReferenceOrigins?>(null, stackSize).ToList(),
            Locals = new ReferenceOrigins?[original.LocalVariables.Count]
        };
        // Only the first rejection is kept; later calls leave both the instruction and the detail
        // as they are.
        void Reject(CilInstruction instruction, string detail)
        {
            referenceFailure ??= instruction;
            referenceFailureDetail ??= detail;
        }
        // A null label or a target outside this body is ignored, which covers handlers that have
        // no filter.
        void MergeLabel(ICilLabel label, ReferenceState state)
        {
            if (label is CilInstructionLabel { Instruction: { } target } &&
                positions.ContainsKey(target))
            {
                Merge(target, state);
            }
        }
        void Merge(CilInstruction instruction, ReferenceState incoming)
        {
            // The first path to reach an instruction sets its state by copy, so changes made later
            // to the incoming state cannot alias it.
            if (!states.TryGetValue(instruction, out var current))
            {
                states.Add(instruction, incoming.Copy());
                pending.Enqueue(instruction);
                return;
            }
            // The CLI requires every path to an instruction to have the same stack depth, so
            // differing depths cannot be merged slot by slot.
            if (current.Stack.Count != incoming.Stack.Count)
            {
                Reject(instruction, "Reference paths merge with incompatible stack heights.");
                return;
            }
            // Change is detected by object identity, which works because MergeReferenceOrigins
            // returns the current instance whenever the merge adds nothing.
            bool changed = false;
            for (int index = 0; index < current.Stack.Count; index++)
            {
                var merged = MergeReferenceOrigins(current.Stack[index], incoming.Stack[index]);
                changed |= !ReferenceEquals(merged, current.Stack[index]);
                current.Stack[index] = merged;
            }
            for (int index = 0; index < current.Locals.Length; index++)
            {
                var merged = MergeReferenceOrigins(current.Locals[index], incoming.Locals[index]);
                changed |= !ReferenceEquals(merged, current.Locals[index]);
                current.Locals[index] = merged;
            }
            if (changed)
            {
                pending.Enqueue(instruction);
            }
        }

        // The body entry starts with an empty stack; handler entries are seeded separately because
        // no branch reaches them.
        Merge(instructions[0], EntryState(0));
        foreach (var handler in original.ExceptionHandlers)
        {
            // Catch and filter handlers start with the exception object on the stack, while
            // finally and fault handlers start empty.
            MergeLabel(handler.HandlerStart, EntryState(
                handler.HandlerType is CilExceptionHandlerType.Exception
                    or CilExceptionHandlerType.Filter ? 1 : 0));
            MergeLabel(handler.FilterStart, EntryState(1));
        }
        // The loop stops at the first rejection; states may then be partial, but the later passes
        // also stop on referenceFailure.
        while (pending.Count > 0 && referenceFailure is null)
        {
            var instruction = pending.Dequeue();
            var state = states[instruction];
            // The successor state is built on a copy, so the stored entry state stays as the input
            // for later merges.
            var next = state.Copy();
            var code = instruction.OpCode.Code;
            if (ClearsEvaluationStack(code))
            {
                next.Stack.Clear();
            }
            else if (code == CilCode.Dup && next.Stack.Count > 0)
            {
                // Dup shares the top origin object, so both copies point to the same producers.
                next.Stack.Add(next.Stack[^1]);
            }
            else
            {
                int pops = instruction.GetStackPopCount(original);
                int pushes = instruction.GetStackPushCount();
                // Unknown pop or push counts, or popping more than the tracked stack holds, stop
                // the analysis instead of guessing.
                if (pops < 0 || pushes < 0 || pops > next.Stack.Count)
                {
                    Reject(instruction, "The reference flow has an unknown evaluation-stack shape.");
                    break;
                }
                ReferenceOrigins? produced = null;
                // The form of a nested fetch depends on the path: a receiver with an origin
                // selects the managed form, and a receiver without one selects the native form.
                // The last path processed decides what referenceProducers holds.
                if (nestedReferenceFetches.TryGetValue(instruction, out var fetched) &&
                    pops == 1)
                {
                    if (state.Stack[^1] is not null)
                    {
                        referenceProducers[instruction] = fetched;
                        produced = new(new[] { fetched }, false);
                    }
                    else if (nestedNativeFetches.TryGetValue(instruction,
                        out var native))
                    {
                        referenceProducers[instruction] = native;
                        produced = new(new[] { native }, false);
                    }
                }
                else if (fieldReturns is not null &&
                    fieldReturns.TryGetValue(instruction, out var returned) && pops == 1)
                {
                    // A field return counts only when its receiver is itself a tracked reference;
                    // otherwise it produces no origin.
                    if (state.Stack[^1] is not null)
                    {
                        referenceProducers[instruction] = returned;
                        produced = new(new[] { returned }, false);
                    }
                }
                else if (referenceProducers.TryGetValue(instruction, out var source))
                {
                    produced = new(new[] { source }, false);
                }
                else if (code == CilCode.Ldloc && instruction.Operand is CilLocalVariable loaded)
                {
                    // Only the plain Ldloc and Stloc opcodes move origins through locals; other
                    // local opcodes fall through to the generic pop and push.
                    produced = state.Locals[localIndices[loaded]];
                }
                else if (code == CilCode.Stloc && instruction.Operand is CilLocalVariable stored &&
                    pops == 1)
                {
                    next.Locals[localIndices[stored]] = state.Stack[^1];
                }
                // Every pushed slot gets the same produced origin, which is null for instructions
                // that produce no reference.
                next.Stack.RemoveRange(next.Stack.Count - pops, pops);
                for (int index = 0; index < pushes; index++)
                {
                    next.Stack.Add(produced);
                }
            }
            // Branch and switch targets receive the successor state in addition to any
            // fall-through.
            if (instruction.Operand is ICilLabel label)
            {
                MergeLabel(label, next);
            }
            else if (instruction.Operand is IReadOnlyList<ICilLabel> labels)
            {
                foreach (var target in labels)
                {
                    MergeLabel(target, next);
                }
            }
            switch (instruction.OpCode.FlowControl)
            {
                case CilFlowControl.Branch:
                case CilFlowControl.Return:
                case CilFlowControl.Throw:
                    break;
                default:
                    // Jmp, endfinally and endfilter have no in-body fall-through successor, and
                    // the last instruction has no next instruction.
                    if (code != CilCode.Jmp && code != CilCode.Endfinally &&
                        code != CilCode.Endfilter && positions[instruction] + 1 <
                        instructions.Count)
                    {
                        Merge(instructions[positions[instruction] + 1], next);
                    }
                    break;
            }
        }

        // Read-only marks pass from parent to nested location, and a newly marked location can be
        // the parent of another fetch, so the loop repeats until no mark changes.
        bool changed;
        do
        {
            changed = false;
            foreach (var pair in nestedReferenceFetches)
            {
                var location = pair.Value;
                // Only fetches that resolved to their managed form inherit read-only marks from a
                // parent location.
                if (!location.ReadOnly && referenceProducers.TryGetValue(
                    pair.Key, out var selected) && ReferenceEquals(selected,
                    location) && states.TryGetValue(pair.Key, out var state) &&
                    state.Stack.Count > 0 && state.Stack[^1] is { } element &&
                    element.Locations.Any(parent => parent.ReadOnly))
                {
                    location.ReadOnly = true;
                    changed = true;
                }
            }
        } while (changed);

        // Collects every local that is stored a tracked reference on some path, merging the
        // origins of all its stores.
        var referenceLocals = new Dictionary<CilLocalVariable, ReferenceOrigins>();
        foreach (var instruction in instructions)
        {
            if (instruction.OpCode.Code == CilCode.Stloc &&
                instruction.Operand is CilLocalVariable local && states.TryGetValue(
                instruction, out var state) && state.Stack.Count > 0 &&
                state.Stack[^1] is { } origins)
            {
                referenceLocals[local] = referenceLocals.TryGetValue(local, out var existing) ?
                    MergeReferenceOrigins(existing, origins) : origins;
            }
        }
        foreach (var instruction in instructions)
        {
            if (referenceFailure is not null)
            {
                break;
            }
            states.TryGetValue(instruction, out var state);
            // A reference local must be a byref whose element type matches its single source
            // location; its value must be reachable and used only by ldloc or stloc, so any other
            // use of the local, such as taking its address, is rejected.
            if (instruction.Operand is CilLocalVariable referenceLocal &&
                referenceLocals.TryGetValue(referenceLocal, out var assigned))
            {
                if (referenceLocal.VariableType is not ByReferenceTypeSignature
                        signature ||
                    !TryGetReferenceLocation(assigned, out var sourceLocation,
                    out _) || !SignatureComparer.Default.Equals(signature.BaseType,
                    sourceLocation!.SourceElement) || state is null ||
                    (instruction.OpCode.Code != CilCode.Ldloc &&
                    instruction.OpCode.Code != CilCode.Stloc))
                {
                    Reject(instruction, "A scoped reference local has mixed storage, an address-taking use or an unproven path.");
                    break;
                }
                // The value read or written here must also resolve to the same location, so a
                // local cannot hold references to different locations on different paths.
                if (!TryGetReferenceLocation(instruction.OpCode.Code ==
                    CilCode.Ldloc ? state!.Locals[localIndices[referenceLocal]] :
                    state!.Stack.LastOrDefault(), out var location,
                    out _) || !SameReferenceLocation(sourceLocation, location!))
                {
                    Reject(instruction, "Every reference-local read and assignment must have proven native-location provenance.");
                    break;
                }
            }
            // Unreachable instructions have no state; a producer among them is rejected because
            // its flow was never traced.
            if (state is null)
            {
                if (referenceProducers.ContainsKey(instruction))
                {
                    Reject(instruction, "An unreachable reference producer has no proven flow.");
                }
                continue;
            }
            int pops = ClearsEvaluationStack(instruction.OpCode.Code) ?
                state.Stack.Count : instruction.GetStackPopCount(original);
            if (pops < 0 || pops > state.Stack.Count)
            {
                Reject(instruction, "A reference consumer has an unknown stack shape.");
                break;
            }
            // The origins of the values this instruction consumes are the top pops slots, ordered
            // from deepest to top.
            var origins = state.Stack.Skip(state.Stack.Count - pops).ToArray();
            if (!origins.Any(value => value is not null))
            {
                // A nested-field producer whose inputs carry no origin lacks the parent provenance
                // that nested locations need.
                if (referenceProducers.TryGetValue(instruction, out var source) &&
                    source.IsNestedField)
                {
                    Reject(instruction, "A nested native field requires descriptor provenance on every path.");
                }
                continue;
            }
            // Dup, pop, stack-clearing instructions and stores into reference locals only move
            // references around, and the flow pass has already tracked them.
            if (instruction.OpCode.Code == CilCode.Dup ||
                instruction.OpCode.Code == CilCode.Pop ||
                ClearsEvaluationStack(instruction.OpCode.Code) ||
                (instruction.OpCode.Code == CilCode.Stloc &&
                instruction.Operand is CilLocalVariable producedLocal &&
                referenceLocals.ContainsKey(producedLocal)))
            {
                continue;
            }

            if (!TryPlanReferenceUse(instruction, origins, out var use))
            {
                Reject(instruction, "This native location has no proven scoped consumer. Calls require exact native value slots; returned/stored references require an owner and lifetime contract and cannot escape as CLR refs or pointers.");
                break;
            }
            int instructionIndex = positions[instruction];
            // A prefixed consumer is accepted only as a constrained call whose plan has a
            // constrained receiver, with no address boundary and no second prefix; the prefix is
            // then recorded with the use.
            if (instructionIndex > 0 &&
                IsAddressPrefix(instructions[instructionIndex - 1].OpCode.Code))
            {
                bool constrained = instructions[instructionIndex - 1]
                    .OpCode.Code == CilCode.Constrained && use.Call?.ConstrainedReceiver !=
                    null && !addressBoundaries.Contains(instruction) &&
                    (instructionIndex <= 1 || !IsAddressPrefix(
                    instructions[instructionIndex - 2].OpCode.Code));
                if (!constrained)
                {
                    Reject(instruction, "Prefixed reference consumers cannot be replaced with ordinary accessor calls.");
                    break;
                }
                referencePrefixes.Add(instructions[instructionIndex - 1]);
            }
            referenceUses.Add(instruction, use);
        }
        // Reference locals are retyped to InteropReferenceLocation only when every check passed,
        // so the local types are left unchanged after a rejection.
        if (referenceFailure is null)
        {
            foreach (var local in referenceLocals.Keys)
            {
                locals[local].VariableType = imports.Module.DefaultImporter
                    .ImportTypeSignature(typeof(InteropReferenceLocation));
            }
        }
        return true;
    }

    /// <summary>
    /// Joins two path values for one slot. A null side means a non-reference value, so the result
    /// keeps the other side's locations and sets Other. For example, {A} merged with null gives {A}
    /// with Other true, and merging null again returns that same instance.
    /// </summary>
    static ReferenceOrigins? MergeReferenceOrigins(
        ReferenceOrigins? left,
        ReferenceOrigins? right)
    {
        if (ReferenceEquals(left, right))
        {
            return left;
        }
        if (left is null)
        {
            return new(right!.Locations, true);
        }
        if (right is null)
        {
            return left.Other ? left : new(left.Locations, true);
        }
        // Returning the existing instance when nothing new is added is what lets Merge detect that
        // nothing changed, which is what ends the worklist loop.
        if (right.Locations.IsSubsetOf(left.Locations) && (!right.Other || left.Other))
        {
            return left;
        }
        return new(left.Locations.Concat(right.Locations), left.Other || right.Other);
    }
    /// <summary>
    /// Compares locations by content, using signature comparison and accessor full names, so
    /// separate AddressOperation objects for one location are treated as equal.
    /// </summary>
    static bool SameReferenceLocation(AddressOperation left, AddressOperation right) =>
        left.IsArray == right.IsArray &&
        left.IsScopedParameter == right.IsScopedParameter &&
        left.ScopedAggregateRoot == right.ScopedAggregateRoot &&
        left.ScopedAggregateField == right.ScopedAggregateField &&
        left.RectangularRank == right.RectangularRank &&
        left.IsNestedField == right.IsNestedField &&
        SignatureComparer.Default.Equals(left.SourceElement, right.SourceElement) &&
        SignatureComparer.Default.Equals(left.Element, right.Element) &&
        SignatureComparer.Default.Equals(left.OwnerType, right.OwnerType) &&
        SignatureComparer.Default.Equals(left.StaticOwnerType, right.StaticOwnerType) &&
        left.Getter?.FullName == right.Getter?.FullName &&
        left.Setter?.FullName == right.Setter?.FullName &&
        left.NativeFieldPointerName == right.NativeFieldPointerName;
    /// <summary>
    /// Succeeds only when the origins are fully known and every candidate is the same location;
    /// readOnly is set if any candidate is read-only, and the last candidate is returned.
    /// </summary>
    static bool TryGetReferenceLocation(
        ReferenceOrigins? origins,
        out AddressOperation? location,
        out bool readOnly)
    {
        location = null;
        readOnly = false;
        // An Other flag means some path gave a non-reference value, so no single location can be
        // proven.
        if (origins is null || origins.Other || origins.Locations.Count == 0)
        {
            return false;
        }
        foreach (var candidate in origins.Locations)
        {
            if (location is not null && !SameReferenceLocation(location, candidate))
            {
                return false;
            }
            location = candidate;
            readOnly |= candidate.ReadOnly;
        }
        return true;
    }
}
