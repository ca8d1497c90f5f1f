/*
 * Parses and writes comma-separated tables, and provides the relative-path file storage that
 * callers read and write through, with one disk-backed and one in-memory implementation.
 * CsvTable.Parse reads the whole text through ReadRecords, takes the first record as the header,
 * and indexes header names for ColumnIndex and Get. Write goes the other way through JoinRecord,
 * whose forced quoting covers each case that ReadRecords treats as structure. FileStore holds the
 * path rules in Normalize, which every member that takes a path runs before touching data, and
 * holds the wildcard matching in PatternToRegex. DirectoryFileStore maps normalized paths under a
 * root folder, while MemoryFileStore keeps one dictionary of byte arrays and one lock that it
 * shares with every view made by Sub, each view adding its own key prefix.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace SyvoNor.Core
{
    /// <summary>
    /// Holds the header and the data records of one parsed text; a row may have fewer or more cells
    /// than the header, and Get reads a missing cell as empty.
    /// </summary>
    public sealed class CsvTable
    {
        /// <summary>
        /// Data records after the header, in text order; each array is as long as that record's own
        /// cell count.
        /// </summary>
        private readonly List<string[]> _rows;
        /// <summary>
        /// Header name to column position, compared ordinally and so case-sensitively.
        /// </summary>
        private readonly Dictionary<string, int> _index;
        private CsvTable(string[] header, List<string[]> rows)
        {
            Header = header;
            _rows = rows;
            _index = new Dictionary<string, int>(StringComparer.Ordinal);
            // When a header name repeats, only its first column is indexed, so ColumnIndex and Get
            // never reach a later column of that name, though Row still returns it. Example:
            // header a,b,a gives a=0 and b=1.
            for (int i = 0; i < header.Length; i++)
                if (!_index.ContainsKey(header[i])) _index[header[i]] = i;
        }

        public static CsvTable Parse(TextReader reader)
        {
            // The reader is read to its end first, so the whole text is held in memory while
            // parsing.
            List<string[]> records = ReadRecords(reader.ReadToEnd());
            // Empty text, blank lines only, or '#' comment lines only all give an empty header and
            // no rows.
            if (records.Count == 0) return new CsvTable(new string[0], new List<string[]>());
            // The first record always becomes the header, whatever it holds; the remaining records
            // are copied out by GetRange.
            return new CsvTable(records[0], records.GetRange(1, records.Count - 1));
        }

        /// <summary>
        /// Each line ends with the writer's own line terminator; ReadRecords drops '\r' outside
        /// quotes, so CRLF and LF output read back alike.
        /// </summary>
        public static void Write(TextWriter writer, string[] header, IEnumerable<string[]> rows)
        {
            writer.WriteLine(JoinRecord(header, true));
            // A null rows sequence writes the header line only.
            if (rows != null)
                foreach (string[] row in rows) writer.WriteLine(JoinRecord(row, false));
        }

        public string[] Header { get; }
        public int RowCount { get { return _rows.Count; } }

        public int ColumnIndex(string name)
        {
            // Null and unknown names both give -1 rather than throwing.
            int i; return name != null && _index.TryGetValue(name, out i) ? i : -1;
        }

        /// <summary>
        /// A missing cell past the end of a short row and an unknown column both read as an empty
        /// string, so callers cannot tell them from an empty cell; a row index outside 0 to
        /// RowCount-1 still throws from the list indexer.
        /// </summary>
        public string Get(int row, string column)
        {
            int c = ColumnIndex(column);
            if (c < 0) return "";
            string[] r = _rows[row];
            return c < r.Length ? r[c] : "";
        }

        /// <summary>
        /// The array is cloned so a caller changing the returned row does not change the table.
        /// </summary>
        public string[] Row(int row) { return (string[])_rows[row].Clone(); }

        /// <summary>
        /// One pass over the whole text as a small state machine; a record is emitted at each
        /// newline, and only if something was read for it.
        /// </summary>
        private static List<string[]> ReadRecords(string text)
        {
            List<string[]> rows = new List<string[]>();
            List<string> cur = new List<string>();
            StringBuilder cell = new StringBuilder();
            bool inQ = false;          // inside double quotes
            bool preventAdd = false;   // current cell was quoted, so an empty one still counts
            bool inHash = false;       // skipping a comment line
            bool anyCell = false;      // current record produced at least one cell
            int i = 0, n = text.Length;
            // The loop runs one step past the end, and position n reads as a newline, so a last
            // record without a trailing newline is emitted by the same code as every other line.
            while (i <= n)
            {
                char ch = i < n ? text[i] : '\n';
                bool atEnd = (i == n);
                if (inHash)
                {
                    // The comment ends at its newline, which it consumes, so a comment line never
                    // yields a record.
                    if (ch == '\n' || atEnd) inHash = false;
                    i++;
                    continue;
                }
                if (inQ)
                {
                    // An unclosed quote is closed at the end without advancing i, so the virtual
                    // newline is then handled outside quotes and the open record, with its partial
                    // cell, is still emitted.
                    if (atEnd) { inQ = false; continue; }
                    if (ch == '"')
                    {
                        // A doubled quote inside a quoted part is one literal quote; a single one
                        // closes the part. Commas, '\r' and newlines inside quotes are kept as
                        // data.
                        if (i + 1 < n && text[i + 1] == '"') { cell.Append('"'); i += 2; continue; }
                        inQ = false; i++; continue;
                    }
                    cell.Append(ch);
                    i++;
                    continue;
                }
                // A '#' is a comment marker only as the very first character of a record; once any
                // cell, character or quoted part has been read, it is data. Example: x,#y gives
                // the cells x and #y.
                if (!anyCell && !preventAdd && cell.Length == 0 && cur.Count == 0 && ch == '#')
                {
                    inHash = true; i++; continue;
                }
                // A quote opens a quoted part only at the start of a cell not quoted yet; anywhere
                // else it is kept literally. Example: ab"c reads as ab"c, while "ab"c reads as abc
                // because text after the closing quote joins the same cell.
                if (ch == '"' && cell.Length == 0 && !preventAdd) { inQ = true; preventAdd = true; anyCell = true; i++; continue; }
                if (ch == ',')
                {
                    // A comma always closes a cell, empty or not, and marks the record as having
                    // content, so a line holding only a comma gives two empty cells.
                    cur.Add(cell.ToString()); cell.Clear(); preventAdd = false; anyCell = true; i++; continue;
                }
                // Carriage returns outside quotes are dropped wherever they appear, not only
                // before a newline.
                if (ch == '\r') { i++; continue; }
                if (ch == '\n')
                {
                    // A line with no characters, cells or quoted part is blank and skipped; a line
                    // holding only "" is kept as one empty cell because preventAdd was set.
                    if (anyCell || cell.Length > 0 || preventAdd)
                    {
                        cur.Add(cell.ToString());
                        rows.Add(cur.ToArray());
                    }
                    cur.Clear(); cell.Clear(); preventAdd = false; anyCell = false; i++; continue;
                }
                // Every other character, spaces included, is kept as it is; cells are never
                // trimmed.
                cell.Append(ch); anyCell = true; i++;
            }
            return rows;
        }

        private static string JoinRecord(string[] fields, bool header)
        {
            // A null record becomes an empty line, which ReadRecords later skips as blank.
            if (fields == null) return "";
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < fields.Length; i++)
            {
                if (i > 0) sb.Append(',');
                // A null field is written as an empty cell.
                string f = fields[i] ?? "";
                // Quotes are forced for characters ReadRecords treats as structure, for a first
                // field starting with '#' that would otherwise read as a comment line, and for a
                // lone empty field that would otherwise be a blank line and be dropped. Example:
                // the fields a,b and x are written as "a,b",x.
                bool force = f.IndexOfAny(new char[] { ',', '"', '\r', '\n' }) >= 0
                    || (i == 0 && f.StartsWith("#", StringComparison.Ordinal))
                    || (fields.Length == 1 && f.Length == 0);
                if (force)
                    sb.Append('"').Append(f.Replace("\"", "\"\"")).Append('"');
                else
                    sb.Append(f);
            }
            return sb.ToString();
        }
    }

    // -------------------------------------------------------------------
    // Storage
    //
    // Every participant reads and writes its data through a FileStore, not a directory.
    // Paths are relative, use "/" regardless of platform, and never escape the store: the
    // directory backing is no different from the memory one at that boundary. "Where the
    // data lives" is a detail of the embedding; how the data behaves is here.
    // -------------------------------------------------------------------

    public abstract class FileStore
    {
        public abstract bool Exists(string path);
        public abstract Stream OpenRead(string path);

        /// <summary>Creates or replaces the file, fully writing it or leaving the old one intact.</summary>
        public abstract void WriteAtomic(string path, Action<Stream> write);

        /// <summary>
        /// Creates the file only if nothing is there, and lets the caller fill it. The
        /// containing folder is created as needed.
        /// </summary>
        public abstract Stream CreateNew(string path);

        /// <returns>true if there was something to remove.</returns>
        public abstract bool Delete(string path);

        /// <summary>
        /// Paths of the files directly in the folder whose names fit the pattern, in ordinal
        /// order. A temporary that has not been renamed yet is never in the list.
        /// </summary>
        public abstract string[] List(string folder, string searchPattern);

        /// <returns>-1 if the path is not a file in this store.</returns>
        public abstract long SizeOf(string path);

        /// <summary>Moves only if nothing is at the destination. false otherwise, or if the source is gone.</summary>
        public abstract bool Move(string fromPath, string toPath);

        /// <summary>
        /// A store over a subfolder of this one, whose own paths are relative to that folder.
        /// </summary>
        public abstract FileStore Sub(string folder);

        /// <summary>
        /// Where the file lives, for the report a person sees. A full directory path for the
        /// directory backing and an identifying label for the memory one. Never for synthesis
        /// and never parsed back into a file name.
        /// </summary>
        public abstract string Describe(string path);

        /// <summary>
        /// Paths of the folders directly inside the given folder. The default finds none.
        /// </summary>
        internal virtual string[] ListFolders(string folder)
        {
            return new string[0];
        }

        /// <summary>
        /// Brings a caller's path to the store's form: backslashes become '/', trailing slashes go,
        /// and an absolute path, an empty one (unless allowEmpty), a ':' or an empty, "." or ".."
        /// segment throws ArgumentException. Example: logs\day/ becomes logs/day, while a//b and
        /// ../x throw.
        /// </summary>
        internal static string Normalize(string path, bool allowEmpty)
        {
            if (path == null) throw new ArgumentNullException("path");
            string p = path.Replace('\\', '/');
            // This check runs before trimming, so "/" throws even when allowEmpty is true.
            if (p.StartsWith("/", StringComparison.Ordinal))
                throw new ArgumentException("Paths are relative: " + path, "path");
            p = p.TrimEnd('/');
            if (p.Length == 0)
            {
                if (allowEmpty) return "";
                throw new ArgumentException("Empty path.", "path");
            }
            // Refusing any ':' keeps drive-qualified paths out, and with them any name containing
            // a colon.
            if (p.IndexOf(':') >= 0) throw new ArgumentException("Absolute paths are not allowed: " + path, "path");
            foreach (string seg in p.Split('/'))
                if (seg.Length == 0 || seg == "." || seg == "..")
                    throw new ArgumentException("Invalid path segment in: " + path, "path");
            return p;
        }

        internal static string Join(string folder, string name)
        {
            // The folder is expected to be normalized already; the root folder "" joins to the
            // bare name.
            return folder.Length == 0 ? name : folder + "/" + name;
        }

        /// <summary>
        /// Builds an anchored, case-insensitive regex where '*' matches any run of characters, '?'
        /// exactly one, and every other character only itself. Example: *.csv becomes ^.*\.csv$,
        /// which matches A.CSV but not a.csv.bak. A null or empty pattern matches every name.
        /// </summary>
        internal static System.Text.RegularExpressions.Regex PatternToRegex(string searchPattern)
        {
            string pattern = string.IsNullOrEmpty(searchPattern) ? "*" : searchPattern;
            string regex = "^" + System.Text.RegularExpressions.Regex.Escape(pattern)
                .Replace("\\*", ".*").Replace("\\?", ".") + "$";
            return new System.Text.RegularExpressions.Regex(regex, System.Text.RegularExpressions.RegexOptions.CultureInvariant | System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        }
    }

    /// <summary>A folder on disk.</summary>
    public sealed class DirectoryFileStore : FileStore
    {
        public DirectoryFileStore(string rootDirectory)
        {
            if (string.IsNullOrEmpty(rootDirectory)) throw new ArgumentException("A root folder is required.", "rootDirectory");
            // Resolved to a full path once, so a later change of the process's current directory
            // does not move the store; the folder need not exist yet.
            Root = Path.GetFullPath(rootDirectory);
        }

        public string Root { get; }

        public override bool Exists(string path) { return File.Exists(Full(path)); }

        public override Stream OpenRead(string path)
        {
            string full = Full(path);
            // The explicit check gives a FileNotFoundException that names the store path; the
            // sharing flags let other handles write to or delete the file while this stream is
            // open.
            if (!File.Exists(full)) throw new FileNotFoundException("Not found: " + path, full);
            return new FileStream(full, FileMode.Open, FileAccess.Read,
                FileShare.Read | FileShare.Write | FileShare.Delete);
        }

        public override void WriteAtomic(string path, Action<Stream> write)
        {
            if (write == null) throw new ArgumentNullException("write");
            string full = Full(path);
            Directory.CreateDirectory(Path.GetDirectoryName(full));
            // The temporary sits in the target's folder with a ".tmp-" marker, which List filters
            // out so in-progress writes never show in listings.
            string tmp = full + ".tmp-" + Guid.NewGuid().ToString("N");
            try
            {
                using (FileStream s = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    write(s);
                    // The bytes are pushed to the disk before the rename makes them visible under
                    // the real name.
                    s.Flush(true);
                }
                // Replace swaps in over an existing file; Move is used when there is none yet.
                if (File.Exists(full)) File.Replace(tmp, full, null);
                else File.Move(tmp, full);
            }
            finally
            {
                // Runs on success and failure alike; after a completed replace or move the
                // temporary is gone, so this removes only one left by a failed write, and a
                // failure to remove it is ignored.
                try { if (File.Exists(tmp)) File.Delete(tmp); }
                catch (IOException) { /* abandoned temporary; harmless */ }
                catch (UnauthorizedAccessException) { }
            }
        }

        public override Stream CreateNew(string path)
        {
            string full = Full(path);
            Directory.CreateDirectory(Path.GetDirectoryName(full));
            // CreateNew mode throws IOException when the file already exists; readers may open it
            // while the caller is still writing.
            return new FileStream(full, FileMode.CreateNew, FileAccess.Write, FileShare.Read);
        }

        public override bool Delete(string path)
        {
            string full = Full(path);
            if (!File.Exists(full)) return false;
            File.Delete(full);
            return true;
        }

        public override string[] List(string folder, string searchPattern)
        {
            string f = Normalize(folder, true);
            // An empty folder means the root.
            string dir = f.Length == 0 ? Root : Path.Combine(Root, f.Replace('/', Path.DirectorySeparatorChar));
            if (!Directory.Exists(dir)) return new string[0];
            // A name that fails the pattern is simply not in this search — it is not an error
            // and it does not hide the names that fit.
            System.Text.RegularExpressions.Regex match = PatternToRegex(searchPattern);
            // Disk paths from GetFiles are cut to file names, filtered, joined back to the
            // store-relative folder and sorted ordinally, so each result can be passed straight
            // back to this store.
            return System.Linq.Enumerable.ToArray(System.Linq.Enumerable.OrderBy(
                System.Linq.Enumerable.Select(
                    System.Linq.Enumerable.Where(System.Linq.Enumerable.Select(Directory.GetFiles(dir), Path.GetFileName),
                        n => match.IsMatch(n) && n.IndexOf(".tmp-", StringComparison.Ordinal) < 0),
                    n => Join(f, n)), n => n, StringComparer.Ordinal));
        }

        internal override string[] ListFolders(string folder)
        {
            string f = Normalize(folder, true);
            string dir = f.Length == 0 ? Root : Path.Combine(Root, f.Replace('/', Path.DirectorySeparatorChar));
            if (!Directory.Exists(dir)) return new string[0];
            // Same steps as List over subdirectories, with no pattern and no temporary filter;
            // empty folders are included.
            return System.Linq.Enumerable.ToArray(System.Linq.Enumerable.OrderBy(
                System.Linq.Enumerable.Select(
                    System.Linq.Enumerable.Select(Directory.GetDirectories(dir), Path.GetFileName),
                    n => Join(f, n)), n => n, StringComparer.Ordinal));
        }

        public override long SizeOf(string path)
        {
            FileInfo fi = new FileInfo(Full(path));
            // FileInfo.Exists is false for a directory, so a folder path also gives -1.
            return fi.Exists ? fi.Length : -1;
        }

        public override bool Move(string fromPath, string toPath)
        {
            string from = Full(fromPath), to = Full(toPath);
            // Returns false without moving when the source is missing or the destination is taken;
            // the destination folder is created only after both checks pass.
            if (!File.Exists(from) || File.Exists(to)) return false;
            Directory.CreateDirectory(Path.GetDirectoryName(to));
            File.Move(from, to);
            return true;
        }

        public override FileStore Sub(string folder)
        {
            // An empty folder is refused, so a sub-store always sits below this root; the folder
            // is not created here.
            string f = Normalize(folder, false);
            return new DirectoryFileStore(Path.Combine(Root, f.Replace('/', Path.DirectorySeparatorChar)));
        }

        public override string Describe(string path)
        {
            string f = Normalize(path, true);
            // An empty path describes the root itself.
            return f.Length == 0 ? Root : Full(f);
        }

        private string Full(string path)
        {
            // Every disk path is built here from a normalized path, so "..", rooted and
            // drive-qualified paths are refused before they are combined with Root.
            return Path.Combine(Root, Normalize(path, false).Replace('/', Path.DirectorySeparatorChar));
        }
    }
    /// <summary>
    /// An in-process store with the same behaviour as the directory backing.
    /// </summary>
    public sealed class MemoryFileStore : FileStore
    {
        /// <summary>
        /// Keys are full '/'-separated paths from the outermost store, including this view's
        /// prefix; values are whole file contents.
        /// </summary>
        private readonly Dictionary<string, byte[]> _files;
        /// <summary>
        /// One lock object shared by every view made by Sub, guarding _files.
        /// </summary>
        private readonly object _gate;
        /// <summary>
        /// Empty for the store made by the public constructor, otherwise the normalized folder this
        /// view is rooted at.
        /// </summary>
        private readonly string _prefix;

        public MemoryFileStore() : this(new Dictionary<string, byte[]>(StringComparer.Ordinal), new object(), "")
        {
        }

        private MemoryFileStore(Dictionary<string, byte[]> files, object gate, string prefix)
        {
            _files = files;
            _gate = gate;
            _prefix = prefix;
        }

        /// <summary>
        /// Counts files under this view's prefix at any depth, or all files for the root view.
        /// </summary>
        public int FileCount { get { lock (_gate) return System.Linq.Enumerable.Count(_files.Keys, k => _prefix.Length == 0 || k.StartsWith(_prefix + "/", StringComparison.Ordinal)); } }

        public override bool Exists(string path) { lock (_gate) return _files.ContainsKey(Key(path)); }

        public override Stream OpenRead(string path)
        {
            byte[] bytes; lock (_gate) { if (!_files.TryGetValue(Key(path), out bytes)) throw new FileNotFoundException("Not found: " + path, "memory:" + Key(path)); }
            // The stream reads the array as stored; writers put a new array in the dictionary
            // rather than change this one, so an open stream keeps the content it was opened on.
            return new MemoryStream(bytes, false);
        }

        public override void WriteAtomic(string path, Action<Stream> write)
        {
            if (write == null) throw new ArgumentNullException("write");
            string key = Key(path);
            // A write that throws mid-way leaves the previous content, exactly as the
            // directory backing leaves its earlier file when the replace is not reached.
            using (MemoryStream ms = new MemoryStream())
            {
                write(ms);
                byte[] bytes = ms.ToArray();
                // The lock is held only for the single assignment that swaps in the new content.
                lock (_gate) _files[key] = bytes;
            }
        }

        public override Stream CreateNew(string path)
        {
            string key = Key(path);
            lock (_gate)
            {
                // Reserving the key with an empty array under the lock makes a second CreateNew
                // for the same path fail, and shows the file as zero bytes until the stream
                // commits.
                if (_files.ContainsKey(key)) throw new IOException("File exists: " + path);
                _files[key] = new byte[0];
            }
            return new CommitStream(this, key);
        }

        public override bool Delete(string path)
        {
            lock (_gate) return _files.Remove(Key(path));
        }

        public override string[] List(string folder, string searchPattern)
        {
            string f = Normalize(folder, true);
            string full = Join2(_prefix, f);
            System.Text.RegularExpressions.Regex match = PatternToRegex(searchPattern);
            // Only direct children are listed, by comparing each key's parent to the folder
            // exactly; a folder with no files simply lists nothing.
            lock (_gate)
                return System.Linq.Enumerable.ToArray(System.Linq.Enumerable.OrderBy(
                    System.Linq.Enumerable.Select(
                        System.Linq.Enumerable.Where(_files.Keys, k => Parent(k) == full && match.IsMatch(Name(k))),
                        k => Join(f, Name(k))), n => n, StringComparer.Ordinal));
        }

        /// <summary>
        /// Folders exist only through the files under them: each key below the folder contributes
        /// its first segment after it, deduplicated. Example: folder a with keys a/b/c, a/b/d and
        /// a/e gives only a/b.
        /// </summary>
        internal override string[] ListFolders(string folder)
        {
            string f = Normalize(folder, true);
            string full = Join2(_prefix, f);
            string prefix = full.Length == 0 ? "" : full + "/";
            lock (_gate)
                return System.Linq.Enumerable.ToArray(System.Linq.Enumerable.OrderBy(
                    System.Linq.Enumerable.Select(
                        System.Linq.Enumerable.Distinct(System.Linq.Enumerable.Select(
                            System.Linq.Enumerable.Where(_files.Keys, k => k.StartsWith(prefix, StringComparison.Ordinal) && k.IndexOf('/', prefix.Length) > prefix.Length),
                            k => k.Substring(prefix.Length, k.IndexOf('/', prefix.Length) - prefix.Length)), StringComparer.Ordinal),
                        n => Join(f, n)), n => n, StringComparer.Ordinal));
        }

        public override long SizeOf(string path)
        {
            lock (_gate) { byte[] b; return _files.TryGetValue(Key(path), out b) ? b.Length : -1; }
        }

        public override bool Move(string fromPath, string toPath)
        {
            string from = Key(fromPath), to = Key(toPath);
            // The check and the move run under one lock, so no other call can take the destination
            // in between.
            lock (_gate)
            {
                byte[] b;
                if (!_files.TryGetValue(from, out b) || _files.ContainsKey(to)) return false;
                _files.Remove(from);
                _files[to] = b;
                return true;
            }
        }

        public override FileStore Sub(string folder)
        {
            string f = Normalize(folder, false);
            // The new view shares this dictionary and lock, so a file written through one view is
            // seen through the other.
            return new MemoryFileStore(_files, _gate, Join2(_prefix, f));
        }

        public override string Describe(string path)
        {
            return "memory:" + Join2(_prefix, Normalize(path, true));
        }

        /// <summary>
        /// Empty paths throw through Normalize; the result is the full dictionary key.
        /// </summary>
        private string Key(string path) { return Join2(_prefix, Normalize(path, false)); }

        /// <summary>
        /// Unlike Join, either side may be empty.
        /// </summary>
        private static string Join2(string a, string b)
        {
            if (a.Length == 0) return b;
            if (b.Length == 0) return a;
            return a + "/" + b;
        }

        private static string Parent(string key)
        {
            // A key with no '/' belongs to the root folder "".
            int i = key.LastIndexOf('/');
            return i >= 0 ? key.Substring(0, i) : "";
        }

        private static string Name(string key)
        {
            int i = key.LastIndexOf('/');
            return i >= 0 ? key.Substring(i + 1) : key;
        }

        /// <summary>
        /// Collects what is written and stores it in the owning store on every Flush and
        /// when it is disposed.
        /// </summary>
        private sealed class CommitStream : MemoryStream
        {
            private readonly MemoryFileStore _owner;
            private readonly string _key;

            public CommitStream(MemoryFileStore owner, string key)
            {
                _owner = owner;
                _key = key;
            }

            public override void Flush()
            {
                base.Flush();
                Commit();
            }

            protected override void Dispose(bool disposing)
            {
                if (disposing) Commit();
                base.Dispose(disposing);
            }

            /// <summary>
            /// Each commit copies the whole buffer under the owner's lock, so what was written
            /// becomes visible at the next Flush or at disposal, not before.
            /// </summary>
            private void Commit()
            {
                byte[] bytes = ToArray();
                lock (_owner._gate) _owner._files[_key] = bytes;
            }
        }
    }
}
