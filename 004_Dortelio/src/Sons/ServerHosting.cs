/*
 * Lets plugins on a dedicated server register named host commands, emit rate-limited gameplay
 * events and add per-player fields. Commands live in a case-insensitive table under a lock: Run
 * looks one up, invokes its handler outside the lock and turns a null reply or an exception into a
 * failed ServerHostReply. Emit and CopyFields convert caller dictionaries into JsonObjects through
 * TryCopy, which accepts only a few scalar types and string arrays within size limits; Emit
 * rejects the whole event on any bad field, while CopyFields drops just that field. Handler
 * failures are logged through a per-method throttle.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using Dortelio.Loader;

namespace Dortelio.Sons;

/// Extension points for a hosted dedicated server: commands, events and player fields.
public static class ServerHosting
{
    /// <summary>
    /// Command names and event types: a lower-case letter, then lower-case letters, digits or
    /// hyphens, then at least one dot-separated segment. Example: "mod.kick" matches; "kick" and
    /// "Mod.kick" do not.
    /// </summary>
    private static readonly Regex TypePattern = new(@"^[a-z][a-z0-9-]*(\.[a-z0-9-]+)+$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Time of the last logged failure, in milliseconds, for each failing handler method.
    /// </summary>
    private static readonly Dictionary<MethodInfo, long> ReportedFailures = new();
    private static long _rateLimited;
    private const int MaxTypeLength = 64;
    private const int MaxFields = 32;
    private const int MaxKeyLength = 64;
    private const int MaxStringLength = 1024;
    private const int MaxArrayEntries = 64;
    private const long FailureReportIntervalMs = 60_000;

    /// Whether this process is hosting a dedicated server.
    public static bool IsActive => Host.Enabled;

    /// Gameplay-event frames rejected for exceeding their token bucket.
    internal static long RateLimited => Interlocked.Read(ref _rateLimited);

    /// <summary>
    /// Token bucket per event type: a new type starts with 100 tokens, each Emit spends one, and
    /// tokens refill at 20 per second up to 100.
    /// </summary>
    private const double EventBurst = 100;
    private const double EventsPerSecond = 20;
    /// <summary>
    /// Bucket count cap; buckets are never removed, so once 512 types have one, any new type is
    /// refused.
    /// </summary>
    private const int MaxEventTypes = 512;
    private static readonly Dictionary<string, (double Tokens, long Stamp)> Buckets =
        new(StringComparer.Ordinal);

    /// Lets handlers add fields for each player session. A thrown exception is
    /// logged, at most once a minute for each handler.
    public static event Action<ServerSession, IDictionary<string, object>>? PlayerFields;

    /// <summary>
    /// Lookup ignores case while registration accepts only lower-case names, so a request for
    /// "MOD.KICK" finds "mod.kick".
    /// </summary>
    private static readonly Dictionary<string, Command> Commands = new(StringComparer.OrdinalIgnoreCase);

    /// Registers a host command. Returns false for an invalid name or a name
    /// that is already registered.
    public static bool RegisterCommand(string name, string description,
        Func<ServerHostRequest, ServerHostReply> handler)
    {
        // Validation needs no shared state, so it runs before the lock is taken.
        if (handler == null || name == null || name.Length > MaxTypeLength
            || !TypePattern.IsMatch(name))
        {
            return false;
        }
        lock (Commands)
        {
            // A duplicate is refused rather than replacing the existing handler.
            if (Commands.ContainsKey(name))
            {
                return false;
            }
            // A null description is stored as an empty string.
            Commands[name] = new Command(name, description ?? "", handler);
        }
        return true;
    }

    /// Removes a registered command.
    public static bool UnregisterCommand(string name)
    {
        lock (Commands)
        {
            // A null name returns false instead of reaching Dictionary.Remove, which throws on
            // null.
            return name != null && Commands.Remove(name);
        }
    }

    /// Whether a command has been registered under this name.
    internal static bool HasCommand(string name)
    {
        lock (Commands)
        {
            return name != null && Commands.ContainsKey(name);
        }
    }

    /// The registered commands.
    internal static List<(string Name, string Description)> CommandCatalog()
    {
        lock (Commands)
        {
            // Built under the lock, so callers get a snapshot that later registrations do not
            // change.
            var list = new List<(string, string)>();
            foreach (var command in Commands.Values)
            {
                list.Add((command.Name, command.Description));
            }
            return list;
        }
    }

    /// Runs a command on the calling thread.
    internal static ServerHostReply Run(ServerHostRequest request)
    {
        Command? command;
        lock (Commands)
        {
            // Only the lookup is locked; the handler runs outside so a slow command does not block
            // registration on other threads.
            Commands.TryGetValue(request.Command, out command);
        }
        if (command == null)
        {
            return ServerHostReply.Fail("unknown-command",
                $"\"{request.Command}\" is not a command.");
        }
        try
        {
            // A handler that returns null is reported as a failure.
            return command.Handler(request) ?? ServerHostReply.Fail("failed",
                "The command gave no reply.");
        }
        catch (Exception error)
        {
            // Logging is throttled per handler method; the caller still gets the exception message
            // in the reply.
            ReportFailure(command.Handler.Method, error);
            return ServerHostReply.Fail("failed", "Command failed: " + error.Message);
        }
    }

    /// Copies a reply's fields.
    internal static JsonObject CopyFields(IReadOnlyDictionary<string, object>? fields)
    {
        // Null fields give an empty object.
        var copy = new JsonObject();
        if (fields == null)
        {
            return copy;
        }
        foreach (var (key, value) in fields)
        {
            // Empty, overlong or reserved keys and values TryCopy refuses are skipped one by one;
            // unlike Emit, a bad field never fails the whole reply.
            if (string.IsNullOrEmpty(key) || key.Length > MaxKeyLength
                || key is "id" or "ok" or "command" or "error" or "detail"
                || copy.ContainsKey(key) || !TryCopy(value, out var node))
            {
                continue;
            }
            copy[key] = node;
        }
        return copy;
    }

    private static bool TryTakeToken(string type)
    {
        // TickCount64 counts milliseconds since system start, so elapsed time is not affected by
        // wall-clock changes.
        var now = Environment.TickCount64;
        lock (Buckets)
        {
            var known = Buckets.TryGetValue(type, out var bucket);
            if (!known && Buckets.Count >= MaxEventTypes)
            {
                return false;
            }
            var (tokens, stamp) = known ? bucket : (EventBurst, now);
            // Refill by elapsed time. Example: 0.5 tokens and 30 ms later gives 0.5 + 0.03 × 20 =
            // 1.1, so the event passes and 0.1 remains.
            tokens = Math.Min(EventBurst, tokens + (now - stamp) / 1000.0 * EventsPerSecond);
            if (tokens < 1)
            {
                // The stamp moves even on refusal, so the same elapsed time is not credited twice.
                Buckets[type] = (tokens, now);
                return false;
            }
            Buckets[type] = (tokens - 1, now);
            return true;
        }
    }

    /// Emits a gameplay event to the host. Returns false for an invalid type or
    /// field, or when the type's rate limit is exceeded.
    public static bool Emit(string type, IReadOnlyDictionary<string, object>? fields)
    {
        // Nothing is emitted when this process is not hosting.
        if (!Host.Enabled || type == null || type.Length > MaxTypeLength || !TypePattern.IsMatch(type))
        {
            return false;
        }
        if (fields is { Count: > MaxFields })
        {
            return false;
        }
        var copy = new JsonObject();
        if (fields != null)
        {
            foreach (var (key, value) in fields)
            {
                // Any bad key or value rejects the whole event; event, ts, id, ok and command are
                // reserved.
                if (string.IsNullOrEmpty(key) || key.Length > MaxKeyLength
                    || key is "event" or "ts" or "id" or "ok" or "command"
                    || copy.ContainsKey(key) || !TryCopy(value, out var node))
                {
                    return false;
                }
                copy[key] = node;
            }
        }
        // The token is taken only after validation, so invalid events do not drain the bucket.
        if (!TryTakeToken(type))
        {
            Interlocked.Increment(ref _rateLimited);
            return false;
        }
        HostEvents.Emit(type, copy);
        return true;
    }

    internal static void AddPlayerFields(ServerSession session,
        IDictionary<string, object> fields)
    {
        // Copied to a local so a concurrent unsubscribe cannot null it between the check and the
        // loop.
        var handlers = PlayerFields;
        if (handlers == null)
        {
            return;
        }
        // Each handler is called on its own, so one that throws does not stop the rest from adding
        // fields.
        foreach (var handler in handlers.GetInvocationList()
                     .Cast<Action<ServerSession, IDictionary<string, object>>>())
        {
            try
            {
                handler(session, fields);
            }
            catch (Exception error)
            {
                ReportFailure(handler.Method, error);
            }
        }
    }

    private static bool TryCopy(object? value, out JsonNode? node)
    {
        node = null;
        switch (value)
        {
            // Null is accepted and becomes a JSON null.
            case null:
                return true;
            case string text:
                if (text.Length > MaxStringLength)
                {
                    return false;
                }
                node = JsonValue.Create(text);
                return true;
            case bool flag:
                node = JsonValue.Create(flag);
                return true;
            // NaN and infinities match no case and fall to default, so they are refused.
            case float real when float.IsFinite(real):
                node = JsonValue.Create(real);
                return true;
            case double real when double.IsFinite(real):
                node = JsonValue.Create(real);
                return true;
            // Integer types that fit in a long are widened to Int64; ulong is kept apart because
            // its upper range does not fit.
            case byte or sbyte or short or ushort or int or uint or long:
                node = JsonValue.Create(Convert.ToInt64(value));
                return true;
            case ulong unsigned:
                node = JsonValue.Create(unsigned);
                return true;
            case decimal money:
                node = JsonValue.Create(money);
                return true;
            // Only string arrays are accepted, up to 64 entries of at most 1024 characters each;
            // null entries become JSON nulls.
            case string[] items:
                if (items.Length > MaxArrayEntries)
                {
                    return false;
                }
                var array = new JsonArray();
                foreach (var item in items)
                {
                    if (item != null && item.Length > MaxStringLength)
                    {
                        return false;
                    }
                    array.Add(item == null ? null : JsonValue.Create(item));
                }
                node = array;
                return true;
            // Anything else, including other collections, chars and nested objects, is refused.
            default:
                return false;
        }
    }

    /// Logs the first failure of a server handler, then at most once a minute;
    /// repeated failures must not flood the log.
    private static void ReportFailure(MethodInfo method, Exception error)
    {
        var now = Environment.TickCount64;
        lock (ReportedFailures)
        {
            // Suppressed within a minute of the last logged failure. Example: failures at 0 s, 30
            // s and 61 s log at 0 s and 61 s only, since the stamp moves only when a line is
            // logged.
            if (ReportedFailures.TryGetValue(method, out var last)
                && now - last < FailureReportIntervalMs)
            {
                return;
            }
            ReportedFailures[method] = now;
        }
        try
        {
            // LogSource may be null, in which case nothing is written.
            RuntimeEntryPoint.LogSource?.LogWarning(
                "Server hosting player-fields handler "
                + $"{method.DeclaringType?.FullName}.{method.Name} failed: {error}");
        }
        catch (Exception)
        {
            // Logging is diagnostic only.
        }
    }

    private sealed record Command(string Name, string Description,
        Func<ServerHostRequest, ServerHostReply> Handler);
}

/// One host command request.
public sealed class ServerHostRequest
{
    /// <summary>
    /// Null arguments become an empty string; the other values are stored as given.
    /// </summary>
    internal ServerHostRequest(string id, string command, string arguments,
        string origin, bool confirmed, string? actorLabel, string? actorSteamId)
    {
        Id = id;
        Command = command;
        Arguments = arguments ?? "";
        Origin = origin;
        Confirmed = confirmed;
        ActorLabel = actorLabel;
        ActorSteamId = actorSteamId;
    }

    /// The request's identifier.
    public string Id { get; }

    /// The bare command name.
    public string Command { get; }

    /// The command's arguments; empty when there are none.
    public string Arguments { get; }

    /// Where the request came from.
    public string Origin { get; }

    /// Whether the request is confirmed.
    public bool Confirmed { get; }
    public string? ActorLabel { get; }
    public string? ActorSteamId { get; }
}

/// A command's outcome.
public sealed class ServerHostReply
{
    private ServerHostReply(bool ok, string? error, string? message,
        IReadOnlyDictionary<string, object?>? data)
    {
        IsOk = ok;
        Error = error;
        Message = message;
        Data = data;
    }

    public bool IsOk { get; }
    public string? Error { get; }
    public string? Message { get; }
    public IReadOnlyDictionary<string, object?>? Data { get; }

    /// <summary>
    /// A success carries no error code.
    /// </summary>
    public static ServerHostReply Ok(IReadOnlyDictionary<string, object?>? data = null,
        string? message = null) => new(true, null, message, data);

    /// <summary>
    /// A blank error code is replaced by "failed"; detail becomes Message.
    /// </summary>
    public static ServerHostReply Fail(string error, string detail,
        IReadOnlyDictionary<string, object?>? data = null)
        => new(false, string.IsNullOrWhiteSpace(error) ? "failed" : error, detail, data);
}
