/*
 * Keeps server-side queues of a companion's native Get orders and submits them one at a time at
 * native AI idle points. Public calls (TryOpen, TryEnqueue, CancelPending, TryRead, Close) must
 * run on the thread recorded by InstallHarmonyPatches. Harmony hooks on VailActor.Tick and
 * UpdateActiveAction call Dispatch for the matching actor, and lifetime hooks retire queues.
 * Observe, subscribed to ServerCompanions.Observed, moves the active job to Resting or
 * NativeEnded, or retires the queue. Thread-static flags block re-entry while an authorize
 * callback or a native submission is running. Retire writes final receipts onto the handle and
 * drops every native reference.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using Bolt;
using HarmonyLib;

namespace Dortelio.Sons
{
    /// <summary>Coordinates independent server-side Get-order queues without retaining gameplay objects.</summary>
    public static class CompanionJobs
    {
        /// <summary>
        /// Limits: at most 4 open queues on the server, 8 Queued jobs per queue, and 32 jobs of any
        /// status per queue. When the history is full, TryEnqueue frees room by removing finished
        /// (terminal) jobs, oldest first.
        /// </summary>
        const int MaximumQueues = 4, MaximumPending = 8, MaximumHistory = 32;
        /// <summary>
        /// Open queues keyed by their public handle. Entries are added only by TryOpen and removed
        /// only by Retire, both on the install thread.
        /// </summary>
        static readonly Dictionary<CompanionJobQueue, QueueContext> Queues = new Dictionary<CompanionJobQueue, QueueContext>();
        /// <summary>
        /// Reused scratch list. Pump iterates a copy of the queues because Retire removes entries
        /// from Queues during the loop.
        /// </summary>
        static readonly List<QueueContext> PumpContexts = new List<QueueContext>(MaximumQueues);
        /// <summary>
        /// Non-null only while Dispatch is inside ServerGiveOrders. Observe uses it to attribute a
        /// refusal, Current uses it to skip the active-order check, and the public mutators refuse
        /// to run while it is set.
        /// </summary>
        [ThreadStatic] static QueueContext _submitting;
        /// <summary>
        /// _authorizing is true while a caller's authorize callback runs, so that callback cannot
        /// open, enqueue or cancel re-entrantly. _pumping stops Pump from nesting inside itself.
        /// </summary>
        [ThreadStatic] static bool _authorizing, _pumping;
        /// <summary>
        /// Replaced as a whole object rather than mutated. Available treats every status other than
        /// Installed as "off".
        /// </summary>
        static volatile ServerCompanionState _state = new ServerCompanionState(CompanionHookStatus.NotAttempted,
            "Companion queue hooks have not been installed.");
        /// <summary>
        /// _attempted makes installation one-shot through Interlocked. _thread is the managed
        /// thread id captured at install, and 0 means install was never attempted. _reported makes
        /// Report log at most once.
        /// </summary>
        static int _attempted, _thread, _reported;
        /// <summary>
        /// Per-thread stack of Tick scopes. Each scope links to the one that was current when it
        /// was pushed, so nested Tick calls restore the outer scope when they finish.
        /// </summary>
        [ThreadStatic] static TickScope _tick;
        /// <summary>
        /// Nesting depths of PerformAction and ChooseNextAction on this thread. A non-zero depth
        /// means UpdateActiveAction is running inside one of them, and that call is ignored for
        /// dispatch.
        /// </summary>
        [ThreadStatic] static int _performDepth, _selectionDepth;

        public static ServerCompanionState State { get { return _state; } }

        /// <summary>
        /// Lists the enabled, well-formed Get orders of one companion. Each option keeps its
        /// position in the native list, so entries that are skipped leave gaps: if only orders 0
        /// and 2 pass TryOrder, the options carry indices 0 and 2. Those indices are the ones
        /// TryEnqueue expects.
        /// </summary>
        public static bool TryGetOrders(ulong targetId, out IReadOnlyList<CompanionJobOption> options,
            out string problem)
        {
            options = Array.Empty<CompanionJobOption>();
            problem = "Companion queues are unavailable.";
            if (!Available()) return false;
            try
            {
                if (!TryTarget(targetId, out _, out _, out var robby, out _, out problem)) return false;
                var orders = robby._orderData?._getItemOrders;
                // A list longer than 64 is treated as unreadable, the same cap that TryOrder
                // applies.
                if (orders == null || orders.WasCollected || orders.Count > 64)
                {
                    problem = "Native Get orders are unavailable.";
                    return false;
                }
                var copied = new List<CompanionJobOption>();
                for (var i = 0; i < orders.Count; i++)
                    if (TryOrder(robby, i, out var candidate))
                        copied.Add(new CompanionJobOption(i, candidate._itemName, candidate._restartAfterExpire));
                options = copied.AsReadOnly();
                problem = null;
                return true;
            }
            catch (Exception exception)
            {
                problem = "Native Get orders could not be read.";
                Report(exception);
                return false;
            }
        }

        /// <summary>
        /// Creates a queue bound to one player, the current world and one companion's native
        /// objects. The companion must currently have no native order or interaction. Fails while
        /// an authorize callback or a submission is running on this thread.
        /// </summary>
        public static bool TryOpen(PlayerHandle player, ulong targetId, out CompanionJobQueue queue,
            out string problem)
        {
            queue = null;
            problem = "Companion queues are unavailable.";
            if (!Available() || _authorizing || _submitting != null) return false;
            try
            {
                // Pump runs first so that stale queues retire and free their slots before the
                // duplicate check and the four-queue limit are evaluated.
                Pump();
                if (!WorldRecords.TryGetCurrent(out var world, out _)
                    || !ServerWorld.TryValidatePlayerBinding(player, out _))
                {
                    problem = "The current world and player binding are required.";
                    return false;
                }
                if (!TryTarget(targetId, out var entity, out var attachment, out var robby, out var actor, out problem)) return false;
                // A companion can have only one queue. Entities are compared by native pointer, so
                // an entity that has been collected never matches.
                foreach (var existing in Queues.Values)
                    if (Same(existing.Entity, entity))
                    {
                        problem = "This companion already has a queue owner.";
                        return false;
                    }
                if (Queues.Count >= MaximumQueues)
                {
                    problem = "The server already has four companion queues.";
                    return false;
                }
                // The rule that the new context has no Active job relies on this check. Current
                // later requires the native active order to stay null while no job is active.
                if (robby._activeOrder != null || robby._activeOverride != null || robby._currentOrderOverride != null
                    || robby._waitingForOrders || robby._interactingPlayer != null)
                {
                    problem = "Finish the companion's current native order or interaction before opening a queue.";
                    return false;
                }
                var handle = new CompanionJobQueue(targetId);
                var context = new QueueContext
                {
                    Handle = handle,
                    World = world,
                    Player = player,
                    Entity = entity,
                    Attachment = attachment,
                    Robby = robby,
                    Actor = actor
                };
                // Validates the freshly built context with the same test used afterwards, before
                // the context is published in Queues.
                if (!Current(context))
                {
                    problem = "The companion or player context changed.";
                    return false;
                }
                Queues.Add(handle, context);
                queue = handle;
                problem = null;
                return true;
            }
            catch (Exception exception)
            {
                problem = "The companion queue could not be opened.";
                Report(exception);
                return false;
            }
        }

        /// <summary>
        /// Appends a Queued job that copies the order's native object, controller override and item
        /// name. Dispatch later compares against these copies to detect that the native data
        /// changed. The authorize callback runs once now and again on every Pump and Dispatch until
        /// the job ends.
        /// </summary>
        public static bool TryEnqueue(CompanionJobQueue queue, int orderIndex, CompanionDropMode dropMode,
            Func<bool> authorize, out Guid id, out string problem)
        {
            id = Guid.Empty;
            problem = "The queue is unavailable or its context changed.";
            // GetCurrent can retire the queue as a side effect when its context is no longer
            // valid.
            if (!Available() || _authorizing || _submitting != null || !GetCurrent(queue, out var context)) return false;
            try
            {
                if (authorize == null || !Authorize(context, authorize))
                {
                    problem = "Queue permission was denied.";
                    return false;
                }
                // Only drop-mode values 0 to 4 are accepted. Dispatch passes the value to native
                // code as an int.
                if ((int)dropMode < 0 || (int)dropMode > 4 || !TryOrder(context.Robby, orderIndex, out var order))
                {
                    problem = "Choose an enabled native Get order and a supported drop mode.";
                    return false;
                }
                // Only Queued jobs count toward the limit of eight. Submitted and Resting jobs do
                // not.
                var pending = 0;
                foreach (var job in context.Jobs)
                    if (job.Status == CompanionJobStatus.Queued) pending++;
                if (pending >= MaximumPending)
                {
                    problem = "This queue already has eight waiting jobs.";
                    return false;
                }
                // Trims the history before adding a job. For example, with 32 jobs where index 3
                // is the first terminal one, index 3 is removed and the count becomes 31. If no
                // job is terminal, the enqueue fails and nothing is removed.
                while (context.Jobs.Count >= MaximumHistory)
                {
                    var removable = context.Jobs.FindIndex(job => Terminal(job.Status));
                    if (removable < 0)
                    {
                        problem = "The queue history is full.";
                        return false;
                    }
                    context.Jobs.RemoveAt(removable);
                }
                // Id, Created and Enqueued are set by Job's field initializers when this object is
                // constructed.
                var added = new Job
                {
                    Index = orderIndex,
                    Name = order._itemName,
                    DropMode = dropMode,
                    Order = order,
                    Controller = order._controllerOverride,
                    Authorize = authorize
                };
                context.Jobs.Add(added);
                id = added.Id;
                problem = null;
                return true;
            }
            catch (Exception exception)
            {
                // Any unexpected error closes the whole queue. Retire marks the remaining
                // unfinished jobs Uncertain.
                Retire(context, "Queue preparation failed; native work was not cancelled.");
                Report(exception);
                return false;
            }
        }

        /// <summary>
        /// Returns a copy of the receipts and never native objects. Only the thread is checked, not
        /// Available, so a queue that was closed earlier can still be read after the hooks or the
        /// server stop.
        /// </summary>
        public static bool TryRead(CompanionJobQueue queue, out IReadOnlyList<CompanionJobReceipt> receipts, out string problem)
        {
            receipts = Array.Empty<CompanionJobReceipt>();
            problem = "The queue is unavailable on this thread.";
            if (_thread != Thread.CurrentThread.ManagedThreadId || queue == null) return false;
            if (Queues.TryGetValue(queue, out var context))
            {
                // If the context went stale, Retire closes the handle here. Control then falls
                // through to the closed branch below and returns the final receipts with true.
                if (!Current(context))
                    Retire(context, "The player, world or companion context ended; native outcome is unknown.");
                else
                {
                    receipts = Copy(context);
                    problem = null;
                    return true;
                }
            }
            // A handle that is neither open nor closed did not come from TryOpen.
            if (!queue.IsClosed) return false;
            receipts = queue.ClosedReceipts ?? receipts;
            problem = null;
            return true;
        }

        /// <summary>
        /// Marks one Queued job Cancelled. Submitted or Resting jobs cannot be cancelled here,
        /// because the native order has already been given.
        /// </summary>
        public static bool CancelPending(CompanionJobQueue queue, Guid id, out string problem)
        {
            problem = "The queue is unavailable or its context changed.";
            if (!Available() || _authorizing || _submitting != null || !GetCurrent(queue, out var context)) return false;
            var job = context.Jobs.Find(candidate => candidate.Id == id);
            if (job == null || job.Status != CompanionJobStatus.Queued)
            {
                problem = "Only a waiting entry can be removed; no native action was cancelled.";
                return false;
            }
            Set(job, CompanionJobStatus.Cancelled, "Removed before submission; no native action was cancelled.");
            problem = null;
            return true;
        }

        /// <summary>
        /// With cancelled set to true, Retire turns Queued jobs into Cancelled and Submitted or
        /// Resting jobs into Uncertain. Calls from another thread and unknown handles are ignored.
        /// </summary>
        public static void Close(CompanionJobQueue queue)
        {
            if (_thread == Thread.CurrentThread.ManagedThreadId && queue != null && Queues.TryGetValue(queue, out var context))
                Retire(context, "Queue closed; any submitted native work continues independently.", true);
        }

        /// <summary>
        /// Looks up an open queue and checks it is still valid. A stale queue is retired on the
        /// spot, so callers only receive live contexts.
        /// </summary>
        static bool GetCurrent(CompanionJobQueue handle, out QueueContext context)
        {
            context = null;
            if (handle == null || !Queues.TryGetValue(handle, out context)) return false;
            if (Current(context)) return true;
            Retire(context, "The player, world or companion context ended; native outcome is unknown.");
            return false;
        }

        /// <summary>
        /// Runs the caller's permission callback with re-entry blocked. After the callback, the
        /// queue must still be open and Current, because the callback may have changed game state.
        /// An exception counts as a denial and is reported.
        /// </summary>
        static bool Authorize(QueueContext context, Func<bool> callback)
        {
            if (_authorizing || context.Handle.IsClosed) return false;
            _authorizing = true;
            try { return callback() && !context.Handle.IsClosed && Current(context); }
            catch (Exception exception) { Report(exception); return false; }
            finally { _authorizing = false; }
        }

        /// <summary>
        /// Queued, Submitted and Resting are the only statuses still in progress. Every other
        /// status is final.
        /// </summary>
        static bool Terminal(CompanionJobStatus status)
        {
            return status != CompanionJobStatus.Queued && status != CompanionJobStatus.Submitted
                && status != CompanionJobStatus.Resting;
        }

        /// <summary>
        /// Records a status change with a UTC timestamp. A final status also drops the job's native
        /// order, controller and callback, so finished history does not hold game objects.
        /// </summary>
        static void Set(Job job, CompanionJobStatus status, string detail)
        {
            job.Status = status;
            job.Detail = detail;
            job.Updated = DateTimeOffset.UtcNow;
            if (Terminal(status))
            {
                job.Authorize = null;
                job.Order = null;
                job.Controller = null;
            }
        }

        static CompanionJobReceipt CopyReceipt(Job job)
        {
            return new CompanionJobReceipt(job.Id, job.Index, job.Name, job.DropMode, job.Status, job.Detail,
                job.Created, job.Updated);
        }

        static IReadOnlyList<CompanionJobReceipt> Copy(QueueContext context)
        {
            return context.Jobs.ConvertAll(CopyReceipt).AsReadOnly();
        }

        /// <summary>
        /// Closes a queue once; later calls do nothing because of the IsClosed check. Unfinished
        /// jobs are marked first, then receipts are copied onto the handle, then the handle is
        /// closed and removed, and finally the native references held by the context are cleared.
        /// </summary>
        static void Retire(QueueContext context, string reason, bool cancelled = false)
        {
            if (context.Handle.IsClosed) return;
            foreach (var job in context.Jobs)
                if (!Terminal(job.Status))
                    Set(job, cancelled && job.Status == CompanionJobStatus.Queued
                        ? CompanionJobStatus.Cancelled : CompanionJobStatus.Uncertain, reason);
            context.Handle.ClosedReceipts = Copy(context);
            context.Handle.IsClosed = true;
            Queues.Remove(context.Handle);
            context.Active = null;
            context.Running = null;
            context.Reference = null;
        }

        /// <summary>
        /// Housekeeping only: it never submits work. For each queue it revalidates the context,
        /// re-runs the authorize callback of every unfinished job, and expires Queued jobs that
        /// have waited at least one hour. A failed callback retires the whole queue.
        /// </summary>
        internal static void Pump()
        {
            if (_thread != Thread.CurrentThread.ManagedThreadId || Queues.Count == 0 || _authorizing || _submitting != null || _pumping)
                return;
            _pumping = true;
            try
            {
                // Copies the queues into the scratch list because Retire removes entries from
                // Queues while the loop runs.
                PumpContexts.AddRange(Queues.Values);
                foreach (var context in PumpContexts)
                {
                    if (!Current(context))
                    {
                        Retire(context, "The player, world or companion context ended; native outcome is unknown.");
                        continue;
                    }
                    foreach (var job in context.Jobs)
                    {
                        if (Terminal(job.Status)) continue;
                        if (!Authorize(context, job.Authorize))
                        {
                            Retire(context, "Queue authorization ended; submitted native work was not cancelled.");
                            break;
                        }
                        // Stopwatch timestamps are monotonic, so changes to the wall clock do not
                        // affect expiry.
                        if (job.Status == CompanionJobStatus.Queued && Stopwatch.GetElapsedTime(job.Enqueued).TotalHours >= 1d)
                            Set(job, CompanionJobStatus.Expired, "Expired while waiting; never submitted.");
                    }
                }
            }
            finally
            {
                // Clears the scratch list even after an exception so the next Pump starts empty.
                PumpContexts.Clear();
                _pumping = false;
            }
        }

        /// <summary>
        /// Called from AfterUpdateAction and makes at most one attempt per queue per frame, because
        /// AttemptFrame records the frame. It takes the first Queued job in list order (FIFO),
        /// checks expiry, permission and the native order data, then calls ServerGiveOrders. The
        /// result is read back from the native active order or from a refusal observation.
        /// </summary>
        static void Dispatch(QueueContext context)
        {
            if (_authorizing || _submitting != null || context.Handle.IsClosed || context.Active != null
                || context.AttemptFrame == UnityEngine.Time.frameCount) return;
            // The frame is recorded before the checks, so a failed or skipped attempt also uses up
            // this frame.
            context.AttemptFrame = UnityEngine.Time.frameCount;
            if (!Current(context))
            {
                Retire(context, "The player, world or companion context changed.");
                return;
            }
            if (!Idle(context)) return;
            var job = context.Jobs.Find(candidate => candidate.Status == CompanionJobStatus.Queued);
            if (job == null) return;
            // An expired job ends this attempt; the next Queued job waits until a later frame.
            if (Stopwatch.GetElapsedTime(job.Enqueued).TotalHours >= 1d)
            {
                Set(job, CompanionJobStatus.Expired, "Expired while waiting; never submitted.");
                return;
            }
            if (!Authorize(context, job.Authorize))
            {
                Retire(context, "Queue authorization ended before submission.");
                return;
            }
            // The index must still point to the same native order object, controller override and
            // item name that were copied at enqueue. Otherwise the job is rejected without being
            // submitted.
            if (!TryOrder(context.Robby, job.Index, out var order) || !Same(order, job.Order)
                || !Same(order._controllerOverride, job.Controller) || order._itemName != job.Name)
            {
                Set(job, CompanionJobStatus.Rejected, "Native order data changed; never submitted.");
                return;
            }
            // Checks again because the authorize callback just ran and may have changed the
            // companion's state.
            if (!Current(context) || !Idle(context)) return;
            // Active is set and Refused cleared before the native call, so a refusal that Observe
            // sees during the call is attributed to this job.
            context.Active = job;
            context.Refused = false;
            Set(job, CompanionJobStatus.Submitted, "Native request submitted; execution and delivery are not confirmed.");
            _submitting = context;
            try
            {
                // Gives the native Get order using the stored index and drop mode, targeting the
                // queue owner's player transform.
                context.Robby.ServerGiveOrders(global::Sons.Gameplay.Robby.OrderType.Get, job.Index, (int)job.DropMode,
                    context.Player.Player.transform);
                // A hook triggered during the native call may already have retired the queue. In
                // that case the receipts are final and nothing else is touched.
                if (context.Handle.IsClosed) return;
                var active = context.Robby._activeOrder;
                if (context.Refused)
                {
                    Set(job, CompanionJobStatus.Refused, "Native refusal returned; no delivery is established.");
                    context.Active = null;
                }
                else if (active != null && !active.WasCollected && Same(active._order, job.Order))
                {
                    context.Running = active;
                    context.Reference = new CompanionOrderReference(context.Entity, context.Attachment, context.Robby, active);
                }
                else
                {
                    Set(job, CompanionJobStatus.Uncertain,
                        "Submission returned without the expected order; outcome is unknown.");
                    Retire(context, "Queue stopped after an uncertain native submission.");
                }
            }
            catch (Exception exception)
            {
                Set(job, CompanionJobStatus.Uncertain, "Native submission failed; effects and delivery are unknown.");
                Retire(context, "Queue stopped after a native submission error.");
                Report(exception);
            }
            finally { _submitting = null; }
        }

        /// <summary>
        /// Handles observations from ServerCompanions. A refusal counts only for the queue whose
        /// submission is in progress. A completion must match the tracked order reference. A
        /// restart of the same order keeps the job Active as Resting. An ending with no active
        /// order afterwards frees the queue for the next job. Any other outcome retires the queue.
        /// </summary>
        static void Observe(CompanionObservation observation)
        {
            if (_thread != Thread.CurrentThread.ManagedThreadId || observation?.Before == null || Queues.Count == 0) return;
            // Iterates a copy because Retire removes entries from Queues.
            foreach (var context in new List<QueueContext>(Queues.Values))
            {
                if (context.Handle.NetworkId != observation.Before.NetworkId || context.Active == null) continue;
                if (context == _submitting && observation.Kind == CompanionObservationKind.RefusalReturned)
                {
                    context.Refused = true;
                    continue;
                }
                if (observation.Kind != CompanionObservationKind.CompletionReturned || context.Reference == null
                    || !context.Reference.RefersToSameOrder(observation.Before.ActiveOrder?.Reference)) continue;
                if (observation.AfterStatus != CompanionReadStatus.Success
                    || observation.After == null)
                {
                    Retire(context, "Completion returned without a current after-state; native outcome is unknown.");
                    continue;
                }
                if (observation.RestartAfterRest == true
                    && context.Reference.RefersToSameOrder(observation.After.ActiveOrder?.Reference))
                {
                    Set(context.Active, CompanionJobStatus.Resting,
                        "Native rest/restart returned; job retained and delivery unknown.");
                    continue;
                }
                // The nullable RestartAfterRest must be explicitly false; a null value falls
                // through to retirement.
                if (observation.RestartAfterRest == false && observation.After.ActiveOrder == null)
                {
                    Set(context.Active, CompanionJobStatus.NativeEnded,
                        "Native order ended; success and resource delivery are unknown.");
                    context.Active = null;
                    context.Running = null;
                    context.Reference = null;
                    continue;
                }
                Retire(context, "Completion changed the tracked order unexpectedly; native outcome is unknown.");
            }
        }

        /// <summary>
        /// Read-only diagnostic of the conditions Dispatch checks, with no side effects except
        /// Report. Failures map to statuses in this order: Unavailable if never installed,
        /// WrongThread, Unavailable if not Installed or during a submission, NotServer, then
        /// ContextChanged. valid and expired stay null when no job is waiting.
        /// </summary>
        public static CompanionReadStatus TryReadPreconditions(CompanionJobQueue queue,
            out CompanionQueuePreconditions snapshot)
        {
            snapshot = null;
            if (_thread == 0) return CompanionReadStatus.Unavailable;
            if (Thread.CurrentThread.ManagedThreadId != _thread) return CompanionReadStatus.WrongThread;
            if (State.Status != CompanionHookStatus.Installed || _submitting != null)
                return CompanionReadStatus.Unavailable;
            try
            {
                if (!BoltNetwork.isRunning || !BoltNetwork.isServer) return CompanionReadStatus.NotServer;
                if (queue == null || queue.IsClosed || !Queues.TryGetValue(queue, out var context) || !Current(context))
                    return CompanionReadStatus.ContextChanged;
                var waiting = 0;
                Job first = null;
                foreach (var job in context.Jobs)
                {
                    if (job.Status != CompanionJobStatus.Queued) continue;
                    waiting++;
                    if (first == null) first = job;
                }
                var idle = Idle(context);
                bool? valid = null, expired = null;
                if (first != null)
                {
                    // Applies the same comparison Dispatch uses before submitting the first
                    // waiting job.
                    valid = TryOrder(context.Robby, first.Index, out var order) && Same(order, first.Order)
                        && Same(order._controllerOverride, first.Controller) && order._itemName == first.Name;
                    expired = Stopwatch.GetElapsedTime(first.Enqueued).TotalHours >= 1d;
                }
                // Rechecks after the reads, so a snapshot is returned only if the context stayed
                // valid while it was built.
                if (!Current(context)) return CompanionReadStatus.ContextChanged;
                snapshot = new CompanionQueuePreconditions(queue.NetworkId, idle, waiting, Receipt(context.Active),
                    Receipt(first), valid, expired);
                return CompanionReadStatus.Success;
            }
            catch (Exception exception)
            {
                Report(exception);
                return CompanionReadStatus.Failed;
            }

            CompanionJobReceipt Receipt(Job job) => job == null ? null : CopyReceipt(job);
        }

        /// <summary>
        /// Collects the network ids of active actors whose server-owned entity resolves back,
        /// through TryTarget, to the same actor. Duplicates are removed and ids are returned in
        /// ascending order. Lists larger than 256 are refused.
        /// </summary>
        public static bool TryListCompanions(out IReadOnlyList<ulong> targetIds, out string problem)
        {
            targetIds = Array.Empty<ulong>();
            problem = "Active companion enumeration is unavailable.";
            if (!Available()) return false;
            try
            {
                var manager = global::Sons.Ai.Vail.VailActorManager._instance;
                var actors = manager == null || manager.WasCollected || !manager ? null : manager._activeActors;
                if (actors == null || actors.WasCollected || actors.Count > 256) return false;
                var count = actors.Count;
                var found = new List<ulong>();
                for (var i = 0; i < count; i++)
                {
                    var actor = actors[i];
                    if (actor == null || actor.WasCollected || !actor || !actor.isActiveAndEnabled) continue;
                    var entity = actor.GetComponentInParent<BoltEntity>();
                    if (entity == null || entity.WasCollected || !entity || !entity.isAttached || !entity.isOwner) continue;
                    var identity = entity.networkId.PackedValue;
                    // The check to add an id is a linear search, which stays small because at most
                    // 256 actors are scanned.
                    if (found.Contains(identity)
                        || !TryTarget(identity, out _, out _, out _, out var owner, out _)
                        || !Same(actor, owner)) continue;
                    found.Add(identity);
                }
                // Fails if the actor list length or the manager instance changed during the scan,
                // because the result might then be mixed.
                if (actors.Count != count || !Same(manager, global::Sons.Ai.Vail.VailActorManager._instance)) return false;
                found.Sort();
                targetIds = found.AsReadOnly();
                problem = null;
                return true;
            }
            catch (Exception exception)
            {
                Report(exception);
                return false;
            }
        }
        /// <summary>
        /// Native identity comparison by pointer. Null or collected wrappers never compare equal,
        /// even to themselves.
        /// </summary>
        static bool Same(Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase first,
            Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase second)
        {
            return first != null && second != null && !first.WasCollected && !second.WasCollected
                && first.Pointer == second.Pointer;
        }

        /// <summary>
        /// Resolves a network id to its entity, Bolt attachment, Robby component and actor. The
        /// entity must be attached and owned here, and the actor alive, enabled and not injured. Id
        /// 0 is rejected. The outputs may be partly filled even when the method returns false.
        /// </summary>
        static bool TryTarget(ulong id, out BoltEntity entity, out Bolt.Entity attachment,
            out global::Sons.Gameplay.Robby robby, out global::Sons.Ai.Vail.VailActor actor, out string problem)
        {
            entity = null;
            attachment = null;
            robby = null;
            actor = null;
            problem = "A live, uninjured, server-owned companion is required.";
            if (id == 0) return false;
            entity = BoltNetwork.FindEntity(new NetworkId(id));
            if (entity == null || entity.WasCollected || !entity || !entity.isAttached || !entity.isOwner) return false;
            attachment = entity._entity;
            if (attachment == null || attachment.WasCollected
                || !global::Sons.Multiplayer.MultiplayerUtilities.TryGetComponentInEntityChildren(entity, out robby, false)
                || robby == null || robby.WasCollected || !robby || !robby.isActiveAndEnabled) return false;
            actor = robby._actor;
            if (actor == null || actor.WasCollected || !actor || !actor.isActiveAndEnabled || actor.IsDead() || actor.IsDying()
                || actor.IsRobbyInjured() || robby._injuredState != global::Sons.Gameplay.Robby.InjuredState.None)
                return false;
            problem = null;
            return true;
        }

        /// <summary>
        /// Accepts the order at index only if it is an enabled Get order that has a live controller
        /// override and a non-blank item name of at most 128 characters. Both Dispatch and
        /// TryEnqueue depend on this same filter.
        /// </summary>
        static bool TryOrder(global::Sons.Gameplay.Robby robby, int index, out global::Sons.Gameplay.Robby.RobbyGetOrder order)
        {
            order = null;
            var data = robby._orderData;
            if (data == null || data.WasCollected || !data) return false;
            var orders = data._getItemOrders;
            if (orders == null || orders.WasCollected || orders.Count > 64 || index < 0 || index >= orders.Count) return false;
            var candidate = orders[index];
            if (candidate == null || candidate.WasCollected || !candidate._enabled) return false;
            var controller = candidate._controllerOverride;
            var name = candidate._itemName;
            if (controller == null || controller.WasCollected || !controller || string.IsNullOrWhiteSpace(name) || name.Length > 128) return false;
            order = candidate;
            return true;
        }

        /// <summary>
        /// Checks whether a queue is still valid. Hooks must be available, the world current, the
        /// player binding valid with no disconnect attempt, and the same native objects must
        /// resolve. The companion must not be waiting for orders or interacting with a player. Its
        /// active order must be null when no job is active, or be the recorded running order.
        /// During this queue's own submission, the active-order check is skipped.
        /// </summary>
        static bool Current(QueueContext context)
        {
            try
            {
                if (!Available() || context.Handle.IsClosed || !context.World.IsCurrent
                    || !ServerWorld.TryValidatePlayerBinding(context.Player, out _)
                    || (context.Player.SourceSession != null && ServerSessions.HasDisconnectAttempt(context.Player.SourceSession))
                    || !TryTarget(context.Handle.NetworkId, out var entity, out var attachment, out var robby,
                        out var actor, out _)
                    || !Same(entity, context.Entity) || !Same(attachment, context.Attachment)
                    || !Same(robby, context.Robby) || !Same(actor, context.Actor)) return false;
                if (robby._waitingForOrders || robby._interactingPlayer != null) return false;
                if (context == _submitting) return true;
                var active = robby._activeOrder;
                return context.Active == null ? active == null : Same(active, context.Running);
            }
            catch (Exception exception) { Report(exception); return false; }
        }

        /// <summary>
        /// Idle boundary: the actor is in World state with Ignored priority, has no action, group,
        /// thought or sequence, and has an empty next-in-sequence list. The companion has no order
        /// or override, and its order-complete stimulus exists but is disabled.
        /// </summary>
        static bool Idle(QueueContext context)
        {
            var actor = context.Actor;
            var robby = context.Robby;
            var state = actor.GetState();
            var priority = actor.CurrentThoughtPriority;
            if (state == null || state.WasCollected || priority == null || priority.WasCollected
                || state != global::Sons.Ai.Vail.State.World || priority != global::Sons.Ai.Vail.Priority.Ignored
                || actor._activeActionInstance != null || actor._activeActionAsset != null || actor._activeGroup != null
                || actor._activeThought != null || actor._isFollowingSequence || robby._activeOrder != null
                || robby._activeOverride != null || robby._currentOrderOverride != null) return false;
            var next = actor._nextInSequence;
            if (next != null && (next.WasCollected || next.Count != 0)) return false;
            var complete = robby._orderCompleteStimuliInstance;
            return complete != null && !complete.WasCollected && complete && !complete.enabled;
        }

        /// <summary>
        /// Gate for every mutating call: the caller is on the install thread, the hooks are
        /// Installed, and Bolt is running as server.
        /// </summary>
        static bool Available()
        {
            if (_thread == 0 || Thread.CurrentThread.ManagedThreadId != _thread || State.Status != CompanionHookStatus.Installed)
                return false;
            try { return BoltNetwork.isRunning && BoltNetwork.isServer; }
            catch (Exception exception) { Report(exception); return false; }
        }

        /// <summary>
        /// Priority.Last orders these hooks after other patches of the same kind on the method. A
        /// null hook name gives null, so PatchMethod leaves that slot unpatched.
        /// </summary>
        internal static HarmonyMethod CreateHook(string hook) { return hook != null ? new HarmonyMethod(typeof(CompanionJobs), hook) { priority = Priority.Last } : null; }

        /// <summary>
        /// Tick prefix. __runOriginal is false when an earlier prefix skipped the original, and
        /// then no scope is pushed. Otherwise a scope for this actor is pushed on top of the
        /// current one.
        /// </summary>
        static void BeforeTick(global::Sons.Ai.Vail.VailActor __instance, bool __runOriginal, out TickScope __state)
        {
            __state = null;
            if (!__runOriginal || Queues.Count == 0 || !Available()) return;
            __state = new TickScope { Previous = _tick, Actor = __instance };
            _tick = __state;
        }

        /// <summary>
        /// Tick finalizer. It pops only if its own scope is on top, then returns the exception
        /// unchanged so native behaviour is preserved.
        /// </summary>
        static Exception FinishTick(Exception __exception, TickScope __state)
        {
            if (__state != null && _tick == __state) _tick = __state.Previous;
            return __exception;
        }

        /// <summary>
        /// The prefix stores the incremented depth. The finalizer restores depth to that value
        /// minus one, even when PerformAction throws.
        /// </summary>
        static void BeforePerform(out int __state) { __state = ++_performDepth; }

        static Exception FinishPerform(Exception __exception, int __state)
        {
            if (__state > 0) _performDepth = __state - 1;
            return __exception;
        }

        /// <summary>
        /// Same depth tracking as PerformAction, applied to ChooseNextAction.
        /// </summary>
        static void BeforeSelection(out int __state) { __state = ++_selectionDepth; }

        static Exception FinishSelection(Exception __exception, int __state)
        {
            if (__state > 0) _selectionDepth = __state - 1;
            return __exception;
        }

        /// <summary>
        /// Marks only the first direct UpdateActiveAction of the outermost Tick for the same actor,
        /// and only when it is not nested in PerformAction or ChooseNextAction. Visited limits
        /// dispatch to once per tick.
        /// </summary>
        static void BeforeUpdateAction(global::Sons.Ai.Vail.VailActor __instance, bool __runOriginal,
            out TickScope __state)
        {
            __state = null;
            if (!__runOriginal || _tick == null || _tick.Previous != null || _tick.Visited || _performDepth != 0
                || _selectionDepth != 0 || !Same(__instance, _tick.Actor)) return;
            _tick.Visited = true;
            __state = _tick;
        }

        /// <summary>
        /// Dispatches the queues of this actor only when the native method returned false and the
        /// guards from the prefix still hold. Each queue is isolated: a failure retires only that
        /// queue.
        /// </summary>
        static void AfterUpdateAction(bool __result, bool __runOriginal, TickScope __state)
        {
            if (!__runOriginal || __result || __state == null || _tick != __state || _performDepth != 0
                || _selectionDepth != 0 || !Available() || Queues.Count == 0)
                return;
            var any = false;
            foreach (var queue in Queues.Values)
                if (Same(queue.Actor, __state.Actor)) { any = true; break; }
            if (!any) return;
            // Iterates a copy because Dispatch can retire queues.
            foreach (var queue in new List<QueueContext>(Queues.Values))
            {
                if (!Same(queue.Actor, __state.Actor)) continue;
                try { Dispatch(queue); }
                catch (Exception exception) { Retire(queue, "Queue scheduling failed; native outcome is unknown."); Report(exception); }
            }
        }

        /// <summary>
        /// Prefix on the actor's enable, disable, death and deactivate methods. It retires every
        /// queue bound to this actor.
        /// </summary>
        static void RetireActor(global::Sons.Ai.Vail.VailActor __instance)
        {
            RetireMatching(__instance, (context, actor) => Same(context.Actor, actor),
                "Companion actor lifetime changed.");
        }

        /// <summary>
        /// Prefix on BoltEntity disable and destroy; it retires queues bound to that entity.
        /// </summary>
        static void RetireEntity(BoltEntity __instance)
        {
            RetireMatching(__instance, (context, entity) => Same(context.Entity, entity),
                "Companion entity lifetime changed.");
        }

        /// <summary>
        /// Prefix on Robby destroy and on SetInjuredState, which runs for any injured-state value.
        /// </summary>
        static void RetireCompanion(global::Sons.Gameplay.Robby __instance)
        {
            RetireMatching(__instance, (context, robby) => Same(context.Robby, robby),
                "Companion lifetime or injury state changed.");
        }

        /// <summary>
        /// Prefix on the native order entry points. It retires the companion's queue unless that
        /// queue is the one currently submitting, so the queue's own ServerGiveOrders call does not
        /// retire it if it passes through these methods.
        /// </summary>
        static void BeforeManualOrder(global::Sons.Gameplay.Robby __instance)
        {
            RetireMatching(__instance, (context, robby) => context != _submitting && Same(context.Robby, robby),
                "A native or manual order took control; queued work was retired.");
        }

        /// <summary>
        /// Runs on Bolt start and shutdown, and retires every queue.
        /// </summary>
        static void RetireAll()
        {
            RetireMatching<object>(null, (_, _) => true, "The network lifetime ended or restarted.");
        }

        /// <summary>
        /// Retires matching queues from a copy of Queues. Exceptions are reported and never reach
        /// the patched native method.
        /// </summary>
        static void RetireMatching<T>(T target, Func<QueueContext, T, bool> predicate, string reason)
        {
            if (Queues.Count == 0 || Thread.CurrentThread.ManagedThreadId != _thread) return;
            try
            {
                foreach (var context in new List<QueueContext>(Queues.Values))
                    if (predicate(context, target)) Retire(context, reason);
            }
            catch (Exception exception) { Report(exception); }
        }

        /// <summary>
        /// Logs only the first failure for the process, naming just the exception type; every later
        /// failure is dropped.
        /// </summary>
        static void Report(Exception error)
        {
            if (Interlocked.Exchange(ref _reported, 1) != 0) return;
            try
            {
                Dortelio.Loader.RuntimeEntryPoint.LogSource?.LogWarning($"Companion queue operation failed ({error.GetType().FullName}). Further failures will not be logged.");
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Read-only snapshot of a companion's current native order, follow target and drop target.
        /// It can be used without a queue. After copying, it re-resolves the target and rereads the
        /// active order, and returns ContextChanged if anything differs.
        /// </summary>
        public static CompanionReadStatus TryReadCurrentOrder(ulong targetId,
            out CompanionCurrentOrderSnapshot snapshot)
        {
            snapshot = null;
            if (_thread == 0) return CompanionReadStatus.Unavailable;
            if (Thread.CurrentThread.ManagedThreadId != _thread) return CompanionReadStatus.WrongThread;
            if (State.Status != CompanionHookStatus.Installed || _submitting != null)
                return CompanionReadStatus.Unavailable;
            try
            {
                if (!BoltNetwork.isRunning || !BoltNetwork.isServer) return CompanionReadStatus.NotServer;
                if (!WorldRecords.TryGetCurrent(out var world, out _)) return CompanionReadStatus.Unavailable;
                if (!TryTarget(targetId, out var entity, out var attachment, out var robby, out var actor, out _))
                    return CompanionReadStatus.TargetUnavailable;
                var active = robby._activeOrder;
                global::Sons.Gameplay.Robby.RobbyOrder order = null;
                CompanionRunningOrderSnapshot copiedOrder = null;
                if (active != null)
                {
                    if (active.WasCollected) return CompanionReadStatus.TargetUnavailable;
                    order = active._order;
                    if (order == null || order.WasCollected) return CompanionReadStatus.TargetUnavailable;
                    copiedOrder = CopyRunningOrder(active, order);
                }
                var waiting = robby._waitingForOrders;
                var orderTarget = CopyOrderTarget(robby._followTransform);
                var drop = CopyDropTarget(robby._dropStimuliInstance);
                if (!Available() || !world.IsCurrent || !TryTarget(targetId, out var currentEntity, out var currentAttachment,
                        out var currentRobby, out var currentActor, out _)
                    || !Same(entity, currentEntity) || !Same(attachment, currentAttachment)
                    || !Same(robby, currentRobby) || !Same(actor, currentActor)) return CompanionReadStatus.ContextChanged;
                var finalActive = robby._activeOrder;
                // With no active order at first, a new one appearing counts as a change. Otherwise
                // the running order and its order object must both be unchanged.
                if ((active == null ? finalActive != null : !Same(active, finalActive) || !Same(order, active._order)))
                    return CompanionReadStatus.ContextChanged;
                snapshot = new CompanionCurrentOrderSnapshot(targetId, copiedOrder, waiting, orderTarget, drop);
                return CompanionReadStatus.Success;
            }
            catch (Exception exception)
            {
                Report(exception);
                return CompanionReadStatus.Failed;
            }
        }

        /// <summary>
        /// Classifies the order with successive TryCast calls, falling back to Other. Get-only
        /// fields stay null for other kinds because get is null.
        /// </summary>
        static CompanionRunningOrderSnapshot CopyRunningOrder(
            global::Sons.Gameplay.Robby.RunningRobbyOrder running, global::Sons.Gameplay.Robby.RobbyOrder order)
        {
            var get = order.TryCast<global::Sons.Gameplay.Robby.RobbyGetOrder>();
            var kind = get != null ? CompanionOrderKind.Get
                : order.TryCast<global::Sons.Gameplay.Robby.RobbyBuildOrder>() != null ? CompanionOrderKind.Build
                : order.TryCast<global::Sons.Gameplay.Robby.RobbyStayOrder>() != null ? CompanionOrderKind.Stay
                : order.TryCast<global::Sons.Gameplay.Robby.RobbyClearOrder>() != null ? CompanionOrderKind.ClearArea
                : order.TryCast<global::Sons.Gameplay.Robby.RobbyMaintainOrder>() != null ? CompanionOrderKind.MaintainBase
                : CompanionOrderKind.Other;
            var name = CopyOrderText(order._itemName, out var nameTruncated);
            var itemType = CopyOrderText(get?._itemType, out var typeTruncated);
            return new CompanionRunningOrderSnapshot(kind, name, nameTruncated, order._enabled,
                running._startTime, running._receivedCompleted, (int)running._dropLocationType, itemType, typeTruncated,
                get?._expireTimeMinutes, get?._restartAfterExpire, get?._checkCompleteOnDrop);
        }

        /// <summary>
        /// Caps text at 128 characters: a 200-character name becomes its first 128 characters with
        /// truncated set to true. Null stays null with truncated false.
        /// </summary>
        static string CopyOrderText(string value, out bool truncated)
        {
            truncated = value != null && value.Length > 128;
            return truncated ? value.Substring(0, 128) : value;
        }

        /// <summary>
        /// Absent means no component was given. Unavailable covers a destroyed component, an
        /// unusable transform, a non-finite position or an exception.
        /// </summary>
        static CompanionTargetSnapshot CopyOrderTarget(UnityEngine.Component target)
        {
            if (target is null) return new CompanionTargetSnapshot(CompanionDetailStatus.Absent, null);
            try
            {
                if (!target.WasCollected && target)
                {
                    var transform = target.transform;
                    if (transform is not null && !transform.WasCollected && transform)
                    {
                        var position = transform.position;
                        if (float.IsFinite(position.x) && float.IsFinite(position.y) && float.IsFinite(position.z))
                            return new CompanionTargetSnapshot(CompanionDetailStatus.Available, position);
                    }
                }
            }
            catch (Exception exception) { Report(exception); }
            return new CompanionTargetSnapshot(CompanionDetailStatus.Unavailable, null);
        }

        /// <summary>
        /// Copies the drop stimulus state. A non-finite stop distance is reported as null rather
        /// than passed on.
        /// </summary>
        static CompanionDropTargetSnapshot CopyDropTarget(
            global::Sons.Ai.Vail.StimuliTypes.RobbyDropStimuli drop)
        {
            if (drop is null) return new CompanionDropTargetSnapshot(CompanionDetailStatus.Absent,
                null, null, null, new CompanionTargetSnapshot(CompanionDetailStatus.Unavailable, null));
            try
            {
                if (!drop.WasCollected && drop)
                {
                    var enabled = drop.enabled;
                    var holder = drop._targetIsHolder;
                    var stop = drop._stopMoveDistance;
                    var target = CopyOrderTarget(drop._dropTarget);
                    return new CompanionDropTargetSnapshot(CompanionDetailStatus.Available, enabled, holder,
                        float.IsFinite(stop) ? stop : (float?)null, target);
                }
            }
            catch (Exception exception) { Report(exception); }
            return new CompanionDropTargetSnapshot(CompanionDetailStatus.Unavailable, null, null, null,
                new CompanionTargetSnapshot(CompanionDetailStatus.Unavailable, null));
        }

        /// <summary>
        /// One queued request. Order, Controller and Authorize are cleared by Set once the status
        /// is final.
        /// </summary>
        sealed class Job
        {
            internal int Index;
            internal string Name;
            internal CompanionDropMode DropMode;
            internal global::Sons.Gameplay.Robby.RobbyGetOrder Order;
            internal global::Sons.Ai.Vail.VailControllerOverride Controller;
            internal Func<bool> Authorize;
            internal CompanionJobStatus Status;
            internal Guid Id = Guid.NewGuid();
            internal DateTimeOffset Created = DateTimeOffset.UtcNow;
            internal DateTimeOffset Updated = DateTimeOffset.UtcNow;
            /// <summary>
            /// Monotonic timestamp used for the one-hour expiry; Created and Updated are wall-clock
            /// values for receipts.
            /// </summary>
            internal long Enqueued = Stopwatch.GetTimestamp();
            internal string Detail = "Waiting for a native idle boundary; not submitted.";
        }

        /// <summary>
        /// State of one queue. The native objects captured at open are compared by pointer in
        /// Current. Active, Running and Reference track the single job that has been submitted.
        /// </summary>
        sealed class QueueContext
        {
            internal CompanionJobQueue Handle;
            internal WorldRecordContext World;
            internal PlayerHandle Player;
            internal BoltEntity Entity;
            internal Bolt.Entity Attachment;
            internal global::Sons.Gameplay.Robby Robby;
            internal global::Sons.Ai.Vail.VailActor Actor;
            internal Job Active;
            internal global::Sons.Gameplay.Robby.RunningRobbyOrder Running;
            internal CompanionOrderReference Reference;
            internal bool Refused;
            internal readonly List<Job> Jobs = new List<Job>();
            /// <summary>
            /// Starts at -1 so the first frame is never treated as already attempted.
            /// </summary>
            internal int AttemptFrame = -1;
        }

        sealed class TickScope
        {
            internal TickScope Previous;
            internal global::Sons.Ai.Vail.VailActor Actor;
            internal bool Visited;
        }

        [StructLayout(LayoutKind.Auto)] struct PatchSession { public Harmony harmony; }

        /// <summary>
        /// Patches one method overload with up to three hooks. A missing method throws
        /// MissingMethodException, which makes the whole installation fail and be undone.
        /// </summary>
        static void PatchMethod(Type type, string name, Type[] args, string prefix, string postfix, string finalizer, ref PatchSession session)
        {
            var target = AccessTools.Method(type, name, args) ?? throw new MissingMethodException(type.FullName, name);
            session.harmony.Patch(target, prefix: CreateHook(prefix), postfix: CreateHook(postfix), finalizer: CreateHook(finalizer));
        }

        /// <summary>
        /// Installs hooks once. _attempted is set before any check, so a failed or disabled install
        /// is never retried. The thread id is recorded even when disabled, so the thread-bound
        /// readers can return statuses. Companion observations must already be Installed.
        /// </summary>
        internal static void InstallHarmonyPatches(Dortelio.Loader.HarmonySupportSnapshot support, Action<string> warning)
        {
            if (Interlocked.Exchange(ref _attempted, 1) != 0) return;
            _thread = Thread.CurrentThread.ManagedThreadId;
            if (support == null || !support.SafeForHarmonyPatches || ServerCompanions.ObservationState.Status != CompanionHookStatus.Installed)
            {
                _state = new ServerCompanionState(CompanionHookStatus.Disabled,
                    "Safe native patches and companion observations are required.");
                return;
            }
            _state = new ServerCompanionState(CompanionHookStatus.Installing,
                "Registering companion scheduling and lifetime boundaries.");
            PatchSession hooks;
            hooks.harmony = new Harmony("com.example.sotf.endnightloader.sons-companion-jobs");
            try
            {
                PatchMethod(typeof(global::Sons.Ai.Vail.VailActor), nameof(global::Sons.Ai.Vail.VailActor.Tick),
                    new[] { typeof(float), typeof(float), typeof(bool), typeof(int) },
                    nameof(BeforeTick), null, nameof(FinishTick), ref hooks);
                PatchMethod(typeof(global::Sons.Ai.Vail.VailActor), nameof(global::Sons.Ai.Vail.VailActor.UpdateActiveAction),
                    Type.EmptyTypes, nameof(BeforeUpdateAction), nameof(AfterUpdateAction), null, ref hooks);
                PatchMethod(typeof(global::Sons.Ai.Vail.VailActor), nameof(global::Sons.Ai.Vail.VailActor.PerformAction),
                    new[] { typeof(global::Sons.Ai.Vail.Group), typeof(global::Sons.Ai.Vail.IStimuli), typeof(global::Sons.Ai.Vail.Thought), typeof(bool) },
                    nameof(BeforePerform), null, nameof(FinishPerform), ref hooks);
                PatchMethod(typeof(global::Sons.Ai.Vail.VailActor), nameof(global::Sons.Ai.Vail.VailActor.ChooseNextAction),
                    new[] { typeof(global::Sons.Ai.Vail.Priority) }, nameof(BeforeSelection), null,
                    nameof(FinishSelection), ref hooks);
                // All of these lifecycle methods retire queues bound to the actor through the same
                // prefix.
                foreach (var name in new[] { "OnActorEnabled", "OnDisable", "OnDeath" })
                    PatchMethod(typeof(global::Sons.Ai.Vail.VailActor), name, Type.EmptyTypes, nameof(RetireActor), null, null, ref hooks);
                PatchMethod(typeof(global::Sons.Ai.Vail.VailActor), nameof(global::Sons.Ai.Vail.VailActor.Deactivate),
                    new[] { typeof(bool) }, nameof(RetireActor), null, null, ref hooks);
                PatchMethod(typeof(BoltEntity), "OnDisable", Type.EmptyTypes, nameof(RetireEntity), null, null, ref hooks);
                PatchMethod(typeof(BoltEntity), "OnDestroy", Type.EmptyTypes, nameof(RetireEntity), null, null, ref hooks);
                PatchMethod(typeof(global::Sons.Gameplay.Robby), "OnDestroy", Type.EmptyTypes, nameof(RetireCompanion), null, null, ref hooks);
                PatchMethod(typeof(global::Sons.Gameplay.Robby), nameof(global::Sons.Gameplay.Robby.SetInjuredState),
                    new[] { typeof(global::Sons.Gameplay.Robby.InjuredState) }, nameof(RetireCompanion), null, null, ref hooks);
                PatchMethod(typeof(global::Sons.Gameplay.Robby), nameof(global::Sons.Gameplay.Robby.ServerStartTakingOrders),
                    new[] { typeof(global::Sons.Ai.Vail.StimuliTypes.PlayerStimuli) }, nameof(BeforeManualOrder), null, null, ref hooks);
                PatchMethod(typeof(global::Sons.Gameplay.Robby), nameof(global::Sons.Gameplay.Robby.OnGiveOrderServer),
                    new[] { typeof(global::Sons.Gameplay.Robby.OrderType), typeof(int), typeof(int), typeof(UnityEngine.Transform) },
                    nameof(BeforeManualOrder), null, null, ref hooks);
                PatchMethod(typeof(global::Sons.Gameplay.Robby), nameof(global::Sons.Gameplay.Robby.RunOrder),
                    new[] { typeof(global::Sons.Gameplay.Robby.RobbyOrder), typeof(UnityEngine.Transform), typeof(int) },
                    nameof(BeforeManualOrder), null, null, ref hooks);
                PatchMethod(typeof(global::Sons.Gameplay.Robby), nameof(global::Sons.Gameplay.Robby.StartFollowOrder),
                    new[] { typeof(UnityEngine.Transform) }, nameof(BeforeManualOrder), null, null, ref hooks);
                // Network start and shutdown retire every queue.
                PatchMethod(typeof(BoltCore), "BeginStart", new[] { typeof(ControlCommandStart) }, nameof(RetireAll), null, null, ref hooks);
                PatchMethod(typeof(BoltCore), "BeginShutdown", new[] { typeof(ControlCommandShutdown) }, nameof(RetireAll), null, null, ref hooks);
                PatchMethod(typeof(BoltCore), "ShutdownImmediate", Type.EmptyTypes, nameof(RetireAll), null, null, ref hooks);
                // Subscribes to observations only after every patch succeeded, and marks the state
                // Installed last.
                ServerCompanions.Observed += Observe;
                _state = new ServerCompanionState(CompanionHookStatus.Installed,
                    "Native Get queues registered; dispatch and multiplayer behavior still require in-game qualification. Endings do not prove delivery.");
            }
            catch (Exception exception)
            {
                _state = new ServerCompanionState(CompanionHookStatus.Failed,
                    "Queue registration failed; partial hooks cannot submit jobs.");
                // Removes every patch made under this Harmony id, so a partial install leaves no
                // hooks active. The state stays Failed and Available stays false.
                try { hooks.harmony.UnpatchSelf(); } catch (Exception) { }
                warning?.Invoke("Companion queue registration failed: " + exception);
            }
        }
    }
}
