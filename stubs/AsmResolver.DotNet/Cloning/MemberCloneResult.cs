// Stand-in for AsmResolver.DotNet (Cloning.MemberCloneResult): only the members Dortelio's Preloader calls, over Mono.Cecil.
namespace AsmResolver.DotNet.Cloning;

/// <summary>The copies a MemberCloner made, by original.</summary>
public partial class MemberCloneResult
{
    private readonly IReadOnlyDictionary<IMemberDescriptor, IMemberDescriptor> _clones;

    internal MemberCloneResult(IReadOnlyDictionary<IMemberDescriptor, IMemberDescriptor> clones, IList<TypeDefinition> topLevelTypes)
    {
        _clones = clones;
        ClonedTopLevelTypes = topLevelTypes.ToArray();
    }

    public ICollection<IMemberDescriptor> OriginalMembers => _clones.Keys.ToArray();

    public ICollection<IMemberDescriptor> ClonedMembers => _clones.Values.ToArray();

    /// <summary>The copies of the included types whose declaring type was not included.</summary>
    public ICollection<TypeDefinition> ClonedTopLevelTypes { get; }

    public bool ContainsClonedMember(IMemberDescriptor member) => _clones.ContainsKey(member);

    public T GetClonedMember<T>(T member) where T : class, IMemberDescriptor =>
        _clones.TryGetValue(member, out var clone)
            ? (T)clone
            : throw new ArgumentOutOfRangeException(nameof(member), $"{member.FullName} was not cloned.");
}
