/*
 * Keeps a lazily loaded list of known machine IDs, each with a last-use time and an optional name.
 * The list is stored as tab-separated lines in history.txt under the user's application data.
 * Touch, Remove and a Rename of a known ID each change the list and rewrite the whole file through
 * a temporary file. Items returns the entries newest first, and Touch trims the list to the 300
 * most recent. File errors are swallowed, so an unreadable file gives an empty list and a failed
 * save leaves the change only in memory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace RDP4me
{
    /// <summary>
    /// Ukladá identifikátory pripojených PC a ich vlastné názvy, aby sa dali zvoliť z rozbaľovacieho zoznamu.
    /// </summary>
    static class History
    {
        private static readonly string Dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RDP4me");
        private static readonly string FilePath = Path.Combine(Dir, "history.txt");
        private const int MaxEntries = 300;

        public sealed class Entry
        {
            public string Id;
            public DateTime LastUtc;
            public string Name = "";
        }

        private static List<Entry> _items;

        public static IReadOnlyList<Entry> Items
        {
            get
            {
                if (_items == null) Load();
                // Returns a sorted copy, so callers cannot reorder the stored list. They do get
                // the same Entry objects.
                return _items.OrderByDescending(e => e.LastUtc).ToList();
            }
        }

        public static Entry Find(string id)
        {
            if (_items == null) Load();
            return _items.FirstOrDefault(e => e.Id == id);
        }

        /// <summary>Vlastný názov PC s ID. Bez názvu vráti „PC 123 4567“.</summary>
        public static string Describe(string id)
        {
            var e = Find(id);
            return e != null && e.Name.Length > 0 ? e.Name + " (" + Config.FormatId(id) + ")" : "PC " + Config.FormatId(id);
        }

        public static void Touch(string id)
        {
            // Find loads the list first, so _items is not null here.
            var e = Find(id);
            if (e == null) { e = new Entry { Id = id }; _items.Add(e); }
            e.LastUtc = DateTime.UtcNow;
            // Trimming happens only above 300. Adding the 301st ID drops the oldest one; the new
            // entry has the latest time, so it is kept.
            if (_items.Count > MaxEntries)
                _items = _items.OrderByDescending(x => x.LastUtc).Take(MaxEntries).ToList();
            Save();
        }

        public static void Rename(string id, string name)
        {
            var e = Find(id);
            if (e == null) return;
            e.Name = Clean(name);
            Save();
        }

        public static void Remove(string id)
        {
            if (_items == null) Load();
            _items.RemoveAll(e => e.Id == id);
            Save();
        }

        private static string Clean(string s)
        {
            // bez riadiacich znakov (nový riadok by rozbil formát súboru); názov nemusí byť unikátny
            var c = new string((s ?? "").Where(ch => !char.IsControl(ch)).ToArray());
            return c.Trim();
        }

        private static void Load()
        {
            _items = new List<Entry>();
            try
            {
                if (!File.Exists(FilePath)) return;
                foreach (string ln in File.ReadAllLines(FilePath, Encoding.UTF8))
                {
                    // Splitting into at most three parts leaves any further tabs in the name,
                    // which Clean then removes as control characters.
                    string[] p = ln.Split(new[] { '\t' }, 3);
                    // Lines with an invalid ID are skipped, and for a duplicate ID the first line
                    // wins.
                    if (p.Length >= 2 && Config.IsValidId(p[0]) && !_items.Any(e => e.Id == p[0]))
                    {
                        long ticks;
                        // Unparseable ticks stay 0, which is DateTime.MinValue, so such entries
                        // sort last.
                        long.TryParse(p[1], out ticks);
                        // The range check keeps the DateTime constructor from throwing, which
                        // would otherwise end loading at this line.
                        if (ticks < DateTime.MinValue.Ticks || ticks > DateTime.MaxValue.Ticks) ticks = 0;
                        _items.Add(new Entry { Id = p[0], LastUtc = new DateTime(ticks, DateTimeKind.Utc),
                                               Name = p.Length > 2 ? Clean(p[2]) : "" });
                    }
                }
            }
            catch { }
        }

        private static void Save()
        {
            try
            {
                Directory.CreateDirectory(Dir);
                string tmp = FilePath + ".tmp";
                // Written without a BOM. Loading with Encoding.UTF8 reads the file either way.
                File.WriteAllLines(tmp, _items.Select(e => e.Id + "\t" + e.LastUtc.Ticks + "\t" + e.Name),
                    new UTF8Encoding(false));
                // Writing to the .tmp file first means an interrupted write leaves the previous
                // history.txt intact.
                if (File.Exists(FilePath)) File.Replace(tmp, FilePath, null);
                else File.Move(tmp, FilePath);
            }
            catch { }
        }
    }
}
