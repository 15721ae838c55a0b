/*
 * Wraps a player binding as a voice sender or receiver whose validity is rechecked on every
 * IsCurrent read rather than cached.
 */
namespace Dortelio.Sons;

/// <summary>Revalidating sender or receiver.</summary>
public sealed class VoiceParticipant
{
    internal VoiceParticipant(PlayerHandle binding, HostPlayer? localPlayer)
    {
        Binding = binding;
        LocalPlayer = localPlayer;
    }

    internal PlayerHandle Binding { get; }
    public ServerSession? Session => Binding.SourceSession;
    public HostPlayer? LocalPlayer { get; }
    public ulong NetworkId => Binding.NetworkId;
    public bool IsLocalHost => Binding.IsLocalPlayer;

    public bool IsCurrent
    {
        get
        {
            // Remote participants need their session to stay current, while the host needs its
            // HostPlayer, so a host participant built without one is never current.
            if (!ServerWorld.TryValidatePlayerBinding(Binding, out _))
            {
                return false;
            }

            return IsLocalHost
                ? LocalPlayer is not null && LocalPlayer.IsCurrent
                : Session is not null && Session.IsCurrent;
        }
    }
}
