using System.Text.Json;
using System.Text.Json.Nodes;
using ZalveRo.Services.Office;

namespace ZalveRo.Services;

/// <summary>
/// One app-wide collection (companies, branches, users…). Loaded on first use,
/// cached in memory, thread-safe, and written to
/// AppPaths.RecordsFolder\&lt;Name&gt;.json on every change.
/// Raises <see cref="Changed"/> after a change so screens can refresh.
/// Views work on clones, so editing one without saving cannot change the data.
///
/// When Office is connected in client mode (OfficeClient.Remote) every operation
/// is sent to the Office PC instead of reading/writing the local file, and the
/// cache is refreshed locally. All mutations run
/// under the collection gate, so local and remote are the same serialized story and
/// a push (or the poll loop) never races an in-flight Save.
/// </summary>
public sealed class AppCollection<T> : IRemoteCollection where T : AppRecord
{
    private List<T>? _items;
    private T[]? _snapshot;
    private readonly object _gate = new();

    public AppCollection(string name, string idPrefix)
    {
        Name = name;
        IdPrefix = idPrefix;
        // Registration lets OfficeClient call ApplyRemote and Forget on this collection.
        OfficeClient.Register(this);
    }

    /// <summary>The client talking to Office, or null when running local/Office.</summary>
    private static OfficeClient? Remote => OfficeClient.Remote ? OfficeClient.Current : null;

    private static JsonObject ToJson(T record) =>
        (JsonObject)JsonSerializer.SerializeToNode(record)!;

    private static T? FromJson(JsonObject o) =>
        JsonSerializer.Deserialize<T>(o);

    /// <summary>Copies the server-assigned metadata (id/rev/created/changed) back onto
    /// the caller's record, so the row a screen keeps holding is the stored one.</summary>
    private static void CopyStamps(T from, T to)
    {
        to.Id = from.Id;
        to.Rev = from.Rev;
        to.CreatedUtc = from.CreatedUtc;
        to.CreatedBy = from.CreatedBy;
        to.ChangedUtc = from.ChangedUtc;
        to.ChangedBy = from.ChangedBy;
    }

    /// <summary>OfficeClient entry point: merge records changed by another PC into the
    /// cache — anything newer than what we already hold (a deleted id comes through as
    /// null and is dropped). Raises <see cref="Changed"/> only when something moved so
    /// the poll loop's refresh doesn't repaint the open screens needlessly.</summary>
    public void ApplyRemote(IReadOnlyList<(string Id, JsonObject? Record, long Rev)> changes)
    {
        var any = false;
        lock (_gate)
        {
            // With no cache there is nothing to reconcile. The next Items() call loads fresh data
            // anyway.
            if (_items == null) return;     // never loaded locally — nothing to reconcile
            foreach (var (id, record, rev) in changes)
            {
                var idx = _items.FindIndex(i => i.Id == id);
                if (record == null)
                {
                    if (idx >= 0) { _items.RemoveAt(idx); any = true; }
                    continue;
                }
                // A record is replaced only when the incoming rev is strictly newer, so an echo of
                // our own save (same rev) or an older push is ignored. A deletion (null record)
                // drops the row whatever the rev.
                if (idx >= 0 && _items[idx].Rev >= rev) continue;   // we're already at least this new
                var item = FromJson(record)!;
                if (idx >= 0) _items[idx] = item; else _items.Add(item);
                any = true;
            }
            if (any) _snapshot = null;
        }
        // Raised after the gate is released, so refresh handlers never run while the gate is held.
        if (any) Changed?.Invoke();
    }

    /// <summary>OfficeClient entry point: the cache is stale — drop it so the next
    /// read goes back to the server.</summary>
    public void Forget() => Reload();

    public string Name { get; }

    /// <summary>Prefix for new record ids, e.g. "AC" for AC-260520-3F9A1B2C.</summary>
    public string IdPrefix { get; }

    /// <summary>Full path of this collection's file.</summary>
    public string FilePath => Path.Combine(AppPaths.RecordsFolder, Name + ".json");

    /// <summary>Raised after any change to the collection.</summary>
    public event Action? Changed;

    /// <summary>All records (copies, safe to edit).</summary>
    public IReadOnlyList<T> All()
    {
        lock (_gate)
            return _snapshot ??= Items().Select(Clone).ToArray();
    }

    public int Count
    {
        get { lock (_gate) return Items().Count; }
    }

    public T? Get(string id)
    {
        lock (_gate)
        {
            var found = Items().FirstOrDefault(i => i.Id == id);
            return found == null ? null : Clone(found);
        }
    }

    /// <summary>
    /// Inserts the record (new id when Id is empty) or replaces the record with the
    /// same id. Timestamps are filled in. Returns the saved record.
    /// In client mode nothing is saved locally.
    /// </summary>
    public T Save(T record)
    {
        var remote = Remote;
        if (remote != null)
        {
            lock (_gate)
            {
                // Loads the cache before the server call, so the stored record is merged into a
                // complete list.
                var items = Items();
                // New ids are made on this PC. Rev 0 marks the record as new to the server.
                if (record.Id.Length == 0) { record.Id = NewId(); record.Rev = 0; }
                var stored = FromJson(remote.SaveRecord(Name, ToJson(record)))!;
                CopyStamps(stored, record);
                var remoteIdx = items.FindIndex(i => i.Id == stored.Id);
                // The cache holds the server's stored copy, not the caller's object, so later
                // edits to the caller's record do not reach the cache.
                if (remoteIdx >= 0) items[remoteIdx] = stored; else items.Add(stored);
                _snapshot = null;
            }
            Changed?.Invoke();
            return record;
        }

        lock (_gate)
        {
            var items = Items();
            var now = DateTime.UtcNow;
            var user = AuditTrail.CurrentUser;
            // A non-empty id that is not found is inserted under that same id rather than given a
            // new one.
            var existingIndex = record.Id.Length == 0 ? -1 : items.FindIndex(i => i.Id == record.Id);
            if (existingIndex < 0)
            {
                if (record.Id.Length == 0) record.Id = NewId();
                record.CreatedUtc = now;
                record.CreatedBy = user;
                record.ChangedUtc = now;
                record.ChangedBy = user;
                // A clone is stored so the caller's object and the cached item never share state.
                items.Add(Clone(record));
            }
            else
            {
                // Creation stamps always come from the stored record, so a caller cannot rewrite
                // them.
                record.CreatedUtc = items[existingIndex].CreatedUtc;
                record.CreatedBy = items[existingIndex].CreatedBy;
                record.ChangedUtc = now;
                record.ChangedBy = user;
                items[existingIndex] = Clone(record);
            }
            _snapshot = null;
            PersistOrForget(items);
        }
        Changed?.Invoke();
        return record;
    }

    /// <summary>
    /// Saves several records with ONE file write, under ONE gate hold —
    /// <c>Changed</c> fires once at the end instead of per record (a per-record
    /// Save() rewrites the whole file every time, which is what made big imports
    /// crawl).
    /// </summary>
    public void SaveMany(IEnumerable<T> records)
    {
        var remote = Remote;
        if (remote != null)
        {
            var list = records.ToList();
            // An empty batch makes no server call and raises no event.
            if (list.Count == 0) return;
            lock (_gate)
            {
                var items = Items();
                foreach (var record in list)
                    if (record.Id.Length == 0) { record.Id = NewId(); record.Rev = 0; }
                foreach (var saved in remote.SaveRecords(Name, list.Select(ToJson), false))
                {
                    var stored = FromJson(saved)!;
                    // Copy the stored metadata back onto the caller's record with the same id.
                    var orig = list.FirstOrDefault(x => x.Id == stored.Id);
                    if (orig != null) CopyStamps(stored, orig);
                    var remoteIdx = items.FindIndex(x => x.Id == stored.Id);
                    if (remoteIdx >= 0) items[remoteIdx] = stored; else items.Add(stored);
                }
                _snapshot = null;
            }
            Changed?.Invoke();
            return;
        }
        var count = 0;
        lock (_gate)
        {
            var items = Items();
            var now = DateTime.UtcNow;
            var user = AuditTrail.CurrentUser;
            // One id→index map instead of a FindIndex scan per record.
            var byId = new Dictionary<string, int>();
            for (var i = 0; i < items.Count; i++) byId[items[i].Id] = i;
            // The input is enumerated once, under the gate, so a lazy sequence runs while the lock
            // is held.
            foreach (var record in records)
            {
                count++;
                if (record.Id.Length > 0 && byId.TryGetValue(record.Id, out var existingIndex))
                {
                    record.CreatedUtc = items[existingIndex].CreatedUtc;
                    record.CreatedBy = items[existingIndex].CreatedBy;
                    record.ChangedUtc = now;
                    record.ChangedBy = user;
                    items[existingIndex] = Clone(record);
                    continue;
                }
                if (record.Id.Length == 0)
                    record.Id = NewId();
                record.CreatedUtc = record.ChangedUtc = now;
                record.CreatedBy = record.ChangedBy = user;
                // Registering the new index means a later record in the same batch with this id
                // updates this one instead of adding a duplicate.
                byId[record.Id] = items.Count;
                items.Add(Clone(record));
            }
            // Empty input means no file write and no Changed event.
            if (count == 0) return;
            _snapshot = null;
            PersistOrForget(items);
        }
        Changed?.Invoke();
    }

    /// <summary>
    /// Deletes the records whose ids are in <paramref name="ids"/> (each at most
    /// once); returns how many actually went. <c>Changed</c> fires only when
    /// something was removed — the bulk twin of Delete, so a batch of hundreds is
    /// one RemoveAll scan, one file write and one UI refresh instead of a per-id
    /// scan, write and table rebuild.
    /// </summary>
    public int DeleteMany(IEnumerable<string> ids)
    {
        // The set removes duplicate ids. Its count also decides the empty case in both modes.
        var set = new HashSet<string>(ids);
        var remote = Remote;
        if (remote != null)
        {
            if (set.Count == 0) return 0;
            int removed;
            lock (_gate)
            {
                var items = Items();
                // The server delete runs first. If it throws, the cache is left untouched.
                remote.DeleteRecords(Name, set);
                removed = items.RemoveAll(i => set.Contains(i.Id));
                _snapshot = null;
            }
            // This count covers cached rows only, so ids that exist only on the server do not add
            // to it.
            if (removed > 0) Changed?.Invoke();
            return removed;
        }
        int removedLocal;
        lock (_gate)
        {
            var items = Items();
            removedLocal = items.RemoveAll(i => set.Contains(i.Id));
            // Nothing matched, so there is no write and no event.
            if (removedLocal == 0) return 0;
            _snapshot = null;
            PersistOrForget(items);
        }
        Changed?.Invoke();
        return removedLocal;
    }

    public bool Delete(string id)
    {
        // In client mode this goes through DeleteMany, so the server is always asked.
        if (Remote != null)
            return DeleteMany(new[] { id }) > 0;
        bool removed;
        lock (_gate)
        {
            var items = Items();
            removed = items.RemoveAll(i => i.Id == id) > 0;
            if (removed) { _snapshot = null; PersistOrForget(items); }
        }
        if (removed) Changed?.Invoke();
        return removed;
    }

    /// <summary>Forces the next access to re-read the file.</summary>
    public void Reload()
    {
        lock (_gate)
        {
            // Changed is raised even when nothing was cached, so screens re-read on the next
            // access.
            _items = null;
            _snapshot = null;
        }
        Changed?.Invoke();
    }

    /// <summary>Returns the live (locked) item list, loading it if needed. Caller holds the lock.</summary>
    private List<T> Items()
    {
        if (_items != null) return _items;
        var remote = OfficeClient.Remote ? OfficeClient.Current : null;
        if (remote != null)
            return _items = remote.Load<T>(Name);
        var file = JsonFile.Read<CollectionFile<T>>(FilePath);
        // A missing or empty file gives an empty collection.
        _items = file?.Items ?? new();
        return _items;
    }

    /// <summary>Independent deep copy (round-trips through JSON).</summary>
    private static T Clone(T item) =>
        JsonSerializer.Deserialize<T>(JsonSerializer.SerializeToUtf8Bytes(item))!;

    /// <summary>
    /// Writes <paramref name="items"/>; when the write itself failed, drops the memory
    /// cache before re-raising — otherwise the next Save would build on an item list
    /// the disk never received and a later successful write would silently persist it
    /// (memory-ahead-of-disk). Caller holds the lock and tells the user via the rethrow.
    /// </summary>
    private void PersistOrForget(List<T> items)
    {
        try { Persist(items); }
        catch { _items = null; throw; }
    }

    private void Persist(List<T> items) =>
        JsonFile.Write(FilePath, new CollectionFile<T> { Items = items });

    private string NewId() =>
        $"{IdPrefix}-{DateTime.UtcNow:yyMMdd}-{Guid.NewGuid().ToString("N")[..8].ToUpperInvariant()}";
}
