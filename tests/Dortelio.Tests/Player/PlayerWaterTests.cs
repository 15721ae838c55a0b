using System.Buffers.Binary;
using System.Text;
using Dortelio.Sons;

namespace Dortelio.Tests.Player;

/// <summary>
/// The water route's wire pieces as the first commit's code writes and reads them: the swimming
/// transition frames both ends exchange, the server's water sample frames with their contact block,
/// and the captured native water configuration the carrier restores.
/// </summary>
public sealed class PlayerWaterTests
{
    private static readonly PlayerWaterTransitionKey Key = new(Guid.NewGuid(), 3, 42, 2, 5);

    [Fact]
    public void CommittedAndAppliedTransitionsRoundTrip()
    {
        foreach (var kind in new[] { PlayerWaterTransitionMessage.Committed, PlayerWaterTransitionMessage.Applied })
        {
            Span<byte> bytes = stackalloc byte[PlayerWaterTransitionFrame.Length];
            new PlayerWaterTransitionFrame(kind, Key).Write(bytes);
            Assert.True(PlayerWaterTransitionFrame.Matches(bytes));
            Assert.True(PlayerWaterTransitionFrame.TryRead(bytes, out var frame));
            Assert.Equal(new PlayerWaterTransitionFrame(kind, Key), frame);
        }
    }

    [Fact]
    public void TransitionFramesWithUnknownKindsReservedBytesOrUnsetKeysAreRefused()
    {
        var bytes = new byte[PlayerWaterTransitionFrame.Length];
        new PlayerWaterTransitionFrame(PlayerWaterTransitionMessage.Committed, Key).Write(bytes);

        var unknown = (byte[])bytes.Clone(); unknown[5] = 3;
        var reserved = (byte[])bytes.Clone(); reserved[60] = 1;
        var version = (byte[])bytes.Clone(); version[4] = 2;
        var unset = new byte[PlayerWaterTransitionFrame.Length];
        new PlayerWaterTransitionFrame(PlayerWaterTransitionMessage.Applied, Key with { Ordinal = 0 }).Write(unset);

        Assert.False(PlayerWaterTransitionFrame.TryRead(unknown, out _));
        Assert.False(PlayerWaterTransitionFrame.TryRead(reserved, out _));
        Assert.False(PlayerWaterTransitionFrame.TryRead(version, out _));
        Assert.False(PlayerWaterTransitionFrame.TryRead(unset, out _));
        Assert.False(PlayerWaterTransitionFrame.TryRead(bytes.AsSpan(0, 63), out _));
    }

    private static PlayerWaterContactSample Sample(bool inWater) => new(12, 42, inWater, inWater, false, false,
        inWater ? 4.5f : 0f, inWater ? 1.25f : 0f, inWater ? 1f : 0f, new System.Numerics.Vector3(0, 1, 0),
        System.Numerics.Vector3.Zero);

    [Fact]
    public void DrySampleFramesRoundTripWithAnEmptyContact()
    {
        var frame = new PlayerWaterPresentationFrame(Guid.NewGuid(), 3, 42, 7, 1, Sample(false));
        var bytes = new byte[PlayerWaterPresentationFrame.Length];
        frame.Write(bytes, new byte[PlayerWaterPresentationFrame.ContactLength]);

        Assert.True(PlayerWaterPresentationFrame.TryRead(bytes, out var read));
        Assert.Equal(frame, read);
        Assert.Null(PlayerWaterContactAuthority.ResolvePresentationContact(bytes.AsSpan(PlayerWaterPresentationFrame.ContactOffset)));
    }

    [Fact]
    public void SampleFramesWhoseContactDisagreesWithTheWaterFlagAreRefused()
    {
        var bytes = new byte[PlayerWaterPresentationFrame.Length];
        // In water, but the contact block names no collider.
        new PlayerWaterPresentationFrame(Guid.NewGuid(), 3, 42, 7, 1, Sample(true))
            .Write(bytes, new byte[PlayerWaterPresentationFrame.ContactLength]);
        Assert.False(PlayerWaterPresentationFrame.TryRead(bytes, out _));

        // Dry, but the contact block is not empty.
        var contact = new byte[PlayerWaterPresentationFrame.ContactLength]; contact[20] = 1;
        new PlayerWaterPresentationFrame(Guid.NewGuid(), 3, 42, 7, 1, Sample(false)).Write(bytes, contact);
        Assert.False(PlayerWaterPresentationFrame.TryRead(bytes, out _));
    }

    [Fact]
    public void ContactBlocksNameOneBoundedColliderRoute()
    {
        var contact = new byte[PlayerWaterPresentationFrame.ContactLength];
        var path = Encoding.UTF8.GetBytes("World/Lake");
        contact[0] = (byte)WaterColliderIdentityKind.SceneCollider + 1; contact[1] = 0; contact[2] = 4;
        BinaryPrimitives.WriteUInt16LittleEndian(contact.AsSpan(14), (ushort)path.Length);
        path.CopyTo(contact, 16);
        Assert.True(PlayerWaterContactAuthority.ValidPresentationContact(contact));

        var bolt = (byte[])contact.Clone(); bolt[0] = (byte)WaterColliderIdentityKind.BoltDescendantCollider + 1;
        var destroyed = (byte[])contact.Clone(); destroyed[0] = (byte)WaterColliderIdentityKind.DestroyedCollider + 1;
        var layer = (byte[])contact.Clone(); layer[2] = 32;
        var padding = (byte[])contact.Clone(); padding[159] = 1;
        // A Bolt route needs its entity id; a scene route may not carry one.
        Assert.False(PlayerWaterContactAuthority.ValidPresentationContact(bolt));
        Assert.False(PlayerWaterContactAuthority.ValidPresentationContact(destroyed));
        Assert.False(PlayerWaterContactAuthority.ValidPresentationContact(layer));
        Assert.False(PlayerWaterContactAuthority.ValidPresentationContact(padding));
        BinaryPrimitives.WriteUInt64LittleEndian(bolt.AsSpan(4), 77);
        Assert.True(PlayerWaterContactAuthority.ValidPresentationContact(bolt));
    }

    [Fact]
    public void ContactSnapshotsWithAnOutOfRangeFlagByteImportAsFalse()
    {
        var state = new WaterSensorContinuation(12, 11, 10, 0, 0, .5f, true, false, false, true, false, 0, 0x10, 0x01, 0x11,
            .3f, 4.5f, 1.25f, 1f, 0f, System.Numerics.Vector3.UnitY, default, default, default, System.Numerics.Quaternion.Identity,
            System.Numerics.Vector3.One, false, default, default, false, false, false, true);
        var runtime = new WaterContactRuntimeState(false, false, Array.Empty<WaterColliderIdentity>(), -1, -1, null!, null!,
            null!, null!, 0f, null!, null!, 0f);
        var bytes = new PlayerWaterContactSnapshot(42, 3, 5, state, null!, [], [], [], null, ["Water"], -1, runtime).Export();
        Assert.True(PlayerWaterContactSnapshot.TryImport(bytes, out _));

        // InWater follows the fixed prefix, five frame and interval fields and the stay offset.
        bytes[44] = 2;
        Assert.False(PlayerWaterContactSnapshot.TryImport(bytes, out var snapshot));
        Assert.Null(snapshot);
    }

    private static byte[] Configuration(int oceanMode, string? tag, int combined = 0x11, float enter = .5f, float exit = -.2f)
    {
        var bytes = new byte[PlayerWaterConfiguration.EncodedLength];
        BinaryPrimitives.WriteInt32LittleEndian(bytes, 0x10);
        BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(4), 0x01);
        BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(8), combined);
        BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(12), oceanMode);
        BinaryPrimitives.WriteSingleLittleEndian(bytes.AsSpan(16), .3f);
        BinaryPrimitives.WriteSingleLittleEndian(bytes.AsSpan(20), 1.2f);
        BinaryPrimitives.WriteSingleLittleEndian(bytes.AsSpan(24), enter);
        BinaryPrimitives.WriteSingleLittleEndian(bytes.AsSpan(28), exit);
        BinaryPrimitives.WriteSingleLittleEndian(bytes.AsSpan(32), 2f);
        var tagBytes = tag == null ? [] : Encoding.UTF8.GetBytes(tag);
        BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(36), tagBytes.Length);
        tagBytes.CopyTo(bytes, 40);
        return bytes;
    }

    [Fact]
    public void CapturedWaterConfigurationDecodesAndBecomesMovementSettings()
    {
        Assert.True(PlayerWaterConfiguration.TryDecode(Configuration((int)PlayerNativeOceanMode.Float, "Water"), out var water));
        Assert.True(water!.TryCreateSettings(out var settings, out _));
        Assert.Equal(new PlayerMovementModeSettings(0x10, 0x01, "Water", OceanWaterMode.Include, .3f, 1.2f, .5f, -.2f, 2f), settings);
        Assert.True(water.Matches(settings));

        var encoded = new byte[PlayerWaterConfiguration.EncodedLength];
        water.Encode(encoded);
        Assert.Equal(Configuration((int)PlayerNativeOceanMode.Float, "Water"), encoded);
    }

    [Fact]
    public void WaterConfigurationsTheMovementOwnerCannotRepresentAreRefused()
    {
        // Unknown ocean modes and stray bytes after the tag never decode.
        Assert.False(PlayerWaterConfiguration.TryDecode(Configuration(3, null), out _));
        var stray = Configuration(0, "Water"); stray[100] = 1;
        Assert.False(PlayerWaterConfiguration.TryDecode(stray, out _));

        // These decode, but the movement owner cannot take them over.
        Assert.True(PlayerWaterConfiguration.TryDecode(Configuration((int)PlayerNativeOceanMode.IgnoreInCave, null), out var cave));
        Assert.False(cave!.TryCreateSettings(out _, out _));
        Assert.True(PlayerWaterConfiguration.TryDecode(Configuration(0, null, combined: 0x10), out var masks));
        Assert.False(masks!.TryCreateSettings(out _, out _));
        Assert.True(PlayerWaterConfiguration.TryDecode(Configuration(0, null, enter: -.5f, exit: .2f), out var swapped));
        Assert.False(swapped!.TryCreateSettings(out _, out _));
    }
}
