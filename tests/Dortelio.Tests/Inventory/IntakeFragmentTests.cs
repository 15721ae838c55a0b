using System;
using System.Buffers.Binary;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using Dortelio.Sons;

namespace Dortelio.Tests.Inventory;

/// <summary>
/// A consumption frame crosses the datagram transport as two intake fragments, and the endpoint's
/// TryAssembleIntake (the reader ReceiveIntake runs) joins them. The writer, SendIntakeFragments,
/// hands each fragment straight to Datagrams.Send through a bound bridge's peer, which the stand-in
/// game cannot bind, so the fragments are cut here in its layout: a 64-byte header (magic,
/// version 1, fragment index, SHA-256 of the whole encoding, request, transaction, kind) and a
/// 176-byte body.
/// </summary>
public sealed class IntakeFragmentTests
{
    private const int Header = 64, Body = 176, FragmentLength = Header + Body;

    private static readonly uint Magic = (uint)typeof(PlayerInventoryEnforcement)
        .GetField("IntakeFragmentMagic", BindingFlags.NonPublic | BindingFlags.Static)!.GetRawConstantValue()!;

    private delegate bool Assembler(ReadOnlySpan<byte> bytes, out PlayerConsumptionFrame frame);

    /// <summary>
    /// A bare endpoint over an empty decoded baseline; only its own fragment buffers take part.
    /// </summary>
    internal static PlayerInventoryEnforcement Endpoint()
    {
        var plan = new BoltMigrationPlan(Guid.NewGuid(), 3, 77, 1, 1, Guid.NewGuid(), 1);
        var document = JsonSerializer.SerializeToUtf8Bytes(new PlayerInventoryBaseline.Document
        {
            Version = PlayerInventoryBaseline.FormatVersion, Plan = plan, Items = [], Held = [0], Clothing = [0], Armour = [0],
        });
        Assert.True(PlayerInventoryBaseline.TryReadObservation(plan, document, out var baseline, out var detail), detail);
        return (PlayerInventoryEnforcement)typeof(PlayerInventoryEnforcement)
            .GetConstructor(BindingFlags.NonPublic | BindingFlags.Instance, [typeof(PlayerInventoryBaseline)])!
            .Invoke([baseline]);
    }

    private static Assembler Reader(PlayerInventoryEnforcement endpoint) => typeof(PlayerInventoryEnforcement)
        .GetMethod("TryAssembleIntake", BindingFlags.NonPublic | BindingFlags.Instance)!
        .CreateDelegate<Assembler>(endpoint);

    private static readonly ConsumptionNumbers Numbers = new(
        1f, 2f, 3f, 0f, 0f, 0f, 1f, 2f, 3f, 100f, 0f, 50f, -1, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 1f);

    private static PlayerConsumptionFrame Request(ulong request) => new(
        new PlayerInventoryFrame(Guid.NewGuid(), 3, 77, new string('A', 64), 10, 10, 42, 1, 2,
            PlayerInventoryMessage.ConsumeRequest, null), request, Numbers, default);

    private static byte[][] Cut(in PlayerConsumptionFrame frame)
    {
        var encoded = new byte[PlayerConsumptionWire.Length];
        PlayerConsumptionWire.Write(in frame, encoded);
        var fragments = new byte[2][];
        for (var index = 0; index < 2; index++)
        {
            var bytes = fragments[index] = new byte[FragmentLength];
            BinaryPrimitives.WriteUInt32LittleEndian(bytes, Magic);
            bytes[4] = 1;
            bytes[5] = (byte)index;
            SHA256.HashData(encoded).CopyTo(bytes, 8);
            BinaryPrimitives.WriteUInt64LittleEndian(bytes.AsSpan(40), frame.Request);
            BinaryPrimitives.WriteUInt64LittleEndian(bytes.AsSpan(48), frame.Action.Transaction);
            bytes[56] = (byte)frame.Action.Kind;
            encoded.AsSpan(index * Body, Math.Min(Body, encoded.Length - index * Body)).CopyTo(bytes.AsSpan(Header));
        }
        return fragments;
    }

    [Fact]
    public void BothHalvesInEitherOrderYieldTheFrameAndALoneResentHalfYieldsItAgain()
    {
        var read = Reader(Endpoint());
        var first = Request(5);
        var halves = Cut(first);
        Assert.False(read(halves[0], out _));
        Assert.True(read(halves[1], out var frame));
        Assert.Equal(first, frame);
        Assert.True(read(halves[0], out var again));
        Assert.Equal(first, again);

        var second = Request(6);
        halves = Cut(second);
        Assert.False(read(halves[1], out _));
        Assert.True(read(halves[0], out frame));
        Assert.Equal(second, frame);
    }

    [Fact]
    public void HalvesOfDifferentFramesNeverJoin()
    {
        var read = Reader(Endpoint());
        var other = Request(6);
        var one = Cut(Request(5));
        var halves = Cut(other);
        // The other frame's digest opens a new assembly, so the first frame's half is dropped.
        Assert.False(read(one[0], out _));
        Assert.False(read(halves[1], out _));
        Assert.True(read(halves[0], out var frame));
        Assert.Equal(other, frame);
    }

    [Fact]
    public void AHalfOutsideTheLayoutNeverCompletesAFrame()
    {
        var halves = Cut(Request(5));
        byte[] Changed(int index, int at, byte value)
        {
            var bytes = (byte[])halves[index].Clone();
            bytes[at] = value;
            return bytes;
        }
        foreach (var (bad, index) in new[]
                 {
                     (Changed(0, 0, (byte)(halves[0][0] ^ 1)), 0), // magic
                     (Changed(0, 4, 2), 0),                         // version
                     (Changed(1, 5, 2), 1),                         // fragment index
                     (Changed(0, 6, 1), 0), (Changed(1, 7, 1), 1),  // reserved
                     (Changed(0, 60, 1), 0),                        // header gap after the kind
                     (Changed(1, FragmentLength - 1, 1), 1),        // tail past the encoding
                     (Changed(1, 40, 9), 1),                        // request differs from the encoding
                     (Changed(0, Header + 3, 1), 0),                // body differs from the digest
                     (halves[0][..^1], 0), ([.. halves[1], 0], 1),  // length
                 })
        {
            var read = Reader(Endpoint());
            Assert.False(read(halves[1 - index], out _));
            Assert.False(read(bad, out _));
        }
    }
}
