using System;
using System.Linq;
using System.Reflection;
using System.Text;

namespace SyvoNor.Plugin
{
    /// <summary>Resolution of the raw packet's member paths, once per raw type.</summary>
    public sealed partial class RawDataAdapter
    {
        private void Resolve(object raw)
        {
            Type t = raw.GetType();
            // Set before anything below can throw. When TryToFrame catches an error, it clears
            // this field again to force a new resolve.
            _resolvedFor = t;
            _posX = FirstAccessor(t, PosXCandidates);
            _posZ = FirstAccessor(t, PosZCandidates);
            _flags = FirstAccessor(t, FlagCandidates);
            // Without a raw position the frame falls back to SimHub's CarCoordinates.
            _useCarCoordinates = _posX == null || _posZ == null;

            // Channels keep their dropped state when only the accessors above are rebuilt.
            bool fresh = _channelsFor != t;
            if (fresh)
            {
                _channelsFor = t;
                ResolveV2(t);
            }

            // The dump lists public, non-indexer properties and public fields with their types,
            // followed by the resolved sources.
            var dump = new StringBuilder(t.FullName).AppendLine();
            foreach (var name in t.GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.GetIndexParameters().Length == 0).Select(p => p.Name)
                .Concat(t.GetFields(BindingFlags.Public | BindingFlags.Instance).Select(f => f.Name)))
                dump.Append(name).Append(" : ").AppendLine(MemberType(t, name).Name);
            dump.Append("resolved: ").Append(Sources());
            MemberDump = dump.ToString();

            string position = _useCarCoordinates ? "CarCoordinates" : "raw Position";
            StatusText = "ok(" + position + (_flags != null ? ", flags" : ", no flags") + ")";
            // Logged to SimHub only for a newly resolved type. A re-resolve of the same type just
            // refreshes the status text.
            if (fresh) SimHub.Logging.Current.Info("SyvoNor: GT7 raw type " + t.FullName + " resolved: " + StatusText);
        }
    }
}
