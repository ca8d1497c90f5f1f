/*
 * Keeps the applied setup changes of one track and car as entries backed by a CSV file in the
 * FileStore. Load reads the file, if there is one, into entries. Add appends an entry and rewrites
 * the whole file, and Save rewrites it after a caller changes an entry's status in place. Pending
 * looks only at the newest entry, so a change is in flight only while it is the last one and still
 * Applied or Verifying.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace SyvoNor.Core
{
    /// <summary>One applied setup change and its outcome.</summary>
    public sealed class JournalEntry
    {
        public string AdviceId { get; set; } = "";
        public string RuleId { get; set; } = "";
        public SetupSetting Setting { get; set; }
        public SetupDirection Direction { get; set; }
        public DateTime Utc { get; set; }
        /// <summary>The symptom metric before the change; NaN when unknown.</summary>
        public double BaselineMetric { get; set; } = double.NaN;
        public string Note { get; set; } = "";
        public AdviceStatus Status { get; set; }
    }

    /// <summary>
    /// The setup changes of one track and car, kept as
    /// tracks/&lt;track&gt;/&lt;car&gt;/setup_journal.csv and shared in the AnalysisBag.
    /// </summary>
    public sealed class SetupJournal
    {
        /// <summary>
        /// Write order of the CSV columns; Load reads each field by column name.
        /// </summary>
        private static readonly string[] Columns = { "Utc", "AdviceId", "RuleId", "Setting", "Direction", "BaselineMetric", "Status", "Note" };
        private readonly FileStore _store;
        private readonly string _path;
        private readonly List<JournalEntry> _entries = new List<JournalEntry>();

        private SetupJournal(FileStore store, TrackKey track, CarIdentity car)
        {
            _store = store;
            Track = track ?? TrackKey.Unknown;
            Car = car ?? CarIdentity.Unknown;
            // Built from the track value and car key, so each pair gets its own file.
            _path = "tracks/" + Track.Value + "/" + Car.Key + "/setup_journal.csv";
        }

        public TrackKey Track { get; }
        public CarIdentity Car { get; }

        /// <summary>All entries, oldest first.</summary>
        public IList<JournalEntry> Entries { get { return _entries.AsReadOnly(); } }

        /// <summary>The latest change while it still awaits its verdict, else null.</summary>
        public JournalEntry Pending
        {
            get
            {
                // Only the newest entry is checked, so an older Applied entry stops being pending
                // as soon as another entry follows it.
                var last = _entries.Count > 0 ? _entries[_entries.Count - 1] : null;
                return last != null && (last.Status == AdviceStatus.Applied || last.Status == AdviceStatus.Verifying)
                    ? last : null;
            }
        }

        /// <summary>The journal of a track and car; empty when there is no file yet.</summary>
        public static SetupJournal Load(FileStore store, TrackKey track, CarIdentity car)
        {
            var journal = new SetupJournal(store, track, car);
            // Without a store or an existing file the journal starts empty; without a store it
            // also stays in memory only, since Save returns early.
            if (store == null || !store.Exists(journal._path))
                return journal;
            CsvTable t;
            using (var s = store.OpenRead(journal._path))
            using (var r = new StreamReader(s, Encoding.UTF8))
                t = CsvTable.Parse(r);
            for (int i = 0; i < t.RowCount; i++)
            {
                DateTime utc;
                double baseline;
                SetupSetting setting;
                SetupDirection direction;
                AdviceStatus status;
                // Unparseable fields keep defaults instead of failing: the time stays
                // DateTime.MinValue, each enum takes its zero value and the baseline becomes NaN.
                // RoundtripKind keeps the UTC kind of the "o" text that Save writes.
                DateTime.TryParse(t.Get(i, "Utc"), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out utc);
                if (!double.TryParse(t.Get(i, "BaselineMetric"), NumberStyles.Float, CultureInfo.InvariantCulture, out baseline))
                    baseline = double.NaN;
                Enum.TryParse(t.Get(i, "Setting"), out setting);
                Enum.TryParse(t.Get(i, "Direction"), out direction);
                Enum.TryParse(t.Get(i, "Status"), out status);
                journal._entries.Add(new JournalEntry
                {
                    Utc = DateTime.SpecifyKind(utc.ToUniversalTime(), DateTimeKind.Utc),
                    AdviceId = t.Get(i, "AdviceId"),
                    RuleId = t.Get(i, "RuleId"),
                    Setting = setting,
                    Direction = direction,
                    BaselineMetric = baseline,
                    Status = status,
                    Note = t.Get(i, "Note")
                });
            }
            return journal;
        }

        /// <summary>Appends a change and writes the file.</summary>
        public void Add(JournalEntry entry)
        {
            // Every Add rewrites the whole file, not just the new row.
            _entries.Add(entry);
            Save();
        }

        /// <summary>Writes the file; a journal without a store lives in memory only.</summary>
        public void Save()
        {
            if (_store == null)
                return;
            var rows = new List<string[]>();
            foreach (var e in _entries)
            {
                // Times are written in round-trip "o" form and the baseline with "R", so Load
                // reads back the same values; a NaN baseline comes back as NaN.
                rows.Add(new[]
                {
                    e.Utc.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture), e.AdviceId, e.RuleId,
                    e.Setting.ToString(), e.Direction.ToString(),
                    e.BaselineMetric.ToString("R", CultureInfo.InvariantCulture), e.Status.ToString(), e.Note
                });
            }
            _store.WriteAtomic(_path, s =>
            {
                // The writer writes UTF-8 without a byte order mark and leaves the stream open, so
                // the store that passed it keeps ownership.
                using (var w = new StreamWriter(s, new UTF8Encoding(false), 4096, true))
                    CsvTable.Write(w, Columns, rows);
            });
        }
    }
}
