using Dortelio.Sons;
using Dortelio.Tests.Loader;
using Dortelio.Tests.World;

namespace Dortelio.Tests.Assets;

/// <summary>
/// The registration APIs a mod calls for its own files (Sons.Assets, rooted under the shared game's
/// Dortelio UserData) and for its network message channels (Sons.Networking).
/// </summary>
[Collection(ProcessCollection.Name)]
public sealed class AssetsAndChannelsTests
{
    private const string ModId = "AssetsAndChannelsTests";

    public AssetsAndChannelsTests()
    {
        _ = LoaderGame.Root;
        Sons.Assets.Refresh();
    }

    [Fact]
    public void ModAssetFilesAreListedAndFoundUnderTheModFolderAndPathsThatEscapeItAreRefused()
    {
        string directory = Sons.Assets.EnsureModAssetDirectory(ModId);
        Assert.StartsWith(LoaderGame.Root, directory);
        Directory.CreateDirectory(Path.Combine(directory, "models"));
        File.WriteAllText(Path.Combine(directory, "models", "tree.bundle"), "bundle");
        File.WriteAllText(Path.Combine(directory, "readme.txt"), "hi");
        // A sibling folder whose name only extends the mod's folder name is still outside it.
        string sibling = directory + "X";
        Directory.CreateDirectory(sibling);
        File.WriteAllText(Path.Combine(sibling, "secret.txt"), "no");

        // Relative paths use '/' on every platform and come in ordinal order, and nothing from the
        // sibling folder is listed.
        Assert.Equal(["models/tree.bundle", "readme.txt"], Sons.Assets.ListModAssetFiles(ModId).Select(file => file.RelativePath));
        // The leading "./" and the doubled separator are folded away, so the lookup lands on the
        // same file the listing reports.
        Assert.True(Sons.Assets.TryFindModAssetFile(ModId, "./models//tree.bundle", out AssetFileSnapshot found));
        Assert.Equal("models/tree.bundle", found.RelativePath);
        // Six bytes, because File.WriteAllText writes "bundle" as UTF-8 with no byte-order mark.
        Assert.Equal(6, found.SizeBytes);
        Assert.Equal(Path.Combine(directory, "readme.txt"), Sons.Assets.GetModAssetFilePath(ModId, "readme.txt"));

        // This resolves to the sibling, whose path starts with the mod folder's path as plain
        // text, so only a check on whole path segments refuses it.
        string escape = "../" + Path.GetFileName(sibling) + "/secret.txt";
        Assert.Throws<ArgumentException>(() => Sons.Assets.GetModAssetFilePath(ModId, escape));
        // A rooted path outside the folder is refused as well, not just a relative one that climbs
        // out.
        Assert.Throws<ArgumentException>(() => Sons.Assets.GetModAssetFilePath(ModId, Path.Combine(sibling, "secret.txt")));
        // The Try form reports the same escape as false instead of throwing.
        Assert.False(Sons.Assets.TryFindModAssetFile(ModId, escape, out _));
        Assert.False(Sons.Assets.TryFindModAssetFile(ModId, "models/missing.bundle", out _));
    }

    [Fact]
    public void AudioClipLoadIsRefusedWithItsReasonOffTheRuntimeThreadForAMissingFileAndForABank()
    {
        string directory = Sons.Assets.EnsureModAudioDirectory(ModId);
        File.WriteAllText(Path.Combine(directory, "music.bank"), "bank");
        // Initializing here makes the test thread the lifecycle thread, so the call from another
        // thread below is the one refused.
        Sons.Assets.Initialize();

        AssetLoadResult? offThread = null;
        // The thread check comes before the file checks: a bank that would be refused for its
        // extension gets the thread reason instead.
        PlacementTests.OnOtherThread(() => Sons.Assets.TryBeginLoadAudioClip(ModId, "music.bank", out offThread));
        Assert.Contains("initialized Unity lifecycle thread", offThread!.Detail);

        Assert.False(Sons.Assets.TryBeginLoadAudioClip(ModId, "sfx/none.wav", out AssetLoadResult missing));
        Assert.Equal("Audio file does not exist.", missing.Detail);
        // FullPath is filled in even when the file is missing, joined with the platform separator.
        Assert.Equal(Path.Combine(directory, "sfx", "none.wav"), missing.FullPath);
        Assert.False(Sons.Assets.TryBeginLoadAudioClip(ModId, "music.bank", out AssetLoadResult bank));
        Assert.Contains("use AudioBanks for .bank files", bank.Detail);
        Assert.False(Sons.Assets.TryBeginLoadAudioClip(ModId, "../x.wav", out AssetLoadResult escape));
        Assert.Contains("must stay under the mod audio directory", escape.Detail);
        // None of the refused loads leaves a request behind.
        Assert.Empty(Sons.Assets.GetPendingAudioClipLoads());
    }

    [Fact]
    public void MessageChannelRegistersOncePerModAndIdRefusesBadIdsAndUnregistersOnce()
    {
        Assert.True(Networking.TryRegisterMessageChannel(ModId, "chat", "first", out NetworkChannelSnapshot? channel));
        // Ids are trimmed and lowercased, so "AssetsAndChannelsTests" is stored as
        // "assetsandchannelstests".
        Assert.Equal(("assetsandchannelstests", "chat"), (channel!.ModId, channel.ChannelId));
        // The same pair in other case and spacing replaces the channel rather than adding one.
        Assert.True(Networking.TryRegisterMessageChannel(" " + ModId.ToUpperInvariant(), " CHAT ", "second", out _));
        NetworkChannelSnapshot only = Assert.Single(Networking.GetChannels(), c => c.ModId == "assetsandchannelstests");
        Assert.Equal("second", only.Description);

        Assert.False(Networking.TryRegisterMessageChannel(ModId, "  ", out _));
        Assert.False(Networking.TryRegisterMessageChannel(null, "chat", out _));
        // The length limit is counted after trimming. One character over is refused, while the
        // maximum with a space on each side is accepted.
        Assert.False(Networking.TryRegisterMessageChannel(ModId, new string('c', Networking.MaxChannelIdLength + 1), out _));
        Assert.True(Networking.TryRegisterMessageChannel(ModId, " " + new string('c', Networking.MaxChannelIdLength) + " ", out _));

        // Unregistering matches ids in any case, and a second removal of the same id returns
        // false.
        Assert.True(Networking.TryUnregisterMessageChannel(ModId, "Chat"));
        Assert.False(Networking.TryUnregisterMessageChannel(ModId, "chat"));
        Assert.True(Networking.TryUnregisterMessageChannel(ModId, new string('c', Networking.MaxChannelIdLength)));
        // The channel registry is shared across tests, so every id registered here is removed
        // again.
        Assert.DoesNotContain(Networking.GetChannels(), c => c.ModId == "assetsandchannelstests");
    }

    [Fact]
    public void PlanIsRefusedForAnUnregisteredChannelOrBadIdentityAndOnlyDeferredOnceRegistered()
    {
        NetworkMessagePlan unregistered = Networking.PlanMessage(ModId, "trade", NetworkTarget.Everyone, 10);
        Assert.Equal(("CHECK", "channel-not-registered", false), (unregistered.Status, unregistered.ReasonCode, unregistered.Accepted));
        // Identity is judged before the target: a missing channel id wins over a bad target.
        NetworkMessagePlan badId = Networking.PlanMessage(ModId, "", (NetworkTarget)999);
        Assert.Equal(("CHECK", "missing-channel-id", false), (badId.Status, badId.ReasonCode, badId.Accepted));

        Assert.True(Networking.TryRegisterMessageChannel(ModId, "trade", out _));
        try
        {
            NetworkMessagePlan accepted = Networking.PlanMessage(ModId, "trade", NetworkTarget.Everyone, 10);
            Assert.True(accepted.Accepted);
            Assert.Equal("DEFERRED", accepted.Status);
            // An accepted plan is only deferred and cannot be sent yet.
            Assert.False(accepted.CanSendNow);
            NetworkMessagePlan tooLarge = Networking.PlanMessage(ModId, "trade", NetworkTarget.Everyone, Networking.MaxPlannedPayloadBytes + 1);
            Assert.Equal(("payload-too-large", false), (tooLarge.ReasonCode, tooLarge.Accepted));
        }
        finally
        {
            // Unregistered in finally so a failed assertion does not leave "trade" behind for
            // later tests.
            Networking.TryUnregisterMessageChannel(ModId, "trade");
        }
    }
}
