/*
 * Reads and changes whether Bolt's host socket accepts incoming connection requests, working
 * directly on the UdpKit socket configuration. Every call goes through ResolveConfiguration, which
 * needs the owner thread set by the first Initialize call and a running Bolt server in host mode.
 * TryRead returns a timestamped snapshot. SetIncomingRequestsEnabled writes the flag and then
 * resolves again to confirm that the same socket and configuration hold the new value. Failures
 * return a status and log only the first exception type.
 */
using System;
using System.Threading;
using UdpKit;

namespace Dortelio.Sons;

public static class ServerAdmission
{
    private static int _ownerThreadId;
    private static int _reportedFailure;

    internal static void Initialize()
    {
        // Only the first call sets the owner; later calls leave it unchanged.
        Interlocked.CompareExchange(ref _ownerThreadId, Environment.CurrentManagedThreadId, 0);
    }

    public static ServerAdmissionStatus TryRead(out ServerAdmissionSnapshot snapshot)
    {
        snapshot = null;
        try
        {
            ServerAdmissionStatus status = ResolveConfiguration(out _, out UdpConfig config);
            if (status != ServerAdmissionStatus.Success)
            {
                return status;
            }
            snapshot = new ServerAdmissionSnapshot(config.AllowIncommingConnections,
                config.AutoAcceptIncommingConnections, config.ConnectionLimit, DateTimeOffset.UtcNow);
            return ServerAdmissionStatus.Success;
        }
        catch (Exception error)
        {
            ReportFailure(error);
            return ServerAdmissionStatus.Failed;
        }
    }

    /// <summary>
    /// Returns AlreadySet when the flag already matches. After the write, ApplyUncertain means the
    /// value may have changed but could not be confirmed, including when an exception follows the
    /// write.
    /// </summary>
    public static ServerAdmissionStatus SetIncomingRequestsEnabled(bool enabled)
    {
        bool changed = false;
        try
        {
            ServerAdmissionStatus resolved = ResolveConfiguration(out UdpSocket socket, out UdpConfig config);
            if (resolved != ServerAdmissionStatus.Success)
            {
                return resolved;
            }
            if (config.AllowIncommingConnections == enabled)
            {
                return ServerAdmissionStatus.AlreadySet;
            }
            changed = true;
            config.AllowIncommingConnections = enabled;
            // Resolving again detects a socket or configuration object that was replaced in the
            // meantime, compared by native pointer, or a value that did not stick.
            if (ResolveConfiguration(out UdpSocket currentSocket, out UdpConfig current) != ServerAdmissionStatus.Success
                || currentSocket.Pointer != socket.Pointer
                || current.Pointer != config.Pointer
                || current.AllowIncommingConnections != enabled)
            {
                return ServerAdmissionStatus.ApplyUncertain;
            }
            return ServerAdmissionStatus.Success;
        }
        catch (Exception error)
        {
            ReportFailure(error);
            return changed ? ServerAdmissionStatus.ApplyUncertain : ServerAdmissionStatus.Failed;
        }
    }

    /// <summary>
    /// Checks in order that the class is initialized, the caller is on the owner thread, Bolt is
    /// running as a server, a live host socket exists, and its configuration is live. The out
    /// values are only meaningful on Success.
    /// </summary>
    private static ServerAdmissionStatus ResolveConfiguration(out UdpSocket socket, out UdpConfig config)
    {
        socket = null;
        config = null;
        int owner = Volatile.Read(ref _ownerThreadId);
        if (owner == 0)
        {
            return ServerAdmissionStatus.Unavailable;
        }
        if (Environment.CurrentManagedThreadId != owner)
        {
            return ServerAdmissionStatus.WrongThread;
        }
        if (!BoltNetwork.isRunning || !BoltNetwork.isServer)
        {
            return ServerAdmissionStatus.NotServer;
        }
        socket = BoltCore._udpSocket;
        if (socket == null || socket.WasCollected || socket.Mode != UdpSocketMode.Host)
        {
            return ServerAdmissionStatus.TransportUnavailable;
        }
        config = socket.Config;
        return config != null && !config.WasCollected
            ? ServerAdmissionStatus.Success
            : ServerAdmissionStatus.TransportUnavailable;
    }

    /// <summary>
    /// Logs once for this class, naming only the exception type; errors from logging are ignored.
    /// </summary>
    private static void ReportFailure(Exception error)
    {
        if (Interlocked.Exchange(ref _reportedFailure, 1) != 0)
        {
            return;
        }
        try
        {
            global::Dortelio.Loader.RuntimeEntryPoint.LogSource?.LogWarning("Server admission configuration failed (" + error.GetType().FullName + "). Further admission configuration failures will not be logged.");
        }
        catch (Exception)
        {
        }
    }
}

/// <summary>
/// Values are copied from the configuration at read time, so they do not follow later changes;
/// TryRead supplies ObservedAt.
/// </summary>
public sealed class ServerAdmissionSnapshot
{
    internal ServerAdmissionSnapshot(bool incomingRequestsEnabled, bool automaticAcceptanceEnabled,
        int connectionLimit, DateTimeOffset observedAt)
    {
        IncomingRequestsEnabled = incomingRequestsEnabled;
        AutomaticAcceptanceEnabled = automaticAcceptanceEnabled;
        ConnectionLimit = connectionLimit;
        ObservedAt = observedAt;
    }

    public bool IncomingRequestsEnabled { get; }

    public bool AutomaticAcceptanceEnabled { get; }

    public int ConnectionLimit { get; }

    public DateTimeOffset ObservedAt { get; }
}
