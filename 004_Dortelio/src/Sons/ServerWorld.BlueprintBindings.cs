/*
 * Defines value snapshots that the ServerWorld partial class uses for blueprint state: a progress
 * binding of pointers, a list version, counts and flags; per-link and per-recipe ingredient reads;
 * requirement totals; and a relocation binding that ties a held pointer, a proxy and requested and
 * held recipes together. The progress binding has hand-written equality, hashing and
 * deconstruction over the same ten members, so two snapshots are equal only when every pointer,
 * count and flag matches. The relocation binding declares its own constructor, init properties and
 * record-style ToString text.
 */
namespace Dortelio.Sons;

public static partial class ServerWorld
{
    private readonly partial record struct BlueprintProgressBinding : System.IEquatable<BlueprintProgressBinding>
    {
        /// <summary>
        /// Seeds with the EntityPointer hash, then folds in each later member as hash * -1521134295
        /// + memberHash, in the same order as Equals, so equal bindings always hash equal.
        /// </summary>
        public override int GetHashCode()
        {
            // Multiplying by the large constant routinely overflows. Unchecked makes it wrap
            // instead of throwing OverflowException when the project is built with checked
            // arithmetic.
            unchecked
            {
                int hash = EntityPointer.GetHashCode();
                hash = hash * -1521134295 + NodePointer.GetHashCode();
                hash = hash * -1521134295 + RecipePointer.GetHashCode();
                hash = hash * -1521134295 + LinksPointer.GetHashCode();
                hash = hash * -1521134295 + ListVersion.GetHashCode();
                hash = hash * -1521134295 + LinkCount.GetHashCode();
                hash = hash * -1521134295 + RecipeId.GetHashCode();
                hash = hash * -1521134295 + IsActive.GetHashCode();
                hash = hash * -1521134295 + IsPendingDestroy.GetHashCode();
                hash = hash * -1521134295 + HasRuntimeIngredients.GetHashCode();
                return hash;
            }
        }

        /// <summary>
        /// Compares the same ten members that GetHashCode folds in. A member added to the struct
        /// must be added here, in GetHashCode and in Deconstruct, or equality and hashing will
        /// disagree.
        /// </summary>
        public bool Equals(BlueprintProgressBinding other)
        {
            return EntityPointer == other.EntityPointer
                && NodePointer == other.NodePointer
                && RecipePointer == other.RecipePointer
                && LinksPointer == other.LinksPointer
                && ListVersion == other.ListVersion
                && LinkCount == other.LinkCount
                && RecipeId == other.RecipeId
                && IsActive == other.IsActive
                && IsPendingDestroy == other.IsPendingDestroy
                && HasRuntimeIngredients == other.HasRuntimeIngredients;
        }

        /// <summary>
        /// Outputs the members in declared order, so positional deconstruction such as var (entity,
        /// node, recipe, ...) = binding gets values in exactly this sequence.
        /// </summary>
        public void Deconstruct(
            out nint EntityPointer,
            out nint NodePointer,
            out nint RecipePointer,
            out nint LinksPointer,
            out int ListVersion,
            out int LinkCount,
            out int RecipeId,
            out bool IsActive,
            out bool IsPendingDestroy,
            out bool HasRuntimeIngredients)
        {
            EntityPointer = this.EntityPointer;
            NodePointer = this.NodePointer;
            RecipePointer = this.RecipePointer;
            LinksPointer = this.LinksPointer;
            ListVersion = this.ListVersion;
            LinkCount = this.LinkCount;
            RecipeId = this.RecipeId;
            IsActive = this.IsActive;
            IsPendingDestroy = this.IsPendingDestroy;
            HasRuntimeIngredients = this.HasRuntimeIngredients;
        }
    }

    /// <summary>
    /// Reading of one node link: it carries both the link and the ingredient pointer, plus the
    /// declared, disabled, applied, total and remaining counts as separate values.
    /// </summary>
    private readonly record struct BlueprintIngredientRead(
        nint LinkPointer,
        nint IngredientPointer,
        int ItemId,
        int DeclaredCount,
        int DisabledCount,
        int AppliedCount,
        int TotalCount,
        int RemainingCount);

    /// <summary>
    /// Recipe-side counterpart to BlueprintIngredientRead. It has no link pointer and no applied,
    /// total or remaining counts, since those belong to a node link.
    /// </summary>
    private readonly record struct BlueprintRecipeIngredientRead(
        nint IngredientPointer,
        int ItemId,
        int DeclaredCount,
        int DisabledCount);

    /// <summary>
    /// Not readonly, so its members can be reassigned in place. Recipe and node figures are kept
    /// side by side, with entry counts as int and item counts widened to long, plus a flag for
    /// negative counts.
    /// </summary>
    private record struct BlueprintRequirementTotals(
        int RecipeEntryCount,
        long RecipeDeclaredCount,
        long RecipeDisabledCount,
        int NodeLinkCount,
        long NodeDeclaredCount,
        long NodeDisabledCount,
        long NodeAppliedCount,
        long NodeTotalCount,
        long NodeRemainingCount,
        bool HasNegativeCounts);

    private readonly partial record struct BlueprintRelocationBinding : System.IEquatable<BlueprintRelocationBinding>
    {
        /// <summary>
        /// Each parameter shares its property's name, so the this. prefix is needed to assign the
        /// property rather than the parameter. Only HeldRecipeId is nullable.
        /// </summary>
        public BlueprintRelocationBinding(
            nint HeldPointer,
            nint ProxyPointer,
            nint ProxyEntityPointer,
            ulong ProxyNetworkId,
            nint ProxyStatePointer,
            nint PrefabPointer,
            nint NodePointer,
            nint RequestedRecipePointer,
            int RequestedRecipeId,
            int ProxyRecipeId,
            nint HeldRecipePointer,
            int? HeldRecipeId)
        {
            this.HeldPointer = HeldPointer;
            this.ProxyPointer = ProxyPointer;
            this.ProxyEntityPointer = ProxyEntityPointer;
            this.ProxyNetworkId = ProxyNetworkId;
            this.ProxyStatePointer = ProxyStatePointer;
            this.PrefabPointer = PrefabPointer;
            this.NodePointer = NodePointer;
            this.RequestedRecipePointer = RequestedRecipePointer;
            this.RequestedRecipeId = RequestedRecipeId;
            this.ProxyRecipeId = ProxyRecipeId;
            this.HeldRecipePointer = HeldRecipePointer;
            this.HeldRecipeId = HeldRecipeId;
        }

        public nint HeldPointer { get; init; }
        public nint ProxyPointer { get; init; }
        public nint ProxyEntityPointer { get; init; }
        public ulong ProxyNetworkId { get; init; }
        public nint ProxyStatePointer { get; init; }
        public nint PrefabPointer { get; init; }
        public nint NodePointer { get; init; }
        public nint RequestedRecipePointer { get; init; }
        public int RequestedRecipeId { get; init; }
        public int ProxyRecipeId { get; init; }
        public nint HeldRecipePointer { get; init; }
        public int? HeldRecipeId { get; init; }

        /// <summary>
        /// Builds the record-style text "BlueprintRelocationBinding { HeldPointer = ...,
        /// HeldRecipeId = ... }". PrintMembers always returns true, so a space always comes before
        /// the closing brace.
        /// </summary>
        public override string ToString()
        {
            var builder = new System.Text.StringBuilder();
            builder.Append("BlueprintRelocationBinding { ");
            if (PrintMembers(builder))
            {
                builder.Append(' ');
            }
            builder.Append('}');
            return builder.ToString();
        }

        private bool PrintMembers(System.Text.StringBuilder builder)
        {
            builder.Append("HeldPointer = ").Append(HeldPointer.ToString());
            builder.Append(", ProxyPointer = ").Append(ProxyPointer.ToString());
            builder.Append(", ProxyEntityPointer = ").Append(ProxyEntityPointer.ToString());
            builder.Append(", ProxyNetworkId = ").Append(ProxyNetworkId.ToString());
            builder.Append(", ProxyStatePointer = ").Append(ProxyStatePointer.ToString());
            builder.Append(", PrefabPointer = ").Append(PrefabPointer.ToString());
            builder.Append(", NodePointer = ").Append(NodePointer.ToString());
            builder.Append(", RequestedRecipePointer = ").Append(RequestedRecipePointer.ToString());
            builder.Append(", RequestedRecipeId = ").Append(RequestedRecipeId.ToString());
            builder.Append(", ProxyRecipeId = ").Append(ProxyRecipeId.ToString());
            builder.Append(", HeldRecipePointer = ").Append(HeldRecipePointer.ToString());
            // When HeldRecipeId has no value, Nullable ToString returns an empty string, so
            // nothing follows the equals sign.
            builder.Append(", HeldRecipeId = ").Append(HeldRecipeId.ToString());
            return true;
        }

    }
}
