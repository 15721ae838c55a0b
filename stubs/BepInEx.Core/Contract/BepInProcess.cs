// Stand-in for BepInEx.Core (BepInEx.BepInProcess): only the members Dortelio calls.
using Mono.Cecil;

namespace BepInEx;

[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public partial class BepInProcess : Attribute
{
    public BepInProcess(string ProcessName)
    {
        this.ProcessName = ProcessName;
    }

    public string ProcessName { get; protected set; }

    public static List<BepInProcess> FromCecilType(TypeDefinition type) =>
        CecilAttributes.Of(type, typeof(BepInProcess))
            .Select(attribute => new BepInProcess((string)attribute.ConstructorArguments[0].Value)).ToList();
}
