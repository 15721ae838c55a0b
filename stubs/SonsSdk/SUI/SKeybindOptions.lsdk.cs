// Stand-in for SUI (SUI.SKeybindOptions): the keybind control type the SDK's icon driver takes; its members come with the SUI stand-in.
namespace SUI;

public partial class SKeybindOptions
{
}
