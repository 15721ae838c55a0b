/*
 * Describes a vehicle entity as the server sees it: native addresses for the entity, its source
 * and its controller, a prefab id, a server-ownership flag, and optional connection ids with
 * matching sessions for the source and controller sides. The relocation binding's deconstructor
 * unpacks twelve values covering a held object, its proxy and the requested, proxy and held
 * recipes. Both are readonly record structs, so they are passed as copies and compare by value.
 */
namespace Dortelio.Sons;

public static partial class ServerWorld
{
    /// <summary>
    /// IsServerOwned and the nullable connection ids are stored independently, and the type does
    /// not enforce any link between them, so callers must check each field rather than infer one
    /// from another.
    /// </summary>
    private readonly record struct VehicleEntityBinding : IEquatable<VehicleEntityBinding>
    {
        public VehicleEntityBinding(
            nint EntityPointer,
            nint SourcePointer,
            nint ControllerPointer,
            int PrefabId,
            bool IsServerOwned,
            uint? SourceConnectionId,
            uint? ControllerConnectionId,
            ServerSession SourceSession,
            ServerSession ControllerSession)
        {
            this.EntityPointer = EntityPointer;
            this.SourcePointer = SourcePointer;
            this.ControllerPointer = ControllerPointer;
            this.PrefabId = PrefabId;
            this.IsServerOwned = IsServerOwned;
            // A null id means none was supplied, which is not the same as a real id of 0.
            this.SourceConnectionId = SourceConnectionId;
            this.ControllerConnectionId = ControllerConnectionId;
            this.SourceSession = SourceSession;
            this.ControllerSession = ControllerSession;
        }

        public nint EntityPointer { get; init; }

        public nint SourcePointer { get; init; }

        public nint ControllerPointer { get; init; }

        public int PrefabId { get; init; }

        public bool IsServerOwned { get; init; }

        public uint? SourceConnectionId { get; init; }

        public uint? ControllerConnectionId { get; init; }

        public ServerSession SourceSession { get; init; }

        public ServerSession ControllerSession { get; init; }

        /// <summary>
        /// The nine outputs come in constructor order; the two connection ids share the type uint?
        /// and the two sessions share ServerSession, so swapping positions in a pattern compiles
        /// but mixes up the source and controller sides.
        /// </summary>
        public void Deconstruct(
            out nint EntityPointer,
            out nint SourcePointer,
            out nint ControllerPointer,
            out int PrefabId,
            out bool IsServerOwned,
            out uint? SourceConnectionId,
            out uint? ControllerConnectionId,
            out ServerSession SourceSession,
            out ServerSession ControllerSession)
        {
            EntityPointer = this.EntityPointer;
            SourcePointer = this.SourcePointer;
            ControllerPointer = this.ControllerPointer;
            PrefabId = this.PrefabId;
            IsServerOwned = this.IsServerOwned;
            SourceConnectionId = this.SourceConnectionId;
            ControllerConnectionId = this.ControllerConnectionId;
            SourceSession = this.SourceSession;
            ControllerSession = this.ControllerSession;
        }
    }

    private readonly partial record struct BlueprintRelocationBinding : IEquatable<BlueprintRelocationBinding>
    {
        /// <summary>
        /// Twelve outputs in a fixed order, so a positional pattern can unpack a whole relocation
        /// at once; several neighbouring outputs are nint or int, so a pattern in the wrong order
        /// still compiles.
        /// </summary>
        public void Deconstruct(
            out nint HeldPointer,
            out nint ProxyPointer,
            out nint ProxyEntityPointer,
            out ulong ProxyNetworkId,
            out nint ProxyStatePointer,
            out nint PrefabPointer,
            out nint NodePointer,
            out nint RequestedRecipePointer,
            out int RequestedRecipeId,
            out int ProxyRecipeId,
            out nint HeldRecipePointer,
            out int? HeldRecipeId)
        {
            HeldPointer = this.HeldPointer;
            ProxyPointer = this.ProxyPointer;
            ProxyEntityPointer = this.ProxyEntityPointer;
            ProxyNetworkId = this.ProxyNetworkId;
            ProxyStatePointer = this.ProxyStatePointer;
            PrefabPointer = this.PrefabPointer;
            NodePointer = this.NodePointer;
            RequestedRecipePointer = this.RequestedRecipePointer;
            RequestedRecipeId = this.RequestedRecipeId;
            ProxyRecipeId = this.ProxyRecipeId;
            HeldRecipePointer = this.HeldRecipePointer;
            // HeldRecipeId is the only nullable id, so a held object without a recipe id comes out
            // as null, while RequestedRecipeId and ProxyRecipeId are plain ints that always carry
            // a value.
            HeldRecipeId = this.HeldRecipeId;
        }
    }
}
