/*
 * Creates a uniquely named folder under the system temp path when constructed and deletes it with
 * its contents on Dispose, ignoring an IOException.
 */
using System;
using System.IO;

namespace SyvoNor.Tests
{
    /// <summary>A temporary folder that is removed with the test.</summary>
    public sealed class TempFolder : IDisposable
    {
        public TempFolder() { Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "syvonor-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(Path); }
        public string Path { get; }
        public string Combine(params string[] parts) { return System.IO.Path.Combine(Path, System.IO.Path.Combine(parts)); }
        public void Dispose() { try { Directory.Delete(Path, true); } catch (IOException) { } }
    }
}
