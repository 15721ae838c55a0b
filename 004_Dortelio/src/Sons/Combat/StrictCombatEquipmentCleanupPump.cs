/*
 * Keeps up to 32 clients alive while they have unfinished equipment operations, on the single
 * thread that first retains one. Tick on that thread runs pending cleanup and drops clients whose
 * operations have finished.
 */
using System;
using System.Threading;

namespace Dortelio.Sons.Combat;

internal static class StrictCombatEquipmentCleanupPump
{
    private static readonly StrictCombatClient[] Clients = new StrictCombatClient[32];
    private static int _ownerThreadId;
    private static bool _ticking;

    internal static bool TryRetain(StrictCombatClient client, int ownerThreadId)
    {
        // The first call binds the pump to ownerThreadId for good, even if it then returns false;
        // calls naming another thread are refused.
        if (Environment.CurrentManagedThreadId != ownerThreadId) return false;
        var boundThreadId = Interlocked.CompareExchange(ref _ownerThreadId, ownerThreadId, 0);
        // _ticking can only be true here during a call made from inside Tick, so the table never
        // changes during its loop.
        if (boundThreadId != 0 && boundThreadId != ownerThreadId || _ticking) return false;
        var freeSlot = -1;
        for (var index = 0; index < Clients.Length; index++)
        {
            var candidate = Clients[index];
            if (ReferenceEquals(candidate, client)) return true;
            if (candidate != null && !candidate.HasUnfinishedEquipmentOperation)
                Clients[index] = null;
            if (Clients[index] == null && freeSlot < 0) freeSlot = index;
        }

        if (freeSlot < 0) return false;
        Clients[freeSlot] = client;
        return true;
    }

    internal static void Tick()
    {
        // Before any binding the stored id is 0, which no managed thread has, so Tick does
        // nothing.
        if (Environment.CurrentManagedThreadId != Volatile.Read(in _ownerThreadId) || _ticking) return;
        _ticking = true;
        try
        {
            for (var index = 0; index < Clients.Length; index++)
            {
                var client = Clients[index];
                if (client == null) continue;
                if (client.EquipmentCleanupPending) client.UpdateLocalEquipment();
                if (!client.HasUnfinishedEquipmentOperation) Clients[index] = null;
            }
        }
        finally { _ticking = false; }
    }
}
