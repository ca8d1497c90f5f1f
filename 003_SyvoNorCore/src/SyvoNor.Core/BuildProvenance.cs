/*
 * Collects the plugin's version, informational version, build tag, commit, loaded file path and
 * SHA-256 of that file, plus the host program's product version. Every field starts as "unknown"
 * and is replaced only when a non-blank value is found, so a failed lookup leaves that placeholder
 * rather than null or an empty string. Discover does the gathering and ignores a fixed set of
 * I/O-related exceptions. Copy and ToString pass each value through Known again because the
 * setters accept anything.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;

namespace SyvoNor.Core
{
    /// <summary>Fail-closed build provenance included in diagnostic exports.</summary>
    public sealed class BuildProvenance
    {
        public string AssemblyVersion { get; set; } = "unknown";
        public string InformationalVersion { get; set; } = "unknown";
        public string Tag { get; set; } = "unknown";
        public string Commit { get; set; } = "unknown";
        public string HostVersion { get; set; } = "unknown";
        public string HostVersionSource { get; set; } = "unknown";
        public string LoadedAssemblyPath { get; set; } = "unknown";
        public string LoadedAssemblySha256 { get; set; } = "unknown";

        /// <summary>
        /// Returns a new instance with every property normalized by Known, so blank or whitespace
        /// values become "unknown" and others are trimmed; for example " 1.2 " is copied as "1.2".
        /// </summary>
        public BuildProvenance Copy()
        {
            return new BuildProvenance
            {
                AssemblyVersion = Known(AssemblyVersion),
                InformationalVersion = Known(InformationalVersion),
                Tag = Known(Tag),
                Commit = Known(Commit),
                HostVersion = Known(HostVersion),
                HostVersionSource = Known(HostVersionSource),
                LoadedAssemblyPath = Known(LoadedAssemblyPath),
                LoadedAssemblySha256 = Known(LoadedAssemblySha256)
            };
        }

        /// <summary>
        /// Either assembly may be null: a null plugin leaves its six fields "unknown", and a null
        /// host leaves the two host fields "unknown". The productVersion delegate, when given,
        /// replaces the FileVersionInfo lookup of the host's product version.
        /// </summary>
        public static BuildProvenance Discover(Assembly plugin, Assembly entryHost,
                                               Func<string, string> productVersion = null)
        {
            var p = new BuildProvenance();
            if (plugin != null)
            {
                p.AssemblyVersion = Known(plugin.GetName().Version?.ToString());
                p.InformationalVersion = Known(plugin.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion);
                var metadata = plugin.GetCustomAttributes<AssemblyMetadataAttribute>().ToArray();
                // The first AssemblyMetadata attribute with the matching key wins; if there is
                // none, the field stays "unknown".
                p.Tag = Known(metadata.FirstOrDefault(a => a.Key == "SyvoNor.BuildTag")?.Value);
                p.Commit = Known(metadata.FirstOrDefault(a => a.Key == "SyvoNor.BuildCommit")?.Value);
                try
                {
                    // The path is recorded before the file is opened, so an unreadable file still
                    // shows its path while the hash stays "unknown".
                    p.LoadedAssemblyPath = Known(plugin.Location);
                    // The digest is written as lowercase hex with no separators, which gives 64
                    // characters.
                    using (var f = File.OpenRead(plugin.Location))
                    using (var sha = SHA256.Create())
                        p.LoadedAssemblySha256 = BitConverter.ToString(sha.ComputeHash(f)).Replace("-", "").ToLowerInvariant();
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException ||
                    ex is NotSupportedException || ex is ArgumentException) { }
            }
            if (entryHost == null)
                return p;
            try
            {
                string identity = entryHost.Location;
                // An empty Location leaves both host fields "unknown".
                if (string.IsNullOrEmpty(identity)) return p;
                p.HostVersion = Known((productVersion ?? (file =>
                    System.Diagnostics.FileVersionInfo.GetVersionInfo(file).ProductVersion))(identity));
                // The source label is set only when a version was actually found, so it never
                // describes a lookup that returned nothing.
                if (p.HostVersion != "unknown")
                    p.HostVersionSource = "entry-host ProductVersion";
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException ||
                ex is NotSupportedException || ex is ArgumentException) { }
            return p;
        }
        public static string Known(string value) => string.IsNullOrWhiteSpace(value) ? "unknown" : value.Trim();
        /// <summary>
        /// Omits AssemblyVersion, path and hash; DiagnosticExport writes the path and hash on a
        /// separate manifest line.
        /// </summary>
        public override string ToString() => "build " + Known(InformationalVersion) + "; tag " + Known(Tag) +
            "; commit " + Known(Commit) + "; SimHub " + Known(HostVersion) + " (" + Known(HostVersionSource) + ")";
    }
}
