// Stand-in for bolt (UdpKit.Platform.PhotonPlatform): Dortelio only names the namespace (using UdpKit.Platform).
namespace UdpKit.Platform;

public partial class PhotonPlatform
{
}
