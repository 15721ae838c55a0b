// Stand-in for SonsSdk (SonsSdk.Networking.Packets: the hub's calls into its driver): only the members Dortelio calls.
using UdpKit;

namespace SonsSdk.Networking;

public static partial class Packets
{
    /// <summary>Chat handlers; the first that returns true takes the chat event.</summary>
    public static Func<ChatEvent, bool>? ChatHandlers;

    internal static ISdkPacketDriver Driver =>
        SdkEvents.LifecycleDriver?.Packets ?? throw new InvalidOperationException("No packet driver is installed.");

    public static void Init() => Driver.Initialize();

    public static void Register(NetEvent netEvent) => Driver.Register(netEvent);

    public static bool Unregister(NetEvent netEvent) => Driver.Unregister(netEvent);

    public static void HandlePacket(UdpPacket packet, BoltConnection fromConnection) => Driver.HandlePacket(packet, fromConnection);
}
