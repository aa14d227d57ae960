/*
 * Serializes work per order guid within one process, giving each guid a shared entry with a
 * one-slot semaphore and a reference count. LockAsync registers interest under the map lock, waits
 * on the semaphore with a timeout and returns a Handle. Handle.Dispose releases the semaphore only
 * if it was entered, drops the reference, and removes the entry once no caller holds or awaits it.
 * Callers must check Entered, because a timed-out wait still returns a handle.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Payments.PayNLPayment.Helpers;

/// <summary>
/// In-process async lock per order guid, so only one code path handles the same order at a time.
/// </summary>
public static class PayNLOrderLock
{
    private sealed class Entry
    {
        public int RefCount;
        public readonly SemaphoreSlim Gate = new(1, 1);
    }

    private static readonly Dictionary<Guid, Entry> Map = new();
    private static readonly object MapLock = new();

    public static async Task<Handle> LockAsync(Guid orderGuid, int timeoutMs = 30000)
    {
        Entry entry;
        lock (MapLock)
        {
            if (!Map.TryGetValue(orderGuid, out entry))
            {
                entry = new Entry();
                Map[orderGuid] = entry;
            }
            // The count rises before waiting, so a concurrent Release cannot remove the entry
            // while this caller is still queued on it.
            entry.RefCount++;
        }

        bool entered;
        try
        {
            // WaitAsync returns false on timeout rather than throwing.
            entered = await entry.Gate.WaitAsync(timeoutMs);
        }
        catch
        {
            // If waiting throws, only the reference is dropped, because the semaphore was never
            // entered.
            Release(orderGuid, entry, false);
            throw;
        }

        return new Handle(orderGuid, entry, entered);
    }

    private static void Release(Guid orderGuid, Entry entry, bool entered)
    {
        if (entered)
        {
            entry.Gate.Release();
        }
        lock (MapLock)
        {
            entry.RefCount--;
            // The entry is removed only when its count reaches zero and the map still holds this
            // same instance.
            if (entry.RefCount <= 0 && Map.TryGetValue(orderGuid, out var current) && ReferenceEquals(current, entry))
            {
                Map.Remove(orderGuid);
            }
        }
    }

    public sealed class Handle : IDisposable
    {
        private readonly Guid _guid;
        private readonly Entry _entry;
        private bool _disposed;

        internal Handle(Guid guid, object entry, bool entered)
        {
            _guid = guid;
            _entry = (Entry)entry;
            Entered = entered;
        }

        public bool Entered { get; }

        public void Dispose()
        {
            // Repeated Dispose calls are ignored, so the semaphore and count are released exactly
            // once per handle.
            if (_disposed)
            {
                return;
            }
            _disposed = true;
            Release(_guid, _entry, Entered);
        }
    }
}
