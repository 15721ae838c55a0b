/*
 * Defines the private record and class shapes that InteropMethodTranslator uses to hold its
 * planning data: delegate factories, typed stack values, address operations, reference-origin
 * tracking state, call descriptions, facade conversions and scoped-call drafts. Most members are
 * plain data fields. The logic in this part is limited to the derived properties on
 * AddressOperation, the ReferenceOrigins constructor and ReferenceState.Copy.
 */
using AsmResolver.DotNet;
using AsmResolver.DotNet.Code.Cil;
using AsmResolver.DotNet.Signatures;
using AsmResolver.PE.DotNet.Cil;

namespace Dortelio.Preloader;

internal sealed partial class InteropMethodTranslator
{
    private sealed record DelegateFactory(
        TypeSignature NativeType,
        TypeSignature ManagedType,
        IMethodDescriptor Callback,
        IMethodDescriptor SourceCallback,
        InteropTypeContext CallbackOwner,
        bool ManagedCallback,
        TypeSignature BoundTargetBox);

    /// <summary>
    /// As a record struct, two StackValue instances are equal when all three fields match; omitted
    /// arguments leave IsNull false and BoxedType null.
    /// </summary>
    private readonly record struct StackValue(
        TypeSignature Type,
        bool IsNull = false,
        TypeSignature BoxedType = null);

    private readonly record struct NativeJobInstruction(CilOpCode OpCode, object Operand = null);

    private sealed class AddressOperation
    {
        /// <summary>
        /// A location counts as an array access whenever IndexType is set, so leaving IndexType
        /// null marks a non-indexed location.
        /// </summary>
        public bool IsArray => IndexType != null;
        public TypeSignature SourceElement;
        public TypeSignature Element;
        public TypeSignature OwnerType;
        public TypeSignature StaticOwnerType;
        public TypeSignature IndexType;
        public IMethodDescriptor Getter;
        public IMethodDescriptor Setter;
        public string NativeFieldPointerName;
        public int RectangularRank;
        public bool IsNestedField;
        public bool ScopedAggregateRoot;
        public bool ScopedAggregateField;
        public AddressOperation ReturnedOwnerField;
        public string ReturnedMethodPointerName;
        /// <summary>
        /// The default of -1 means no scoped parameter; any index of 0 or above makes
        /// IsScopedParameter true, so parameter 0 counts.
        /// </summary>
        public int ScopedParameterIndex = -1;
        public bool IsScopedParameter => ScopedParameterIndex >= 0;
        /// <summary>
        /// True when any one of the three conditions holds; for example, a RectangularRank of 2
        /// alone makes this true even with IsNestedField false and no scoped parameter.
        /// </summary>
        public bool UsesNativeValueAccess => RectangularRank != 0 || IsNestedField || IsScopedParameter;
        /// <summary>
        /// Reads Consumer, so Consumer must be assigned before this is queried or a
        /// NullReferenceException follows; a Stobj or Initobj consumer counts as a write, and any
        /// other opcode does not.
        /// </summary>
        public bool IsWrite => Consumer.OpCode.Code is CilCode.Stobj or CilCode.Initobj;
        public CilInstruction Consumer;
        public bool DereferenceOwner;
        public bool ReadOnly;
        public CilLocalVariable Owner;
        public CilLocalVariable Index;
    }

    private sealed class ReferenceOrigins
    {
        public readonly HashSet<AddressOperation> Locations;
        public readonly bool Other;

        public ReferenceOrigins(IEnumerable<AddressOperation> locations, bool other = false)
        {
            // The locations are copied into a new set, so later changes to the passed sequence do
            // not reach it; AddressOperation does not override equality, so duplicates collapse
            // only when they are the same instance.
            Locations = new HashSet<AddressOperation>(locations);
            Other = other;
        }
    }

    private sealed class ReferenceState
    {
        public List<ReferenceOrigins> Stack;
        public ReferenceOrigins[] Locals;

        /// <summary>
        /// The copy is shallow: the list and array are new, but the ReferenceOrigins entries are
        /// shared, so a change to an entry's Locations set shows in both copies; Stack and Locals
        /// must be non-null or this throws.
        /// </summary>
        public ReferenceState Copy() => new()
        {
            Stack = new List<ReferenceOrigins>(Stack),
            Locals = (ReferenceOrigins[])Locals.Clone()
        };
    }

    private sealed class ReferenceUse
    {
        public AddressOperation Location;
        public AddressOperation CopySource;
        public AddressOperation NestedFieldRead;
        public AddressOperation NestedFieldWrite;
        public ReferenceCall Call;
    }

    private sealed record ReferenceAtomicCall(
        TypeSignature Owner,
        string MethodPointerName,
        TypeSignature Element,
        bool CompareExchange);

    private sealed class ReferenceCall
    {
        public ReferenceAtomicCall Atomic;
        public AddressOperation Int32ToStringLocation;
        public AddressOperation IntPtrToInt32Location;
        public MethodDefinition IntPtrToInt32Method;
        public TypeSignature Owner;
        public string MethodPointerName;
        public TypeSignature Result;
        public TypeSignature Receiver;
        public TypeSignature ConstrainedReceiver;
        public bool ReferenceReceiver;
        public bool VirtualDispatch;
        public bool Constructor;
        public bool CreatesReceiver;
        public InteropMethodContext ValueMethod;
        public InteropMethodContext MappedMethod;
        public TypeSignature[] MethodArguments;
        public InteropInternalCallContext InternalCall;
        public IMethodDefOrRef ManagedAdapter;
        public bool[] NativeReferences;
        public bool[] NativeInterfaceArguments;
        public TypeSignature[] Parameters;
        public bool[] References;
    }

    private sealed class NativeFacadeCallConversions
    {
        /// <summary>
        /// Arguments starts empty and is keyed by int, while Spills and Result start null until
        /// assigned.
        /// </summary>
        internal readonly Dictionary<int, TypeSignature> Arguments = new();
        internal CilLocalVariable[] Spills;
        internal TypeSignature Result;
    }

    private sealed record ScopedCallDraft(InteropTypeContext Type, MethodDefinition Source, string Shape, MethodDefinition Adapter);

    private sealed partial record SharedStaticFactory(
        TypeSignature Storage,
        TypeSignature Value,
        TypeSignature[] Contexts,
        bool[] ManagedContexts);
}
