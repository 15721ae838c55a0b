namespace Dortelio.Sons;

/// <summary>
/// The kind of endpoint a peer's traffic arrived from.
/// </summary>
public enum EndpointKind
{
    /// <summary>
    /// The peer connected over SteamNetworkingSockets, keyed by its Steam identity.
    /// </summary>
    Steam,

    /// <summary>
    /// The peer arrived on an explicit IPv4:port endpoint.
    /// </summary>
    Ip,

    /// <summary>
    /// No recognised endpoint form.
    /// </summary>
    Unknown,

    SteamP2P = Steam,

    IPv4Udp = Ip,
}

/// <summary>
/// The network endpoint a server session's traffic last originated from.
/// </summary>
public sealed class EndpointSnapshot
{
    /// <summary>
    /// The caller must match steamId, ipv4Address and port to kind. The constructor does not check
    /// that they agree.
    /// </summary>
    internal EndpointSnapshot(ServerSession session, EndpointKind kind, ulong rawEndpoint,
        ulong? steamId, string? ipv4Address, ushort? port)
    {
        Session = session;
        Kind = kind;
        RawEndpoint = rawEndpoint;
        SteamId = steamId;
        IPv4Address = ipv4Address;
        Port = port;
        // Stamped when the snapshot is built, not read from the connection.
        ObservedAt = DateTimeOffset.UtcNow;
    }

    /// <summary>The session this endpoint was observed on.</summary>
    public ServerSession Session { get; }

    /// <summary>
    /// The transport family the peer is connected on.
    /// </summary>
    public EndpointKind Kind { get; }

    /// <summary>
    /// The endpoint token exactly as it is stored on the connection.
    /// </summary>
    public ulong RawEndpoint { get; }

    /// <summary>
    /// The peer's SteamID64 for a <see cref="EndpointKind.Steam"/> endpoint, otherwise <c>null</c>.
    /// </summary>
    public ulong? SteamId { get; }

    /// <summary>
    /// The peer's IPv4 address in dotted-quad form for an <see cref="EndpointKind.Ip"/> endpoint,
    /// otherwise <c>null</c>.
    /// </summary>
    public string? IPv4Address { get; }

    /// <summary>
    /// The peer's UDP port for an <see cref="EndpointKind.Ip"/> endpoint, otherwise <c>null</c>.
    /// </summary>
    public ushort? Port { get; }

    /// <summary>When this endpoint was read from the connection.</summary>
    public DateTimeOffset ObservedAt { get; }
}
