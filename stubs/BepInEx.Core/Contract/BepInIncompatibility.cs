// Stand-in for BepInEx.Core (BepInEx.BepInIncompatibility): only the members Dortelio calls.
using Mono.Cecil;

namespace BepInEx;

[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public partial class BepInIncompatibility : Attribute
{
    public BepInIncompatibility(string IncompatibilityGUID)
    {
        this.IncompatibilityGUID = IncompatibilityGUID;
    }

    public string IncompatibilityGUID { get; protected set; }

    public static IEnumerable<BepInIncompatibility> FromCecilType(TypeDefinition type) =>
        CecilAttributes.Of(type, typeof(BepInIncompatibility))
            .Select(attribute => new BepInIncompatibility((string)attribute.ConstructorArguments[0].Value)).ToList();
}
