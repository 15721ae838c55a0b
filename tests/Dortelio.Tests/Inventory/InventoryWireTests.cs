using System;
using Dortelio.Sons;

namespace Dortelio.Tests.Inventory;

/// <summary>
/// Inventory and consumption frames travel between the source client and the server through the
/// first commit's PlayerInventoryWire and PlayerConsumptionWire: a frame reads back exactly, and
/// every byte the reader does not expect makes it refuse the frame.
/// </summary>
public sealed class InventoryWireTests
{
    private static readonly string Fingerprint = new('A', 64);

    /// <summary>
    /// Every test starts from this stow frame and changes only what it checks, so a refusal points
    /// at that change.
    /// </summary>
    private static PlayerInventoryFrame Stow(PlayerInventoryMessage kind = PlayerInventoryMessage.StowHeld) =>
        new(Guid.NewGuid(), 3, 77, Fingerprint, 10, 10, 42, 1, 0, kind, new string('B', 64));

    /// <summary>
    /// With the state left null, writing a grant throws, as
    /// AGrantCarriesItsSupplementalModuleStateAndNeedsIt shows.
    /// </summary>
    private static byte[] Written(in PlayerInventoryFrame frame, PlayerInventoryModuleState? state = null)
    {
        var bytes = new byte[PlayerInventoryWire.Length];
        PlayerInventoryWire.Write(in frame, bytes, state);
        return bytes;
    }

    [Fact]
    public void AHeldStowFrameReadsBackExactly()
    {
        var frame = Stow();
        Assert.True(PlayerInventoryWire.TryRead(Written(frame), out var read, out var state));
        Assert.Equal(frame, read);
        // A stow frame carries no module state, so the reader hands back null beside the frame.
        Assert.Null(state);
    }

    [Fact]
    public void AGrantCarriesItsSupplementalModuleStateAndNeedsIt()
    {
        var grant = Stow(PlayerInventoryMessage.GrantPrepare);
        var state = new PlayerInventoryModuleState(0.5f, null, 7u);
        Assert.True(PlayerInventoryWire.TryRead(Written(grant, state), out var read, out var readState));
        Assert.Equal(grant, read);
        Assert.Equal(state, readState);

        // A grant without its state is never written; the writer refuses rather than send less.
        Assert.Throws<InvalidOperationException>(() => Written(grant));
    }

    [Fact]
    public void TamperedFramesAreRefused()
    {
        var good = Written(Stow());

        // Flipping a single bit of the magic is enough for a refusal.
        var magic = (byte[])good.Clone(); magic[0] ^= 1;
        var version = (byte[])good.Clone(); version[4] = 5;
        var kind = (byte[])good.Clone(); kind[5] = 32;
        var reserved = (byte[])good.Clone(); reserved[101] = 1;
        var tail = (byte[])good.Clone(); tail[150] = 1;
        // A stow frame accepts no set option byte, and its reserved and trailing bytes must stay
        // zero.
        var options = (byte[])good.Clone(); options[100] = 1;
        foreach (var bytes in new[] { magic, version, kind, reserved, tail, options, good[..^1] })
            Assert.False(PlayerInventoryWire.TryRead(bytes, out _, out _));

        // A ready frame carries no item at all.
        var ready = Stow(PlayerInventoryMessage.Ready) with { ModuleFingerprint = null };
        Assert.False(PlayerInventoryWire.TryRead(Written(ready), out _, out _));
        Assert.True(PlayerInventoryWire.TryRead(Written(ready with { Key = 0, ItemId = 0, Quantity = 0 }), out _, out _));
    }

    [Fact]
    public void ModuleHashesAreBoundedAndNeverTruncated()
    {
        // Even "[]" hashes to 64 characters. Null, or input longer than MaximumGrantModuleBytes,
        // throws rather than hashing a prefix.
        Assert.Equal(64, PlayerInventoryWire.HashModules("[]").Length);
        Assert.NotEqual(PlayerInventoryWire.HashModules("[1]"), PlayerInventoryWire.HashModules("[2]"));
        Assert.Throws<InvalidOperationException>(() => PlayerInventoryWire.HashModules(null));
        Assert.Throws<InvalidOperationException>(() =>
            PlayerInventoryWire.HashModules(new string('x', PlayerInventoryWire.MaximumGrantModuleBytes + 1)));
    }

    /// <summary>
    /// The same numbers serve the request and the reply, so equality compares like with like.
    /// </summary>
    private static readonly ConsumptionNumbers Numbers = new(
        1f, 2f, 3f, 0f, 0f, 0f, 1f, 2f, 3f, 100f, 0f, 50f, -1, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 1f);

    /// <summary>
    /// This debit may appear only in a reply; a request carrying it is refused.
    /// </summary>
    private static readonly ConsumptionDebit CountedUse =
        new(2, 1, -1, false, 0f, 0f, 0f, 0f, -1, -1, -1, null);

    private static byte[] Written(in PlayerConsumptionFrame frame)
    {
        var bytes = new byte[PlayerConsumptionWire.Length];
        PlayerConsumptionWire.Write(in frame, bytes);
        return bytes;
    }

    [Fact]
    public void AConsumptionRequestAndItsReplyReadBack()
    {
        var action = Stow(PlayerInventoryMessage.ConsumeRequest) with { ModuleFingerprint = null, BeforeQuantity = 2 };
        var request = new PlayerConsumptionFrame(action, 5, Numbers, default);
        Assert.True(PlayerConsumptionWire.TryRead(Written(request), out var read));
        Assert.Equal(request, read);

        var applied = new PlayerConsumptionFrame(action with { Kind = PlayerInventoryMessage.ConsumeApplied }, 5, Numbers, Numbers, CountedUse);
        Assert.True(PlayerConsumptionWire.TryRead(Written(applied), out var reply));
        Assert.Equal(applied, reply);
        // SameReservation ignores Kind, so the settled copy still matches the applied reply.
        Assert.True(reply.SameReservation(reply.WithKind(PlayerInventoryMessage.ConsumeSettled)));
    }

    [Fact]
    public void AConsumptionRequestMustCarryNoDebitAndAReplyMustCarryOne()
    {
        var action = Stow(PlayerInventoryMessage.ConsumeRequest) with { ModuleFingerprint = null, BeforeQuantity = 2 };
        Assert.False(PlayerConsumptionWire.TryRead(Written(new PlayerConsumptionFrame(action, 5, Numbers, default, CountedUse)), out _));
        var applied = action with { Kind = PlayerInventoryMessage.ConsumeApplied };
        Assert.False(PlayerConsumptionWire.TryRead(Written(new PlayerConsumptionFrame(applied, 5, Numbers, Numbers)), out _));

        // An inventory kind outside the consumption range, or a zero request, is refused too.
        Assert.False(PlayerConsumptionWire.TryRead(Written(new PlayerConsumptionFrame(action with { Kind = PlayerInventoryMessage.StowHeld }, 5, Numbers, default)), out _));
        // Only the 5 changes to 0 here, so the zero value alone causes the refusal.
        Assert.False(PlayerConsumptionWire.TryRead(Written(new PlayerConsumptionFrame(action, 0, Numbers, default)), out _));
    }
}
