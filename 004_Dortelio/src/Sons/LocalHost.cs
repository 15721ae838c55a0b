using System;
using System.Threading;
using Steamworks;

namespace Dortelio.Sons;

public static class LocalHost
{
    /// <summary>
    /// Resolves the on-host player through the current local player binding.
    /// The host is the local SteamID on a connected listen game.
    /// </summary>
    public static bool TryGetPlayer(out HostPlayer player)
    {
        player = null;
        if (!ServerWorld.TryCaptureLocalPlayerBinding(out var binding, out _))
        {
            return false;
        }

        try
        {
            // A SteamID of zero is treated as no signed-in user.
            var steamId = SteamUser.GetSteamID().m_SteamID;
            if (steamId == 0)
            {
                return false;
            }

            var candidate = new HostPlayer(binding, steamId);
            // The candidate must pass the same currency check that callers repeat later.
            if (!candidate.IsCurrent)
            {
                return false;
            }

            player = candidate;
            return true;
        }
        catch (Exception)
        {
            // Any Steam or binding failure reports no player.
            return false;
        }
    }
}

public sealed class HostPlayer
{
    private readonly PlayerHandle _binding;
    private int _retired;

    internal HostPlayer(PlayerHandle binding, ulong steamId)
    {
        _binding = binding;
        SteamId = steamId;
    }

    public ulong SteamId { get; }
    /// <summary>
    /// A retired player stays not current even while its binding is current.
    /// </summary>
    internal bool AttachmentCurrent => Volatile.Read(in _retired) == 0 && ServerWorld.IsLocalPlayerBindingCurrent(_binding);

    public bool IsCurrent
    {
        get
        {
            if (!AttachmentCurrent)
            {
                return false;
            }

            ulong current;
            try
            {
                // A Steam call that throws counts as not current but does not retire the player.
                current = SteamUser.GetSteamID().m_SteamID;
            }
            catch (Exception)
            {
                return false;
            }

            // A different SteamID retires the player permanently, and a later match with the
            // original id no longer restores it.
            if (current == SteamId)
            {
                return true;
            }

            // Retire before returning so authorization cannot be exchanged for a
            // later binding to another world.
            Interlocked.Exchange(ref _retired, 1);
            return false;
        }
    }
}
