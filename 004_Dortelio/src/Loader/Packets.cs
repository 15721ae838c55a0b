/*
 * Carries SDK network events in raw Bolt UDP packets. Each packet begins with a 16-bit marker and
 * a target byte; single-connection packets add a connection id. The event's id hash and payload
 * follow. Harmony prefixes on BoltConnection catch marked packets before Bolt sees them, pass them
 * to SDKPackets.HandlePacket and dispose them, while unmarked packets go on to the game. On the
 * server, HandlePacket runs the registered reader for server-bound targets and relays a copy of
 * the whole packet through SendPacket. Packet pointers and sizes are bit counts, which every
 * bounds check compares against byte counts times eight.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Bolt;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using SonsSdk;
using SonsSdk.Networking;
using static SonsSdk.Networking.Packets;
using SDKPackets = SonsSdk.Networking.Packets;
using UdpKit;

namespace Dortelio.Loader;
#nullable enable
internal sealed class Packets : ISdkPacketDriver {
  internal static readonly Packets Instance = new();
  /// <summary>
  /// Written as the first 16 bits of each outgoing SDK packet; HasMarker compares against it to
  /// tell SDK packets from Bolt's own.
  /// </summary>
  const ushort PacketMarker = 0x1B39;
  /// <summary>
  /// Packets with this id are not passed to the client signal record on the server.
  /// </summary>
  const int CommandSignalId = 1297302599;
  /// <summary>
  /// Set to 1 by the first reported receive failure; later failures are not logged.
  /// </summary>
  static int _reportedReceiveFailure;
  static bool _initialized;
  public static bool EnforcesClientRelayPolicy => true;
  Packets() {}
  public void Initialize() {
    if (_initialized) return;
    SdkEntryPoint.Harmony.PatchAll(typeof(NetworkingPatches));
    _initialized = true;
  }
  public void Register(NetEvent netEvent) {
    ArgumentNullException.ThrowIfNull(netEvent);
    // The id hash is the registry key, so a second event with the same hash throws.
    int id = netEvent.GetIdHash();
    if (!SDKPackets.RegisteredEvents.TryAdd(id,
      new NetRegistration(id, netEvent.Read, netEvent.AllowClientRelay)))
      throw new Exception("Net Event with id '" + netEvent.Id + "' already registered");
  }
  public bool Unregister(NetEvent netEvent) {
    ArgumentNullException.ThrowIfNull(netEvent);
    int id = netEvent.GetIdHash();
    // Removes the entry only when its stored reader was bound to this same event instance, since
    // Register stores netEvent.Read. A different instance with an equal id leaves the entry.
    return SDKPackets.RegisteredEvents.TryGetValue(id, out var registration)
      && registration.ReadFunc.Target == netEvent
      && SDKPackets.RegisteredEvents.Remove(id);
  }
  public void HandlePacket(UdpPacket packet, BoltConnection? fromConnection) {
    // Expects the pointer just past the marker, where ReceivePacket sets it.
    if (!TryReadHeader(packet, out var target,
      out uint targetConnection, out int id)) return;
    bool known = SDKPackets.RegisteredEvents.TryGetValue(id, out var netRegistration);
    // Called for unknown ids too, with known false, before those packets are dropped.
    if (BoltNetwork.isServer && id != CommandSignalId)
      Dortelio.Sons.ClientSignals.RecordSdkPacket(fromConnection, id, known);
    if (!known) return;
    if (BoltNetwork.isServer) {
      // An event that forbids client relay is accepted from a client only when it is addressed to
      // the server alone.
      if (!netRegistration.AllowClientRelay && target != GlobalTargets.OnlyServer)
        return;
      // AllClients and single-connection packets are relayed but not read on the server.
      if (target is GlobalTargets.Everyone or GlobalTargets.Others or GlobalTargets.OnlyServer)
        netRegistration.ReadFunc(packet, fromConnection!);
      if (target == GlobalTargets.OnlyServer) return;
      // The clone copies the buffer from its start up to Size, so the relayed packet keeps its
      // full header even though the reader has already moved the pointer.
      var eventPacket = new EventPacket(
        ClonePacket(packet),
        target,
        targetConnection);
      // For Others the sender is skipped so it does not get its own event back.
      SendPacket(eventPacket, target == GlobalTargets.Others ? fromConnection!.ConnectionId : null);
      return;
    }
    // On clients every known event is read, whatever its target byte.
    netRegistration.ReadFunc(packet, fromConnection!);
  }
  internal static bool TryReadHeader(UdpPacket packet, out GlobalTargets target,
    out uint targetConnection, out int id) {
    target = default;
    targetConnection = 0;
    id = 0;
    // Needs the target byte plus the 4-byte id. A zero target byte means a uint connection id
    // comes before the id, so 8 more bytes are required.
    if (!HasReadableBytes(packet, sizeof(byte) + sizeof(int))) return false;
    byte marker = packet.ReadByte();
    if (marker == 0) {
      if (!HasReadableBytes(packet, sizeof(uint) + sizeof(int))) return false;
      target = GlobalTargets.NonVisuallyExpectant;
      targetConnection = packet.ReadUInt();
    } else {
      // Any other nonzero byte must name one of the listed targets; other values reject the
      // packet.
      target = (GlobalTargets)marker;
      if (target is not (GlobalTargets.Everyone or GlobalTargets.Others or GlobalTargets.OnlyServer
        or GlobalTargets.AllClients or GlobalTargets.NonVisuallyExpectant))
        return false;
    }
    id = packet.ReadInt();
    return true;
  }
  static bool HasReadableBytes(UdpPacket packet, int count) {
    if (packet == null || packet.WasCollected) return false;
    var data = packet.Data;
    int size = packet.Size;
    int pointer = packet.Ptr;
    // Size may not exceed the buffer's bits, and the pointer must sit on a byte boundary. Example:
    // pointer 16 and size 56 allow reading 5 bytes, since 16 + 40 = 56.
    return data != null && !data.WasCollected && size >= 0
      && size <= (long)data.Length * 8
      && pointer >= 0 && (pointer & 7) == 0
      && pointer + (long)count * 8 <= size;
  }
  // Capacity is not readable payload; resends enforce the bit count here.
  internal static UdpPacket ClonePacket(UdpPacket packet) {
    if (packet == null || packet.WasCollected)
      throw new ArgumentException("A live packet is required.", nameof(packet));
    return ClonePacket(packet, packet.Size);
  }
  static UdpPacket ClonePacket(UdpPacket packet, int size) {
    var source = packet.Data;
    if (source == null || source.WasCollected
      || size < 0 || size > (long)source.Length * 8)
      throw new ArgumentException("Packet size exceeds its readable buffer.", nameof(packet));
    // Rounds the bit count up to whole bytes: 61 bits copy 8 bytes.
    int byteCount = checked((int)(((long)size + 7) / 8));
    var clone = CreatePacketBuffer(byteCount, 0);
    clone.WriteByteArray(source, 0, byteCount);
    // Setting the write position to the copied bit count makes a later send or clone cover exactly
    // these bits.
    clone.Ptr = size;
    return clone;
  }
  internal static UdpPacket CreatePacketBuffer(int payloadBytes, int headerBytes) {
    // The upper bound keeps the total byte count, times eight as bits, within int range.
    if (payloadBytes < 0 || payloadBytes > int.MaxValue / 8 - headerBytes)
      throw new ArgumentOutOfRangeException(nameof(payloadBytes));
    return new UdpPacket(new Il2CppStructArray<byte>(payloadBytes + headerBytes));
  }
  public void SendPacket(EventPacket packet, uint? skipConnection) {
    if (!BoltNetwork.isRunning) return;
    ArgumentNullException.ThrowIfNull(packet);
    if (packet.Packet == null || packet.Packet.WasCollected)
      throw new ArgumentException("A live packet is required.", nameof(packet));
    // A client sends every SDK packet to the server, whatever its target; the server does the
    // routing.
    if (BoltNetwork.isClient) {
      SendToConnection(BoltNetwork.server, packet.Packet);
    } else {
      bool explicitTarget = packet.Targets is GlobalTargets.Everyone or GlobalTargets.Others or GlobalTargets.AllClients;
      // OnlyServer and unlisted targets are never sent out by the server.
      if (!explicitTarget && packet.Targets != GlobalTargets.NonVisuallyExpectant) return;
      var clients = BoltNetwork.clients.GetEnumerator();
      try {
        var iterator = clients.Cast<Il2CppSystem.Collections.IEnumerator>();
        while (iterator.MoveNext()) {
          BoltConnection connection = clients.Current;
          if (explicitTarget) {
            if (!skipConnection.HasValue || connection.ConnectionId != skipConnection.Value)
              SendToConnection(connection, packet.Packet);
          } else if (connection.ConnectionId == packet.TargetConnectionId) {
            SendToConnection(connection, packet.Packet);
          }
        }
      } finally {
        // The Il2Cpp enumerator is disposed through its interface even if a send throws.
        clients.Cast<Il2CppSystem.IDisposable>().Dispose();
      }
    }
  }
  /// <summary>
  /// Clones up to the write position, so only written bits go out and each recipient gets its own
  /// buffer.
  /// </summary>
  static void SendToConnection(BoltConnection connection, UdpPacket packet)
    => connection._udp.Send(ClonePacket(packet, packet.Ptr));
  public EventPacket GetPacket(int typeId, int size, GlobalTargets targets) {
    // The header adds 7 bytes to the payload: a 2-byte marker, 1 target byte and a 4-byte type id.
    var packet = CreatePacketBuffer(size, sizeof(ushort) + 1 + sizeof(int));
    packet.WriteUShort(PacketMarker);
    packet.WriteByte((byte)targets);
    packet.WriteInt(typeId);
    return new(packet, targets, 0);
  }
  public EventPacket GetPacket(int typeId, int size, uint targetConnectionId) {
    // A zero target byte tells readers that a 4-byte connection id follows, making an 11-byte
    // header.
    var packet = CreatePacketBuffer(size, sizeof(ushort) + 1 + sizeof(uint) + sizeof(int));
    packet.WriteUShort(PacketMarker);
    packet.WriteByte(0);
    packet.WriteUInt(targetConnectionId);
    packet.WriteInt(typeId);
    return new(packet, GlobalTargets.NonVisuallyExpectant, targetConnectionId);
  }
  static bool HasMarker(UdpPacket packet) {
    if (packet == null || packet.WasCollected) return false;
    int pointer = packet.Ptr;
    try {
      // Checks from the packet's start, then restores the caller's pointer even on failure.
      packet.Ptr = 0;
      return HasReadableBytes(packet, sizeof(ushort)) && packet.ReadUShort() == PacketMarker;
    } finally {
      packet.Ptr = pointer;
    }
  }
  internal static bool ReceivePacket(UdpPacket packet, BoltConnection connection) {
    if (packet == null || packet.WasCollected) return false;
    bool owned = false;
    try {
      // Returning true lets Bolt's own handler run for packets without the marker.
      if (!HasMarker(packet)) return true;
      owned = true;
      // Skips the 16-bit marker so HandlePacket reads the target byte next.
      packet.Ptr = 16;
      SDKPackets.HandlePacket(packet, connection);
      return false;
    } catch (Exception error) {
      ReportReceiveFailure(error);
      // A failure before ownership still lets Bolt handle the packet; once the packet is owned,
      // the original handler is skipped.
      return !owned;
    } finally {
      if (owned) {
        try {
          // Owned packets are disposed here unless pooled or already collected, because Bolt's
          // handler never sees them.
          if (!packet.WasCollected && !packet.IsPooled) packet.Dispose();
        } catch (Exception error) {
          ReportReceiveFailure(error);
        }
      }
    }
  }
  /// <summary>
  /// Delivery notices for SDK packets skip Bolt's original handler.
  /// </summary>
  internal static bool DeliverPacket(Packet packet) => packet != null && !packet.WasCollected
    && !HasMarker(packet.UdpPacket);
  internal static bool ReceiveChatEvent(ChatEvent evnt) {
    var handlers = SDKPackets.ChatHandlers;
    if (handlers == null) return true;
    foreach (var handler in Delegate.EnumerateInvocationList(handlers)) {
      // The first handler that returns true consumes the chat event and skips the game's handler.
      // A handler that throws is logged, and the next one is tried.
      try { if (handler(evnt)) return false; }
      catch (Exception error) { ReportReceiveFailure(error); }
    }
    return true;
  }
  static void ReportReceiveFailure(Exception error) {
    // The exchange makes sure only one report is ever made, even across threads.
    if (Interlocked.Exchange(ref _reportedReceiveFailure, 1) != 0) return;
    try {
      RuntimeEntryPoint.LogSource?.LogWarning(
        "SDK packet receive failed (" + error.GetType().FullName + "). Further packet failures will not be logged.");
    } catch (Exception) { }
  }
  sealed class NetworkingPatches {
    /// <summary>
    /// Each prefix also skips the original when an earlier prefix has already cancelled it.
    /// </summary>
    [HarmonyPatch(typeof(BoltConnection), "PacketReceived", typeof(UdpPacket))]
    [HarmonyPrefix]
    static bool PacketReceived(BoltConnection __instance, UdpPacket udpPacket, bool __runOriginal)
      => __runOriginal && Packets.ReceivePacket(udpPacket, __instance);
    [HarmonyPatch(typeof(BoltConnection), "PacketDelivered", typeof(Packet))]
    [HarmonyPrefix]
    static bool PacketDelivered(BoltConnection __instance, Packet packet, bool __runOriginal)
      => __runOriginal && Packets.DeliverPacket(packet);
    [HarmonyPatch(typeof(CoopServerCallbacks), "OnEvent", typeof(ChatEvent))]
    [HarmonyPrefix]
    static bool ChatEventPatch(CoopServerCallbacks __instance, ChatEvent evnt)
      => Packets.ReceiveChatEvent(evnt);
  }
}
