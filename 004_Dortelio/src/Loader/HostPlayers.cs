/*
 * Answers the host's players command with a snapshot of every current session. Run checks that
 * this is a server with session hooks, then reads the player cap. For each current session it
 * builds a field dictionary with Read, a text line with Describe, and lets ServerHosting add extra
 * fields before serializing. HostEvents also uses ReadClientKind to decide when a join can be
 * announced.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Dortelio.Diagnostics;
using Dortelio.Sons;
using RedLoader;

namespace Dortelio.Loader;

/// <summary>The players the host can see, as a bounded host command.</summary>
internal static class HostPlayers
{
    /// <summary>
    /// Matched against the held items to set the gliding flag.
    /// </summary>
    private const int HangGliderItemId = 626;
    /// <summary>
    /// How long after first observation a session may still identify itself as a dortelio client
    /// before it can be reported as vanilla.
    /// </summary>
    internal static readonly TimeSpan ClientKindSettle = TimeSpan.FromSeconds(20);

    /// <summary>
    /// Any exception aborts the whole reply with an error rather than returning a partial list.
    /// </summary>
    internal static void Run(ConsoleSubmission request)
    {
        if (!Host.IsServer)
        {
            HostCommands.Respond(request, false, "Player queries need a dedicated server.",
                errorCode: "unavailable");
            return;
        }
        if (!ServerSessions.HooksInstalled)
        {
            HostCommands.Respond(request, false, "Player sessions are not being tracked yet.",
                errorCode: "not-ready");
            return;
        }

        int? max = null;
        var players = new List<JsonNode>();
        var text = new StringBuilder();
        try
        {
            // The runtime maximum wins when it is above zero; otherwise the replicated maximum is
            // used. max stays null if the population cannot be read.
            if (ServerWorld.TryReadPopulation(out PopulationSnapshot population, out _))
                max = population.RuntimeMaximumPlayers > 0
                    ? population.RuntimeMaximumPlayers
                    : population.ReplicatedMaximumPlayers;

            foreach (ServerSession? session in ServerSessions.Sessions)
            {
                if (session is null || !session.IsCurrent) continue;
                var fields = Read(session);
                if (text.Length > 0) text.Append('\n');
                text.Append(Describe(fields));
                // The built-in fields are serialized before ServerHosting adds its own, so
                // Serialize can fall back to them if the extended dictionary fails. The text line
                // also reflects only the built-in fields.
                JsonNode builtIn = JsonSerializer.SerializeToNode(fields, HostOutput.Json)!;
                ServerHosting.AddPlayerFields(session, fields);
                players.Add(Serialize(fields, builtIn));
            }
        }
        catch (Exception ex)
        {
            HostCommands.Respond(request, false, $"Reading players failed: {ex.GetType().Name}: {ex.Message}");
            return;
        }

        HostCommands.Respond(request, true,
            players.Count == 0 ? "No players are connected." : text.ToString(),
            new JsonObject { ["count"] = players.Count, ["max"] = max,
                ["players"] = new JsonArray(players.ToArray()) });
    }

    /// <summary>
    /// Every reading is optional: a failed read leaves its field null, but the key is still
    /// present. The game Steam ID replaces the registered one when it is nonzero; a registered ID
    /// of 0 becomes null.
    /// </summary>
    private static Dictionary<string, object?> Read(ServerSession session)
    {
        string? name = null;
        ulong authSteamId = session.RegisteredSteamId ?? 0;
        string? steamId = authSteamId == 0 ? null : authSteamId.ToString();
        string? role = null;
        if (ServerSessions.TryReadIdentity(session, out ServerIdentitySnapshot identity,
            out _))
        {
            name = identity.DisplayName;
            if (identity.GameSteamId != 0) steamId = identity.GameSteamId.ToString();
            role = identity.StoredRole?.ToString();
        }

        int? ping = null;
        if (ServerSessions.TryReadConnection(session, out ConnectionSnapshot connection,
            out _) && float.IsFinite(connection.NetworkRoundTripSeconds)
            && connection.NetworkRoundTripSeconds >= 0)
            ping = (int)Math.Round(connection.NetworkRoundTripSeconds * 1000f);

        object? position = null;
        PlayerMovementSnapshot? movement = null;
        // The position is rounded to two decimals and reported under both pos and position.
        if (ServerWorld.TryCapturePlayerBinding(session, out PlayerHandle player, out _))
        {
            if (ServerWorld.TryReadPlayerPose(player, out PlayerPoseSnapshot pose, out _))
                position = new Dictionary<string, object?>
                {
                    ["x"] = Math.Round(pose.Position.X, 2),
                    ["y"] = Math.Round(pose.Position.Y, 2),
                    ["z"] = Math.Round(pose.Position.Z, 2),
                };
            ServerWorld.TryReadPlayerMovement(player, out movement, out _);
        }

        string? lifeState = null;
        string? life = null;
        bool? gliding = null;
        if (ServerWorld.TryReadPlayerState(session,
            out PlayerStateSnapshot state, out _))
        {
            lifeState = state.LifeState?.ToString();
            life = DescribeLife(state.LifeState);
            gliding = state.HeldOnlyItemId == HangGliderItemId
                || state.HeldItemIds.Contains(HangGliderItemId);
        }

        // When movement cannot be read, every movement flag is null; inCave is true for any
        // nonzero raw cave mask.
        var fields = new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["sessionId"] = session.SessionId.ToString(),
            ["connectionId"] = session.ConnectionId,
            ["name"] = name,
            ["steamId"] = steamId,
            ["clientKind"] = ReadClientKind(session, out _),
            ["role"] = role,
            ["joinedAt"] = session.FirstObservedAt.ToUnixTimeMilliseconds(),
            ["pingMs"] = ping,
            ["pos"] = position,
            ["position"] = position,
            ["area"] = null,
            ["life"] = life,
            ["lifeState"] = lifeState,
            ["flags"] = new Dictionary<string, object?>
            {
                ["gliding"] = gliding,
                ["inCave"] = movement is null ? null : movement.RawCaveMask != 0,
                ["inWater"] = movement?.InWater,
                ["inVehicle"] = movement is null
                    ? null
                    : movement.DrivingGolfCart || movement.PassengerGolfCart || movement.OnRaft,
                ["onZipline"] = movement?.ZipLineAttached,
            },
        };
        return fields;
    }

    /// <summary>
    /// Returns "dortelio" as soon as a hello or completed enrollment is seen. Otherwise the kind is
    /// settled once notice hooks are missing or ClientKindSettle has passed. "vanilla" needs the
    /// hooks, settlement and readable signals; anything else is "unknown".
    /// </summary>
    internal static string ReadClientKind(ServerSession session, out bool settled)
    {
        // Example: with notice hooks installed and a session seen 5 s ago with no hello, the kind
        // is unknown and unsettled. From 20 s on it becomes vanilla, if the signals were read.
        // Without the hooks it is settled at once but stays unknown.
        if (ServerSessions.TryReadClientSignals(session, out ClientSignalsSnapshot signals,
            out _) && (signals.Hello is not null
            || signals.Enrollment?.State == EnrollmentState.Enrolled))
        {
            settled = true;
            return "dortelio";
        }

        bool noticesObserved = ServerNotices.HooksInstalled;
        settled = !noticesObserved
            || DateTimeOffset.UtcNow - session.FirstObservedAt >= ClientKindSettle;
        return settled && signals is not null && noticesObserved ? "vanilla" : "unknown";
    }

    /// <summary>
    /// Dying is reported as downed; an unreadable or unlisted state gives null.
    /// </summary>
    private static string? DescribeLife(PlayerLifeState? state) => state switch
    {
        PlayerLifeState.Alive => "alive",
        PlayerLifeState.Dying => "downed",
        PlayerLifeState.Dead => "dead",
        _ => null,
    };

    private static JsonNode Serialize(Dictionary<string, object?> fields, JsonNode builtIn)
    {
        try { return JsonSerializer.SerializeToNode(fields, HostOutput.Json)!; }
        catch (Exception ex)
        {
            builtIn["fieldsError"] = $"{ex.GetType().Name}: {ex.Message}";
            return builtIn;
        }
    }

    /// <summary>
    /// Produces, for example, "Ann (123) · 46 ms · 12.3, 4, -7.5". A missing name becomes "Unknown
    /// player", a missing ping "?", and the coordinates are left off without a position.
    /// </summary>
    private static string Describe(Dictionary<string, object?> fields)
    {
        var text = new StringBuilder();
        text.Append(fields["name"] as string ?? "Unknown player");
        if (fields["steamId"] is string steamId) text.Append(" (").Append(steamId).Append(')');
        text.Append(" · ")
            .Append(fields["pingMs"] is int ping ? ping.ToString(System.Globalization.CultureInfo.InvariantCulture) : "?")
            .Append(" ms");

        if (fields["pos"] is Dictionary<string, object?> pos)
            text.Append(" · ").Append(Coordinate(pos["x"])).Append(", ")
                .Append(Coordinate(pos["y"])).Append(", ").Append(Coordinate(pos["z"]));

        return text.ToString();
    }

    /// <summary>
    /// Unboxes the double that Read stored and prints at most one decimal: 12.34 gives "12.3" and
    /// 4.0 gives "4".
    /// </summary>
    private static string Coordinate(object? value) =>
        ((double)value!).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);
}
