using System.Globalization;
using System.IO;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace ZalveRo.Services.Office;

public sealed class RecordStore
{
    private const int LogLimit = 50000;

    private readonly string _folder;
    private readonly Dictionary<string, List<JsonObject>> _collections = new(StringComparer.Ordinal);
    private readonly List<(long rev, string collection, string id, bool deleted)> _log = [];
    /// <summary>
    /// The oldest number the change list can still answer from.
    /// </summary>
    private long _logStart;

    private static readonly Regex NameRx = new("^[a-z][a-z0-9-]{1,40}$", RegexOptions.CultureInvariant);

    public long Rev { get; private set; }
    public string Generation { get; private set; } = NewGeneration();

    public RecordStore(string recordsFolder)
    {
        _folder = recordsFolder;
        Reload();
    }

    private static string NewGeneration() => Guid.NewGuid().ToString("N")[..12];

    // Everything again from the folder.
    public void Reload()
    {
        _collections.Clear();
        _log.Clear();
        Rev = 0;
        if (Directory.Exists(_folder))
            foreach (var file in Directory.GetFiles(_folder, "*.json"))
            {
                var name = Path.GetFileNameWithoutExtension(file);
                if (!NameRx.IsMatch(name)) continue;
                long high = 0;
                foreach (var record in Items(name))
                    high = Math.Max(high, RevOf(record));
                Rev = Math.Max(Rev, high);
            }
        // The log starts after the last number used. A client that is further behind must be sent everything.
        _logStart = Rev;
        // A new generation makes every client reload, because Rev is rebuilt only from stored
        // records and numbers of deleted records can be handed out again.
        Generation = NewGeneration();
    }

    // ------------- the collections

    public static bool ValidName(string name) => NameRx.IsMatch(name ?? "");

    private string FilePath(string name) => Path.Combine(_folder, name + ".json");

    /// <summary>
    /// The cached list itself is returned and changed in place by SaveMany and Delete. Records
    /// without an Id are dropped on loading.
    /// </summary>
    public List<JsonObject> Items(string name)
    {
        if (!ValidName(name)) throw new OfficeException("invalid", "Unknown kind of record: " + name);
        if (_collections.TryGetValue(name, out var cached)) return cached;

        var items = new List<JsonObject>();
        var file = FilePath(name);
        var text = File.Exists(file) ? File.ReadAllText(file)
                 : File.Exists(file + ".bak") ? File.ReadAllText(file + ".bak") : null;
        if (text != null)
        {
            JsonNode? root;
            try { root = JsonNode.Parse(text); }
            catch (System.Text.Json.JsonException)
            {
                // The file itself is unreadable. The copy made before it was last written is used.
                root = File.Exists(file + ".bak") ? JsonNode.Parse(File.ReadAllText(file + ".bak")) : null;
            }
            if (root?["Items"] is JsonArray arr)
                foreach (var node in arr)
                    if (node is JsonObject obj && Id(obj).Length > 0) items.Add((JsonObject)obj.DeepClone());
        }
        _collections[name] = items;
        return items;
    }

    /// <summary>
    /// Gives an empty string when Id is missing or not a string.
    /// </summary>
    public static string Id(JsonObject o) => o["Id"] is JsonValue v && v.TryGetValue<string>(out var s) ? s ?? "" : "";
    public static long RevOf(JsonObject o) => OfficeWire.Long(o, "Rev");

    // One file per collection, written to a temporary file first and then swapped in, keeping the old one as .bak.
    private void Persist(string name, List<JsonObject> items)
    {
        Directory.CreateDirectory(_folder);
        // The clones are needed because a node can have only one parent, and the items stay in the
        // cached list.
        var outer = new JsonObject { ["Schema"] = 1, ["Items"] = new JsonArray(items.Select(i => i.DeepClone()).ToArray()) };
        var file = FilePath(name);
        var tmp = file + ".tmp";
        using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
        using (var w = new System.Text.Json.Utf8JsonWriter(fs, new System.Text.Json.JsonWriterOptions { Indented = true }))
        {
            outer.WriteTo(w);
            w.Flush();
            fs.Flush(true);                // on disk before it is swapped in: the power can fail at any point
        }
        // The previous file becomes the .bak that loading falls back to.
        if (File.Exists(file)) File.Replace(tmp, file, file + ".bak", true);
        else File.Move(tmp, file);
    }

    // A write that fails leaves memory, the numbers and the change list as the folder has them,
    // so no PC is sent what never reached the disk.
    private void PersistOrReload(string name, List<JsonObject> items)
    {
        try { Persist(name, items); }
        catch { Reload(); throw; }
    }

    // ------------- reading and writing

    /// Saves one record as it was sent. Returns the record as it is now.
    public JsonObject Save(string name, JsonObject item, string user, bool force = false) =>
        SaveMany(name, [item], user, force)[0];

    /// Saves several records at once, all or nothing.
    public List<JsonObject> SaveMany(string name, IEnumerable<JsonObject> records, string user, bool force = false)
    {
        var items = Items(name);
        var index = new Dictionary<string, int>(StringComparer.Ordinal);
        for (int i = 0; i < items.Count; i++) index[Id(items[i])] = i;

        // Decide about every record before changing any of them. The first one that fails cancels everything.
        var clean = new List<JsonObject>();
        foreach (var r in records)
        {
            var id = Id(r);
            // An id must be 1 to 80 characters long.
            if (id.Length == 0 || id.Length > 80) throw new OfficeException("invalid", "A record without an id cannot be saved.");
            long sent = RevOf(r);
            if (index.TryGetValue(id, out int at))
            {
                var stored = items[at];
                // The Rev sent must equal the stored one, so a record saved from an older copy is
                // refused unless forced.
                if (!force && sent != RevOf(stored)) throw new OfficeException("conflict", Conflict(stored));
            }
            else if (!force && sent != 0) throw new OfficeException("conflict", "This record was deleted on another PC in the meantime.");
            clean.Add(r);
        }

        // The trail of who changed a record, and when. On a forced save it is kept where the record already carries one.
        var now = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture);
        var changed = new List<JsonObject>();
        foreach (var r in clean)
        {
            var id = Id(r);
            var item = (JsonObject)r.DeepClone();
            if (index.TryGetValue(id, out int at))             // an existing record keeps its origin
            {
                var was = items[at];
                item["CreatedUtc"] = was["CreatedUtc"]?.DeepClone();
                item["CreatedBy"] = was["CreatedBy"]?.DeepClone();
            }
            else if (!force || item["CreatedUtc"] == null)     // a new one takes its trail from who made it
            {
                item["CreatedUtc"] = now;
                item["CreatedBy"] = user;
            }
            if (!force || item["ChangedUtc"] == null)
            {
                item["ChangedUtc"] = now;
                item["ChangedBy"] = user;
            }
            // Each record gets its own number. Example: Rev 10 and three records give 11, 12 and
            // 13.
            item["Rev"] = ++Rev;
            // A second record with the same id in one batch replaces the first but keeps its
            // created trail.
            if (index.TryGetValue(id, out at)) items[at] = item;
            else
            {
                index[id] = items.Count;
                items.Add(item);
            }
            Log(name, id, false);
            // Copies are returned so a caller cannot change the cached records.
            changed.Add((JsonObject)item.DeepClone());
        }

        if (changed.Count > 0) PersistOrReload(name, items);
        return changed;
    }

    public int Delete(string name, IEnumerable<string> ids)
    {
        var items = Items(name);
        var wanted = new HashSet<string>(ids, StringComparer.Ordinal);
        int removed = 0;
        // Walking backwards keeps the not yet visited indexes valid after RemoveAt. Ids that are
        // not stored are ignored.
        for (int i = items.Count - 1; i >= 0; i--)
        {
            var id = Id(items[i]);
            if (!wanted.Contains(id)) continue;
            items.RemoveAt(i);
            // Each removed record takes its own number, like a save.
            Rev++;
            Log(name, id, true);
            removed++;
        }
        if (removed > 0) PersistOrReload(name, items);
        return removed;
    }

    // Two PCs change the same record at the same time: the second one must not silently overwrite the first.
    private static string Conflict(JsonObject stored)
    {
        var who = OfficeWire.Str(stored, "ChangedBy");
        string when = DateTime.TryParse(OfficeWire.Str(stored, "ChangedUtc"), CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind, out var d)
            ? d.ToLocalTime().ToString("HH:mm", CultureInfo.InvariantCulture) : "";
        return (who.Length > 0 ? L.F("{0} changed this record on another PC", who) : L.T("This record was changed on another PC")) +
               (when.Length > 0 ? " " + L.F("at {0}", when) : "") +
               ". " + L.T("Your change was not saved. Close it, open it again (it now shows their change) and make your change again.");
    }

    // The change list, limited in length, so a PC that was off for a long while re-reads everything once.
    private void Log(string name, string id, bool deleted)
    {
        _log.Add((Rev, name, id, deleted));
        if (_log.Count > LogLimit)
        {
            var cut = _log.Count - LogLimit;
            // Every change after _logStart is still in the list. Example: with 50001 entries, one
            // is cut and _logStart becomes its rev, so a client at that rev misses nothing.
            _logStart = _log[cut - 1].rev;
            _log.RemoveRange(0, cut);
        }
    }

    /// Everything the collections contain after the number given.
    public JsonObject Changes(long since, string generation)
    {
        var outer = new JsonObject { ["Rev"] = Rev, ["Generation"] = Generation };
        // A client ahead of Rev, or behind the oldest change still listed, cannot be brought up to
        // date from the list.
        if (generation != Generation || since < _logStart || since > Rev)
        {
            // Too old, or from before a restart or another generation: everything, once.
            outer["Reload"] = true;
            return outer;
        }

        // What was changed several times is sent once, with its newest state.
        var latest = new Dictionary<(string, string), (long rev, bool deleted)>();
        foreach (var change in _log)
            if (change.rev > since) latest[(change.collection, change.id)] = (change.rev, change.deleted);

        var list = new JsonArray();
        // Changes go out in the order they were made.
        foreach (var kv in latest.OrderBy(x => x.Value.rev))
        {
            var (col, id) = kv.Key;
            var node = new JsonObject { ["C"] = col, ["Id"] = id, ["Rev"] = kv.Value.rev };
            if (kv.Value.deleted) node["Deleted"] = true;
            else
            {
                // The current record is sent, not the state at that number, so a record removed
                // since then shows as deleted.
                var current = Items(col).FirstOrDefault(i => Id(i) == id);
                if (current == null) node["Deleted"] = true;    // no longer there
                else node["Item"] = current.DeepClone();
            }
            list.Add(node);
        }
        outer["Changes"] = list;
        return outer;
    }
}
