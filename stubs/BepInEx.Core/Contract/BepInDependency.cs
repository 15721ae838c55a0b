// Stand-in for BepInEx.Core (BepInEx.BepInDependency): only the members Dortelio calls.
using Mono.Cecil;
using Range = SemanticVersioning.Range;

namespace BepInEx;

[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public partial class BepInDependency : Attribute
{
    [Flags]
    public enum DependencyFlags
    {
        HardDependency = 1,
        SoftDependency = 2
    }

    public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
    {
        this.DependencyGUID = DependencyGUID;
        this.Flags = Flags;
    }

    /// <summary>A hard dependency whose version must fall in the range, e.g. "&gt;=1.2.0".</summary>
    public BepInDependency(string guid, string version) : this(guid)
    {
        VersionRange = Range.Parse(version);
    }

    public string DependencyGUID { get; protected set; }

    public DependencyFlags Flags { get; protected set; }

    public Range? VersionRange { get; protected set; }

    public static IEnumerable<BepInDependency> FromCecilType(TypeDefinition type) =>
        CecilAttributes.Of(type, typeof(BepInDependency)).Select(attribute =>
        {
            var guid = (string)attribute.ConstructorArguments[0].Value;
            var second = attribute.ConstructorArguments.Count > 1 ? attribute.ConstructorArguments[1].Value : null;
            return second is string range
                ? new BepInDependency(guid, range)
                : new BepInDependency(guid, second is null ? DependencyFlags.HardDependency : (DependencyFlags)Convert.ToInt32(second));
        }).ToList();
}
