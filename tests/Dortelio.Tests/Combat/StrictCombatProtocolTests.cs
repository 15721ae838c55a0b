using Dortelio.Sons.Combat;

namespace Dortelio.Tests.Combat;

/// <summary>The strict combat intent record: what a client sends the server for one action.</summary>
public sealed class StrictCombatProtocolTests
{
    private static readonly Guid Epoch = Guid.Parse("5f0c7a52-1d3b-4c8e-9a41-0b6f2e8d7c13");

    [Fact]
    public void IntentRoundTripsThroughItsWireRecord()
    {
        // The arguments are epoch, sequence 7, life generation 3, the action, and the direction
        // components.
        var intent = new StrictCombatIntent(Epoch, 7, 3, StrictCombatAction.Fire, 0f, 0f, 1f);
        var buffer = new byte[StrictCombatProtocol.IntentLength];

        Assert.True(StrictCombatProtocol.TryWriteIntent(intent, buffer, out int written));
        Assert.Equal(StrictCombatProtocol.IntentLength, written);
        Assert.True(StrictCombatProtocol.TryReadIntent(buffer, out StrictCombatIntent read));

        // Only these fields are compared. DirectionZ shows that the float crosses the wire intact.
        Assert.Equal((Epoch, 7UL, 3UL, StrictCombatAction.Fire, 1f),
            (read.Epoch, read.Sequence, read.LifeGeneration, read.Action, read.DirectionZ));
    }

    /// <summary>
    /// None and the value just past Load bracket the known actions, and both must be refused.
    /// </summary>
    [Theory]
    [InlineData((byte)StrictCombatAction.None)]
    [InlineData((byte)StrictCombatAction.Load + 1)]
    public void UnknownActionBytesAreRefusedOnRead(byte action)
    {
        var buffer = new byte[StrictCombatProtocol.IntentLength];
        Assert.True(StrictCombatProtocol.TryWriteIntent(
            new StrictCombatIntent(Epoch, 1, 1, StrictCombatAction.Reload), buffer, out _));
        // Byte 32 holds the action. It is overwritten after a valid write so that only that field
        // is wrong.
        buffer[32] = action;

        Assert.False(StrictCombatProtocol.TryReadIntent(buffer, out _));
    }

    [Fact]
    public void OnlyStateReadsGoWithoutALife()
    {
        var buffer = new byte[StrictCombatProtocol.IntentLength];

        // The form without a life generation is writable only for ReadState. ReadState with a life
        // (generation 2) is refused as well.
        Assert.True(StrictCombatProtocol.TryWriteIntent(
            new StrictCombatIntent(Epoch, 1, StrictCombatAction.ReadState), buffer, out _));
        Assert.False(StrictCombatProtocol.TryWriteIntent(
            new StrictCombatIntent(Epoch, 1, StrictCombatAction.Reload), buffer, out _));
        Assert.False(StrictCombatProtocol.TryWriteIntent(
            new StrictCombatIntent(Epoch, 1, 2, StrictCombatAction.ReadState), buffer, out _));
    }
}
