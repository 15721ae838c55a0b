// Stand-in for SonsSdk (SonsSdk.ISdkKeybindDriver): the members its Dortelio implementers provide.
using RedLoader;

namespace SonsSdk;

public partial interface ISdkKeybindDriver
{
    ModKeybind GetKeybind(KeybindConfigEntry config);

    void CheckAll();

    void Check(ModKeybind keybind);
}
