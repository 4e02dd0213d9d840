namespace WelroVex.Studio.Domain.Voice;

/// <summary>
/// Hàng đợi "chèn lời nói" — các lời được rút ra và render tuần tự theo thứ tự vào.
/// Giới hạn <see cref="MaxItems"/> — khi đầy, lời mới sẽ thay thế lời cũ nhất (FIFO) thay vì thêm hoài.
/// </summary>
public sealed class VoiceInsertQueue
{
    /// <summary>Số lời chờ tối đa trong hàng.</summary>
    public const int MaxItems = 5;

    /// <summary>
    /// Every access to _items holds _gate. Changed is raised only after the lock is released, so
    /// handlers never run inside it.
    /// </summary>
    private readonly object _gate = new();
    private readonly List<VoiceLine> _items = new();

    /// <summary>Raised after the queue content changes so the UI can reveal the pending count right away.</summary>
    public event Action? Changed;

    /// <summary>
    /// This returns a copy, so callers can enumerate it while other threads change the queue.
    /// </summary>
    public IReadOnlyList<VoiceLine> Snapshot() { lock (_gate) return _items.ToList(); }
    public int Count { get { lock (_gate) return _items.Count; } }

    /// <summary>Xếp một lời nói. Bỏ qua chữ rỗng và chữ trùng (không phân biệt hoa thường) một lời đang chờ — nhấn đúp hay nhấn lại một phản hồi cũ không bao giờ tạo hai lời đọc lặp lại.</summary>
    public bool Enqueue(VoiceLine line)
    {
        if (string.IsNullOrWhiteSpace(line.Text)) return false;
        lock (_gate)
        {
            // A duplicate counts as accepted (true) but leaves the queue unchanged and raises no
            // Changed.
            if (_items.Any(i => string.Equals(i.Text, line.Text, StringComparison.OrdinalIgnoreCase))) return true;
            // Index 0 is the oldest item, which may be a waiting reply, since replies sit at the
            // front.
            if (_items.Count >= MaxItems) _items.RemoveAt(0);
            _items.Add(line);
        }
        Changed?.Invoke();
        return true;
    }

    /// <summary>
    /// Xếp một câu <b>trả lời</b> lên ngay sau những câu trả lời còn đang chờ — trước tất cả mọi lời
    /// khác. Câu trả lời được nhận biết bằng <see cref="VoiceLineSources.IsReply"/>; giữa chúng vẫn giữ
    /// thứ tự FIFO.
    /// <para/>
    /// Khi đã có đủ <see cref="MaxItems"/> lời trả lời thì <b>không</b> xếp câu mới: chèn rồi
    /// cắt đuôi sẽ xoá đúng câu vừa xếp. Trả <c>false</c> để người gọi biết và xử lý khác đi.
    /// </summary>
    public bool EnqueuePriority(VoiceLine line)
    {
        if (string.IsNullOrWhiteSpace(line.Text)) return false;
        lock (_gate)
        {
            if (_items.Any(i => string.Equals(i.Text, line.Text, StringComparison.OrdinalIgnoreCase))) return true;
            int at = 0;
            while (at < _items.Count && VoiceLineSources.IsReply(_items[at].Source)) at++;
            // With five replies already waiting, inserting at 5 and trimming the tail would drop
            // the new line itself.
            if (at >= MaxItems) return false;
            _items.Insert(at, line);
            // Because at < MaxItems, the trimmed tail item is never the line just inserted.
            if (_items.Count > MaxItems) _items.RemoveAt(_items.Count - 1); // quá đầy: bỏ lời cuối hàng
        }
        Changed?.Invoke();
        return true;
    }

    /// <summary>
    /// Rút lời xếp sớm nhất mà <paramref name="allow"/> chấp nhận (<c>null</c> = xếp sớm nhất tuyệt đối):
    /// một lời bị lọc ở đây không bị mất chỗ chờ — lời khác sau nó vẫn được rút.
    /// </summary>
    public VoiceLine? TryDequeue(Func<VoiceLine, bool>? allow = null)
    {
        VoiceLine? line = null;
        lock (_gate)
        {
            // FindIndex scans in queue order, so the earliest allowed line wins; -1 means nothing
            // matched.
            var idx = allow is null ? (_items.Count > 0 ? 0 : -1) : _items.FindIndex(i => allow(i));
            if (idx >= 0) { line = _items[idx]; _items.RemoveAt(idx); }
        }
        if (line is not null) Changed?.Invoke();
        return line;
    }

    /// <summary>Bỏ một lời theo Id trước khi đọc. <c>false</c> khi không còn lời nào có Id đó trong hàng.</summary>
    public bool Remove(string id)
    {
        bool removed;
        // Every item with this Id is removed, compared ordinally.
        lock (_gate) removed = _items.RemoveAll(i => i.Id == id) > 0;
        if (removed) Changed?.Invoke();
        return removed;
    }

    public void Clear()
    {
        bool had;
        // Changed fires only when something was actually removed.
        lock (_gate) { had = _items.Count > 0; _items.Clear(); }
        if (had) Changed?.Invoke();
    }
}
