// Stand-in for SUI (SUI.SPanelOptions: showing and hiding): only the members Dortelio calls.
namespace SUI;

public partial class SPanelOptions
{
    /// <summary>Shows a hidden panel and hides a shown one.</summary>
    public void Toggle() => Root.SetActive(!Root.activeSelf);
}
