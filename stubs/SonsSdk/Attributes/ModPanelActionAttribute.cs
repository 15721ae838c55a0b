// Stand-in for SonsSdk (SonsSdk.Attributes.ModPanelActionAttribute): only the members Dortelio calls.
namespace SonsSdk.Attributes;

[AttributeUsage(AttributeTargets.Method)]
public partial class ModPanelActionAttribute : Attribute
{
    public ModPanelActionAttribute(string? name = null)
    {
        Name = name;
    }

    public string? Name { get; }
}
