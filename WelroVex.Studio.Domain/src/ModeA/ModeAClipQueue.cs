namespace WelroVex.Studio.Domain.ModeA;

/// <summary>One queued clip: the file plus the product context it lands with. A dispatch carries the
/// product's name/title, so the queue holds that per item.</summary>
public sealed record QueuedClip(
    string Id,
    string Path,
    string? Title,
    string? ProductName,
    string? Reason,
    DateTimeOffset QueuedAt)
{
    /// <summary>Set for clips queued as part of a sequence that should carry on after this one.</summary>
    public bool ContinueAfter { get; init; }
}

/// <summary>
/// An ordered, operator-owned queue of Mode-A clips (`SCHEMA.md` §24.10).
///
/// Bounded at three: when a fourth arrives the oldest drops.
///
/// Hosts persist it through <see cref="Changed"/>: a queued CLIP is a file on disk, so it
/// outliving a restart is load-bearing, not convenient.
/// </summary>
public sealed class ModeAClipQueue
{
    private readonly object _gate = new();
    /// <summary>
    /// Every read and write of _items happens under _gate. Changed is raised only after the lock is
    /// released.
    /// </summary>
    private readonly List<QueuedClip> _items = [];

    public const int MaxItems = 3;

    /// <summary>Fires after any mutation that changes what the queue reads as — the producer hooks
    /// it to recompute state and persist. It fires outside the lock but synchronously (the host
    /// re-enters the queue from it), so hooks must NOT publish to the event log: event write-out
    /// waits on this same lock and would deadlock.</summary>
    public event Action? Changed;


    /// <summary>The queue, front first — a snapshot, safe to hold while the queue moves under it.</summary>
    public IReadOnlyList<QueuedClip> Snapshot()
    {
        lock (_gate) return [.. _items];
    }

    /// <summary>How many are waiting. Cheap — the producer's tick asks this every poll.</summary>
    public int Count
    {
        get { lock (_gate) return _items.Count; }
    }

    /// <summary>
    /// Puts <paramref name="path"/> on the back of the queue, unless that path is ALREADY queued
    /// anywhere — a repeat is an echo, not a new instruction. A queue that was emptied still
    /// accepts the same path again: the operator may have emptied it precisely because the video
    /// was wrong, and a re-listed product should be able to queue its clip once more.
    /// Returns false only for an empty path.
    /// </summary>
    public bool Enqueue(string path, string? title, string? productName, string? reason)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;
        lock (_gate)
        {
            // QUEUED ANYWHERE, not just at the tail: this call MEANS "the operator wants this
            // video next". Queuing the path a SECOND time would make the director play it twice
            // ("double dispatch"). A clip already ON AIR isn't in the queue any more, so the
            // operator may put the same file up again.
            if (_items.Any(i => string.Equals(i.Path, path, StringComparison.OrdinalIgnoreCase)))
                return true;
            // This is reached only for a path not yet queued, so a duplicate never evicts. At
            // three items, index 0 (the oldest) drops first, which keeps Count at most MaxItems.
            if (_items.Count >= MaxItems) _items.RemoveAt(0);
            // The 32-hex-digit "N" Guid is the id that Remove matches on.
            _items.Add(new QueuedClip(Guid.NewGuid().ToString("N"), path,
                title, productName, reason, DateTimeOffset.UtcNow));
        }
        // The duplicate case returned above without raising this.
        Changed?.Invoke();
        return true;
    }

    /// <summary>
    /// Pops the FIRST queued item whose file is actually in <paramref name="playable"/>, discarding
    /// any leading items that are not — an item with nothing to play wedges next-up forever
    /// otherwise. Returns null when nothing queued is playable: the director does not switch files.
    /// </summary>
    public QueuedClip? TryDequeue(IReadOnlyCollection<string> playable)
    {
        QueuedClip? found = null;
        var changed = false;
        lock (_gate)
        {
            while (_items.Count > 0)
            {
                var head = _items[0];
                _items.RemoveAt(0);
                // Every discarded head counts as a change, so Changed fires even when nothing
                // playable is found.
                changed = true;
                if (playable.Contains(head.Path, StringComparer.OrdinalIgnoreCase))
                {
                    found = head;
                    break;
                }
            }
        }
        if (changed) Changed?.Invoke();
        return found;
    }

    /// <summary>
    /// Blank paths are skipped, and if none remain the queue is untouched and Changed does not
    /// fire. A path repeated within clips is added each time.
    /// </summary>
    public bool EnqueueSequence(IReadOnlyList<SequenceClip> clips)
    {
        var accepted = clips.Where(c => !string.IsNullOrWhiteSpace(c.Path)).ToList();
        if (accepted.Count == 0) return false;
        lock (_gate)
        {
            // An already-queued path is removed, so its sequence copy takes a place at the back in
            // the sequence's order.
            _items.RemoveAll(i => accepted.Any(c => string.Equals(c.Path, i.Path, StringComparison.OrdinalIgnoreCase)));
            while (_items.Count > 0 && _items.Count + accepted.Count > Math.Max(MaxItems, accepted.Count)) _items.RemoveAt(0);
            foreach (var c in accepted) _items.Add(new QueuedClip(Guid.NewGuid().ToString("N"), c.Path, c.Title, c.ProductName, c.Reason, DateTimeOffset.UtcNow) { ContinueAfter = c.ContinueAfter });
        }
        Changed?.Invoke();
        return true;
    }
    /// <summary>
    /// With continueAfter false, a path already queued stays where it is. With true, it moves to
    /// the back with ContinueAfter set.
    /// </summary>
    public bool Enqueue(string path, string? title, string? productName, string? reason, bool continueAfter)
        => continueAfter
            ? EnqueueSequence([new SequenceClip(path, title, productName, reason, ContinueAfter: true)])
            : Enqueue(path, title, productName, reason);

    /// <summary>Drops one item by id — the operator's own clean-up (the card ✕), independent of
    /// dispatch. False when the id is unknown (already dispatched or removed).</summary>
    public bool Remove(string id)
    {
        bool found;
        // Ids are fresh Guids, so at most one item matches.
        lock (_gate) found = _items.RemoveAll(i => i.Id == id) > 0;
        if (found) Changed?.Invoke();
        return found;
    }

    /// <summary>Empties the queue — the video-selection reset. Fires <see cref="Changed"/> only
    /// when it actually drops an item, so resetting an already-empty queue is quiet.</summary>
    public void Clear()
    {
        bool dropped;
        lock (_gate) { dropped = _items.Count > 0; _items.Clear(); }
        if (dropped) Changed?.Invoke();
    }
}

/// <summary>
/// This is one entry for EnqueueSequence, which skips an entry with a blank Path.
/// </summary>
public sealed record SequenceClip(
    string Path,
    string? Title,
    string? ProductName,
    string? Reason,
    bool ContinueAfter = false);
