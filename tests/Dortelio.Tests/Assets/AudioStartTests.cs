using System.Buffers.Binary;
using Dortelio.Tests.Bootstrap;

namespace Dortelio.Tests.Assets;

/// <summary>
/// From the start, the game's FMOD Studio system serves the fixture mod's audio: a bank file from its
/// folder loads, reports its samples loaded, refuses an event it lacks and unloads, a missing bank is
/// refused, and a PCM WAV becomes a clip with its samples.
/// </summary>
public class AudioStartTests
{
    [Fact]
    public void AModLoadsAndUnloadsABankAndAWavClipGivesItsSamples()
    {
        using var run = new GameRun(interop: true).WithFixtures();
        File.WriteAllBytes(Path.Combine(run.ModFolder, "fixture.bank"), "not read"u8.ToArray());
        File.WriteAllBytes(Path.Combine(run.ModFolder, "fixture.wav"), Wave(22050, 2, 16384, -16384, 8192, -32768));
        run.Start();

        Assert.Equal("bank: True Bank metadata loaded through Dortelio.\nsamples: Bank sample state: LOADED.\n" +
            "play: False The event GUID is not present in this owned bank.\nunload: True Owned bank references released.\n" +
            "missing: False Content bank was not found.\nclip: PENDING AudioClip load request started through the Dortelio audio service.\n" +
            "clip read: 2 22050 2 0.5 -0.5 0.25 -1\n", File.ReadAllText(Path.Combine(run.ModFolder, "audio.log")));
    }

    /// <summary>A RIFF WAVE file of 16-bit PCM samples, interleaved.</summary>
    private static byte[] Wave(int rate, short channels, params short[] samples)
    {
        byte[] file = new byte[44 + samples.Length * 2];
        "RIFF"u8.CopyTo(file);
        BinaryPrimitives.WriteInt32LittleEndian(file.AsSpan(4), file.Length - 8);
        "WAVEfmt "u8.CopyTo(file.AsSpan(8));
        BinaryPrimitives.WriteInt32LittleEndian(file.AsSpan(16), 16);
        BinaryPrimitives.WriteInt16LittleEndian(file.AsSpan(20), 1);
        BinaryPrimitives.WriteInt16LittleEndian(file.AsSpan(22), channels);
        BinaryPrimitives.WriteInt32LittleEndian(file.AsSpan(24), rate);
        BinaryPrimitives.WriteInt32LittleEndian(file.AsSpan(28), rate * channels * 2);
        BinaryPrimitives.WriteInt16LittleEndian(file.AsSpan(32), (short)(channels * 2));
        BinaryPrimitives.WriteInt16LittleEndian(file.AsSpan(34), 16);
        "data"u8.CopyTo(file.AsSpan(36));
        BinaryPrimitives.WriteInt32LittleEndian(file.AsSpan(40), samples.Length * 2);
        for (int i = 0; i < samples.Length; i++) BinaryPrimitives.WriteInt16LittleEndian(file.AsSpan(44 + i * 2), samples[i]);
        return file;
    }
}
